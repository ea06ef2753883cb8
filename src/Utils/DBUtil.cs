using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;

namespace ConfigApp.Utils
{
    /// <summary>
    /// Holds the path of the application's database and one reader-writer lock for it.
    /// </summary>
    public static class DBUtil
    {
        public class DBLock
        {
            private ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

            public void AcquireReadLock()
            {
                m_lock.EnterReadLock();
            }

            public void ReleaseReadLock()
            {
                m_lock.ExitReadLock();
            }

            public void AcquireWriteLock()
            {
                m_lock.EnterWriteLock();
            }

            public void ReleaseWriteLock()
            {
                m_lock.ExitWriteLock();
            }
        }

        public static DBLock Lock { get; } = new DBLock();

        /// <summary>
        /// The database file; its folder is made when the first connection is created.
        /// </summary>
        public static string DatabasePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConfigApp", "ConfigApp.db");

        public static SQLiteConnection CreateConnection()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));
            return new SQLiteConnection(string.Format("Data Source={0}", DatabasePath));
        }
    }
}
