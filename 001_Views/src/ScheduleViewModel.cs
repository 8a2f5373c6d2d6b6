using SQLBackupMaster.Common;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using System;
using System.Collections.Generic;
using System.Windows;

/// <summary>
/// Edits a BackupSchedule in place; every setter that affects timing rebuilds the preview list so
/// the upcoming-runs view always reflects the current model.
/// </summary>
public sealed class ScheduleViewModel : ViewModelBase
{
    #region Constructor

    public ScheduleViewModel(BackupSchedule model)
    {
        SetModel(model);

        // The preview is filled at construction, so both visibility properties are correct before
        // any edit is made.
        RefreshSchedulePreview();
    }

    #endregion Constructor

    #region Properties

    private BackupSchedule model;
    private readonly RangeObservableCollection<BackupSchedule.SchedulePreviewEntry> schedulePreviewEntries = new RangeObservableCollection<BackupSchedule.SchedulePreviewEntry>();

    /// <summary>
    /// Holds the schedule entries calculated from the model
    /// </summary>
    public RangeObservableCollection<BackupSchedule.SchedulePreviewEntry> SchedulePreviewEntries
    {
        get { return schedulePreviewEntries; }
    }

    /// <summary>
    /// Access to the schedule model
    /// </summary>
    private BackupSchedule GetModel()
    {
        return model;
    }
    private void SetModel(BackupSchedule value)
    {
        model = value;
    }
    /// <summary>
    /// Controls visibility of ScheduleView menu
    /// </summary>
    public Visibility ScheduleViewVisible
    {
        get
        {
            // ScheduleViewVisible and ScheduleEmptyVisible are exact opposites, so exactly one of
            // the list and the empty message is shown.
            if (SchedulePreviewEntries.Count <= 0)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }
    }
    /// <summary>
    /// Controls visibility of the empty schedule message
    /// </summary>
    public Visibility ScheduleEmptyVisible
    {
        get
        {
            if (SchedulePreviewEntries.Count != 0)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }
    }

