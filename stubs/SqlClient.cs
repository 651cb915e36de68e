// Stand-in for Microsoft.Data.SqlClient: SQL Server can't run here, so these classes run the
// given SQL on the SQLite file that the connection string names. Only the members that
// SqlConnectionProvider calls.
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString) : base(connectionString)
        {
        }
    }

    public class SqlCommand : SqliteCommand
    {
        public SqlCommand(string commandText, SqlConnection connection) : base(commandText, connection)
        {
        }

        // SQL Server's client refuses a command without text, where SQLite returns an empty reader.
        public new SqliteDataReader ExecuteReader()
        {
            if (string.IsNullOrEmpty(CommandText))
            {
                throw new System.InvalidOperationException("SqlCommand: the command has no text");
            }
            return base.ExecuteReader();
        }
    }
}
