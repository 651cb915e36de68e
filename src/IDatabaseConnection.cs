using System.Collections.Generic;
using System.Data;

namespace BLAM.Core
{
    /// <summary>
    /// One implementation per database engine. Calls that return a value return null when they
    /// fail, after logging the error.
    /// </summary>
    public interface IDatabaseConnection
    {
        IDbConnection GetDatabaseConnection(string connectionString);
        IDataReader ExecuteQuery(IDbConnection connection, string query);
        void ExecuteNonQueryMethods(IDbConnection connection, string query);
        void ExecuteNonQueryWithParams(IDbConnection connection, string query, Dictionary<string, object> parameters);
        void CloseConnection(IDbConnection connection);
    }
}
