using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Utility
{
    public static class NotifyHelper
    {
        /// <summary>
        /// True if the job's settings ask to be told of its last run: the failure setting of the
        /// backup type when the job failed or finished with errors, else its success setting.
        /// </summary>
        public static bool IsNotificationWarranted(DatabaseBackupType backupType, BackupJob job)
        {
            var settings = job.Settings;
            var failed = job.IsFailedOrFinishedWithErrors;
            switch (backupType)
            {
                case DatabaseBackupType.Full:
                    return failed ? settings.NotifyFullFailure : settings.NotifyFullSuccess;
                case DatabaseBackupType.Diff:
                    return failed ? settings.NotifyDiffFailure : settings.NotifyDiffSuccess;
                default:
                    return failed ? settings.NotifyTransFailure : settings.NotifyTransSuccess;
            }
        }
    }
}
