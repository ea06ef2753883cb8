/*
 * Keeps a SQLite table of device connections: it creates the table, reads back the five newest
 * rows, and inserts or refreshes one row per device type and IP pair. Each method opens its own
 * connection through DBUtil.CreateConnection and holds DBUtil.Lock while it works: the write lock
 * for creating the table and for upserts, the read lock for the query. The lock is released in a
 * finally block. Initialize should run first, because the other two methods assume the table
 * exists. The query and the update log any exception and fall back to the rows already read or to
 * 0, while Initialize lets exceptions reach its caller.
 */
using ConfigApp.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace ConfigApp.Model
{
    /// <summary>
    /// Instances hold only SQL text built from constants. The state they share with other code is
    /// the DBUtil lock and the database that DBUtil.CreateConnection reaches.
    /// </summary>
    public class SQLiteConnectionHistoryTable
    {
        #region Data Member

        // 表名与列名定义
        private const string TABLE_NAME = "ConnectionHistoryTable"; // 表名
        private const string ID_COLUMN = "ID"; // 递增id
        /// <summary>
        /// Stored as an integer. On read it is cast back to DEVICE_TYPE.
        /// </summary>
        private const string DEVICE_TYPE_COLUMN = "DeviceType"; // 设备类型
        private const string DEVICE_NAME_COLUMN = "DeviceName"; // 设备名称
        /// <summary>
        /// DeviceType together with DeviceIP identifies a row for the upsert. A new name or SN at
        /// the same type and IP overwrites the old row, while the same type at another IP adds a
        /// row.
        /// </summary>
        private const string DEVICE_IP_COLUMN = "DeviceIP"; // 设备ip地址
        private const string DEVICE_SN_COLUMN = "DeviceSN"; // SN
        /// <summary>
        /// Holds the caller's long tick value as-is. The query sorts on it descending, so a larger
        /// value counts as more recent.
        /// </summary>
        private const string LAST_CONNECTION_TIME_COLUMN = "LastConnectionTime"; // 上次连接时间

        // 创建表ConnectionHistoryTable, 存储各个接受端设备的连接信息
        private string m_strCreateConnectionHistoryTableCommand = string.Format(
            @"CREATE TABLE IF NOT EXISTS {0} (
                {1} INTEGER PRIMARY KEY,
                {2} INTEGER, 
                {3} TEXT, 
                {4} TEXT, 
                {5} TEXT,
                {6} INTEGER) ", 
            TABLE_NAME,
            ID_COLUMN,
            DEVICE_TYPE_COLUMN,
            DEVICE_NAME_COLUMN,
            DEVICE_IP_COLUMN,
            DEVICE_SN_COLUMN,
            LAST_CONNECTION_TIME_COLUMN
        );

        // 按时间由近及远的顺序排序, 取出最近的5条历史记录
        private string m_strQueryConnectionInfoCommand = string.Format(
            @"SELECT * FROM {0} ORDER BY {1} DESC LIMIT 5", 
            TABLE_NAME, 
            LAST_CONNECTION_TIME_COLUMN);

        // 若设备类型和IP已经存储在数据库中, 则仅更新连接时间
        private string m_strInsertOrReplaceConnectionInfoCommand = string.Format(
            @"INSERT OR REPLACE INTO {0} (
                {1}, {2}, {3}, {4}, {5}, {6}
                ) VALUES ((SELECT {1} FROM {0} WHERE {2} = @{2} AND {4} = @{4}), 
                @{2}, @{3}, @{4}, @{5}, @{6})",
            TABLE_NAME,
            ID_COLUMN,
            DEVICE_TYPE_COLUMN,
            DEVICE_NAME_COLUMN,
            DEVICE_IP_COLUMN,
            DEVICE_SN_COLUMN,
            LAST_CONNECTION_TIME_COLUMN
        );
        #endregion


        #region Public Methods
        // 1.创建SQLite表(初始化)
        public bool Initialize()
        {
            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection dbConnection = DBUtil.CreateConnection())
                {
                    // The command is disposed by hand, and the using block disposes the
                    // connection.
                    dbConnection.Open();
                    SQLiteCommand command = dbConnection.CreateCommand();
                    command.CommandText = this.m_strCreateConnectionHistoryTableCommand;
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
            }
            finally
            {
                DBUtil.Lock.ReleaseWriteLock();
            }

            // Reaching this line means success, so the method can only return true. Failures
            // surface as exceptions, because there is no catch here.
            return true;
        }

        // 2.获取最近的5条连接历史记录
        public List<ConnectionHistoryInfo> GetRecentConnectionList()
        {
            LogUtil.DebugMethodEnter();

            List<ConnectionHistoryInfo> infoList = new List<ConnectionHistoryInfo>();

            try
            {  
                DBUtil.Lock.AcquireReadLock();
                using (SQLiteConnection dbConnection =  DBUtil.CreateConnection())
                {
                    dbConnection.Open();
                    SQLiteCommand command = dbConnection.CreateCommand();
                    // Returns at most five rows, newest first. Older rows stay in the table but
                    // are left out of the result.
                    command.CommandText = m_strQueryConnectionInfoCommand;
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Unlike name, SN and IP, DeviceType and LastConnectionTime are read
                        // without a DBNull check.
                        int deviceType = reader.GetInt32(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_TYPE_COLUMN));
                        // A NULL text column becomes string.Empty, so ConnectionHistoryInfo never
                        // receives null for name, SN or IP.
                        string devicename = reader.IsDBNull(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_NAME_COLUMN)) ? string.Empty
                            : reader.GetString(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_NAME_COLUMN));
                        string deviceSN = reader.IsDBNull(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_SN_COLUMN)) ? string.Empty
                            : reader.GetString(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_SN_COLUMN));
                        string deviceIP = reader.IsDBNull(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_IP_COLUMN)) ? string.Empty
                            : reader.GetString(reader.GetOrdinal(SQLiteConnectionHistoryTable.DEVICE_IP_COLUMN));
                        long lastConnectionTime = reader.GetInt64(reader.GetOrdinal(SQLiteConnectionHistoryTable.LAST_CONNECTION_TIME_COLUMN));

                        // The constructor takes name, IP, SN in that order, which differs from the
                        // column order in the table.
                        ConnectionHistoryInfo info =
                            new ConnectionHistoryInfo((DEVICE_TYPE)deviceType, devicename, deviceIP, deviceSN, lastConnectionTime);

                        infoList.Add(info);
                    }

                    reader.Close();
                    dbConnection.Close();
                }
            }
            catch (Exception exp)
            {
                // An exception partway through reading is logged, and the rows already added are
                // still returned.
                LogUtil.Exception(exp);
            }
            finally
            {
                DBUtil.Lock.ReleaseReadLock();
            }
       
            LogUtil.DebugMethodExit();

            return infoList;

        }

        // 3.更新并添加连接历史记录
        public int UpdateEEDConnectionInfo(string deviceName, string deviceIp, string deviceSN, long timeTicks)
        {
            // The device type written is always DEVICE_TYPE.EEDII. No type parameter is taken.
            LogUtil.DebugMethodEnter();

            int rownum = 0;

            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection dbConnection = DBUtil.CreateConnection())
                {
                    dbConnection.Open();
                    SQLiteCommand command = dbConnection.CreateCommand();
                    // The subquery yields the ID of the row that has the same DeviceType and
                    // DeviceIP, or NULL if there is none. With an existing ID, INSERT OR REPLACE
                    // replaces that row and keeps its ID. With NULL, the INTEGER PRIMARY KEY gets
                    // a new ID and a new row is added. For example, saving the same EEDII IP twice
                    // leaves one row holding the later time.
                    command.CommandText = m_strInsertOrReplaceConnectionInfoCommand;

                    // 对于设备名, SN, IP地址, 使用string参数		
                    command.Parameters.Add(new SQLiteParameter(string.Format("@{0}", DEVICE_TYPE_COLUMN),
                        DEVICE_TYPE.EEDII));
                    // Each parameter name is "@" plus the column name, which matches the
                    // placeholders built into the command text.
                    command.Parameters.Add(new SQLiteParameter(string.Format("@{0}", DEVICE_NAME_COLUMN), deviceName));
                    command.Parameters.Add(new SQLiteParameter(string.Format("@{0}", DEVICE_IP_COLUMN), deviceIp));
                    command.Parameters.Add(new SQLiteParameter(string.Format("@{0}", DEVICE_SN_COLUMN), deviceSN));

                    // 对于时间戳, 使用Int64的参数类型
                    SQLiteParameter param = new SQLiteParameter(
                        string.Format("@{0}", LAST_CONNECTION_TIME_COLUMN), DbType.Int64);
                    param.Value = timeTicks;
                    command.Parameters.Add(param);

                    // 返回更新行的数目
                    rownum = command.ExecuteNonQuery();

                    dbConnection.Close();

                    LogUtil.Debug("{0} update {1} row(s)", TABLE_NAME, rownum);
                }
            }
            catch (Exception exp)
            {
                LogUtil.Exception(exp);
            }
            finally
            {
                DBUtil.Lock.ReleaseWriteLock();
            }

            LogUtil.DebugMethodExit();

            // Returns 0 when an exception is caught before the statement runs.
            return rownum;
        }

        #endregion
    }
}
