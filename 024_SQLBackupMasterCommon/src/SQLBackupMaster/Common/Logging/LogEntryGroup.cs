using System;
using System.Collections.Generic;
using System.Linq;
using log4net.Core;

namespace SQLBackupMaster.Common.Logging
{
    /// <summary>
    /// The entries of one job run, shown as one row of the log viewer.
    /// </summary>
    public class LogEntryGroup
    {
        public string Message { get; set; }

        public List<LogEntry> LogEntries { get; } = new List<LogEntry>();

        /// <summary>
        /// The most severe level among the entries, e.g. Warn for a run with a warning and no error.
        /// </summary>
        public Level Level => LogEntries.Select(e => e.Level).DefaultIfEmpty(Level.Info).Max();

        public string SourceID => LogEntries.FirstOrDefault()?.SourceID;

        public string BackupType => LogEntries.Select(e => e.BackupType).FirstOrDefault(t => !string.IsNullOrEmpty(t));

        /// <summary>
        /// When the run started: the time of its first entry.
        /// </summary>
        public DateTime TimeStamp => LogEntries.Count == 0 ? DateTime.MinValue : LogEntries.Min(e => e.TimeStamp);

        /// <summary>
        /// Time from the first to the last entry, as mm:ss, or h:mm:ss from one hour on.
        /// </summary>
        public string Elapsed
        {
            get
            {
                TimeSpan elapsed = LogEntries.Count == 0 ? TimeSpan.Zero : LogEntries.Max(e => e.TimeStamp) - TimeStamp;
                return elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
            }
        }
    }
}
