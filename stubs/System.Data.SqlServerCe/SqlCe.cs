// STAND-IN for SQL Server Compact (System.Data.SqlServerCe), which is not served for this
// platform. It holds only the members that DatabaseSp1.dbSqlCe calls and hands the work on to
// SQLite (stubs/Sqlite/SqliteBridge.cs): the Data Source file is a SQLite file, a path with
// backslashes opens the file that MONO_IOMAP=all maps it to, and the password is not used, since
// SQLite here has no encryption.
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using Stubs.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection
    {
        private readonly string connectionString;
        internal SqliteConnection Sqlite;

        public SqlCeConnection(string ConnectionString)
        {
            connectionString = ConnectionString;
        }

        public void Open()
        {
            Sqlite = SqliteBridge.Open(SqliteBridge.DataSource(connectionString));
        }

        public void Close()
        {
            if (Sqlite != null)
                Sqlite.Dispose();
            Sqlite = null;
        }
    }

    public class SqlCeParameter
    {
        public string ParameterName;
        public SqlDbType SqlDbType;
        public object Value;

        public SqlCeParameter(string ParameterName, SqlDbType DbType)
        {
            this.ParameterName = ParameterName;
            SqlDbType = DbType;
        }
    }

    public class SqlCeParameterCollection : List<SqlCeParameter>
    {
        public new SqlCeParameter Add(SqlCeParameter Parameter)
        {
            base.Add(Parameter);
            return Parameter;
        }
    }

    public class SqlCeCommand
    {
        public SqlCeConnection Connection;
        public string CommandText = "";
        public readonly SqlCeParameterCollection Parameters = new SqlCeParameterCollection();

        internal SqliteCommand ToSqlite()
        {
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            foreach (SqlCeParameter p in Parameters)
                values.Add(new KeyValuePair<string, object>(p.ParameterName, p.Value));
            return SqliteBridge.Command(Connection == null ? null : Connection.Sqlite, CommandText, values, false);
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

    public class SqlCeDataAdapter
    {
        private readonly SqlCeCommand selectCommand;

        public SqlCeDataAdapter(SqlCeCommand SelectCommand)
        {
            selectCommand = SelectCommand;
        }

        // Runs the command's text as it stands at the time of the call.
        public int Fill(DataSet DataSet, string SrcTable)
        {
            return SqliteBridge.Fill(selectCommand.ToSqlite(), DataSet, SrcTable);
        }
    }
}
