/*
 * Implements the database interface with the Oracle managed client: it opens a connection, runs a
 * query for a reader, runs statements with or without parameters, and closes the connection. Each
 * method does its work inside a try, logs any exception with its own name, and returns null or
 * nothing, so failures appear in the log rather than being thrown. Parameterised statements
 * written with '@' names, as for SQL Server, are rewritten to Oracle's ':' bind syntax before they
 * run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace BLAM.Core
{
    internal class OracleConnectionProvider : IDatabaseConnection
    {
        private Logger logger;

        // Constructor
        public OracleConnectionProvider(Logger logger)
        {
            this.logger = logger;
        }

        public IDbConnection GetDatabaseConnection(string connectionString)
        {
            try
            {
                OracleConnection connection = new OracleConnection(connectionString);
                // The connection is opened here, so callers receive a live connection. A bad
                // connection string or an unreachable server lands in the catch and yields null.
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "OracleConnectionProvider.GetDatabaseConnection: " + ex.Message, 0);
                return null;
            }
        }

        public IDataReader ExecuteQuery(IDbConnection connection, string query)
        {
            try
            {
                // A connection opened by another engine fails this cast with InvalidCastException,
                // which is logged like any other failure.
                OracleCommand command = new OracleCommand(query, (OracleConnection)connection);
                return command.ExecuteReader();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "OracleConnectionProvider.ExecuteQuery: " + ex.Message, 0);
                return null;
            }
        }

        public void ExecuteNonQueryMethods(IDbConnection connection, string query)
        {
            try
            {
                OracleCommand command = new OracleCommand(query, (OracleConnection)connection);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "OracleConnectionProvider.ExecuteNonQueryMethods: " + ex.Message, 0);
            }
        }

        public void ExecuteNonQueryWithParams(IDbConnection connection, string query, Dictionary<string, object> parameters)
        {
            try
            {
                // Oracle has no '@' parameters: "@Name" is bound as ":Name".
                foreach (string name in parameters.Keys)
                {
                    // Example: key "@Guid" turns "WHERE ea_guid = @Guid" into "WHERE ea_guid =
                    // :Guid". This must happen before the command is built, because the command
                    // takes its text at construction.
                    query = query.Replace(name, ":" + name.TrimStart('@'));
                }
                OracleCommand command = new OracleCommand(query, (OracleConnection)connection);
                // Oracle's client binds by position unless told otherwise, so binding by name lets
                // the ':' names match in any order.
                command.BindByName = true;
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.Add(new OracleParameter(parameter.Key.TrimStart('@'), parameter.Value));
                }
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "OracleConnectionProvider.ExecuteNonQueryWithParams: " + ex.Message, 0);
            }
        }

        public void CloseConnection(IDbConnection connection)
        {
            try
            {
                // A null connection, as returned by a failed open, is skipped.
                connection?.Close();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "OracleConnectionProvider.CloseConnection: " + ex.Message, 0);
            }
        }
    }
}
