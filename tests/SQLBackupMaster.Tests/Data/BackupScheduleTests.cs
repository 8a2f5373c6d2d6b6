/*
 * Checks BackupSchedule.GetSchedulePreview, which lists coming backups as entries with an
 * ExecutionDateTime and a BackupType, counted from a reference time passed in. Each test builds
 * its schedule through Daily, a full every 24 hours from a given start. It then switches on
 * differentials, logs, an End, weekday limits or an hour window and checks the times listed. The
 * reference time decides where the listing begins, so one schedule previews differently from
 * different references. IsRunBetweenHoursValid is checked beside the preview wherever an hour
 * window is set.
 */
using System;
using System.Linq;
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.Data
{
    public class BackupScheduleTests
    {
        // 2026-01-05 is a Monday.
        private static BackupSchedule Daily(DateTime start)
        {
            // Only fulls are on, at 24-hour steps from start; callers enable other kinds or limits
            // on the returned schedule.
            return new BackupSchedule { Start = start, FullBackupsEnabled = true, FullBackupIntervalHours = 24 };
        }

        [Fact]
        public void FullOnlyRunsEveryIntervalAndAddsOneFullPastTheLimit()
        {
            // A reference an hour before the start makes the start itself, 08:00 on day 5, the
            // first entry.
            var preview = Daily(new DateTime(2026, 1, 5, 8, 0, 0)).GetSchedulePreview(new DateTime(2026, 1, 5, 7, 0, 0)).ToList();

            // Twelve daily fulls are expected, day 5 through day 16 at 08:00, and nothing else
            // because only fulls are enabled.
            Assert.Equal(12, preview.Count);
            Assert.All(preview, e => Assert.Equal("Full", e.BackupType));
            Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0), preview[0].ExecutionDateTime);
            Assert.Equal(new DateTime(2026, 1, 16, 8, 0, 0), preview.Last().ExecutionDateTime);
        }

        [Fact]
        public void EndStopsTheScheduleAfterOneMoreFull()
        {
            var schedule = Daily(new DateTime(2026, 1, 5, 8, 0, 0));
            // End falls at 09:00 on day 7, an hour after that day's full.
            schedule.End = new DateTime(2026, 1, 7, 9, 0, 0);

            var preview = schedule.GetSchedulePreview(new DateTime(2026, 1, 5, 7, 0, 0)).ToList();

            // The full of day 8 is listed although it lies past End: one full beyond End is
            // expected, and none after it.
            Assert.Equal(new[] { 5, 6, 7, 8 }, preview.Select(e => e.ExecutionDateTime.Day));

            // Differentials and logs of the last full stop at End too.
            schedule.DifferentialBackupsEnabled = true;
            schedule.DifferentialBackupIntervalHours = 6;
            schedule.TransLogBackupsEnabled = true;
            schedule.TransLogBackupIntervalHours = 2;
            // From a reference of 07:00 on day 7, with diffs every 6 hours and logs every 2 hours,
            // only the next day's 08:00 full may lie past End; a diff at 14:00 or a log at 10:00
            // on day 7 would break the Single assertion.
            var afterEnd = schedule.GetSchedulePreview(new DateTime(2026, 1, 7, 7, 0, 0)).Where(e => e.ExecutionDateTime > schedule.End);
            Assert.Equal(new DateTime(2026, 1, 8, 8, 0, 0), Assert.Single(afterEnd).ExecutionDateTime);
        }

        [Fact]
        public void DiffAndLogFillTheFullIntervalAndLogsYieldToTheSameMinute()
        {
            // A midnight start puts every full, diff and log of day 5 on a whole hour.
            var schedule = Daily(new DateTime(2026, 1, 5, 0, 0, 0));
            schedule.DifferentialBackupsEnabled = true;
            schedule.DifferentialBackupIntervalHours = 6;
            schedule.TransLogBackupsEnabled = true;
            schedule.TransLogBackupIntervalHours = 2;

            var day = schedule.GetSchedulePreview(new DateTime(2026, 1, 5, 0, 0, 0))
                .Where(e => e.ExecutionDateTime.Day == 5).ToList();

            // The full at 00:00 plus diffs every 6 hours gives 0, 6, 12 and 18.
            Assert.Equal(new[] { 0, 6, 12, 18 }, day.Where(e => e.BackupType.Trim() != "Log").Select(e => e.ExecutionDateTime.Hour));
            // Logs run every 2 hours, but 0, 6, 12 and 18 are already taken by the full or a diff,
            // so only the other eight even hours appear as logs.
            Assert.Equal(new[] { 2, 4, 8, 10, 14, 16, 20, 22 }, day.Where(e => e.BackupType == "Log").Select(e => e.ExecutionDateTime.Hour));
        }

        [Fact]
        public void DiffsAfterTheLastFullBeforeTheReferenceAreListed()
        {
            var schedule = Daily(new DateTime(2026, 1, 1, 8, 0, 0));
            schedule.DifferentialBackupsEnabled = true;
            schedule.DifferentialBackupIntervalHours = 6;

            // The reference is 12:00 on day 10, four hours after that day's 08:00 full.
            var first = schedule.GetSchedulePreview(new DateTime(2026, 1, 10, 12, 0, 0)).First();

            // 08:00 plus 6 hours gives 14:00: the preview opens with the diff still due in the
            // current full interval, not with the next full at 08:00 on day 11.
            Assert.Equal(new DateTime(2026, 1, 10, 14, 0, 0), first.ExecutionDateTime);
            Assert.Equal("Diff", first.BackupType.Trim());
        }

        [Fact]
        public void ExcludedWeekdaysAreSkipped()
        {
            var schedule = Daily(new DateTime(2026, 1, 5, 8, 0, 0));
            // Every weekday except Monday is switched off.
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                schedule.SetDayOfWeek(day, day == DayOfWeek.Monday);

            var preview = schedule.GetSchedulePreview(new DateTime(2026, 1, 5, 7, 0, 0)).ToList();

            Assert.NotEmpty(preview);
            // Daily fulls fall on every weekday, yet every entry listed lands on a Monday.
            Assert.All(preview, e => Assert.Equal(DayOfWeek.Monday, e.ExecutionDateTime.DayOfWeek));

            // A full pushed past the hour window's end moves to the next allowed day, not into Tuesday.
            schedule.FullBackupIntervalHours = 36;
            // A 36-hour interval from 08:00 on day 5 would put the next full at 20:00 on day 6, a
            // Tuesday and past the window's 17:00 end.
            schedule.RunBetweenHours = true;
            schedule.RunBetweenStartTime = new DateTime(2026, 1, 5, 8, 0, 0);
            schedule.RunBetweenEndTime = new DateTime(2026, 1, 5, 17, 0, 0);
            preview = schedule.GetSchedulePreview(new DateTime(2026, 1, 5, 7, 0, 0)).ToList();
            // The second entry is expected at 08:00 on day 19, a Monday at the window's start.
            Assert.Equal(new DateTime(2026, 1, 19, 8, 0, 0), preview[1].ExecutionDateTime);
            Assert.All(preview, e => Assert.Equal(DayOfWeek.Monday, e.ExecutionDateTime.DayOfWeek));
        }

        [Fact]
        public void OvernightWindowIsCutAtMidnight()
        {
            // The daily full at 10:00 lies outside the 22:00 to 02:00 window.
            var schedule = Daily(new DateTime(2026, 1, 5, 10, 0, 0));
            schedule.RunBetweenHours = true;
            schedule.RunBetweenStartTime = new DateTime(2026, 1, 5, 22, 0, 0);
            // An end earlier than the start gives an overnight window, and IsRunBetweenHoursValid
            // accepts it.
            schedule.RunBetweenEndTime = new DateTime(2026, 1, 5, 2, 0, 0);
            schedule.DifferentialBackupsEnabled = true;
            schedule.DifferentialBackupIntervalHours = 1;

            var preview = schedule.GetSchedulePreview(new DateTime(2026, 1, 5, 0, 0, 0)).ToList();

            Assert.True(schedule.IsRunBetweenHoursValid());
            // The full moves to 22:00 the same day, the window's start.
            Assert.Equal(new DateTime(2026, 1, 5, 22, 0, 0), preview[0].ExecutionDateTime);
            // Hourly diffs could fall at 00:00 and 01:00 inside the window, yet every entry stays
            // at hour 22 or 23: the part after midnight is not used.
            Assert.All(preview, e => Assert.InRange(e.ExecutionDateTime.Hour, 22, 23));
        }

        [Fact]
        public void InvalidSchedulesPreviewNothing()
        {
            // No backup kind is enabled at all.
            var notEnabled = new BackupSchedule();
            var emptyWindow = Daily(new DateTime(2026, 1, 5, 8, 0, 0));
            // The window is switched on with its times left at their defaults, which
            // IsRunBetweenHoursValid rejects.
            emptyWindow.RunBetweenHours = true;
            var noDays = Daily(new DateTime(2026, 1, 5, 8, 0, 0));
            // No weekday is left to run on.
            noDays.DaysOfWeek.Clear();

            // DateTime.Now serves as the reference because an invalid schedule must preview empty
            // whatever the reference.
            Assert.Empty(notEnabled.GetSchedulePreview(DateTime.Now));
            Assert.False(emptyWindow.IsRunBetweenHoursValid());
            Assert.Empty(emptyWindow.GetSchedulePreview(DateTime.Now));
            Assert.Empty(noDays.GetSchedulePreview(DateTime.Now));
        }
    }
}
