/*
 * Appends one timestamped line per call to elneto.log in WebHost.LocalRoot. The lock keeps lines
 * from different threads from mixing, and every failure is swallowed so that logging cannot break
 * its caller.
 */
using System;
using System.Globalization;
using System.IO;
using ElneTo.UI;

namespace ElneTo.Common
{
    /// <summary>Appends timestamped lines to the log file in the data folder. Never throws.</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static string LogFilePath
        {
            get { return Path.Combine(WebHost.LocalRoot, "elneto.log"); }
        }

        public static void Info(string msg)
        {
            Write("INFO ", msg);
        }

        public static void Warn(string msg)
        {
            Write("WARN ", msg);
        }

        public static void Error(string msg, Exception ex)
        {
            Write("ERROR", ex == null ? msg : msg + ": " + ex);
        }

        private static void Write(string level, string msg)
        {
            try
            {
                string path = LogFilePath;
                // Local time with milliseconds comes first, then the five-character level, so
                // "INFO " and "WARN " line up with "ERROR".
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                              + " " + level + " " + msg + Environment.NewLine;
                lock (Sync)
                {
                    // The folder is created on every write, so logging works before anything else
                    // has made it.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line);
                }
            }
            catch
            {
            }
        }
    }
}
