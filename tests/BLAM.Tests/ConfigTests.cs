/*
 * Tests the configuration reader, the config-merging helper, the single-line file reader, the
 * engine factory and the logger against real files. The first test overwrites the shared config
 * file and restores its saved text in a finally block. The other tests use fresh temporary
 * folders, so they leave nothing behind for later runs.
 */
using System;
using System.IO;
using BLAM.Core;
using Xunit;

// ConfigManager reads the one blam.config in the output folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLAM.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ConfigManagerReadsTheFileUntilALineWithoutEquals()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "blam.config");
            string original = File.ReadAllText(config);
            try
            {
                // The commented-out line must not override the engine. The line without '=' ends
                // reading, so LOGGER_LEVEL after it stays null.
                File.WriteAllLines(config, new[] {
                    "DB_SQL_ENGINE = SQLSERVER",
                    "# DB_SQL_ENGINE = ORACLE",
                    "DB_CONNECTION_STRING = Data Source=x.db;Mode=ReadOnly",
                    "not a setting",
                    "LOGGER_LEVEL = ERROR" });
                ConfigManager cm = new ConfigManager();

                Assert.Equal("SQLSERVER", cm.DB_SQL_ENGINE);
                // The value keeps its own '=' signs, so the key is split off only once and the
                // spaces around it are trimmed.
                Assert.Equal("Data Source=x.db;Mode=ReadOnly", cm.DB_CONNECTION_STRING);
                Assert.Equal("ZenrorioHUBExchange", cm.MQ_EXCHANGE_NAME);
                Assert.Null(cm.LOGGER_LEVEL);
            }
            finally
            {
                File.WriteAllText(config, original);
            }
        }

        [Fact]
        public void CopyDataKeepsTheOldValuesOfTheTemplatesKeys()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string oldFile = Path.Combine(folder, "old.config");
            string newFile = Path.Combine(folder, "new.config");
            File.WriteAllLines(oldFile, new[] { "# old", "  # indented", "   ", "MQ_PORT = 5673", "GONE = 1" });
            File.WriteAllLines(newFile, new[] { "  # template", "MQ_PORT = 5672", "  MQ_HOSTNAME = localhost" });

            ConfigManager.CopyData(oldFile, newFile);

            // A key in both files takes the old value (5673), and a template-only key keeps its
            // line, trimmed. Old-only keys, comments and blank lines are dropped, and the template
            // comment loses its indentation.
            Assert.Equal(new[] { "# template", "MQ_PORT = 5673", "MQ_HOSTNAME = localhost" }, File.ReadAllLines(newFile));
        }

        [Fact]
        public void OpenFileOneLineReturnsTheFirstLine()
        {
            ConfigManager cm = new ConfigManager();
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(Path.Combine(folder, "two"), new[] { "first", "second" });
            File.WriteAllText(Path.Combine(folder, "empty"), "");

            Assert.Equal("first", cm.OpenFileOneLine(Path.Combine(folder, "two")));
            // An empty file gives null, while a missing file gives an empty string, so the two
            // cases can be told apart.
            Assert.Null(cm.OpenFileOneLine(Path.Combine(folder, "empty")));
            Assert.Equal("", cm.OpenFileOneLine(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void FactoryAnswersTheTwoEnginesByExactName()
        {
            Assert.IsType<SqlConnectionProvider>(DatabaseConnectionFactory.CreateDatabaseImplementation("SQLSERVER", null));
            Assert.IsType<OracleConnectionProvider>(DatabaseConnectionFactory.CreateDatabaseImplementation("ORACLE", null));
            // Matching is case-sensitive. The lowercase name gives null, which DatabaseManager
            // logs as an unknown engine.
            Assert.Null(DatabaseConnectionFactory.CreateDatabaseImplementation("sqlserver", null));
        }

        [Fact]
        public void LoggerWritesLinesAtOrAboveItsLevel()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Logger logger = new Logger(folder, null, "1", "INFO");
            logger.log("DEBUG", "hidden", 0);
            logger.log("ERROR", "shown", 0);
            // The empty level is not in Levels, so IndexOf gives -1 and every level passes. Its
            // own subfolder keeps this file out of GetFiles(folder).
            Logger all = new Logger(Path.Combine(folder, "all"), null, "1", "");
            all.log("DEBUG", "shown too", 0);

            string text = File.ReadAllText(Directory.GetFiles(folder)[0]);
            Assert.Contains("[INFO]: Version 1", text);
            Assert.Contains("[ERROR]: shown", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("[DEBUG]: shown too", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "all"))[0]));
        }

        [Fact]
        public void LoggerDeletesFilesOlderThanTheSetDays()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string old = Path.Combine(folder, "old.txt");
            string recent = Path.Combine(folder, "recent.txt");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-3));

            // An unparsable day count skips deletion entirely, so even the ten-day-old file
            // survives.
            new Logger(folder, "not a number", "1", "INFO");
            Assert.True(File.Exists(old));
            // With 5 days the cutoff is now minus 5 days. The file at minus 10 is older and is
            // deleted, while the one at minus 3 is kept.
            new Logger(folder, "5", "1", "INFO");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
