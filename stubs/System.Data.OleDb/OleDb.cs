// STAND-IN for the System.Data.OleDb members that DOServer's dbAccess calls, compiled into
// DOServer itself: the Jet (.mdb) database it opens can't be had on this platform, and Mono's OleDb
// is not implemented. The work is handed on to SQLite (stubs/Sqlite/SqliteBridge.cs).
// The file opened is the Data Source's file name (NHTran.mdb, a SQLite file made from NHTran.sql)
// in the folder that the environment variable DOSERVER_DB_FOLDER names, or in the working folder
// where it is unset: the code's drive path does not exist here. ? marks bind by position.
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Stubs.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        private readonly string connectionString;
        internal SqliteConnection Sqlite;

        public OleDbConnection(string ConnectionString)
        {
            connectionString = ConnectionString;
        }

        public void Open()
        {
            string[] parts = SqliteBridge.DataSource(connectionString).Split('\\', '/');
            string folder = Environment.GetEnvironmentVariable("DOSERVER_DB_FOLDER");
            Sqlite = SqliteBridge.Open(Path.Combine(string.IsNullOrEmpty(folder) ? "." : folder, parts[parts.Length - 1]));
        }

        public void Close()
        {
            if (Sqlite != null)
                Sqlite.Dispose();
            Sqlite = null;
        }
    }

    public class OleDbParameter
    {
        public string ParameterName;
        public object Value;

        public OleDbParameter(string Name, object Value)
        {
            ParameterName = Name;
            this.Value = Value;
        }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public new OleDbParameter Add(OleDbParameter Parameter)
        {
            base.Add(Parameter);
            return Parameter;
        }

        public OleDbParameter AddWithValue(string Name, object Value)
        {
            return Add(new OleDbParameter(Name, Value));
        }
    }

    public class OleDbCommand
    {
        public OleDbConnection Connection;
        public string CommandText = "";
        public readonly OleDbParameterCollection Parameters = new OleDbParameterCollection();

        internal SqliteCommand ToSqlite()
        {
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            foreach (OleDbParameter p in Parameters)
                values.Add(new KeyValuePair<string, object>(p.ParameterName, p.Value));
            return SqliteBridge.Command(Connection == null ? null : Connection.Sqlite, CommandText, values, true);
        }

        public object ExecuteScalar()
        {
            return SqliteBridge.ExecuteScalar(ToSqlite());
        }

        public int ExecuteNonQuery()
        {
            return SqliteBridge.ExecuteNonQuery(ToSqlite());
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand selectCommand;

        public OleDbDataAdapter(OleDbCommand SelectCommand)
        {
            selectCommand = SelectCommand;
        }

        // Runs the command's text and parameters as they stand at the time of the call.
        public int Fill(DataSet DataSet, string SrcTable)
        {
            return SqliteBridge.Fill(selectCommand.ToSqlite(), DataSet, SrcTable);
        }
    }
}
