/*
 * Presents one BackupSchedule to the UI and keeps a preview of its upcoming runs in step with
 * edits. Each property reads and writes the wrapped schedule directly, raises its own change
 * notice, and, for settings that shape the schedule, rebuilds the preview list. Two visibility
 * properties are derived from the preview count, and two flags warn when full backups are combined
 * with differential or transaction log backups. Turning full backups on or off first turns the
 * other two backup kinds off. SyncToPreset and LoadDefaults write to the schedule without going
 * through the setters, then call Rebind and rebuild the preview once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.ViewModels
{
    public class BackupScheduleViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Kept as given; no property below holds its own copy of a value, so every edit lands on
        /// this object.
        /// </summary>
        private BackupSchedule _schedule;
        /// <summary>
        /// Readonly, so bindings to it stay attached to the same collection instance across
        /// refreshes.
        /// </summary>
        private readonly RangeObservableCollection<BackupSchedule.SchedulePreviewEntry> _schedulePreviewEntries = new RangeObservableCollection<BackupSchedule.SchedulePreviewEntry>();

        #endregion Members

        #region Constructors

        /// <summary>
        /// Schedule must be assigned before the refresh because the preview is read from it.
        /// Building the preview here means the two visibility properties are correct on first
        /// display.
        /// </summary>
        public BackupScheduleViewModel(BackupSchedule sched)
        {
            Schedule = sched;
            RefreshSchedulePreview();
        }

        #endregion Constructors

        #region Public Properties

        public RangeObservableCollection<BackupSchedule.SchedulePreviewEntry> SchedulePreviewEntries
        {
            get { return _schedulePreviewEntries; }
        }

        private BackupSchedule Schedule
        {
            get
            {
                return _schedule;
            }
            set
            {
                _schedule = value;
            }
        }

        /// <summary>
        /// Paired with ScheduleEmptyVisible: at any preview count exactly one of the two is
        /// Visible. Neither has a backing field, so RefreshSchedulePreview raises the change notice
        /// for both.
        /// </summary>
        public Visibility ScheduleViewVisible
        {
            get
            {
                if (SchedulePreviewEntries.Count > 0)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public Visibility ScheduleEmptyVisible
        {
            get
            {
                if (SchedulePreviewEntries.Count == 0)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public DateTime Start
        {
            get { return Schedule.Start; }
            set
            {
                // The check compares the incoming value before seconds are dropped. Setting
                // 14:05:37 over a stored 14:05:00 therefore still raises a notice and refreshes
                // the preview.
                if (Schedule.Start != value)
                {
                    // Seconds and sub-second ticks are dropped, and the result has
                    // DateTimeKind.Unspecified. For example, 14:05:37.250 is stored as 14:05:00.
                    Schedule.Start = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0);
                    RaisePropertyChanged(() => Start);
                    RefreshSchedulePreview();
                }
            }
        }

        public DateTime? End
        {
            get { return Schedule.End; }
            set
            {
                // Null clears the end; any other value is cut to whole minutes, as Start is.
                // Without an equality check, every set raises a notice and refreshes the preview.
                this.Schedule.End = value == null ? (DateTime?)null : new DateTime(value.Value.Year, value.Value.Month, value.Value.Day, value.Value.Hour, value.Value.Minute, 0);
                RaisePropertyChanged(() => End);
                RefreshSchedulePreview();
            }
        }

        /// <summary>
        /// Flag for limiting backup jobs to just running between certain hours of the day.  Ex: Only run daily backup jobs between 11:30 PM and 6:30 AM
        /// </summary>
        public bool RunBetweenHours
        {
            get { return Schedule.RunBetweenHours; }
            set
            {
                this.Schedule.RunBetweenHours = value;
                RaisePropertyChanged(() => this.RunBetweenHours);
                RefreshSchedulePreview();
            }
        }

        /// <summary>
        /// Specifies the starting time when backup jobs can be run during the day, typically 11:30 PM to 6:30 AM this is the starting time of 11:30 PM
        /// </summary>
        public DateTime RunBetweenStartTime
        {
            get { return Schedule.RunBetweenStartTime; }
            set
            {
                this.Schedule.RunBetweenStartTime = value;
                RaisePropertyChanged(() => RunBetweenStartTime);
                RefreshSchedulePreview();
            }
        }

        /// <summary>
        /// Specifies the ending time when backup jobs can be run during the day, typically 11:30 PM to 6:30 AM this is the ending time of 6:30 AM
        /// </summary>
        public DateTime RunBetweenEndTime
        {
            get { return this.Schedule.RunBetweenEndTime; }
            set
            {
                this.Schedule.RunBetweenEndTime = value;
                RaisePropertyChanged(() => RunBetweenEndTime);
                RefreshSchedulePreview();
            }
        }

        /// <summary>
        /// Warn if both full and differential backups are enabled, no point in doing a differential backup if the full one runs right after it.
        /// </summary>
        public bool FullAndDifferentialBackupsEnabled
        {
            // Read-only and derived. The FullBackupsEnabled and DifferentialBackupsEnabled setters
            // raise its change notice.
            get { return FullBackupsEnabled && DifferentialBackupsEnabled; }
        }

        /// <summary>
        /// Warn if both full and TransLog backups are enabled, no point in doing a Translog backup if the full one runs right after it.
        /// </summary>
        public bool FullAndTransLogBackupsEnabled
        {
            get { return FullBackupsEnabled && TransLogBackupsEnabled; }

        }

        /// <summary>
        /// Controls when full backups of databases will be taken.
        /// </summary>
        public bool FullBackupsEnabled
        {
            get { return Schedule.FullBackupsEnabled; }
            set
            {
                // Both nested setters run while the schedule still holds the old full setting.
                // Each one raises its own notices and refreshes the preview, and each does nothing
                // if its flag is already false. Example: with all three flags on, setting full to
                // false refreshes the preview three times and leaves all three off. Turning full
                // on also clears the other two flags.
                if (Schedule.FullBackupsEnabled != value)
                {
                    // disable differential and translog backups
                    // whenever the full backups setting changes
                    TransLogBackupsEnabled = false;
                    DifferentialBackupsEnabled = false;

                    Schedule.FullBackupsEnabled = value;
                    RaisePropertyChanged(() => FullBackupsEnabled);
                    RaisePropertyChanged(() => FullAndDifferentialBackupsEnabled);
                    RaisePropertyChanged(() => FullAndTransLogBackupsEnabled);
                    RefreshSchedulePreview();
                }
            }
        }

        public bool DifferentialBackupsEnabled
        {
            get { return Schedule.DifferentialBackupsEnabled; }
            set
            {
                if (Schedule.DifferentialBackupsEnabled != value)
                {
                    Schedule.DifferentialBackupsEnabled = value;
                    RaisePropertyChanged(() => DifferentialBackupsEnabled);
                    RaisePropertyChanged(() => FullAndDifferentialBackupsEnabled);
                    RefreshSchedulePreview();
                }
            }
        }

        public bool TransLogBackupsEnabled
        {
            get { return Schedule.TransLogBackupsEnabled; }
            set
            {
                if (Schedule.TransLogBackupsEnabled != value)
                {
                    Schedule.TransLogBackupsEnabled = value;
                    RaisePropertyChanged(() => TransLogBackupsEnabled);
                    RaisePropertyChanged(() => FullAndTransLogBackupsEnabled);
                    RefreshSchedulePreview();
                }

            }
        }

        /// <summary>
        /// The equality guard skips the notice and refresh for an unchanged value. No range check
        /// is made here.
        /// </summary>
        public int FullBackupIntervalHours
        {
            get { return Schedule.FullBackupIntervalHours; }
            set
            {
                if (Schedule.FullBackupIntervalHours != value)
                {
                    Schedule.FullBackupIntervalHours = value;
                    RaisePropertyChanged(() => FullBackupIntervalHours);
                    RefreshSchedulePreview();
                }

            }
        }

        public int DifferentialBackupIntervalHours
        {
            get { return Schedule.DifferentialBackupIntervalHours; }
            set
            {
                if (Schedule.DifferentialBackupIntervalHours != value)
                {
                    Schedule.DifferentialBackupIntervalHours = value;
                    RaisePropertyChanged(() => DifferentialBackupIntervalHours);
                    RefreshSchedulePreview();
                }
            }
        }

        public int DifferentialBackupIntervalMins
        {
            get { return Schedule.DifferentialBackupIntervalMins; }
            set
            {
                if (Schedule.DifferentialBackupIntervalMins != value)
                {
                    Schedule.DifferentialBackupIntervalMins = value;
                    RaisePropertyChanged(() => DifferentialBackupIntervalMins);
                    RefreshSchedulePreview();
                }

            }
        }

        public int TransLogBackupIntervalHours
        {
            get { return Schedule.TransLogBackupIntervalHours; }
            set
            {
                if (Schedule.TransLogBackupIntervalHours != value)
                {
                    Schedule.TransLogBackupIntervalHours = value;
                    RaisePropertyChanged(() => TransLogBackupIntervalHours);
                    RefreshSchedulePreview();
                }
            }
        }

        public int TransLogBackupIntervalMins
        {
            get { return Schedule.TransLogBackupIntervalMins; }
            set
            {
                if (Schedule.TransLogBackupIntervalMins != value)
                {
                    Schedule.TransLogBackupIntervalMins = value;
                    RaisePropertyChanged(() => TransLogBackupIntervalMins);
                    RefreshSchedulePreview();
                }
            }
        }

        /// <summary>
        /// The day-of-week properties have no equality guard, so every set raises a notice and
        /// refreshes the preview. The flags are stored inside the schedule through TestDayOfWeek
        /// and SetDayOfWeek.
        /// </summary>
        public bool Sunday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Sunday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Sunday, value);
                RaisePropertyChanged(() => Sunday);
                RefreshSchedulePreview();
            }
        }

        public bool Monday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Monday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Monday, value);
                RaisePropertyChanged(() => Monday);
                RefreshSchedulePreview();
            }
        }

        public bool Tuesday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Tuesday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Tuesday, value);
                RaisePropertyChanged(() => Tuesday);
                RefreshSchedulePreview();
            }
        }

        public bool Wednesday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Wednesday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Wednesday, value);
                RaisePropertyChanged(() => Wednesday);
                RefreshSchedulePreview();
            }
        }

        public bool Thursday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Thursday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Thursday, value);
                RaisePropertyChanged(() => Thursday);
                RefreshSchedulePreview();
            }
        }

        public bool Friday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Friday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Friday, value);
                RaisePropertyChanged(() => Friday);
                RefreshSchedulePreview();
            }
        }

        public bool Saturday
        {
            get { return Schedule.TestDayOfWeek(System.DayOfWeek.Saturday); }
            set
            {
                Schedule.SetDayOfWeek(System.DayOfWeek.Saturday, value);
                RaisePropertyChanged(() => Saturday);
                RefreshSchedulePreview();
            }
        }

        /// <summary>
        /// Indicates if failed jobs should be retried.
        /// </summary>
        public bool RetryFailedJobs
        {
            // Unlike the schedule-shaping settings above, the retry setters do not refresh the
            // preview and have no equality guard.
            get
            {
                return Schedule.RetryFailedJobs;
            }
            set
            {
                Schedule.RetryFailedJobs = value;
                RaisePropertyChanged(() => RetryFailedJobs);
            }
        }

        /// <summary>
        /// Specifies how long to wait (in minutes) before retrying a failed job.
        /// </summary>
        public int RetryFailedWaitMins
        {
            get
            {
                return Schedule.RetryFailedWaitMins;
            }
            set
            {
                Schedule.RetryFailedWaitMins = value;
                RaisePropertyChanged(() => RetryFailedWaitMins);
            }
        }

        /// <summary>
        /// Specifies how many times to retry a failed job.
        /// </summary>
        public int RetryFailedMaxAttempts
        {
            get
            {
                return Schedule.RetryFailedMaxAttempts;
            }
            set
            {
                Schedule.RetryFailedMaxAttempts = value;
                RaisePropertyChanged(() => RetryFailedMaxAttempts);
            }
        }

        /// <summary>
        /// Specifies if notification should be sent on intermediate failures.
        /// </summary>
        public bool RetrySuppressIntermediateNotifications
        {
            get
            {
                return Schedule.RetrySuppressIntermediateNotifications;
            }
            set
            {
                Schedule.RetrySuppressIntermediateNotifications = value;
                RaisePropertyChanged(() => RetrySuppressIntermediateNotifications);
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Copies only the enable flags and intervals. Start, End, days of week, the run-between
        /// times and the retry settings are left as they are, and RunBetweenHours is forced off.
        /// Writing to Schedule directly bypasses the FullBackupsEnabled cascade, so the preset's
        /// differential and log flags survive. Per-property notices are also skipped, which leaves
        /// Rebind and a single preview refresh to update the view.
        /// </summary>
        public void SyncToPreset(BackupSchedule preset)
        {
            this.Schedule.RunBetweenHours = false;
            this.Schedule.FullBackupsEnabled = preset.FullBackupsEnabled;
            this.Schedule.FullBackupIntervalHours = preset.FullBackupIntervalHours;
            this.Schedule.DifferentialBackupsEnabled = preset.DifferentialBackupsEnabled;
            this.Schedule.DifferentialBackupIntervalHours = preset.DifferentialBackupIntervalHours;
            this.Schedule.DifferentialBackupIntervalMins = preset.DifferentialBackupIntervalMins;
            this.Schedule.TransLogBackupsEnabled = preset.TransLogBackupsEnabled;
            this.Schedule.TransLogBackupIntervalHours = preset.TransLogBackupIntervalHours;
            this.Schedule.TransLogBackupIntervalMins = preset.TransLogBackupIntervalMins;

            this.Rebind();
            RefreshSchedulePreview();
        }

        public void LoadDefaults()
        {
            // Default values are copied into the schedule passed to the constructor, which keeps
            // receiving edits from this view model.
            LanguageUtils.CopyFields(new BackupSchedule(), this.Schedule);
            this.Rebind();
            RefreshSchedulePreview();
        }

        public void RefreshSchedulePreview()
        {
            // The preview is computed relative to the current clock, so an unchanged schedule can
            // list different entries on later refreshes. Take(20) caps it at 20 entries.
            var schedules = this.Schedule.GetSchedulePreview(DateTime.Now).Take(20);
            this.SchedulePreviewEntries.AddRange(schedules, true);
            RaisePropertyChanged(() => ScheduleViewVisible);
            RaisePropertyChanged(() => ScheduleEmptyVisible);

        }

        /// <summary>
        /// Check if diff interval is valid, must be shorter than full interval
        /// </summary>
        public bool IsDifferentialIntervalValid()
        {
            if (DifferentialBackupsEnabled)
            {
                // TimeSpan normalises hours above 23, so a 48-hour full interval compares as two
                // days.
                var fullInterval = new TimeSpan(0, FullBackupIntervalHours, 0, 0);
                var diffInterval = new TimeSpan(0, DifferentialBackupIntervalHours, DifferentialBackupIntervalMins, 0);
                // The comparison is strict. With a 24-hour full interval, a 23 h 59 m differential
                // is valid and 24 h 0 m is not. The method does not check whether full backups are
                // enabled.
                return diffInterval < fullInterval;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Check if translog backup interval is valid, requires full backups, must be shorter than full interval, and shorter than diff interval if enabled
        /// </summary>
        public bool IsTransLogIntervalValid()
        {
            if (TransLogBackupsEnabled)
            {
                var fullInterval = new TimeSpan(0, FullBackupIntervalHours, 0, 0);
                // This is computed even when differential backups are off, but it is only used
                // when they are on.
                var diffInterval = new TimeSpan(0, DifferentialBackupIntervalHours, DifferentialBackupIntervalMins, 0);
                var transLogInterval = new TimeSpan(0, TransLogBackupIntervalHours, TransLogBackupIntervalMins, 0);

                // Example: full 24 h, differential 6 h, log 6 h fails here because equal counts as
                // too long; a 30-minute log interval passes both checks.
                if (DifferentialBackupsEnabled && (transLogInterval >= diffInterval))
                    return false;

                // With full backups off, any enabled log interval is invalid, whatever its length.
                if (!FullBackupsEnabled || (transLogInterval >= fullInterval))
                    return false;

                return true;
            }
            else
            {
                return true;
            }
        }

        #endregion Public Methods

    }
}
