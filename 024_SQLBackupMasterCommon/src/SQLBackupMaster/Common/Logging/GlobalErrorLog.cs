using System;
using System.Globalization;
using System.IO;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Logging
{
    /// <summary>
    /// Errors that belong to no job (e.g. a plugin that fails to load), one line each in
    /// ErrorLog.txt in GlobalStrings.GlobalErrorLogPath.
    /// </summary>
    public sealed class GlobalErrorLog
    {
        private readonly object sync = new object();

        public static GlobalErrorLog Instance { get; } = new GlobalErrorLog();

        public void WriteString(string text)
        {
            lock (sync)
            {
                Directory.CreateDirectory(GlobalStrings.GlobalErrorLogPath);
                File.AppendAllText(Path.Combine(GlobalStrings.GlobalErrorLogPath, "ErrorLog.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + text + Environment.NewLine);
            }
        }
    }
}
