/*
 * Stores past search strings in SQLite so the search box can offer them as autocomplete choices.
 * It can create the table, list every stored string newest first, and insert a string or refresh
 * its time. It uses the same pattern as the connection history table: a fresh connection per call,
 * the DBUtil read lock for listing and the write lock for create and upsert, released in finally.
 * Initialize must run before the other methods.
 */
using ConfigApp.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;


namespace ConfigApp.Model
{
    public class SQLiteSearchedInfoTable
    {
        // 表名与列名定义
        private const string TABLE_NAME = "SearchedInfoTable"; // 表名
        private const string ID_COLUMN = "ID"; // 递增id
        private const string SEARCHED_INFO_COLUMN = "SearchedInfo"; // 搜索信息
        /// <summary>
        /// A long tick value from the caller. Larger values sort as newer.
        /// </summary>
        private const string LAST_SEARCH_TIME_COLUMN = "LastSearchTime"; // 上次搜索时间

        // 创建表SearchedInfoTable, 存储搜索过的信息, 搜索输入框自动补全的备选项就是从该表中获取的. 
        private string m_strCreateSearchedInfoTableCommand = string.Format(
            @"CREATE TABLE IF NOT EXISTS {0} (
                {1} INTEGER PRIMARY KEY,
                {2} TEXT, 
                {3} INTEGER) ",
            TABLE_NAME,
            ID_COLUMN,
            SEARCHED_INFO_COLUMN,
            LAST_SEARCH_TIME_COLUMN
        );
        // 按时间由近及远的顺序排序
        private string m_strQuerySearchedInfoCommand = string.Format(
            @"SELECT * FROM {0} ORDER BY {1} DESC", 
            TABLE_NAME, 
            LAST_SEARCH_TIME_COLUMN);

        // 若相同的搜索信息已经存储在数据库中, 则仅更新搜索时间
        private string m_strInsertOrReplaceSearchedInfoCommand = string.Format(
            @"INSERT OR REPLACE INTO {0} (
                {1}, {2}, {3}
                ) VALUES ((SELECT {1} FROM {0} WHERE {2} = @{2}), 
                @{2}, @{3})",
            TABLE_NAME,
            ID_COLUMN,
            SEARCHED_INFO_COLUMN,
            LAST_SEARCH_TIME_COLUMN
        );

        // 1.创建SQLite表(初始化)
        public bool Initialize()
        {
            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection dbConnection = DBUtil.CreateConnection())
                {
                    dbConnection.Open();
                    SQLiteCommand command = dbConnection.CreateCommand();
                    command.CommandText = this.m_strCreateSearchedInfoTableCommand;
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
            }
            finally
            {
                DBUtil.Lock.ReleaseWriteLock();
            }

            return true;
        }

        // 2.获取已经搜索过的内容
        public List<string> GetSearchedInfoList()
        {
            LogUtil.DebugMethodEnter();
            // Maps each search string to its time. The keys become the returned list.
            Dictionary<string, long> dict = new Dictionary<string, long>();

            try
            {
                DBUtil.Lock.AcquireReadLock();
                using (SQLiteConnection dbConnection =  DBUtil.CreateConnection())
                {
                    dbConnection.Open();
                    SQLiteCommand command = dbConnection.CreateCommand();
                    command.CommandText = m_strQuerySearchedInfoCommand;
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Read without a DBNull check.
                        var info = reader.GetString(reader.GetOrdinal(SQLiteSearchedInfoTable.SEARCHED_INFO_COLUMN));
                        long lastSearchTime = reader.GetInt64(reader.GetOrdinal(SQLiteSearchedInfoTable.LAST_SEARCH_TIME_COLUMN));

                        // Dictionary.Add throws on a repeated string. The upsert keeps one row per
                        // exact text, so that case should not arise from this class. If it does,
                        // the catch logs it, and the strings read before the repeat are still
                        // returned.
                        dict.Add(info, lastSearchTime);
                    }

                    reader.Close();
                    dbConnection.Close();

                    // 按时间降序排序
                    List<KeyValuePair<string, long>> list = dict.ToList();
                    // Comparing pair2 with pair1 orders by time descending. For example, times 30,
                    // 10, 20 become 30, 20, 10. The query already sorts this way, so this step
                    // restates that order.
                    list.Sort(delegate (KeyValuePair<string, long> pair1, KeyValuePair<string, long> pair2) {
                        return pair2.Value.CompareTo(pair1.Value);
                    });

                    // 更新字典
                    dict = list.ToDictionary(pair => pair.Key, pair => pair.Value);
                }
            }
            catch (Exception exp)
            {
                LogUtil.Exception(exp);
            }
            finally
            {
                DBUtil.Lock.ReleaseReadLock();
            }
        
            LogUtil.DebugMethodExit();

            // With an empty table, or an error before the first row, this is an empty list.
            return new List<string>(dict.Keys);

        }

        // 3. 更新已经搜索过的内容
        public int UpdateSearchedInfo(string searchedInfo, long timeTicks)
        {
            LogUtil.DebugMethodEnter();

            int rownum = 0;

            try
            {
                DBUtil.Lock.AcquireWriteLock();
                using (SQLiteConnection dbConnection = DBUtil.CreateConnection())
                {
                    dbConnection.Open();
                    SQLiteCommand command = dbConnection.CreateCommand();
                    // The subquery finds an existing ID by exact text, using SQLite's default
                    // case-sensitive comparison. So "abc" and "ABC" become two rows, while a
                    // repeated "abc" only gets its time replaced.
                    command.CommandText = m_strInsertOrReplaceSearchedInfoCommand;

                    // 对于搜索信息, 使用string参数		
                    command.Parameters.Add(new SQLiteParameter(string.Format("@{0}", SEARCHED_INFO_COLUMN), searchedInfo));

                    // 对于时间戳, 使用Int64的参数类型
                    SQLiteParameter param = new SQLiteParameter(
                        string.Format("@{0}", LAST_SEARCH_TIME_COLUMN), DbType.Int64);
                    // Stored as Int64, so ordering compares numbers rather than text.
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



    }


}
