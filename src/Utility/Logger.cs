using System;
using System.IO;

namespace NessusReport.Utility
{
    public static class Logger
    {
        /// <summary>
        /// Appends one time-stamped line to NessusReport.log in folder, creating the folder when it
        /// is missing.
        /// </summary>
        public static void Log(string folder, string message)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "NessusReport.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
