/*
 * Checks how ScheduleViewModel validates backup intervals and how it writes into the
 * BackupSchedule it was built with. CopyScheduleSettings and ResetSchedule change that same
 * object, as the second test shows by reading `given`, and SchedulePreviewEntries follows them. A
 * differential interval must be shorter than the full one, and a log interval shorter than the
 * differential one. Turning full backups off clears the other two kinds.
 */
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.GUI
{
    /// <summary>
    /// The schedule editor's view model, which edits the schedule the job editor hands it (a copy
    /// that it saves on OK).
    /// </summary>
    public class ScheduleEditorTests
    {
        [Fact]
        public void IntervalsMustBeShorterThanTheBackupsAboveThemAndLogsNeedFullBackups()
        {
            var schedule = new ScheduleViewModel(new BackupSchedule());
            schedule.CopyScheduleSettings(new BackupSchedule
            {
                FullBackupsEnabled = true, FullBackupIntervalHours = 24,
                DifferentialBackupsEnabled = true, DifferentialBackupIntervalHours = 24,
                TransLogBackupsEnabled = true, TransLogBackupIntervalHours = 0, TransLogBackupIntervalMins = 30
            });
            // Full and differential are both 24 h, so the differential is not shorter and is
            // refused. The 30-minute log is shorter than the 24-hour differential, so it passes.
            Assert.False(schedule.IsDifferentialIntervalValid());
            Assert.True(schedule.IsTransLogIntervalValid());

            schedule.DifferentialBackupIntervalHours = 0;
            schedule.DifferentialBackupIntervalMins = 30;
            Assert.True(schedule.IsDifferentialIntervalValid());
            // The differential is now 30 minutes, the same as the log interval. The log is no
            // longer shorter than the backup above it, so it is refused.
            Assert.False(schedule.IsTransLogIntervalValid());

            // Switching full backups clears the other two; a log backup alone is refused.
            schedule.FullBackupsEnabled = false;
            Assert.False(schedule.DifferentialBackupsEnabled || schedule.TransLogBackupsEnabled);
            schedule.TransLogBackupsEnabled = true;
            // With full backups off, log backups have nothing to build on, so enabling them alone
            // still fails validation.
            Assert.False(schedule.IsTransLogIntervalValid());
        }

        [Fact]
        public void PresetAndResetChangeTheGivenScheduleAndItsPreview()
        {
            var given = new BackupSchedule { RunBetweenHours = true };
            var schedule = new ScheduleViewModel(given);
            // A default schedule has no backup kind enabled, so the preview has no entries.
            Assert.Empty(schedule.SchedulePreviewEntries);

            schedule.CopyScheduleSettings(new BackupSchedule { FullBackupsEnabled = true, FullBackupIntervalHours = 24 });
            Assert.True(given.FullBackupsEnabled);
            // The copy replaces every setting on `given`. RunBetweenHours takes the copied
            // schedule's value (false), not the value `given` had before.
            Assert.False(given.RunBetweenHours);
            Assert.NotEmpty(schedule.SchedulePreviewEntries);

            schedule.ResetSchedule();
            Assert.False(given.FullBackupsEnabled);
            Assert.Empty(schedule.SchedulePreviewEntries);
        }
    }
}
