using System;
using log4net.Core;

namespace SQLBackupMaster.Common.Logging
{
    /// <summary>
    /// One event of the job log as LogReader reads it back.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Order in which the entry was read; later entries have higher IDs.
        /// </summary>
        public long EntryID { get; set; }

        /// <summary>
        /// The job run the entry belongs to.
        /// </summary>
        public string ContextID { get; set; }

        /// <summary>
        /// ID and name of the job that wrote the entry.
        /// </summary>
        public string SourceID { get; set; }
        public string SourceName { get; set; }

        public string BackupType { get; set; }
        public Level Level { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; }
    }
}
