// STAND-IN, not a real database provider: the one piece of code that the SQL Server Compact and
// the OleDb (Jet) stand-ins in stubs/ share. It runs their SQL on a SQLite file through
// Mono.Data.Sqlite (Mono's own assembly, over the system's libsqlite3).
// - The file must exist. A path with backslashes opens the file that MONO_IOMAP=all maps it to,
//   because Path.GetFullPath does that mapping under Mono.
// - A connection string's password is not used: SQLite here has no encryption.
// - information_schema.tables (TABLE_NAME) and information_schema.COLUMNS (TABLE_NAME,
//   COLUMN_NAME) answer from the file's own tables: an in-memory database attached under that
//   name, filled from the file's catalog when the connection opens.
// - An integer comes back as Int32, as SQL Server's and Jet's int do, unless its column is
//   declared bigint.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace Stubs.Sqlite
{
    internal static class SqliteBridge
    {
        private const string InformationSchema =
            "ATTACH DATABASE ':memory:' AS information_schema;" +
            "CREATE TABLE information_schema.tables (TABLE_NAME TEXT);" +
            "CREATE TABLE information_schema.columns (TABLE_NAME TEXT, COLUMN_NAME TEXT);" +
            "INSERT INTO information_schema.tables SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';" +
            "INSERT INTO information_schema.columns SELECT m.name, p.name FROM main.sqlite_master m, pragma_table_info(m.name) p " +
            "WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%' ORDER BY m.name, p.cid;";

        // The Data Source of a connection string, quotes removed.
        public static string DataSource(string ConnectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object value;
            return builder.TryGetValue("Data Source", out value) ? value.ToString() : "";
        }

        public static SqliteConnection Open(string FilePath)
        {
            SqliteConnection conn = new SqliteConnection("Data Source=" + Path.GetFullPath(FilePath) + ";FailIfMissing=True");
            conn.Open();
            using (SqliteCommand cmd = new SqliteCommand(InformationSchema, conn))
                cmd.ExecuteNonQuery();
            return conn;
        }

        // Named parameters bind by name (@ImageData); with ByPosition they fill the ? marks in order.
        public static SqliteCommand Command(SqliteConnection Conn, string Sql, IEnumerable<KeyValuePair<string, object>> Parameters, bool ByPosition)
        {
            if (Conn == null)
                throw new InvalidOperationException("The connection is not open.");
            SqliteCommand cmd = new SqliteCommand(Sql, Conn);
            foreach (KeyValuePair<string, object> p in Parameters)
            {
                SqliteParameter param = ByPosition ? new SqliteParameter() : new SqliteParameter(p.Key);
                param.Value = p.Value ?? DBNull.Value;
                cmd.Parameters.Add(param);
            }
            return cmd;
        }

        public static object ExecuteScalar(SqliteCommand Cmd)
        {
            using (Cmd)
            using (SqliteDataReader reader = Cmd.ExecuteReader())
                return reader.Read() ? Value(reader, 0) : null;
        }

        public static int ExecuteNonQuery(SqliteCommand Cmd)
        {
            using (Cmd)
                return Cmd.ExecuteNonQuery();
        }

        public static int Fill(SqliteCommand Cmd, DataSet Data, string TableName)
        {
            using (Cmd)
            using (SqliteDataReader reader = Cmd.ExecuteReader())
            {
                DataTable table = Data.Tables.Contains(TableName) ? Data.Tables[TableName] : Data.Tables.Add(TableName);
                for (int i = 0; i < reader.FieldCount; i++)
                    if (!table.Columns.Contains(reader.GetName(i)))
                        table.Columns.Add(reader.GetName(i), typeof(object));
                int count = 0;
                while (reader.Read())
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = Value(reader, i);
                    table.Rows.Add(row);
                    count++;
                }
                return count;
            }
        }

        private static object Value(SqliteDataReader Reader, int Index)
        {
            object value = Reader.GetValue(Index);
            if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue
                && Reader.GetDataTypeName(Index).ToLowerInvariant() != "bigint")
                return (int)(long)value;
            return value;
        }
    }
}
