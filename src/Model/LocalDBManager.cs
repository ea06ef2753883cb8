/*
 * Stores app settings and serves connection and search history from a local SQLite database. Every
 * table operation opens its own connection and holds DBUtil's shared read or write lock for its
 * duration, so reads can overlap while writes are exclusive. DBManager is a lazily created
 * singleton whose private constructor creates or verifies all three tables before the first query
 * made through Instance. Its update methods write first, then re-read the whole list and raise a
 * change event carrying that list.
 */
using ConfigApp.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace ConfigApp.Model
{
    public class ConnectionHistoryDBChangedArgs : EventArgs
    {
        public List<ConnectionHistoryInfo> HistoryInfo { get; set; }  //已完成轉換可讀格式；

        public ConnectionHistoryDBChangedArgs(List<ConnectionHistoryInfo> historyInfo)
        {
            HistoryInfo = historyInfo;
        }
    }

    public class SearchedInfoDBChangedArgs
    {
        public List<string> SearchedInfo { get; set; }  //已完成轉換可讀格式；

        public SearchedInfoDBChangedArgs(List<string> searchedInfo)
        {
            SearchedInfo = searchedInfo;
        }
    }

    /// <summary>
    /// Key/value settings table; Key is UNIQUE, so each setting occupies at most one row and a
    /// lookup returns at most one value.
    /// </summary>
    public class SQLiteConfigTable
    {
        private const string TABLE_NAME = "ConfigTable";
        private const string ID_COLUMN = "ID";                                            //TargetID
        private const string KEY_COLUMN = "Key";                                          //Key
        private const string VALUE_COLUMN = "Value";                                      //Value

        /// <summary>
        /// IF NOT EXISTS lets this run at every start-up without error; an existing table and its
        /// rows are left untouched.
        /// </summary>
        private string m_strCreateConfigTableCommand = string.Format(
            @"CREATE TABLE IF NOT EXISTS {0} (
                {1} INTEGER PRIMARY KEY,
                {2} TEXT UNIQUE, 
                {3} TEXT) ", TABLE_NAME, ID_COLUMN, KEY_COLUMN, VALUE_COLUMN);

        /// <summary>
        /// OR IGNORE turns a duplicate Key into a no-op, so inserting a default never overwrites a
        /// value already stored.
        /// </summary>
        private string m_strInsertConfigInfoCommand = string.Format(
            @"INSERT OR IGNORE INTO {0} (
                {1}, {2}
                ) VALUES (
                @{1}, @{2})", TABLE_NAME, KEY_COLUMN, VALUE_COLUMN);

        private string m_strQuerySpecificConfigCommand = string.Format(
            @"SELECT {2} FROM {0} WHERE {1} = @{1}", TABLE_NAME, KEY_COLUMN, VALUE_COLUMN);

        /// <summary>
        /// Note the argument order: here {1} is the Value column and {2} the Key column, unlike the
        /// other commands.
        /// </summary>
        private string m_strUpdateConfigInfoCommand = string.Format(
            @"UPDATE {0} SET 
                                            {1}=@{1}
                                            WHERE {2}=@{2}", TABLE_NAME, VALUE_COLUMN, KEY_COLUMN);

        /// <summary>
        /// Returns true whenever it completes; database errors propagate as exceptions after the
        /// write lock is released.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection conn = DBUtil.CreateConnection())
                {
                    conn.Open();
                    SQLiteCommand command = conn.CreateCommand();
                    command.CommandText = m_strCreateConfigTableCommand;
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
            }
            finally
            {
                DBUtil.Lock.ReleaseWriteLock();
            }

            // Called outside the try block; InsertConfig acquires and releases the write lock on
            // its own.
            InitializeDefaultConfig();

            return true;
        }

        /// <summary>
        /// Seeds defaults through INSERT OR IGNORE on every start-up. If ShowAlterationDeviceDialog
        /// is already stored as "false", the insert affects 0 rows and "false" is kept.
        /// </summary>
        private void InitializeDefaultConfig()
        {
            //Alteration dialog control
            InsertConfig("ShowAlterationDeviceDialog", "true");
        }

        /// <summary>
        /// Returns the number of rows inserted: 1 for a new key, 0 when the key already exists.
        /// </summary>
        private int InsertConfig(string key, string value)
        {
            int result = 0;

            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection conn = DBUtil.CreateConnection())
                {
                    conn.Open();
                    SQLiteCommand command = conn.CreateCommand();

                    command.CommandText = m_strInsertConfigInfoCommand;
                    // Parameter names are built from the same column constants as the command
                    // text, so the @Key and @Value placeholders stay matched.
                    command.Parameters.Add(new SQLiteParameter(String.Format("@{0}", KEY_COLUMN), key));
                    command.Parameters.Add(new SQLiteParameter(String.Format("@{0}", VALUE_COLUMN), value));

                    result = command.ExecuteNonQuery();

                    conn.Close();
                    LogUtil.Debug("{0} insert {1} rows", TABLE_NAME, result);
                }
            }
            finally
            {
                DBUtil.Lock.ReleaseWriteLock();
            }

            return result;
        }

        /// <summary>
        /// Returns defaultValue when no row matches the key.
        /// </summary>
        public string GetConfigValueByKey(String key, string defaultValue)
        {
            string result = defaultValue;

            try
            {
                DBUtil.Lock.AcquireReadLock();
                using (SQLiteConnection conn = DBUtil.CreateConnection())
                {
                    conn.Open();
                    SQLiteCommand command = conn.CreateCommand();

                    command.CommandText = m_strQuerySpecificConfigCommand;
                    command.Parameters.Add(new SQLiteParameter(string.Format("@{0}", KEY_COLUMN), key));
                    // ExecuteScalar gives null when there is no row, and "as string" also yields
                    // null for a NULL or non-text value, so both cases fall back to defaultValue.
                    result = command.ExecuteScalar() as string ?? defaultValue;

                    conn.Close();
                }
            }
            finally
            {
                DBUtil.Lock.ReleaseReadLock();
            }

            return result;
        }

        /// <summary>
        /// Updates an existing key only; a key that was never inserted is not created, and the
        /// method returns 0 rows.
        /// </summary>
        public int UpdateConfig(string key, string value)
        {
            int result = 0;

            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection conn = DBUtil.CreateConnection())
                {
                    conn.Open();
                    SQLiteCommand command = conn.CreateCommand();

                    command.CommandText = m_strUpdateConfigInfoCommand;
                    command.Parameters.Add(new SQLiteParameter(String.Format("@{0}", VALUE_COLUMN), value));
                    command.Parameters.Add(new SQLiteParameter(String.Format("@{0}", KEY_COLUMN), key));

                    result = command.ExecuteNonQuery();

                    conn.Close();
                    LogUtil.Debug("{0} update {1} rows", TABLE_NAME, result);
                }
            }
            finally
            {
                DBUtil.Lock.ReleaseWriteLock();
            }

            return result;
        }

    }

    public class DBManager
    {
        private static DBManager instance;

        private SQLiteConfigTable m_configTable = new SQLiteConfigTable();
        private SQLiteConnectionHistoryTable m_connectionHistoryTable = new SQLiteConnectionHistoryTable();
        private SQLiteSearchedInfoTable m_searchedInfoTable = new SQLiteSearchedInfoTable();

        public event EventHandler<ConnectionHistoryDBChangedArgs> ConnectionHistoryDBChanged;
        public event EventHandler<SearchedInfoDBChangedArgs> SearchedInfoDBChanged;

        /// <summary>
        /// Creating the tables here means the first access to Instance does database I/O and throws
        /// if the config table cannot be created.
        /// </summary>
        private DBManager()
        {
            m_configTable.Initialize();
            m_connectionHistoryTable.Initialize();
            m_searchedInfoTable.Initialize();
        }

        public static DBManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DBManager();
                }
                return instance;
            }
        }

        public List<ConnectionHistoryInfo> GetConnectionHistoryInfo()
        {
            return m_connectionHistoryTable.GetRecentConnectionList();
        }

        public List<string> GetSearchedInfo()
        {
            return m_searchedInfoTable.GetSearchedInfoList();
        }

        public string GetConfigValueByKey(string key, string defaultValue)
        {
            return m_configTable.GetConfigValueByKey(key, defaultValue);
        }

        public int UpdateConfig(string key, string value)
        {
            return m_configTable.UpdateConfig(key, value);
        }

        /// <summary>
        /// The event fires after the write whatever row count it returned, and carries the full
        /// history re-read from the table rather than just the changed entry.
        /// </summary>
        public int UpdateEEDConnectionInfo(string deviceName, string deviceIp, string deviceSN, long timeTicks)
        {
            int result = m_connectionHistoryTable.UpdateEEDConnectionInfo(deviceName, deviceIp, deviceSN, timeTicks);
            if (ConnectionHistoryDBChanged != null)
            {
                ConnectionHistoryDBChanged(this, new ConnectionHistoryDBChangedArgs(GetConnectionHistoryInfo()));
            }
            return result;
        }

        /// <summary>
        /// Same write-then-notify order as UpdateEEDConnectionInfo; handlers receive the complete
        /// reloaded search list.
        /// </summary>
        public int UpdateSearchedInfo(string searchedInfo, long timeTicks)
        {
            int result = m_searchedInfoTable.UpdateSearchedInfo(searchedInfo, timeTicks);
            if (SearchedInfoDBChanged != null)
            {
                SearchedInfoDBChanged(this, new SearchedInfoDBChangedArgs(GetSearchedInfo()));
            }
            return result;
        }
    }
}
