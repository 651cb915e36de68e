/*
 * Picks one engine implementation when it is built, from the configured engine name and the shared
 * logger, then passes every database call to it unchanged. Callers therefore never depend on a
 * specific engine's client types.
 */
using System.Collections.Generic;
using System.Data;

namespace BLAM.Core
{
    /// <summary>
    /// Hands each call on to the implementation of the engine named by DB_SQL_ENGINE.
    /// </summary>
    internal class DatabaseManager
    {
        private IDatabaseConnection db;

        // Constructor
        public DatabaseManager(ConfigManager cm)
        {
            db = DatabaseConnectionFactory.CreateDatabaseImplementation(cm.DB_SQL_ENGINE, cm.logger);
            // An unknown engine name is only logged, so construction completes with the field left
            // null.
            if (db is null)
            {
                cm.logger.log("ERROR", "DatabaseManager: Unknown database engine: " + cm.DB_SQL_ENGINE, 0);
            }
        }

        public IDbConnection GetDatabaseConnection(string connectionString)
        {
            return db.GetDatabaseConnection(connectionString);
        }

        public IDataReader ExecuteQuery(IDbConnection connection, string query)
        {
            // The caller owns the returned reader. It stays tied to the open connection until it
            // is read or closed.
            return db.ExecuteQuery(connection, query);
        }

        public void ExecuteNonQueryMethods(IDbConnection connection, string query)
        {
            db.ExecuteNonQueryMethods(connection, query);
        }

        public void ExecuteNonQueryWithParams(IDbConnection connection, string query, Dictionary<string, object> parameters)
        {
            db.ExecuteNonQueryWithParams(connection, query, parameters);
        }

        public void CloseConnection(IDbConnection connection)
        {
            db.CloseConnection(connection);
        }
    }
}
