/*
 * Builds the configuration, broker connection, log puller and database manager, starts the queue
 * reader once, then runs the two database jobs every minute without end.
 */
using System.Threading;

namespace BLAM.Core
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // Every object built after this reads its settings and logger from this one
            // configuration.
            ConfigManager cm = new ConfigManager();
            RabbitManager rbMQ = new RabbitManager(cm);
            LogPuller lp = new LogPuller(cm, rbMQ);
            DatabaseManager dbm = new DatabaseManager(cm);
            BaseLineAutomation bla = new BaseLineAutomation(ref cm, ref rbMQ, lp);

            bla.ReaderSyncConfiguration();
            // TimeValidator passes only within the hour of "Execute only after", so check every minute.
            while (true)
            {
                bla.GetGUIDsToSync(dbm);
                bla.DeleteBaselinesOlderThan(dbm);
                Thread.Sleep(60000);
            }
        }
    }
}
