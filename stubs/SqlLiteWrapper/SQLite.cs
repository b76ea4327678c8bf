// STAND-IN (not part of the product): the members of the SQLite wrapper that DBConfig calls,
// handing on to Mono.Data.Sqlite (Debian libmono-sqlite4.0-cil). Opening a file that does not
// exist fails, as the wrapper would, rather than creating an empty database.
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlLiteWrapper
{
    public class SQLite
    {
        private SqliteConnection connection;

        public bool IsDbOpen()
        {
            return connection != null && connection.State == ConnectionState.Open;
        }

        public void OpenDatabase(string path)
        {
            // The native library does not see MONO_IOMAP, so '\' separators are turned into '/'.
            if (Path.DirectorySeparatorChar == '/')
                path = path.Replace('\\', '/');
            if (!File.Exists(path))
                throw new FileNotFoundException("Database not found", path);
            CloseDatabase();
            connection = new SqliteConnection("Data Source=" + path + ";Version=3;FailIfMissing=True");
            connection.Open();
        }

        public void CloseDatabase()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }

        /// <summary>
        /// The rows of any statement as a table of the reader's column names and types.
        /// </summary>
        public DataTable ExecuteQuery(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        public int ExecuteNonQuery(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
                return command.ExecuteNonQuery();
        }
    }
}
