using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

using Jalvivik.Common;

namespace Jalvivik.DAL
{
    /// <summary>
    /// The one gateway of the DAL to a local SQLite database file. Each call opens its own
    /// connection and closes it again, so an instance only remembers the file it works on.
    /// Parameters come as name/value pairs and are bound by name; a name that appears twice
    /// takes the last value given.
    /// </summary>
    public class SQLiteDatabase
    {
        #region Member variables
        /// <summary>
        /// One lock serves both the one-time provider setup and file creation. Monitor locks are
        /// reentrant, so the constructor's InitProvider call made inside CreateIfMissing's lock
        /// does not deadlock.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Volatile, so a thread that sees true on the unlocked read also sees the finished
        /// Batteries.Init.
        /// </summary>
        private static volatile bool _providerReady = false;

        private readonly string _dbFilePath;
        private readonly string _connectionString;
        #endregion

        public SQLiteDatabase(string dbFilePath)
        {
            InitProvider();
            // The path is converted before it goes into the connection string, so the path used in
            // log messages and the file SQLite opens are the same string.
            _dbFilePath = dbFilePath = LocalPath(dbFilePath);
            // No pooling: a pooled connection would keep a deleted file open and go on writing
            // into it, while CreateIfMissing makes a new one.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = dbFilePath, Pooling = false }.ToString();
        }

        #region Public functions
        /// <summary>
        /// Creates the database file with the schema of its kind (DatabaseSchema) when the file is
        /// missing. Returns true when the file is there afterwards. A file name with no known
        /// schema is not created.
        /// </summary>
        public static bool CreateIfMissing(string dbFilePath)
        {
            // An empty path returns false without logging anything.
            if (string.IsNullOrEmpty(dbFilePath))
            {
                return false;
            }
            dbFilePath = LocalPath(dbFilePath);
            // Checked before the lock so that an existing file costs no locking. It is checked
            // again inside the lock because another thread may create the file in between.
            if (File.Exists(dbFilePath))
            {
                return true;
            }
            try
            {
                string schema = DatabaseSchema.ForFile(dbFilePath);
                if (string.IsNullOrEmpty(schema))
                {
                    return false;
                }
                // The lock only orders callers inside this process. Another process creating the
                // same file is not held back.
                lock (_initLock)
                {
                    if (File.Exists(dbFilePath))
                    {
                        return true;
                    }
                    string folder = Path.GetDirectoryName(dbFilePath);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        // CreateDirectory makes every missing level and does nothing when the
                        // folder already exists.
                        Directory.CreateDirectory(folder);
                    }
                    Logger.Instance.Trace("SQLiteDatabase - creating " + dbFilePath);
                    // ExecuteNonQueryWithParams logs and returns null instead of throwing, so
                    // success is judged by whether the file exists afterwards. The whole schema is
                    // sent as one command text.
                    new SQLiteDatabase(dbFilePath).ExecuteNonQueryWithParams(schema, null);
                }
                return File.Exists(dbFilePath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SQLiteDatabase CreateIfMissing Error - " + dbFilePath + ", " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs a query and returns all its rows, or null on failure. Columns keep the names the
        /// query gives them and hold the values as SQLite returns them (long, double, string,
        /// byte[] or DBNull).
        /// </summary>
        public DataTable GetDataTable(string sql, List<KeyValuePair<string, string>> args)
        {
            try
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = CreateCommand(connection, sql, args))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    DataTable table = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        // A name used twice in one select (e.g. "SELECT *, Time") gets its index
                        // appended; the callers read such columns by position.
                        if (string.IsNullOrEmpty(name) || table.Columns.Contains(name))
                        {
                            name = name + "_" + i;
                        }
                        // Columns are typed object because a SQLite column can hold a different
                        // type in each row.
                        table.Columns.Add(name, typeof(object));
                    }
                    // One buffer serves every row, because Rows.Add builds a new row from the
                    // array's values.
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        // A NULL in the database arrives as DBNull.Value.
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                    return table;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SQLiteDatabase GetDataTable Error - " + _dbFilePath + ", " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Runs insert, update, delete or schema statements. Returns the number of rows changed,
        /// or null on failure.
        /// </summary>
        public int? ExecuteNonQueryWithParams(string sql, List<KeyValuePair<string, string>> args)
        {
            try
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = CreateCommand(connection, sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SQLiteDatabase ExecuteNonQueryWithParams Error - " + _dbFilePath + ", " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the first column of the first row as text. defaultValue is returned when there
        /// is no row, the value is NULL, or the query fails.
        /// </summary>
        public string ExecuteScalar(string sql, List<KeyValuePair<string, string>> args, string defaultValue)
        {
            try
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = CreateCommand(connection, sql, args))
                {
                    object value = command.ExecuteScalar();
                    // A null value means there was no row, and DBNull means the value is NULL.
                    if (value == null || value == DBNull.Value)
                    {
                        return defaultValue;
                    }
                    // InvariantCulture keeps a double such as 1.5 as "1.5", even where the decimal
                    // separator is a comma.
                    return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SQLiteDatabase ExecuteScalar Error - " + _dbFilePath + ", " + ex.Message);
            }
            return defaultValue;
        }
        #endregion

        #region Private functions
        /// <summary>
        /// The DAL's paths are written with '\' ("Databases\AmReports.db"). Off Windows the native
        /// library would take it as part of a file name while Mono's own file calls (MONO_IOMAP)
        /// map it to a folder, so both sides are given the path with the local separator.
        /// </summary>
        private static string LocalPath(string dbFilePath)
        {
            // For example, "Databases\AmReports.db" becomes "Databases/AmReports.db" on Linux and
            // is left unchanged on Windows.
            return Path.DirectorySeparatorChar == '\\' ? dbFilePath : dbFilePath.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The bundle picks the SQLite library of the machine; it is set up once per process.
        /// </summary>
        private static void InitProvider()
        {
            if (_providerReady)
            {
                return;
            }
            lock (_initLock)
            {
                if (!_providerReady)
                {
                    // This must run before the first connection is opened. The flag is set only
                    // after Init returns, so if Init throws, the next constructor tries again.
                    SQLitePCL.Batteries.Init();
                    _providerReady = true;
                }
            }
        }

        private SqliteConnection Open()
        {
            // Every call gets a fresh connection, and the callers' using blocks close it, so no
            // connection outlives a call.
            SqliteConnection connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, List<KeyValuePair<string, string>> args)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            if (args != null)
            {
                foreach (KeyValuePair<string, string> arg in args)
                {
                    // A null value is bound as DBNull, which is SQL NULL. Every other value is
                    // bound as text.
                    object value = (object)arg.Value ?? DBNull.Value;
                    if (command.Parameters.Contains(arg.Key))
                    {
                        command.Parameters[arg.Key].Value = value;
                    }
                    else
                    {
                        command.Parameters.AddWithValue(arg.Key, value);
                    }
                }
            }
            return command;
        }
        #endregion
    }
}
