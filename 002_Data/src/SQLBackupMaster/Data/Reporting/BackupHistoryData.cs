/*
 * Groups backup history entries under one instance name. The list is created with the object and
 * can be filled but not replaced.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System.Collections.Generic;

    public class BackupHistoryData
    {
        public string InstanceName { get; set; } = string.Empty;

        public List<BackupHistory> BackupHistoryEntries { get; } = new List<BackupHistory>();
    }
}
