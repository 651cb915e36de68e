/*
 * Schedules baseline runs for model elements stored in a database and publishes the GUIDs of the
 * packages those elements point to over RabbitMQ. GetGUIDsToSync opens a connection and hands it
 * to PackagesToBaseline. PackagesToBaseline loads every active 'Baseline Configuration' element's
 * schedule into parallel lists and asks TimeValidator whether each element is due. For each due
 * element it calls SyncInstance to look up and publish linked packages, then SetExecutionTime to
 * record the run. ReaderSyncConfiguration separately subscribes to a queue and passes parameter
 * messages to LogPuller, and DeleteBaselinesOlderThan removes package snapshots older than a
 * configured number of days.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Text.RegularExpressions;
using BLAM.Model;

namespace BLAM.Core
{
    internal class BaseLineAutomation
    {
        /// <summary>
        /// Shared settings used by every method here: connection string, timestamp format, queue
        /// and routing-key names, the day count for deletions, and the logger.
        /// </summary>
        private ConfigManager cm;
        /// <summary>
        /// Supplies the consumer and read channel for the log-puller queue and the publish channel
        /// for baseline GUIDs.
        /// </summary>
        private RabbitManager rbMQ;
        /// <summary>
        /// Receives the parameter messages (MessageType 2) taken from the queue consumer.
        /// </summary>
        private LogPuller lp;

        // Constructor
        public BaseLineAutomation(ref ConfigManager cm, ref RabbitManager rbMQ, LogPuller lp)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
            this.lp = lp;
        }

        /// <summary>
        /// Entry point for one scheduling pass; when cm.LICENSED is false it only logs an error and
        /// touches no database.
        /// </summary>
        public void GetGUIDsToSync(DatabaseManager dbm)
        {
            if (cm.LICENSED)
            {
                // From here on the connection belongs to PackagesToBaseline, whose finally block
                // closes it.
                IDbConnection conn = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING); //Open database connection
                cm.logger.log("DEBUG", "Database EA configured", 0);
                PackagesToBaseline(conn, dbm);
            }
            else
            {
                cm.logger.log("ERROR", "This computer is not licensed Please get a valid license at https://licenses.vendor.example", 0);
            }
        }
        // Reads the sync configuration from RabbitMQ queue
        public void ReaderSyncConfiguration()
        {
            // RabbitMQ consumer
            rbMQ.consumerLogPullerBaseline.Received += (model, msj) =>
            {
                // Runs once per delivered message. The body is decoded as UTF-8 JSON and routed by
                // a plain substring test on the MessageType field before any deserialization.
                cm.logger.log("INFO", "ReaderSyncConfiguration - Rabbit Received", 0);
                var body = msj.Body;
                var message = body.ToArray();
                string strMessage = Encoding.UTF8.GetString(message);
                DateTime timestampNow = DateTime.Now;
                DateTime timestampMinutes = new DateTime(timestampNow.Year, timestampNow.Month, timestampNow.Day, timestampNow.Hour, 0, 0);
                string timeReportSync = timestampMinutes.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
                // A message that contains neither MessageType pattern falls through both branches
                // and is dropped without a log line; JSON and other errors are logged, not
                // rethrown, so the consumer keeps receiving.
                try
                {
                    // Deserealization of the object
                    if (strMessage.Contains("\"MessageType\":1"))
                    {
                        // Type 1 messages are only deserialized and logged; nothing else is done
                        // with them here.
                        SyncConfiguration sc = JsonConvert.DeserializeObject<SyncConfiguration>(strMessage);
                        cm.logger.log("INFO", "ReaderSyncConfiguration - Stereotype: " + sc.Stereotype + " and guid: " + sc.Guid, 0);
                    }
                    else if (strMessage.Contains("\"MessageType\":2"))
                    {
                        SyncParameters sp = JsonConvert.DeserializeObject<SyncParameters>(strMessage);
                        lp.LogPullerModuleMain(sp);
                    }
                }
                catch (JsonSerializationException ex)
                {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + ex, 0);
                }
                catch (Exception ex)
                {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration-Exception: " + ex, 0);
                }
            };
            // The second argument is autoAck true, so the broker treats each message as
            // acknowledged on delivery and a message whose handling fails is not redelivered. The
            // handler is attached above, before consuming starts, so early deliveries reach it.
            rbMQ.readChannelLogPullerBaseline.BasicConsume(cm.MQ_LOGPULLER_BASELINE_QUEUE_NAME, true, rbMQ.consumerLogPullerBaseline);
        }

        /// <summary>
        /// Runs the schedule check for each active configuration element over the given connection;
        /// the finally block closes that connection on every path, including an exception.
        /// </summary>
        private void PackagesToBaseline(IDbConnection connection, DatabaseManager dbm)
        {
            //Tomar los valores
            cm.logger.log("DEBUG", "start PackagesToBaseline", 0);
            // Self-joins t_objectproperties eight times so each row carries one element's eight
            // schedule properties. An element lacking any of these properties yields no row, and
            // only elements whose 'Is active' value is exactly 'True' are read.
            // GetMainConfigAttributes reads columns 5 (execDataAfter) and 8 (objectName) by
            // position, so the SELECT order must stay as written.
            string getConfigAttributesQuery = "SELECT e.ea_guid as ea_guid " +
                          ", tv2.Value as CreateBaselineTo" +
                          ", tv3.Value as lastExect" +
                          ", tv4.Value as execUnits" +
                          ", tv5.Value as execEvery " +
                          ",tv6.Value as execDataAfter" +
                          ", tv7.Value as dayOfMonth" +
                          ", tv8.Value as dayOfWeek " +
                          ", e.Name as objectName " +
                          "FROM t_object e," +
                          "t_objectproperties tv1," +
                          "t_objectproperties tv2," +
                          "t_objectproperties tv3," +
                          "t_objectproperties tv4," +
                          "t_objectproperties tv5 ," +
                          "t_objectproperties tv6 ," +
                          "t_objectproperties tv7 ," +
                          "t_objectproperties tv8 " +
                          "WHERE e.Stereotype = 'Baseline Configuration' " +
                          "AND e.Object_Type = 'Class' " +
                          "AND tv1.Object_ID = e.Object_ID " +
                          "AND tv2.Object_ID = e.Object_ID " +
                          "AND tv3.Object_ID = e.Object_ID " +
                          "AND tv4.Object_ID = e.Object_ID " +
                          "AND tv5.Object_ID = e.Object_ID " +
                          "AND tv6.Object_ID = e.Object_ID " +
                          "AND tv7.Object_ID =  e.Object_ID " +
                          "AND tv8.Object_ID = e.Object_ID " +
                          "AND tv1.Property = 'Is active' " +
                          "AND tv1.Value = 'True' " +
                          "AND tv2.Property = 'Create baseline to' " +
                          "AND tv3.Property = 'Last execution at' " +
                          "AND tv4.Property = 'Execution units' " +
                          "AND tv5.Property = 'Execute every' " +
                          "AND tv6.Property = 'Execute only after' " +
                          "AND tv7.Property = 'Day of month' " +
                          "AND tv8.Property = 'Day of week'";
            // Returns parallel lists keyed by name, where index i in every list belongs to the
            // same element.
            Dictionary<string, List<string>> dictionaryAttributes = GetMainConfigAttributes(connection, dbm, getConfigAttributesQuery); //Obtener atributos
            try
            {

                // An empty dictionary means the query ran but no row passed the time-format check.
                if (dictionaryAttributes.Count > 0)
                {
                    bool synced = false;
                    List<string> createBaselineToList = dictionaryAttributes["createBaselineToList"];
                    List<string> lastExectList = dictionaryAttributes["lastExectList"];
                    List<string> execUnitsList = dictionaryAttributes["execUnitsList"];
                    List<string> execEveryList = dictionaryAttributes["execEveryList"];
                    List<string> execDataAfterList = dictionaryAttributes["execDataAfterList"];
                    List<string> dayOfMonthList = dictionaryAttributes["dayOfMonthList"];
                    List<string> dayOfWeekList = dictionaryAttributes["dayOfWeekList"];
                    List<string> eaGuidList = dictionaryAttributes["eaGuidList"];
                    cm.logger.log("INFO", "There are:" + eaGuidList.Count.ToString() + ".Active BaselineConfig Elements ", 0);

                    // Elements are handled one by one. An exception from SyncInstance or
                    // SetExecutionTime leaves the loop and lands in the catch below, so the
                    // remaining elements wait for the next pass.
                    for (int cont = 0; cont < eaGuidList.Count; cont++)
                    {
                        //Validar informacion dataAfter, lastExecution, executionUnits, ExecuteEvery, dayOfMonth, dayOfWeek
                        if (TimeValidator(execDataAfterList, lastExectList, execUnitsList, execEveryList, dayOfWeekList, dayOfMonthList, cont))
                        {
                            // createBaselineToList[cont] chooses which relation query
                            // GetPackagesRelations runs.
                            synced = SyncInstance(eaGuidList[cont], dbm, createBaselineToList[cont]); //Execute synchronization
                        }
                        else
                        {
                            synced = false;
                        }
                        // The last-execution time is written only after publishing returned true,
                        // so an element whose sync threw stays due on a later pass.
                        if (synced)
                        {
                            SetExecutionTime(eaGuidList[cont], dbm); //Set time data to baseline configuration
                            cm.logger.log("INFO", "PackagesToBaseline. Element with guid: " + eaGuidList[cont] + " was synced", 0);
                        }

                        if (cont == eaGuidList.Count)
                        {
                            dbm.CloseConnection(connection); //Close database connection
                            cm.logger.log("DEBUG", "PackagesToBaseline: Closed database connection", 0);
                        }
                    }
                }

                else
                {
                    cm.logger.log("INFO", "There are not BaselineConfig elements active. Waiting for active elements", 0);
                }

            }

            catch (Exception ex)
            {
                cm.logger.log("ERROR", "ExecuteInstancesToSync: Exception: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]", 0);
            }
            finally
            {
                dbm.CloseConnection(connection); //Close database connection
                cm.logger.log("DEBUG", "PackagesToBaseline: Closed database connection", 0);
            }
        }

        /// <summary>
        /// Runs the configuration query and copies each valid row into eight parallel string lists.
        /// Returns an empty dictionary when no row qualifies, and null when the query gives no
        /// reader or any exception occurs.
        /// </summary>
        private Dictionary<string, List<string>> GetMainConfigAttributes(IDbConnection connection, DatabaseManager dbm, string query)
        {
            cm.logger.log("DEBUG", "start GetMainConfigAttributes", 0);
            List<string> createBaselineToList = new List<string>();
            List<string> lastExectList = new List<string>();
            List<string> execUnitsList = new List<string>();
            List<string> execEveryList = new List<string>();
            List<string> execDataAfterList = new List<string>();
            List<string> dayOfMonthList = new List<string>();
            List<string> dayOfWeekList = new List<string>();
            List<string> eaGuidList = new List<string>();
            Dictionary<string, List<string>> dictionaryAttributes = new Dictionary<string, List<string>>();
            // Stays false unless at least one row passes validation, which keeps the dictionary
            // empty rather than holding eight empty lists.
            bool readData = false;

            try
            {
                string createBaselineTo, lastExect, execUnits, execEvery, execDataAfter, dayOfMonth, dayOfWeek, eaGuid_df;
                IDataReader resultSet = dbm.ExecuteQuery(connection, query);
                if (!(resultSet is null))
                {
                    while (resultSet.Read())
                    {
                        bool isInvalid = false;
                        // Ordinal 5 is execDataAfter, following the SELECT order. Both "9:05" and
                        // "23:59" match, while "24:00" does not. A mismatch skips only its own row.
                        if (!Regex.IsMatch(resultSet.GetString(5), @"^(2[0-3]|[01]?[0-9]):([0-5]?[0-9])$", RegexOptions.ECMAScript))
                        {
                            isInvalid = true;
                            cm.logger.log("ERROR", "The option 'Execute only after' for " + resultSet.GetString(8) + " element is not a valid format. Expected (HH:mm) 24-hour format", 0);
                        }
                        // Columns are read by name here, and GetValue().ToString() turns a
                        // database null into an empty string, which TimeValidator treats as a
                        // never-executed element for lastExect.
                        if (!isInvalid)
                        {
                            //create list of the main config attributes
                            createBaselineTo = resultSet.GetValue(resultSet.GetOrdinal("CreateBaselineTo")).ToString();
                            lastExect = resultSet.GetValue(resultSet.GetOrdinal("lastExect")).ToString();
                            execUnits = resultSet.GetValue(resultSet.GetOrdinal("execUnits")).ToString();
                            execEvery = resultSet.GetValue(resultSet.GetOrdinal("execEvery")).ToString();
                            execDataAfter = resultSet.GetValue(resultSet.GetOrdinal("execDataAfter")).ToString();
                            dayOfMonth = resultSet.GetValue(resultSet.GetOrdinal("dayOfMonth")).ToString();
                            dayOfWeek = resultSet.GetValue(resultSet.GetOrdinal("dayOfWeek")).ToString();
                            eaGuid_df = resultSet.GetValue(resultSet.GetOrdinal("ea_guid")).ToString();

                            createBaselineToList.Add(createBaselineTo);
                            lastExectList.Add(lastExect);
                            execUnitsList.Add(execUnits);
                            execEveryList.Add(execEvery);
                            execDataAfterList.Add(execDataAfter);
                            dayOfMonthList.Add(dayOfMonth);
                            dayOfWeekList.Add(dayOfWeek);
                            eaGuidList.Add(eaGuid_df);

                            readData = true;
                        }
                    }
                    if (readData)
                    {
                        dictionaryAttributes.Add("createBaselineToList", createBaselineToList);
                        dictionaryAttributes.Add("lastExectList", lastExectList);
                        dictionaryAttributes.Add("execUnitsList", execUnitsList);
                        dictionaryAttributes.Add("execEveryList", execEveryList);
                        dictionaryAttributes.Add("execDataAfterList", execDataAfterList);
                        dictionaryAttributes.Add("dayOfMonthList", dayOfMonthList);
                        dictionaryAttributes.Add("dayOfWeekList", dayOfWeekList);
                        dictionaryAttributes.Add("eaGuidList", eaGuidList);
                    }
                    resultSet.Close();
                    cm.logger.log("DEBUG", "GetMainConfigAttributes:Attributes obtained ", 0);
                    return dictionaryAttributes;
                }
                resultSet.Close();
                return null;
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "GetMainConfigAttributes-Exception: " + ex.StackTrace, 0);
                return null;
            }

        }

        /// <summary>
        /// Decides whether element cont is due now and returns false on any exception. The hour
        /// and the minutes are read on either side of the ':', so "H:m" is read as well as
        /// "HH:mm". For example, "09:30" and "9:30" give today at 09:30.
        /// </summary>
        private bool TimeValidator(List<string> dataAfterList, List<string> lastExectList, List<string> execUnitsList, List<string> execEveryList, List<string> dayOfWeekList, List<string> dayOfMonthList, int cont)
        {
            cm.logger.log("DEBUG", "start GetTimeValuesValidator", 0);
            // Midnight today; the 'Execute only after' hour and minute are added to it below.
            DateTime dataReadTop = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            DateTime numDayToSync, currentTimestamp;
            // Both default to now, so a 'Months' element whose day is 'Any' matches today's date
            // in the comparison further down.
            numDayToSync = currentTimestamp = DateTime.Now;
            DayOfWeek dayWeekToSync, dayWeekToday;
            // Both start as today's weekday, so 'Any' for Weeks leaves their difference at zero
            // and the weekday test passes every day.
            dayWeekToSync = dayWeekToday = DateTime.Today.DayOfWeek;
            int syncEveryWeek, syncEveryMonth, syncEveryDay;
            // These stay zero when 'Execute every' is empty, and then any elapsed interval
            // satisfies the interval test.
            syncEveryDay = syncEveryMonth = syncEveryWeek = 0;
            bool synchronizeElement = false;
            bool synchronizeValid = false;
            try
            {
                dataReadTop = dataReadTop.AddHours(double.Parse(dataAfterList[cont].Split(':')[0]));
                dataReadTop = dataReadTop.AddMinutes(double.Parse(dataAfterList[cont].Split(':')[1]));
                // An empty last execution makes the element due whatever the unit checks say,
                // because synchronizeElement is never set back to false below. The value is
                // replaced with now only so that ParseExact succeeds, and this change is written
                // into the caller's list.
                if (lastExectList[cont] == "")
                {

                    lastExectList[cont] = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                    synchronizeElement = true;
                }

                // Parses with DEFAULT_TIMESTAMP_FORMAT and the invariant culture, the same pair
                // SetExecutionTime writes with; a value in any other layout throws and the method
                // returns false.
                DateTime lastExec = DateTime.ParseExact(lastExectList[cont], cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                TimeSpan diferenciaTimeSpan = currentTimestamp - lastExec;
                // Fractional days. A run at 09:40 is stored by SetExecutionTime as 09:00, so a
                // check at 09:20 the next day gives about 1.01 days and passes a one-day interval.
                double intervalExceTime = diferenciaTimeSpan.TotalDays;
                cm.logger.log("DEBUG", $"TimeValidator: intervalExceTime-{intervalExceTime}", 0);
                // Weeks and Weekdays read the same two fields: a day name and a count of weeks.
                if (execUnitsList[cont] == "Weeks" || execUnitsList[cont] == "Weekdays")
                {
                    if (!(dayOfWeekList[cont] is null) && dayOfWeekList[cont] != "")
                    {
                        if (dayOfWeekList[cont] != "Any")
                        {
                            // Enum.Parse is case-sensitive here, so the value must match a
                            // DayOfWeek name such as "Monday"; anything else throws and the method
                            // returns false.
                            dayWeekToSync = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dayOfWeekList[cont]);
                        }
                    }
                    else
                    {
                        cm.logger.log("ERROR", "TimeValidator: Define a value for \"Day to Sync\" attribute en Baseline Configuration element for " + execUnitsList[cont] + " option", 0);
                    }
                    if (!(execEveryList[cont] is null) && execEveryList[cont] != "")
                    {
                        // Weeks become days: 'Execute every' = 2 gives 14.
                        syncEveryWeek = 7 * int.Parse(execEveryList[cont]);
                    }
                    else
                    {
                        cm.logger.log("ERROR", "TimeValidator: Define a value for \"synchronice every\" attribute en Baseline Configuration element for " + execUnitsList[cont] + " option", 0);
                    }
                }
                else if (execUnitsList[cont] == "Months")
                {
                    if (!(dayOfMonthList[cont] is null) && dayOfMonthList[cont] != "")
                    {
                        if (dayOfMonthList[cont] != "Any")
                        {
                            // Builds this month's date for the configured day; a day the month
                            // lacks, such as 31 in a 30-day month, makes the constructor throw and
                            // the method return false.
                            numDayToSync = new DateTime(DateTime.Now.Year, DateTime.Now.Month, int.Parse(dayOfMonthList[cont]));
                        }
                    }
                    else
                    {
                        cm.logger.log("ERROR", "TimeValidator: Define a value for \"Number Day to Sync\" attribute en BaselineConfig element for Months option", 0);
                    }
                    if (!(execEveryList[cont] is null) && execEveryList[cont] != "")
                    {
                        // Months are counted as 30 days each, so 'Execute every' = 3 needs at
                        // least 90 days since the last run.
                        syncEveryMonth = 30 * int.Parse(execEveryList[cont]);
                    }
                    else
                    {
                        cm.logger.log("ERROR", "TimeValidator: Define a value for \"synchronice every\" attribute en BaselineConfig element for Months option", 0);
                    }
                }
                else if (execUnitsList[cont] == "Days")
                {
                    if (!(execEveryList[cont] is null) && execEveryList[cont] != "")
                    {
                        syncEveryDay = int.Parse(execEveryList[cont]);
                    }
                    else
                    {
                        cm.logger.log("ERROR", "TimeValidator: Define a value for \"synchronice every\" attribute en BaselineConfig element for Days option", 0);
                    }
                }
                cm.logger.log("DEBUG", $"TimeValidator: execUnitsList[cont]-" + execUnitsList[cont], 0);
                cm.logger.log("DEBUG", $"TimeValidator: intervalExceTime-{intervalExceTime}", 0);
                if (execUnitsList[cont] == "Days")
                {
                    // For Days only the interval counts; the weekday and month-day fields are not
                    // consulted.
                    if (intervalExceTime >= syncEveryDay)
                    {
                        synchronizeElement = true;
                    }
                    cm.logger.log("DEBUG", $"TimeValidator: syncEveryDay-{syncEveryDay}", 0);

                }
                else if (execUnitsList[cont] == "Weeks")
                {
                    // Both must hold: today is the configured weekday and at least 7 × N days have
                    // passed. With N = 2 and a last run 13.9 days ago on the right weekday, the
                    // element waits another full week.
                    if (((int)dayWeekToSync - (int)dayWeekToday) == 0 && intervalExceTime >= syncEveryWeek)
                    {

                        synchronizeElement = true;
                    }

                    cm.logger.log("DEBUG", $"TimeValidator: dayWeekToSync - dayWeekToday -{((int)dayWeekToSync - (int)dayWeekToday)}", 0);
                    cm.logger.log("DEBUG", $"TimeValidator: syncEveryWeek-{syncEveryWeek}", 0);
                }
                else if (execUnitsList[cont] == "Weekdays")
                {
                    // Weekdays works like Weeks but refuses Saturday and Sunday as targets; with
                    // 'Any' the target is today, so on a weekend nothing becomes due through this
                    // branch.
                    if (dayWeekToSync.ToString() != "Saturday" && dayWeekToSync.ToString() != "Sunday")
                    {
                        if (((int)dayWeekToSync - (int)dayWeekToday) == 0 && intervalExceTime >= syncEveryWeek)
                        {
                            synchronizeElement = true;
                        }
                        cm.logger.log("DEBUG", $"TimeValidator: dayWeekToSync - dayWeekToday -{((int)dayWeekToSync - (int)dayWeekToday)}", 0);
                        cm.logger.log("DEBUG", $"TimeValidator: syncEveryWeek-{syncEveryWeek}", 0);
                    }
                    else
                    {
                        cm.logger.log("ERROR", "TimeValidator: Choose a day beteween Monday to Friday for weekday option", 0);
                    }

                }
                else if (execUnitsList[cont] == "Months")
                {
                    // Due only on the configured day of the current month, or any day for 'Any',
                    // and only once 30 × N days have passed.
                    if (numDayToSync.Date == currentTimestamp.Date && intervalExceTime >= syncEveryMonth)
                    {
                        synchronizeElement = true;
                    }
                    cm.logger.log("DEBUG", $"TimeValidator: numDayToSync.Date-{numDayToSync.Date}", 0);
                    cm.logger.log("DEBUG", $"TimeValidator: currentTimestamp.Date-{currentTimestamp.Date}", 0);
                    cm.logger.log("DEBUG", $"TimeValidator: syncEveryMonth-{syncEveryMonth}", 0);
                }

                // Final gate: the element must be due, the current hour must equal the 'Execute
                // only after' hour, and its minutes must be reached. With '09:30', a check at
                // 09:45 passes while 09:10 and 10:05 fail, so a pass must run within that hour for
                // the element to sync that day.
                if (dataReadTop <= currentTimestamp && dataReadTop.Hour == currentTimestamp.Hour && synchronizeElement)
                {
                    synchronizeValid = true;
                    cm.logger.log("INFO", $"TimeValidator: BaselineConfig Element is ready to be synchronized", 0);
                }
                else
                {
                    cm.logger.log("ERROR", $"TimeValidator: BaselineConfig Element is not ready to be synchronized Waiting for valid items " + $"read data only: {dataReadTop} / Time now: {currentTimestamp} / swt: {synchronizeElement}", 0);
                }
                cm.logger.log("DEBUG", $"TimeValidator = " + synchronizeValid, 0);
                return synchronizeValid;
            }
            catch (Exception ex)
            {
                Console.WriteLine("msg: " + ex.Message);
                if (ex.Message == "String was not recognized as a valid DateTime.")
                {
                    cm.logger.log("ERROR", "TimeValidator: The format of the \"Last execution at\" is wrong. Expected format (MM/dd/yyyy HH:mm:ss)", 0);
                }
                else
                {
                    cm.logger.log("ERROR", "TimeValidator: Exception: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]", 0);
                }
                return false;
            }
        }


        /// <summary>
        /// Returns the ea_guid of each object joined to the element by a connector in either
        /// direction. For the 'Children' option it instead returns each package whose Parent_ID
        /// equals a linked object's PDATA1. Keys are "0", "1", and so on in read order, which
        /// SendGuidsToSync depends on.
        /// </summary>
        private Dictionary<string, string> GetPackagesRelations(IDbConnection connection, string guid, DatabaseManager dbm, string createBaselineToType)
        {
            cm.logger.log("DEBUG", "Star GetPackagesRelations", 0);
            string query = "";
            Dictionary<string, string> guidList = new Dictionary<string, string>();
            int numCont = 0;
            // Single quotes are doubled so the guid stays inside the SQL string literal it is
            // concatenated into.
            string safeGuid = guid?.Replace("'", "''");
            if (createBaselineToType == "Packages linked to this element")
            {
                // UNION merges both connector directions and drops duplicate IDs, so an object
                // linked twice is listed once.
                query = "SELECT o.ea_guid FROM t_object o, ( " +
                          "SELECT c.Start_Object_ID as ID FROM t_object e, t_connector c WHERE e.ea_guid = '" + safeGuid + "' AND c.End_Object_ID = e.Object_ID " +
                          "UNION " +
                          "SELECT c.End_Object_ID AS ID FROM t_object e, t_connector c WHERE e.ea_guid = '" + safeGuid + "' AND c.Start_Object_ID = e.Object_ID " +
                          ") C WHERE o.Object_ID = C.ID";
            }
            else if (createBaselineToType == "Children of packages linked to this element")
            {
                query = "SELECT pc.ea_guid FROM t_package pc, t_object o, " +
                        "(SELECT c.Start_Object_ID as ID FROM t_object e, t_connector c WHERE e.ea_guid = '" + safeGuid + "' AND c.End_Object_ID = e.Object_ID " +
                        "UNION " +
                        "SELECT c.End_Object_ID as ID FROM t_object e, t_connector c WHERE e.ea_guid = '" + safeGuid + "' AND c.Start_Object_ID = e.Object_ID) C " +
                        "WHERE o.Object_ID = C.ID AND o.PDATA1 = pc.Parent_ID";
            }
            IDataReader resultSet = dbm.ExecuteQuery(connection, query);

            if (!(resultSet is null))
            {
                while (resultSet.Read())
                {
                    guidList.Add(numCont.ToString(), resultSet.GetString(0));
                    numCont += 1;
                }
                resultSet.Close();
            }
            return guidList;
        }

        /// <summary>
        /// Looks up the linked packages on a fresh connection, closes it, then publishes each guid.
        /// GetPackagesRelations returns a dictionary whenever it does not throw, so an element with
        /// no linked packages still returns true and gets its execution time updated. Any failure
        /// is logged and rethrown as a new plain Exception for PackagesToBaseline's catch.
        /// </summary>
        private bool SyncInstance(string guid, DatabaseManager dbm, string createBaselineToType)
        {
            IDbConnection conn = null;
            try
            {
                cm.logger.log("DEBUG", $"start SyncInstance", 0);
                // A connection separate from the one PackagesToBaseline holds open.
                conn = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
                Dictionary<string, string> packagesRelations = GetPackagesRelations(conn, guid, dbm, createBaselineToType);
                dbm.CloseConnection(conn);
                bool syncMS = false;
                if (!(packagesRelations is null))
                {
                    SendGuidsToSync(packagesRelations);
                    syncMS = true;
                }
                else
                {
                    cm.logger.log("ERROR", "SyncInstance: There are not " + createBaselineToType, 0);
                    syncMS = false;
                }
                return syncMS;
            }
            catch (Exception ex)
            {
                dbm.CloseConnection(conn);
                cm.logger.log("ERROR", "SyncInstance-Exception: " + ex, 0);
                throw new Exception();
            }

        }

        /// <summary>
        /// Stores the current time, cut to the hour, in the element's 'Last execution at' property;
        /// a run at 14:37 stores 14:00:00. Exceptions are not caught here and reach
        /// PackagesToBaseline, while the finally block still closes the connection.
        /// </summary>
        private void SetExecutionTime(string ea_guid, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start SetExecutionTime", 0);
            IDbConnection conn = null;
            try
            {
                DateTime lastExecution = DateTime.Now;
                DateTime timestampMinutes = new DateTime(lastExecution.Year, lastExecution.Month, lastExecution.Day, lastExecution.Hour, 0, 0);
                string timeReportSync = timestampMinutes.ToString(cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                conn = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
                // The subquery finds the element's Object_ID by ea_guid; both literals have their
                // quotes doubled before being placed in the SQL text.
                string query = "UPDATE t_objectproperties SET Value = '" + timeReportSync.Replace("'", "''") + "' WHERE Property = 'Last execution at' AND Object_ID = (SELECT Object_ID FROM t_object WHERE ea_guid = '" + ea_guid?.Replace("'", "''") + "')";
                dbm.ExecuteNonQueryMethods(conn, query);
                cm.logger.log("INFO", "SetExecutionTime set new 'Last execution at': " + lastExecution.ToString() + " to element:" + ea_guid, 0);
            }
            finally
            {
                if (!(conn is null))
                {
                    dbm.CloseConnection(conn);
                    cm.logger.log("DEBUG", "SetExecutionTime: Closed database connection", 0);
                }
            }

        }
        /// <summary>
        /// Walks keys "0" to Count−1, matching the numbering GetPackagesRelations assigns, and
        /// publishes each guid with MQ_BASELINE_ROUTING_KEY; an empty dictionary publishes nothing.
        /// </summary>
        private void SendGuidsToSync(Dictionary<string, string> guidList)
        {
            for (int cont = 0; cont < guidList.Count; cont++)
            {
                rbMQ.Publish(guidList[cont.ToString()], cm.MQ_BASELINE_ROUTING_KEY, rbMQ.publishChannelBaseline);
                cm.logger.log("INFO", "SendGuidToSync: send " + (cont + 1).ToString() + ".guid: " + guidList[cont.ToString()] + " to RabbitMQ", 0);
            }
        }
        /// <summary>
        /// Removes every baseline package snapshot whose version date falls before the cutoff day.
        /// int.Parse runs outside the try, so a missing or non-numeric
        /// DELETE_BASELINES_OLDER_THAN_DAYS throws to the caller instead of being logged.
        /// </summary>
        public void DeleteBaselinesOlderThan(DatabaseManager dbm)
        {
            int days = int.Parse(cm.DELETE_BASELINES_OLDER_THAN_DAYS);
            cm.logger.log("INFO", "Deleting baselines older than " + days + " days", 0);
            string getPackagesBaselinesQuery;
            getPackagesBaselinesQuery = "SELECT ElementID, VersionDate FROM t_version WHERE ElementType = 'BaselinePackageSnapshot'";
            try
            {
                // The outer connection stays busy with the reader for the whole loop; each row
                // gets its own second connection, disposed when that row is done.
                using (IDbConnection connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING))
                {
                    using (IDataReader resultSet = dbm.ExecuteQuery(connection, getPackagesBaselinesQuery))
                    {
                        if (resultSet != null)
                        {
                            DateTime dataReadTop;
                            string elementID;
                            while (resultSet.Read())
                            {
                                elementID = resultSet.GetString(0);
                                // Only the date part is compared below, so the snapshot's time of
                                // day does not matter.
                                dataReadTop = resultSet.GetDateTime(1);
                                using (IDbConnection conn = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING))
                                {
                                    DateTime snapshotDate;
                                    snapshotDate = dataReadTop.Date;
                                    DateTime dayToDeleteSnapshotDate;
                                    dayToDeleteSnapshotDate = DateTime.Now;
                                    dayToDeleteSnapshotDate = dayToDeleteSnapshotDate.AddDays(-days);
                                    // With days = 30, a snapshot dated 31 days ago is deleted and
                                    // one dated exactly 30 days ago is kept, since both sides are
                                    // whole dates and the test is strictly less-than.
                                    if (snapshotDate < dayToDeleteSnapshotDate.Date)
                                    {
                                        string queryDeleteFromSnapshot;
                                        queryDeleteFromSnapshot = "DELETE FROM t_snapshot WHERE ElementID = @ElementID";
                                        string queryDeleteFromVersion;
                                        queryDeleteFromVersion = "DELETE FROM t_version WHERE ElementID = @ElementID";
                                        cm.logger.log("INFO", "Deleting baseline created: " + dataReadTop.ToString(), 0);
                                        var parameters = new Dictionary<string, object>
                                    {
                                        { "@ElementID", elementID }
                                    };
                                        // Snapshot data goes first, then the version row the outer
                                        // reader listed; both statements bind @ElementID as a
                                        // parameter instead of concatenating the id.
                                        dbm.ExecuteNonQueryWithParams(conn, queryDeleteFromSnapshot, parameters);
                                        dbm.ExecuteNonQueryWithParams(conn, queryDeleteFromVersion, parameters);
                                        cm.logger.log("INFO", "Snapshot deleted with ElementID: " + elementID, 0);
                                    }
                                }
                                cm.logger.log("DEBUG", "DeleteBaselinesOlderThan connection-2 closed", 0);

                            }
                        }
                    }
                }
                cm.logger.log("DEBUG", "DeleteBaselinesOlderThan connection-1 closed", 0);
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "When deleting older baselines: " + ex.Message + " - " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]", 0);
            }
        }
    }
}
