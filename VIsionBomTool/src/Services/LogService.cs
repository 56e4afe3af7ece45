/*
 * Appends timestamped lines to one log file per local day under the data directory. It serialises
 * writers with one lock and swallows any failure while writing. CleanupOldLogs deletes the daily
 * files by their last write time.
 */
using System;
using System.IO;
using System.Text;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// 最小化的文件日志。
    ///
    /// 写日志本身出错时不抛异常，不能因为日志导致闪退。
    /// </summary>
    public static class LogService
    {
        /// <summary>
        /// Serialises writers within this process so concurrent appends don't interleave. The
        /// directory is created inside the lock on each write.
        /// </summary>
        private static readonly object Gate = new object();

        public static string LogDirectory
        {
            get
            {
                return Path.Combine(ConfigService.DataDirectory, "logs");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception exception = null)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // The file name uses the local date, so entries written after midnight go into
                    // the next day's file.
                    string path = Path.Combine(LogDirectory, "visionbom-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    var builder = new StringBuilder();
                    builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                           .Append(" [").Append(level).Append("] ")
                           .Append(message ?? string.Empty);
                    if (exception != null)
                    {
                        builder.AppendLine();
                        // The exception is written through its ToString, which puts its type,
                        // message and stack trace on the following lines.
                        builder.Append(exception);
                    }
                    builder.AppendLine();
                    File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // 日志是诊断手段，不能反过来把应用带崩。
            }
        }

        /// <summary>保留最近 14 天的日志，避免无限增长。</summary>
        public static void CleanupOldLogs(int keepDays = 14)
        {
            try
            {
                if (!Directory.Exists(LogDirectory)) return;
                // Age is judged by last write time, not by the date in the name. With the default
                // 14, a file last written 15 days ago is deleted.
                DateTime limit = DateTime.Now.AddDays(-keepDays);
                foreach (string file in Directory.GetFiles(LogDirectory, "visionbom-*.log"))
                {
                    if (File.GetLastWriteTime(file) < limit)
                        File.Delete(file);
                }
            }
            catch { }
        }
    }
}