    /// <summary>
    /// Start Date + Time of Schedule
    /// </summary>
    public DateTime Start
    {
        get
        {
            return GetModel().Start;
        }
        set
        {
            //AdornerControl for WPFDatePicker can return 00:00:00.0180000 out of it's values
            //This causes problems with comparison/messages shown that are too vague
            //Pesky fractional seconds are easy to clip
            if (GetModel().Start != value)
            {
                // Seconds and fractions are dropped, e.g. 09:30:00.018 becomes 09:30:00, so
                // equality checks against other whole-minute times behave as expected.
                GetModel().Start = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0);
                this.OnPropertyChanged("Start");

                // The preview is recomputed only when the unclipped value differs from the stored
                // one.
                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Optional End Date + Time of Schedule
    /// </summary>
    public DateTime? End
    {
        get
        {
            return GetModel().End;
        }
        set
        {
            //AdornerControl for WPFDatePicker can return 00:00:00.0180000 out of it's values
            //This causes problems with comparison/messages shown that are too vague
            //Pesky fractional seconds are easy to clip
            GetModel().End = value.HasValue ? new DateTime(value.Value.Year, value.Value.Month, value.Value.Day, value.Value.Hour, value.Value.Minute, 0) : (DateTime?)null;
            // Unlike Start, End raises the event and refreshes on every set, even if the value is
            // unchanged; a null End is stored as null.
            OnPropertyChanged("End");

            RefreshSchedulePreview();
        }
    }

    /// <summary>
    /// Schedule will restrict Full/Diff/Log recurring backups to only occur between hours specified.
    /// </summary>
    public Boolean RunBetweenHours
    {
        get
        {
            return GetModel().RunBetweenHours;
        }
        set
        {
            GetModel().RunBetweenHours = value;
            this.OnPropertyChanged("RunBetweenHours");
            // Window and weekday setters have no change check, so each assignment triggers a full
            // preview rebuild.
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Optional start time of Schedule. Used with RunBetweenHours
    /// </summary>
    public DateTime RunBetweenStartTime
    {
        get
        {
            return GetModel().RunBetweenStartTime;
        }
        set
        {
            GetModel().RunBetweenStartTime = value;
            this.OnPropertyChanged("RunBetweenStartTime");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Optional end time of Schedule. Used with RunBetweenHours
    /// </summary>
    public DateTime RunBetweenEndTime
    {
        get
        {
            return GetModel().RunBetweenEndTime;
        }
        set
        {
            GetModel().RunBetweenEndTime = value;
            this.OnPropertyChanged("RunBetweenEndTime");
            RefreshSchedulePreview();
        }
    }

    /// <summary>
    /// Value to indicate that the user hasn't chosen mutually exclusive recurring options
    /// </summary>
    public Boolean FullAndDifferentialBackupsEnabled
    {
        get
        {
            // True only when both are on; raised from each of the three enable setters that can
            // change it.
            return this.FullBackupsEnabled && this.DifferentialBackupsEnabled;
        }
    }
    /// <summary>
    /// Value to indicate that the user hasn't chosen mutually exclusive recurring options
    /// </summary>
    public Boolean FullAndTransLogBackupsEnabled
    {
        get
        {
            return this.FullBackupsEnabled && this.TransLogBackupsEnabled;
        }
    }
    /// <summary>
    /// Recurring Full Backups enabled
    /// </summary>
    public Boolean FullBackupsEnabled
    {
        get
        {
            return this.GetModel().FullBackupsEnabled;
        }
        set
        {
            // Changing Full in either direction clears Differential and TransLog first, so after
            // toggling Full only Full can be on; Diff or TLog must be turned on again afterwards.
            if (this.GetModel().FullBackupsEnabled != value)
            {
                //Cannot support both Full+Diff and Full+TLog - so pick the latest
                this.TransLogBackupsEnabled = false;
                // These go through the public setters, so each cleared flag raises its own events
                // and refreshes the preview before Full is stored.
                this.DifferentialBackupsEnabled = false;

                this.GetModel().FullBackupsEnabled = value;
                this.OnPropertyChanged("FullBackupsEnabled");

                this.OnPropertyChanged("FullAndDifferentialBackupsEnabled");
                this.OnPropertyChanged("FullAndTransLogBackupsEnabled");

                // The preview is refreshed here once more after the Full flag is stored, since the
                // earlier refreshes saw the old value.
                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Recurring Differential Backups enabled. Only valid if also FullBackupsEnabled
    /// </summary>
    public Boolean DifferentialBackupsEnabled
    {
        get
        {
            return this.GetModel().DifferentialBackupsEnabled;
        }
        set
        {
            if (this.GetModel().DifferentialBackupsEnabled != value)
            {
                this.GetModel().DifferentialBackupsEnabled = value;
                this.OnPropertyChanged("DifferentialBackupsEnabled");

                this.OnPropertyChanged("FullAndDifferentialBackupsEnabled");

                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Recurring Translog Backups enabled. Only valid if also FullBackupsEnabled
    /// </summary>
    public Boolean TransLogBackupsEnabled
    {
        get
        {
            return this.GetModel().TransLogBackupsEnabled;
        }
        set
        {
            if (this.GetModel().TransLogBackupsEnabled != value)
            {
                this.GetModel().TransLogBackupsEnabled = value;
                this.OnPropertyChanged("TransLogBackupsEnabled");

                this.OnPropertyChanged("FullAndTransLogBackupsEnabled");

                RefreshSchedulePreview();
            }
        }
    }

    #region TimeSpan Editing Hack as Telerik won't allow input of Hours+Minutes

    /// <summary>
    /// Numeric value for Full Backup Interval Time component in Hours
    /// </summary>
    public Int32 FullBackupIntervalHours
    {
        get
        {
            return this.GetModel().FullBackupIntervalHours;
        }
        set
        {
            // Full interval has hours only; Differential and TransLog also have minutes, and both
            // parts feed the validation TimeSpans.
            if (this.GetModel().FullBackupIntervalHours != value)
            {
                this.GetModel().FullBackupIntervalHours = value;
                this.OnPropertyChanged("FullBackupIntervalHours");
                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Numeric value for Differential Backup Interval Time component in Hours
    /// </summary>
    public Int32 DifferentialBackupIntervalHours
    {
        get
        {
            return this.GetModel().DifferentialBackupIntervalHours;
        }
        set
        {
            if (this.GetModel().DifferentialBackupIntervalHours != value)
            {
                this.GetModel().DifferentialBackupIntervalHours = value;
                this.OnPropertyChanged("DifferentialBackupIntervalHours");
                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Numeric value for Differential Backup Interval Time component in Minutes
    /// </summary>
    public Int32 DifferentialBackupIntervalMins
    {
        get
        {
            return this.GetModel().DifferentialBackupIntervalMins;
        }
        set
        {
            if (this.GetModel().DifferentialBackupIntervalMins != value)
            {
                this.GetModel().DifferentialBackupIntervalMins = value;
                this.OnPropertyChanged("DifferentialBackupIntervalMins");
                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Numeric value for TransLog Backup Interval Time component in Hours
    /// </summary>
    public Int32 TransLogBackupIntervalHours
    {
        get
        {
            return this.GetModel().TransLogBackupIntervalHours;
        }
        set
        {
            if (this.GetModel().TransLogBackupIntervalHours != value)
            {
                this.GetModel().TransLogBackupIntervalHours = value;
                this.OnPropertyChanged("TransLogBackupIntervalHours");
                RefreshSchedulePreview();
            }
        }
    }
    /// <summary>
    /// Numeric value for TransLog Backup Interval Time component in Minutes
    /// </summary>
    public Int32 TransLogBackupIntervalMins
    {
        get
        {
            return this.GetModel().TransLogBackupIntervalMins;
        }
        set
        {
            if (this.GetModel().TransLogBackupIntervalMins != value)
            {
                this.GetModel().TransLogBackupIntervalMins = value;
                this.OnPropertyChanged("TransLogBackupIntervalMins");
                RefreshSchedulePreview();
            }
        }
    }

    #endregion

    #region Backup Day Check Accessors

    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Sunday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Sunday);
        }
        set
        {
            // Days are stored through TestDayOfWeek and SetDayOfWeek on the model, so all seven
            // properties share one underlying store.
            GetModel().SetDayOfWeek(DayOfWeek.Sunday, value);
            this.OnPropertyChanged("Sunday");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Monday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Monday);
        }
        set
        {
            GetModel().SetDayOfWeek(DayOfWeek.Monday, value);
            this.OnPropertyChanged("Monday");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Tuesday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Tuesday);
        }
        set
        {
            GetModel().SetDayOfWeek(DayOfWeek.Tuesday, value);
            this.OnPropertyChanged("Tuesday");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Wednesday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Wednesday);
        }
        set
        {
            GetModel().SetDayOfWeek(DayOfWeek.Wednesday, value);
            this.OnPropertyChanged("Wednesday");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Thursday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Thursday);
        }
        set
        {
            GetModel().SetDayOfWeek(DayOfWeek.Thursday, value);
            this.OnPropertyChanged("Thursday");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Friday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Friday);
        }
        set
        {
            GetModel().SetDayOfWeek(DayOfWeek.Friday, value);
            this.OnPropertyChanged("Friday");
            RefreshSchedulePreview();
        }
    }
    /// <summary>
    /// Set Weekly backup day
    /// </summary>
    public Boolean Saturday
    {
        get
        {
            return GetModel().TestDayOfWeek(DayOfWeek.Saturday);
        }
        set
        {
            GetModel().SetDayOfWeek(DayOfWeek.Saturday, value);
            this.OnPropertyChanged("Saturday");
            RefreshSchedulePreview();
        }
    }

    #endregion


    #region Retry Failed Jobs

    /// <summary>
    /// Enable retry for failed jobs
    /// </summary>
    public bool RetryFailedJobs
    {
        // Retry settings change no timing, so these setters raise the event but do not refresh the
        // preview.
        get { return GetModel().RetryFailedJobs; }
        set 
        { 
            GetModel().RetryFailedJobs = value; 
            this.OnPropertyChanged("RetryFailedJobs"); 
        }
    }

    /// <summary>
    /// Minutes to wait before retrying a failed job
    /// </summary>
    public int RetryFailedWaitMins
    {
        get { return GetModel().RetryFailedWaitMins; }
        set 
        { 
            GetModel().RetryFailedWaitMins = value; 
            this.OnPropertyChanged("RetryFailedWaitMins"); 
        }
    }

    /// <summary>
    /// Maximum number of retry attempts
    /// </summary>
    public int RetryFailedMaxAttempts
    {
        get { return GetModel().RetryFailedMaxAttempts; }
        set 
        { 
            GetModel().RetryFailedMaxAttempts = value; 
            this.OnPropertyChanged("RetryFailedMaxAttempts"); 
        }
    }

    /// <summary>
    /// Suppress notifications for intermediate retry attempts
    /// </summary>
    public bool RetrySuppressIntermediateNotifications
    {
        get { return GetModel().RetrySuppressIntermediateNotifications; }
        set 
        { 
            GetModel().RetrySuppressIntermediateNotifications = value; 
            this.OnPropertyChanged("RetrySuppressIntermediateNotifications"); 
        }
    }

    #endregion

    #endregion //Properties

    #region Operations

    /// <summary>
    /// Copy the recurring backup settings
    /// </summary>
    /// <param name="model">value to copy properties</param>
    public void CopyScheduleSettings(BackupSchedule model)
    {
        // The time window is always switched off on the target rather than copied; Start, End,
        // weekdays and retry settings are left as they were.
        GetModel().RunBetweenHours = false;
        // Fields are written straight to the model, so the mutual clearing done by the
        // FullBackupsEnabled setter is skipped and Full+Diff+TLog can all arrive together.
        GetModel().FullBackupsEnabled = model.FullBackupsEnabled;
        GetModel().FullBackupIntervalHours = model.FullBackupIntervalHours;
        GetModel().DifferentialBackupsEnabled = model.DifferentialBackupsEnabled;
        GetModel().DifferentialBackupIntervalHours = model.DifferentialBackupIntervalHours;
        GetModel().DifferentialBackupIntervalMins = model.DifferentialBackupIntervalMins;
        GetModel().TransLogBackupsEnabled = model.TransLogBackupsEnabled;
        GetModel().TransLogBackupIntervalHours = model.TransLogBackupIntervalHours;
        GetModel().TransLogBackupIntervalMins = model.TransLogBackupIntervalMins;

        //Force Update
        this.Rebind();
        RefreshSchedulePreview();
    }
    /// <summary>
    /// Reset to default values
    /// </summary>
    public void ResetSchedule()
    {
        // The model takes a fresh default schedule's values in place, so the caller that handed
        // it in (and saves it on OK) gets the reset.
        LanguageUtils.CopyFields(new BackupSchedule(), this.GetModel());
        //Force Update
        this.Rebind();
        RefreshSchedulePreview();
    }

    #endregion

    #region Validation

    /// <summary>
    /// Differential Interval cannot be the same or larger than full
    /// </summary>
    /// <returns>true if backup interval is valid</returns>
    public Boolean IsDifferentialIntervalValid()
    {
        //if not in use, return valid
        if (this.DifferentialBackupsEnabled == false)
            return true;

        // Full interval is hours only, e.g. 24 h; a diff of 23 h 59 min is valid, but 24 h 0 min
        // is not, because equal counts as invalid.
        TimeSpan fullTimeSpan = new TimeSpan(0, this.FullBackupIntervalHours, 0, 0);
        TimeSpan diffTimeSpan = new TimeSpan(0, this.DifferentialBackupIntervalHours, this.DifferentialBackupIntervalMins, 0);

        return (diffTimeSpan < fullTimeSpan);
    }
    /// <summary>
    /// Translog Interval cannot be the same or larger than full/differential
    /// </summary>
    /// <returns>true if backup interval is valid</returns>
    public Boolean IsTransLogIntervalValid()
    {
        //if not in use, return valid
        if (this.TransLogBackupsEnabled == false)
            return true;

        TimeSpan fullTimeSpan = new TimeSpan(0, this.FullBackupIntervalHours, 0, 0);
        TimeSpan diffTimeSpan = new TimeSpan(0, this.DifferentialBackupIntervalHours, this.DifferentialBackupIntervalMins, 0);
        TimeSpan translogTimeSpan = new TimeSpan(0, this.TransLogBackupIntervalHours, this.TransLogBackupIntervalMins, 0);

        // With Diff on, TLog must be below both intervals, e.g. Full 24 h, Diff 6 h, TLog 30 min
        // is valid. With Diff off, only the Full bound applies. Full must be enabled for an
        // enabled TLog to pass.
        return ((DifferentialBackupsEnabled == false || translogTimeSpan < diffTimeSpan) && (FullBackupsEnabled && translogTimeSpan < fullTimeSpan));
    }

    #endregion //Validation

    #region Preview

    public void RefreshSchedulePreview()
    {
        // Upcoming runs are computed from the current clock time, so the same settings can give a
        // different list later.
        IEnumerable<BackupSchedule.SchedulePreviewEntry> entries = GetModel().GetSchedulePreview(DateTime.Now);

        //Update UI using the RangeObservableCollection
        SchedulePreviewEntries.AddRange(entries, true);

        OnPropertyChanged("ScheduleViewVisible");
        OnPropertyChanged("ScheduleEmptyVisible");
    }

    #endregion 
}
