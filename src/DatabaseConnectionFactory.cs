/*
 * Maps an engine name to a connection provider: "SQLSERVER" or "ORACLE" get one, and any other
 * name gives null.
 */
namespace BLAM.Core
{
    internal class DatabaseConnectionFactory
    {
		public static IDatabaseConnection CreateDatabaseImplementation(string SqlEngine, Logger logger)
		{
			if (SqlEngine == "SQLSERVER")
			{
				return new SqlConnectionProvider(logger);
			}
			else if (SqlEngine == "ORACLE")
			{
				return new OracleConnectionProvider(logger);
			}
			return null;
		}
	}
}
