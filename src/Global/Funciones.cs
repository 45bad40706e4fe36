using System;
using System.IO;

namespace CFDI.Draberex.Core.Global
{
    /// <summary>
    /// General helpers: the current date, the file log and the day bounds used by the process.
    /// </summary>
    public static class Funciones
    {
        private static readonly object LogLock = new object();

        public static DateTime GetDateTimeNow()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Appends a dated line to Logs/fileName.log beside the assembly.
        /// </summary>
        public static void Log(string message, string fileName = "CFDIDraberex")
        {
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Funciones).Assembly.Location), "Logs");
            lock (LogLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, fileName + ".log"), string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", GetDateTimeNow(), message, Environment.NewLine));
            }
        }

        public static DateTime GetFlatStartDate(DateTime date)
        {
            return date.Date;
        }

        public static DateTime GetFlatEndDate(DateTime date)
        {
            return date.Date.AddDays(1).AddSeconds(-1);
        }
    }
}
