/*
 * Lists upcoming scheduled runs for one job name. The preview list is get-only and filled in
 * place.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System.Collections.Generic;

    public class BackupScheduleData
    {
        public string JobName { get; set; } = string.Empty;

        public List<BackupSchedulePreviewData> PreviewEntries { get; } = new List<BackupSchedulePreviewData>();
    }
}
