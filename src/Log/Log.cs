/*
 * Process-wide singleton that appends each error as one timestamped line to a per-day file,
 * Log/yyyyMMdd.log, under the application base directory. The lock keeps concurrent writers in
 * this process from interleaving their lines.
 */
using System;
using System.IO;

namespace DeviceService.Log
{
    public class Log
    {
        public enum LogType
        {
            Error
        }

        private static Log ins = new Log();
        private readonly object logLock = new object();

        public static Log GetIns()
        {
            return ins;
        }

        public void WriteErrorLog(Exception ex, LogType type)
        {
            lock (logLock)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + type + " " + ex + Environment.NewLine);
            }
        }
    }
}
