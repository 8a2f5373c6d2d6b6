namespace SQLBackupMaster.Common.Logging
{
    /// <summary>
    /// A job, or another writer of log entries, that the log viewer can filter on; an empty
    /// SourceID stands for all sources.
    /// </summary>
    public class LogEventSource
    {
        public string SourceID { get; set; }
        public string SourceName { get; set; }
    }
}
