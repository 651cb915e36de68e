/*
 * Holds the application's settings as public fields. The constructor fills them from a key=value
 * file named blam.config in the application's base directory, then creates the shared Logger from
 * the values just read. Since reading finishes before the logger exists, errors during reading are
 * written by DefaultLog to Blam.txt on the desktop. Fields the file does not name keep their
 * initial values, and CopyData is a separate static helper that carries values from an old config
 * file into a new one's layout.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BLAM.Core
{
    public class ConfigManager
    {
        // Identification properties
        public string PRODUCT_NAME = "BLAM";
        public string VERSION = "2.1.0";
        /// <summary>
        /// Full path of blam.config, set in the constructor.
        /// </summary>
        string ConfigFile;

        // Variables
        public string INSTALLATION_PATH;
        /// <summary>
        /// Turned into a full path on the desktop by the constructor; used only by DefaultLog.
        /// </summary>
        string defaultLogFile = "Blam.txt";
        public Logger logger;

        // App Variables
        public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";

        // From Config File
        public bool LICENSED; 
        /// <summary>
        /// DatabaseConnectionFactory.CreateDatabaseImplementation accepts "SQLSERVER" and "ORACLE"
        /// as engine names.
        /// </summary>
        public string DB_SQL_ENGINE;
        public string DB_CONNECTION_STRING;


        // RabbitMQ
        public string MQ_AUTH_TYPE;
        /// <summary>
        /// These exchange, queue and routing-key defaults stay in force unless blam.config sets the
        /// same key.
        /// </summary>
        public string MQ_EXCHANGE_NAME = "ZenrorioHUBExchange";
        public string MQ_USERNAME;
        public string MQ_PASSWORD;
        public string MQ_VIRTUALHOST;
        public string MQ_HOSTNAME;
        public string MQ_PORT;
        public string MQ_BASELINE_QUEUE_NAME = "ZenrorioHUB_BaselineQueue";
        public string MQ_LOGPULLER_BASELINE_QUEUE_NAME = "ZenrorioHUB_LogPullerBaselineQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "ZenrorioHUB_LogPullerQueue";
        public string MQ_BASELINE_ROUTING_KEY = "ZenrorioHUB_Baseline";
        public string MQ_LOGPULLER_BASELINE_ROUTING_KEY = "ZenrorioHUB_LogPullerBaseline";
        public string MQ_LOGPULLER_ROUTING_KEY = "ZenrorioHUB_LogPuller";


        // Others
        public string DELETE_BASELINES_OLDER_THAN_DAYS;
        /// <summary>
        /// Passed, together with LOGGER_LEVEL, to the Logger constructor.
        /// </summary>
        public string DELETE_OLDER_THAN_DAYS;
        public string LOGGER_LEVEL;
        public string LICENSE;

        // COnstructor
        public ConfigManager()
        {
            defaultLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), defaultLogFile);

            // Open Configuration file
            INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
            ConfigFile = Path.Combine(INSTALLATION_PATH, "blam.config");
            // Must run before the Logger is built, since the Logger takes DELETE_OLDER_THAN_DAYS
            // and LOGGER_LEVEL from the file; if the file cannot be read, both stay null.
            OpenFile(ConfigFile,true);

            logger = new Logger(Path.Combine(INSTALLATION_PATH, "logs"), DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);
            logger.log("INFO","ConfigManager initialized successfully",0);
        }

        /// <summary>
        /// Reads the file line by line and trims each line before ProcessLine. Any exception stops
        /// reading, so lines after a failing one are not applied; while logger is still null the
        /// error goes to DefaultLog.
        /// </summary>
        private void OpenFile(string file, bool select)
        {
            try
            {
                string line;
                using StreamReader r = new StreamReader(file);
                line = r.ReadLine();
                while (line != null)
                {
                    line = line.Trim();
                    ProcessLine(line, select);
                    line = r.ReadLine();
                }
                r.Close();
            }
            catch (Exception ex)
            {
                if (logger is null)
                {
                    DefaultLog("When opening configuration file: " + ex.Message + " | " + ex.StackTrace);
                }
                else
                {
                    logger.log("ERROR", "When opening configuration file: " + ex.Message + " | " + ex.StackTrace,0);
                }
            }
        }

        private void ProcessLine(string line, bool select)
        {
            // Blank lines and lines starting with '#' are skipped as comments.
            if (!line.Equals("") && !line.StartsWith("#"))
            {
                string parameter = null;
                string value = null;

                // Splitting into at most two parts at the first '=' lets values such as connection
                // strings contain '='. A line without '=' has no second part, so lineParts[1]
                // throws and OpenFile stops reading.
                string[] lineParts = line.Split(new char[] { '=' }, 2);
                parameter = lineParts[0];
                value = lineParts[1];

                parameter = parameter.Trim();
                value = value.Trim();

                // Values are stored only when select is true; keys the switch does not list fall
                // to the default case and are ignored.
                if (select)
                {
                    switch (parameter)
                    {
                        case "DB_SQL_ENGINE":
                            DB_SQL_ENGINE = value;
                            break;
                        case "DB_CONNECTION_STRING":
                            DB_CONNECTION_STRING = value;
                            break;
                        case "DELETE_OLDER_THAN_DAYS":
                            DELETE_OLDER_THAN_DAYS = value;
                            break;
                        case "LOGGER_LEVEL":
                            LOGGER_LEVEL = value;
                            break;
                        case "MQ_AUTH_TYPE":
                            MQ_AUTH_TYPE = value;
                            break;
                        case "MQ_USERNAME":
                            MQ_USERNAME = value;
                            break;
                        case "MQ_PASSWORD":
                            MQ_PASSWORD = value;
                            break;
                        case "MQ_VIRTUALHOST":
                            MQ_VIRTUALHOST = value;
                            break;
                        case "MQ_HOSTNAME":
                            MQ_HOSTNAME = value;
                            break;
                        case "MQ_PORT":
                            MQ_PORT = value;
                            break;
                        case "MQ_EXCHANGE_NAME":
                            MQ_EXCHANGE_NAME = value;
                            break;
                        case "MQ_BASELINE_QUEUE_NAME":
                            MQ_BASELINE_QUEUE_NAME = value;
                            break;
                        case "MQ_LOGPULLER_QUEUE_NAME":
                            MQ_LOGPULLER_QUEUE_NAME = value;
                            break;
                        case "MQ_LOGPULLER_BASELINE_QUEUE_NAME":
                            MQ_LOGPULLER_BASELINE_QUEUE_NAME = value;
                            break;
        
                        case "MQ_BASELINE_ROUTING_KEY":
                            MQ_BASELINE_ROUTING_KEY = value;
                            break;
                        case "MQ_LOGPULLER_ROUTING_KEY":
                            MQ_LOGPULLER_ROUTING_KEY = value;
                            break;
                        case "MQ_LOGPULLER_BASELINE_ROUTING_KEY":
                            MQ_LOGPULLER_BASELINE_ROUTING_KEY = value;
                            break;
                        case "DELETE_BASELINES_OLDER_THAN_DAYS":
                            DELETE_BASELINES_OLDER_THAN_DAYS = value;
                            break;
                        case "LICENSE":
                            LICENSE = value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the file's first line, null for an empty file, or an empty string if opening
        /// fails. It logs through logger, so it must be called after the constructor has finished.
        /// </summary>
        public string OpenFileOneLine(string file)
        {
            string value = "";
            try
            {
                StreamReader r = new StreamReader(file);
                value = r.ReadLine();

                r.Close();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "When opening configuration file: " + ex.Message + " | " + ex.StackTrace,0);
            }
            return value;
        }

        /// <summary>
        /// Appends one timestamped [ERROR] line to the desktop file, creating the file if it is
        /// absent.
        /// </summary>
        private void DefaultLog(string textToLog)
        {
            using (StreamWriter sw = new StreamWriter(defaultLogFile, true))
            {
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[ERROR]: " + textToLog);
            }
        }

        
        /// <summary>
        /// Rewrites newConfigFilePath in its own lines and order, replacing the value of each key
        /// also present in the old file; keys found only in the old file are dropped. For example,
        /// old 'LOGGER_LEVEL = DEBUG' and new 'LOGGER_LEVEL = INFO' give 'LOGGER_LEVEL = DEBUG'.
        /// </summary>
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            // Open Files
            string[] oldConfigFile = System.IO.File.ReadAllLines(oldConfigFilePath);
            Dictionary<string, string> oldConfigData = new Dictionary<string, string>();

            List<string> newConfig = new List<string>();

            // OldConfig lines
            foreach (string line in oldConfigFile)
            {
                if (!line.Trim().Equals("") && !line.Trim().StartsWith("#"))
                {
                    string parameter = null;
                    string value = null;

                    string[] lineParts = line.Split(new char[] { '=' }, 2);
                    parameter = lineParts[0];
                    value = lineParts[1];

                    parameter = parameter.Trim();
                    value = value.Trim();

                    // Dictionary.Add throws on a repeated key and nothing here catches it, so a
                    // key defined twice in the old file aborts the copy before the new file is
                    // written.
                    oldConfigData.Add(parameter, value);
                }
            }

            // New Config lines
            string[] newConfigFile = System.IO.File.ReadAllLines(newConfigFilePath);
            foreach (string line in newConfigFile)
            {
                string correctLine = line.Trim();
                // Comment and blank lines are carried over, though trimmed.
                if (correctLine.Equals("") || correctLine.StartsWith("#"))
                {
                    newConfig.Add(correctLine);
                }
                else
                {
                    string[] lineParts = correctLine.Split(new char[] { '=' }, 2);
                    string parameter = lineParts[0];
                    parameter = parameter.Trim();
                    if (oldConfigData.ContainsKey(parameter))
                    {
                        // Rewritten lines get 'key = value' spacing whatever spacing either file
                        // used.
                        newConfig.Add(parameter+" = "+oldConfigData[parameter]);
                    }
                    else
                    {
                        newConfig.Add(correctLine);
                    }
                }
            }

            System.IO.File.WriteAllLines(newConfigFilePath, newConfig);
        }
    }

}
