/*
 * Implements the database interface with the SQL Server client, matching the Oracle provider call
 * for call. Each method runs inside a try, logs any exception with its own name, and returns null
 * from the two methods that return a value. Parameters are added under their dictionary keys as
 * given, so the keys must match the '@' names written in the SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace BLAM.Core
{
    internal class SqlConnectionProvider : IDatabaseConnection
    {
        private Logger logger;

        // Constructor
        public SqlConnectionProvider(Logger logger)
        {
            this.logger = logger;
        }

        public IDbConnection GetDatabaseConnection(string connectionString)
        {
            try
            {
                SqlConnection connection = new SqlConnection(connectionString);
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "SqlConnectionProvider.GetDatabaseConnection: " + ex.Message, 0);
                return null;
            }
        }

        public IDataReader ExecuteQuery(IDbConnection connection, string query)
        {
            try
            {
                // A connection opened by another engine fails this cast with InvalidCastException,
                // which is caught and logged, giving null.
                SqlCommand command = new SqlCommand(query, (SqlConnection)connection);
                // By default SQL Server allows one open reader per connection, so the caller must
                // close this reader before sending another command on the same connection.
                return command.ExecuteReader();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "SqlConnectionProvider.ExecuteQuery: " + ex.Message, 0);
                return null;
            }
        }

        public void ExecuteNonQueryMethods(IDbConnection connection, string query)
        {
            try
            {
                SqlCommand command = new SqlCommand(query, (SqlConnection)connection);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "SqlConnectionProvider.ExecuteNonQueryMethods: " + ex.Message, 0);
            }
        }

        public void ExecuteNonQueryWithParams(IDbConnection connection, string query, Dictionary<string, object> parameters)
        {
            try
            {
                SqlCommand command = new SqlCommand(query, (SqlConnection)connection);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    // AddWithValue infers the SQL type from each value's .NET type. For example,
                    // key "@Guid" with a string value binds to "@Guid" in the text.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "SqlConnectionProvider.ExecuteNonQueryWithParams: " + ex.Message, 0);
            }
        }

        public void CloseConnection(IDbConnection connection)
        {
            try
            {
                // Null from a failed open is skipped instead of throwing.
                connection?.Close();
            }
            catch (Exception ex)
            {
                logger.log("ERROR", "SqlConnectionProvider.CloseConnection: " + ex.Message, 0);
            }
        }
    }
}
