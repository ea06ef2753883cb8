/*
 * Appends leveled lines, each stamped to the millisecond, to ConfigApp.log in the database file's
 * folder. Every public method formats its text and passes it to Write. Write serializes appends
 * under one lock and swallows any failure of the append.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ConfigApp.Utils
{
    /// <summary>
    /// Writes timestamped lines to ConfigApp.log beside the database file.
    /// </summary>
    public static class LogUtil
    {
        /// <summary>
        /// One process-wide lock, so that concurrent callers never interleave or collide on the
        /// file append.
        /// </summary>
        private static object m_locker = new object();

        /// <summary>
        /// The args go through string.Format, so a literal brace in format must be doubled ("{{");
        /// a bad format throws here, before Write's catch.
        /// </summary>
        public static void Debug(string format, params object[] args)
        {
            Write("DEBUG", string.Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public static void Exception(Exception ex)
        {
            Write("EXCEPTION", ex.ToString());
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a call from a method named Start
        /// writes "Start enter".
        /// </summary>
        public static void DebugMethodEnter([CallerMemberName] string method = "")
        {
            Write("DEBUG", string.Format("{0} enter", method));
        }

        public static void DebugMethodExit([CallerMemberName] string method = "")
        {
            Write("DEBUG", string.Format("{0} exit", method));
        }

        private static void Write(string level, string message)
        {
            try
            {
                // The folder is read from DBUtil.DatabasePath on every write, so setting that path
                // also moves the log.
                string folder = Path.GetDirectoryName(DBUtil.DatabasePath);
                lock (m_locker)
                {
                    // This runs on every write because a line may be logged before
                    // DBUtil.CreateConnection has made the folder.
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "ConfigApp.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                        DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch (System.Exception)
            {
                // A log line that can't be written is dropped.
            }
        }
    }
}
