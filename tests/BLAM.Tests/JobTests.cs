/*
 * Each test calls Start, which rewrites the configuration in memory before any object reads it. It
 * sets the engine, a database file in a fresh folder, a logger that writes every level there, and
 * a unique suffix on the exchange and queue names. Helpers then write elements straight into the
 * tables, one job runs once, and the assertions read the queue or the tables back. The schema is
 * loaded and the names are suffixed before RabbitManager declares anything, so each test sees only
 * its own tables and messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BLAM.Core;
using Microsoft.Data.Sqlite;
using RabbitMQ.Client;
using Xunit;

namespace BLAM.Tests
{
    /// <summary>
    /// The jobs, joined as Program joins them, on a SQLite database made from the stand-in's
    /// schema and on the local broker, with queues of each test's own.
    /// </summary>
    public class JobTests
    {
        private ConfigManager cm;
        private RabbitManager rbMQ;
        private DatabaseManager dbm;
        private BaseLineAutomation bla;
        private string folder;
        /// <summary>
        /// Gives "Execute only after" the hour the test starts in, for example "14:00", so the time
        /// check lets the element through.
        /// </summary>
        private string currentHour = DateTime.Now.ToString("HH:00");

        private void Start(string engine = "SQLSERVER")
        {
            folder = Directory.CreateTempSubdirectory().FullName;
            cm = new ConfigManager();
            cm.DB_SQL_ENGINE = engine;
            cm.DB_CONNECTION_STRING = "Data Source=" + Path.Combine(folder, "ea.db");
            cm.logger = new Logger(folder, null, cm.VERSION, "");
            // The "N" format gives 32 hex digits without hyphens. Applied to the exchange and all
            // three queues, it keeps messages from other runs out of each test's reads.
            string own = "_" + Guid.NewGuid().ToString("N");
            cm.MQ_EXCHANGE_NAME += own;
            cm.MQ_BASELINE_QUEUE_NAME += own;
            cm.MQ_LOGPULLER_BASELINE_QUEUE_NAME += own;
            cm.MQ_LOGPULLER_QUEUE_NAME += own;
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ea-schema.sql")));

            rbMQ = new RabbitManager(cm);
            LogPuller lp = new LogPuller(cm, rbMQ);
            dbm = new DatabaseManager(cm);
            bla = new BaseLineAutomation(ref cm, ref rbMQ, lp);
        }

        private string Sql(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection(cm.DB_CONNECTION_STRING))
            {
                connection.Open();
                SqliteCommand command = new SqliteCommand(sql, connection);
                // ExecuteScalar returns the first column of the first row, or null when there are
                // no rows, which ?. passes on as a null string.
                return command.ExecuteScalar()?.ToString();
            }
        }

        // A "Baseline Configuration" element with its eight properties, linked to the objects in links.
        private void AddElement(int id, string mode, string units, string every, string after, string last, string dayOfWeek, string dayOfMonth, params int[] links)
        {
            Sql($"INSERT INTO t_object (Object_ID, Object_Type, Name, Stereotype, ea_guid) VALUES ({id}, 'Class', 'Element{id}', 'Baseline Configuration', 'element-{id}')");
            string[,] properties = { { "Is active", "True" }, { "Create baseline to", mode }, { "Last execution at", last },
                { "Execution units", units }, { "Execute every", every }, { "Execute only after", after },
                { "Day of month", dayOfMonth }, { "Day of week", dayOfWeek } };
            for (int i = 0; i < properties.GetLength(0); i++)
            {
                // Values are spliced into the SQL text, so none may contain a quote. An empty
                // last-execution value is stored as "", and the tests expect such an element to be
                // treated as never run.
                Sql($"INSERT INTO t_objectproperties (Object_ID, Property, Value) VALUES ({id}, '{properties[i, 0]}', '{properties[i, 1]}')");
            }
            for (int i = 0; i < links.Length; i++)
            {
                // Links alternate ends, since either end of a connector counts.
                Sql($"INSERT INTO t_object (Object_ID, ea_guid, PDATA1) VALUES ({links[i]}, 'object-{links[i]}', '{links[i]}')");
                Sql(i % 2 == 0
                    ? $"INSERT INTO t_connector (Start_Object_ID, End_Object_ID) VALUES ({id}, {links[i]})"
                    : $"INSERT INTO t_connector (Start_Object_ID, End_Object_ID) VALUES ({links[i]}, {id})");
            }
        }

        private string LastExecution(int id)
        {
            return Sql($"SELECT Value FROM t_objectproperties WHERE Object_ID = {id} AND Property = 'Last execution at'");
        }

        // Waits up to two seconds for count messages on the queue.
        private List<string> Read(string queue, int count)
        {
            List<string> messages = new List<string>();
            DateTime until = DateTime.Now.AddSeconds(2);
            while (messages.Count < count && DateTime.Now < until)
            {
                // autoAck true removes each message as it is read. Any channel can read any queue,
                // so the baseline publishing channel is reused.
                BasicGetResult result = rbMQ.publishChannelBaseline.BasicGet(queue, true);
                if (result is null)
                {
                    // An empty queue returns null, and the 50 ms pause avoids spinning until the
                    // two-second deadline.
                    Thread.Sleep(50);
                }
                else
                {
                    messages.Add(Encoding.UTF8.GetString(result.Body.ToArray()));
                }
            }
            return messages;
        }

        [Fact]
        public void DueElementsPublishTheirPackagesAndRecordTheHour()
        {
            Start();
            cm.LICENSED = true;
            // Element 1 links object-10 and object-11. Element 2 links package 12, which has two
            // children, while the package under 99 is unlinked and must not appear.
            AddElement(1, "Packages linked to this element", "Days", "1", currentHour, "", "Any", "Any", 10, 11);
            AddElement(2, "Children of packages linked to this element", "Days", "1", currentHour, "", "Any", "Any", 12);
            Sql("INSERT INTO t_package (Parent_ID, ea_guid) VALUES (12, 'child-1'), (12, 'child-2'), (99, 'other')");

            // A culture whose date separator is not '/' must still read and write the timestamps.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes dates as dd.MM.yyyy, so any reading or writing of timestamps
            // that relied on the current culture would fail here.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                bla.GetGUIDsToSync(dbm);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Asking for five messages when four are expected waits out the full deadline, which
            // confirms that no extra message was sent.
            List<string> guids = Read(cm.MQ_BASELINE_QUEUE_NAME, 5);
            guids.Sort();
            Assert.Equal(new[] { "child-1", "child-2", "object-10", "object-11" }, guids);
            DateTime now = DateTime.Now;
            // The recorded time is the current hour with minutes and seconds zeroed, formatted
            // invariantly. For example, a run at 14:37 records 14:00 today.
            Assert.Equal(new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).ToString(cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture), LastExecution(1));
        }

        [Fact]
        public void UnlicensedPublishesNothing()
        {
            Start();
            AddElement(1, "Packages linked to this element", "Days", "1", currentHour, "", "Any", "Any", 10);

            bla.GetGUIDsToSync(dbm);

            Assert.Empty(Read(cm.MQ_BASELINE_QUEUE_NAME, 1));
            // Without the licence flag nothing is published and the empty last-execution value is
            // left as it was.
            Assert.Equal("", LastExecution(1));
        }

        public static IEnumerable<object[]> Rules()
        {
            DateTime today = DateTime.Today;
            // Rows give units, hours since the last run, day of week, day of month and whether the
            // element is due. Here a run one hour ago is still inside the one-day interval.
            yield return new object[] { "Days", 1, "Any", "Any", false };
            // 400 days back clears any interval, so only the day rule decides. Today's weekday is
            // due and tomorrow's is not.
            yield return new object[] { "Weeks", 400 * 24, today.DayOfWeek.ToString(), "Any", true };
            yield return new object[] { "Weeks", 400 * 24, today.AddDays(1).DayOfWeek.ToString(), "Any", false };
            yield return new object[] { "Weekdays", 400 * 24, "Saturday", "Any", false };
            // Today's day number is due. Tomorrow's number, for example 15 when today is the 14th,
            // is not.
            yield return new object[] { "Months", 400 * 24, "Any", today.Day.ToString(), true };
            yield return new object[] { "Months", 400 * 24, "Any", today.AddDays(1).Day.ToString(), false };
        }

        [Theory]
        [MemberData(nameof(Rules))]
        public void TheUnitsRuleDecidesWhetherAnElementIsDue(string units, int hoursAgo, string dayOfWeek, string dayOfMonth, bool due)
        {
            Start();
            cm.LICENSED = true;
            string last = DateTime.Now.AddHours(-hoursAgo).ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
            AddElement(1, "Packages linked to this element", units, "1", currentHour, last, dayOfWeek, dayOfMonth, 10);

            bla.GetGUIDsToSync(dbm);

            // A due element gets a new last-execution value, so a changed value shows the rule let
            // it through.
            Assert.Equal(due, LastExecution(1) != last);
        }

        [Fact]
        public void ABadElementSkipsOnlyItselfAndAOneDigitTimeIsRead()
        {
            Start();
            cm.LICENSED = true;
            // "25:00" is an impossible time. This element and element 3, with its unknown mode,
            // are expected to be skipped without stopping elements 2 and 4.
            AddElement(1, "Packages linked to this element", "Days", "1", "25:00", "", "Any", "Any", 10);
            // The regex accepts one digit for the hour or the minutes, as in "9:05" or "17:0".
            AddElement(2, "Packages linked to this element", "Days", "1", DateTime.Now.Hour + ":0", "", "Any", "Any", 11);
            AddElement(3, "No such mode", "Days", "1", currentHour, "", "Any", "Any", 12);
            AddElement(4, "Packages linked to this element", "Days", "1", currentHour, "", "Any", "Any", 13);

            bla.GetGUIDsToSync(dbm);

            // Asking for three messages waits out the deadline, which confirms that only elements
            // 2 and 4 published.
            Assert.Equal(new[] { "object-11", "object-13" }, Read(cm.MQ_BASELINE_QUEUE_NAME, 3));
        }

        [Fact]
        public void LogPullerMessagesAreForwardedAndBadOnesLogged()
        {
            Start();
            bla.ReaderSyncConfiguration();

            // The first message is truncated JSON. It must be logged as an error while the
            // consumer still forwards the second message.
            rbMQ.Publish("{\"MessageType\":2,\"Guid\":", cm.MQ_LOGPULLER_BASELINE_ROUTING_KEY, rbMQ.publishChannelBaseline);
            rbMQ.Publish("{\"MessageType\":2,\"Guid\":\"package-1\"}", cm.MQ_LOGPULLER_BASELINE_ROUTING_KEY, rbMQ.publishChannelBaseline);

            List<string> forwarded = Read(cm.MQ_LOGPULLER_QUEUE_NAME, 2);
            Assert.Single(forwarded);
            Assert.Contains("\"Guid\":\"package-1\"", forwarded[0]);
            string log = File.ReadAllText(Directory.GetFiles(folder, "*.txt")[0]);
            Assert.Contains("[ERROR]: ReaderSyncConfiguration", log);
        }

        [Theory]
        [InlineData("SQLSERVER")]
        [InlineData("ORACLE")]
        public void BaselinesOlderThanTheSetDaysAreDeleted(string engine)
        {
            Start(engine);
            // With 30 days, the 40-day-old version and its snapshot rows are deleted and the
            // 10-day-old one stays.
            cm.DELETE_BASELINES_OLDER_THAN_DAYS = "30";
            string old = DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd HH:mm:ss");
            string recent = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss");
            Sql($"INSERT INTO t_version VALUES ('old', 'BaselinePackageSnapshot', '{old}'), ('recent', 'BaselinePackageSnapshot', '{recent}')");
            // Two snapshot rows for 'old' check that every row of a deleted baseline is removed,
            // not just one.
            Sql("INSERT INTO t_snapshot VALUES ('old'), ('old'), ('recent')");

            bla.DeleteBaselinesOlderThan(dbm);

            // group_concat joins the remaining ids with commas, so "recent" alone means all the
            // old rows were removed.
            Assert.Equal("recent", Sql("SELECT group_concat(ElementID) FROM t_version"));
            Assert.Equal("recent", Sql("SELECT group_concat(ElementID) FROM t_snapshot"));
        }
    }
}
