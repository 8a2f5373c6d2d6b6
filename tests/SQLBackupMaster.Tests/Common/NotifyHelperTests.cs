using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.Common
{
    public class NotifyHelperTests
    {
        /// <summary>
        /// A failed scheduled run that will be retried is told of only when its schedule does not
        /// suppress intermediate notifications; its last, unretried failure is always told of.
        /// </summary>
        [Fact]
        public void AFailureThatWillBeRetriedIsToldOfOnlyWhenNotSuppressed()
        {
            var job = new BackupJob { JobStatus = JobStatus.Failed, IsRetryState = true };
            job.Settings.NotifyFullFailure = true;
            job.BackupSchedule.RetrySuppressIntermediateNotifications = true;
            Assert.False(NotifyHelper.IsNotificationWarranted(DatabaseBackupType.Full, job));

            job.BackupSchedule.RetrySuppressIntermediateNotifications = false;
            Assert.True(NotifyHelper.IsNotificationWarranted(DatabaseBackupType.Full, job));

            job.BackupSchedule.RetrySuppressIntermediateNotifications = true;
            job.IsRetryState = false;
            Assert.True(NotifyHelper.IsNotificationWarranted(DatabaseBackupType.Full, job));
        }
    }
}
