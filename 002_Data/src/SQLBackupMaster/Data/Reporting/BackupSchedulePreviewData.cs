/*
 * One upcoming run: when it executes and which backup type runs.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System;

    public class BackupSchedulePreviewData
    {
        public DateTime ExecutionDateTime { get; set; }

        public string BackupType { get; set; } = string.Empty;
    }
}
