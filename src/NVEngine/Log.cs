/*
 * Appends timestamped lines to a daily log file in the site's Log folder, one file per date, with
 * a level word in front of each message.
 */
using System;
using System.IO;
using System.Text;
using IXTEZO.Utls;

namespace NVEngine
{
    /// <summary>
    /// Writes to the site's log file, ~/Log/yyyy-MM-dd.log.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Serialises appends from concurrent requests so lines from different threads do not
        /// interleave or collide on the file.
        /// </summary>
        private static readonly object Lock = new object();

        public static void Error(Exception e)
        {
            Write("ERROR", e == null ? string.Empty : e.ToString());
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        private static void Write(string level, string message)
        {
            // The date is read here and the time later, so a message written at midnight can carry
            // a time from the next day.
            string path = IOUtls.GetMapPath("~/Log/") + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            lock (Lock)
            {
                // Creates the Log folder on first use; doing nothing when it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss ") + level + " " + message + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
