using BLAM.Model;
using Newtonsoft.Json;

namespace BLAM.Core
{
    /// <summary>
    /// Hands the parameters of a MessageType 2 message on to the log puller through its queue.
    /// </summary>
    internal class LogPuller
    {
        private ConfigManager cm;
        private RabbitManager rbMQ;

        // Constructor
        public LogPuller(ConfigManager cm, RabbitManager rbMQ)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
        }

        public void LogPullerModuleMain(SyncParameters sp)
        {
            rbMQ.Publish(JsonConvert.SerializeObject(sp), cm.MQ_LOGPULLER_ROUTING_KEY, rbMQ.publishChannelLogPuller);
            cm.logger.log("INFO", "LogPullerModuleMain: sent guid " + sp.Guid + " to the log puller", 0);
        }
    }
}
