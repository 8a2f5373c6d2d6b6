/*
 * One job's status row for reports: display strings for runs, status, summary and schedule, an
 * Enabled flag that starts true, and a get-only destination list filled in place.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System.Collections.Generic;

    public class BackupJobStatusData
    {
        public bool Enabled { get; set; } = true;

        public string Name { get; set; } = string.Empty;

        public string LastRun { get; set; } = string.Empty;

        public string NextRun { get; set; } = string.Empty;

        public string JobStatusString { get; set; } = string.Empty;

        public string Summary { get; set; } = string.Empty;

        public string ScheduleSummary { get; set; } = string.Empty;

        public List<BackupDestinationData> BackupDestinations { get; } = new List<BackupDestinationData>();
    }
}
