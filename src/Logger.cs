using System;
using System.IO;

namespace BLAM.Core
{
    /// <summary>
    /// Writes one file a day in logPath, in DefaultLog's line format. Levels rank DEBUG &lt; INFO
    /// &lt; ERROR; an empty or unknown level writes every line.
    /// </summary>
    public class Logger
    {
        private static readonly string[] Levels = { "DEBUG", "INFO", "ERROR" };
        private readonly object writeLock = new object();
        private string logPath;
        private string level;

        // Constructor
        public Logger(string logPath, string deleteOlderThanDays, string version, string level)
        {
            this.logPath = logPath;
            this.level = level;
            Directory.CreateDirectory(logPath);

            // Deletes the logs last written more than deleteOlderThanDays days ago
            if (int.TryParse(deleteOlderThanDays, out int days))
            {
                foreach (string file in Directory.GetFiles(logPath))
                {
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                    {
                        File.Delete(file);
                    }
                }
            }
            log("INFO", "Version " + version, 0);
        }

        public void log(string level, string text, int code)
        {
            if (Array.IndexOf(Levels, level) < Array.IndexOf(Levels, this.level))
            {
                return;
            }
            string logFile = Path.Combine(logPath, "Blam_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            lock (writeLock)
            {
                using (StreamWriter sw = new StreamWriter(logFile, true))
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + level + "]: " + text);
                }
            }
        }
    }
}
