// Stand-in for Oracle.ManagedDataAccess.Client: Oracle can't run here, so these classes run the
// given SQL on the SQLite file that the connection string names. Only the members that
// OracleConnectionProvider calls.
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : SqliteConnection
    {
        public OracleConnection(string connectionString) : base(connectionString)
        {
        }
    }

    public class OracleCommand : SqliteCommand
    {
        public OracleCommand(string commandText, OracleConnection connection) : base(commandText, connection)
        {
        }

        // SQLite always binds by name.
        public bool BindByName { get; set; }
    }

    public class OracleParameter : SqliteParameter
    {
        // Oracle's bind variables are written ":name" in the SQL.
        public OracleParameter(string parameterName, object value) : base(":" + parameterName, value)
        {
        }
    }
}
