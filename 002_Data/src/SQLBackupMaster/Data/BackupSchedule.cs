using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLBackupMaster.Data {

    public class BackupSchedule {

        #region Public Vars

        public BackupSchedule() {
            DateTime today = DateTime.Now;
            // Example: created at 14:37 gives a Start of 15:00 on the same day; at 23:37 AddHours
            // rolls it over to midnight of the next day.
            Start = new DateTime(today.Year, today.Month, today.Day, today.Hour, 0, 0).AddHours(1); //Start the upcoming hour to be one hour ahead
            End = null;

            RunBetweenHours = false;
            RunBetweenStartTime = new DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, 0, 0, 0); //Set time to 00:00
            RunBetweenEndTime = RunBetweenStartTime; //Set time to 00:00

            FullBackupsEnabled = false;
            DifferentialBackupsEnabled = false;
            TransLogBackupsEnabled = false;

            FullBackupIntervalHours = 24;
            DifferentialBackupIntervalHours = 4;
            DifferentialBackupIntervalMins = 0;
            TransLogBackupIntervalHours = 1;
            TransLogBackupIntervalMins = 0;

            RetryFailedJobs = true;
            RetryFailedWaitMins = 5;
            RetryFailedMaxAttempts = 3;
            RetrySuppressIntermediateNotifications = true;

            DaysOfWeek = new HashSet<DayOfWeek> { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday };
        }

        public class SchedulePreviewEntry {
            public DateTime ExecutionDateTime { get; set; }
            public string BackupType { get; set; } = string.Empty;
        }
        #endregion Public Vars

        #region Getter + Setter

        /// <summary>
        ///  The start time when to execute the first job
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        ///  The endpoint time after which no job should be run.
        /// </summary>
        public DateTime? End { get; set; }

        /// <summary>
        ///  If backups are only supposed to run between set hours
        /// </summary>
        public bool RunBetweenHours { get; set; }

        /// <summary>
        ///  Start time between which to run backups
        /// </summary>
        public DateTime RunBetweenStartTime { get; set; }


        /// <summary>
        ///  End time between which to run backups
        /// </summary>
        public DateTime RunBetweenEndTime { get; set; }

        public bool FullBackupsEnabled { get; set; }

        public bool DifferentialBackupsEnabled { get; set; }

        public bool TransLogBackupsEnabled { get; set; }

        /// <summary>
        ///  Execute full backup every x hours
        /// </summary>
        public int FullBackupIntervalHours { get; set; }

        /// <summary>
        ///  Execute differential backup every x hours
        /// </summary>
        public int DifferentialBackupIntervalHours { get; set; }

        /// <summary>
        ///  Execute differential backup every x mins
        /// </summary>
        public int DifferentialBackupIntervalMins { get; set; }


        /// <summary>
        ///  Execute transaction log backup every x hours
        /// </summary>
        public int TransLogBackupIntervalHours { get; set; }

        /// <summary>
        ///  Execute transaction log backup every x mins
        /// </summary>
        public int TransLogBackupIntervalMins { get; set; }

        /// <summary>
        ///  If failed backup jobs should be retried
        /// </summary>
        public bool RetryFailedJobs { get; set; }

        /// <summary>
        ///  Wait time in mins before retrying a failed backup job (min)
        /// </summary>
        public int RetryFailedWaitMins { get; set; }

        /// <summary>
        ///  Maximum number of time a job is retried (max)
        /// </summary>
        public int RetryFailedMaxAttempts { get; set; }

        /// <summary>
        ///  Suppress notifications for failed attempts that will be retried later
        /// </summary>
        public bool RetrySuppressIntermediateNotifications { get; set; }

        /// <summary>
        ///  Days of the week on which backups may run
        /// </summary>
        public HashSet<DayOfWeek> DaysOfWeek { get; set; }

        #endregion Getter + Setter

        #region Public Methods

        /// <summary>
        /// Test if boolean flag is set for given weekday
        /// </summary>
        /// <param name="day">Day of week</param>
        public bool TestDayOfWeek(DayOfWeek day) {
            // Throws if DaysOfWeek has been set to null.
            return DaysOfWeek.Contains(day);
        }

        /// <summary>
        /// Set boolean flag for given weekday
        /// </summary>
        /// <param name="day">Day of week</param>
        /// <param name="on">Flag value</param>
        public void SetDayOfWeek(DayOfWeek day, bool on) {
            if (on) {
                // HashSet ignores adding a day already present and removing one that is absent, so
                // both calls can be repeated safely.
                DaysOfWeek.Add(day);
            } else {
                DaysOfWeek.Remove(day);
            }
        }

        /// <summary>
        /// Check if any weekday flag is set
        /// </summary>
        private bool anyWeekdaySet() {
            return TestDayOfWeek(DayOfWeek.Sunday) || TestDayOfWeek(DayOfWeek.Monday) || TestDayOfWeek(DayOfWeek.Tuesday) || TestDayOfWeek(DayOfWeek.Wednesday) || TestDayOfWeek(DayOfWeek.Thursday) || TestDayOfWeek(DayOfWeek.Friday) || TestDayOfWeek(DayOfWeek.Saturday);
        }

        /// <summary>
        /// Check whether the validy requirements for the region where backups can run are met based on chosen start and end period
        /// </summary>
        /// <returns>True if inputs are valid</returns>
        public bool IsRunBetweenHoursValid() {
            if (RunBetweenHours) {
                // Equal times are invalid, which includes the default of 00:00 to 00:00; an
                // overnight window passes because its effective end is almost midnight.
                return RunBetweenStartTime.TimeOfDay < RunBetweenEndTimeEffective.TimeOfDay;
            } else {
                return true;
            }
        }

        /// <summary>
        /// Returns the RunBetweenEndTime - adjusted for overnight runs
        /// </summary>
        public DateTime RunBetweenEndTimeEffective {
            get {
                // An end before the start means the window runs past midnight; it is cut at
                // 23:59:59.9999999 of the start day, so the part after midnight is not used.
                if (RunBetweenEndTime.TimeOfDay < RunBetweenStartTime.TimeOfDay) {
                    return RunBetweenStartTime.Date.AddDays(1D).AddTicks(-1);
                } else {
                    return RunBetweenEndTime;
                }
            }
        }
        #endregion Public Method
        #region Private Methods

        /// <summary>
        /// Test if datetime is not a valid weekday
        /// </summary>
        /// <param name="time">Time.</param>
        private bool timeIsNoValidWeekday(DateTime time) {
            return ((time.DayOfWeek == DayOfWeek.Sunday && !TestDayOfWeek(DayOfWeek.Sunday)) || (time.DayOfWeek == DayOfWeek.Monday && !TestDayOfWeek(DayOfWeek.Monday)) ||
                    (time.DayOfWeek == DayOfWeek.Tuesday && !TestDayOfWeek(DayOfWeek.Tuesday)) || (time.DayOfWeek == DayOfWeek.Wednesday && !TestDayOfWeek(DayOfWeek.Wednesday)) ||
                    (time.DayOfWeek == DayOfWeek.Thursday && !TestDayOfWeek(DayOfWeek.Thursday)) || (time.DayOfWeek == DayOfWeek.Friday && !TestDayOfWeek(DayOfWeek.Friday)) ||
                    (time.DayOfWeek == DayOfWeek.Saturday && !TestDayOfWeek(DayOfWeek.Saturday)));
        }

        /// <summary>
        /// Test if datetime is in the excluded hours range
        /// </summary>
        /// <param name="time">Time.</param>
        private bool timeIsNoValidHours(DateTime time) {
            // Seconds and smaller parts are dropped so that a time inside the end minute still
            // counts as within the window.
            var dtRestrictedRange = new TimeSpan(time.TimeOfDay.Days, time.TimeOfDay.Hours, time.TimeOfDay.Minutes, 0);
            if (RunBetweenHours) {
                return dtRestrictedRange < RunBetweenStartTime.TimeOfDay || dtRestrictedRange > RunBetweenEndTimeEffective.TimeOfDay;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Normalize the datetime to the next valid day and time
        /// </summary>
        /// <param name="time">Time.</param>
        private void normalizeDateTime(ref DateTime time) {
            // Never ends when no weekday is set; GetSchedulePreview checks anyWeekdaySet first.
            while (timeIsNoValidWeekday(time)) {
                time = time.AddDays(1);
            }
            // Moving forward by minutes can cross midnight onto a day that is not allowed; that
            // day is then normalized again.
            while (timeIsNoValidHours(time)) {
                time = time.AddMinutes(1);
            }
            if (timeIsNoValidWeekday(time)) {
                normalizeDateTime(ref time);
            }

        }

        #endregion Private Methods

        #region Public Results

        // returns backup job execution timestamps from referenceDateTime on, until End is passed or more than 10 records are collected
        public IEnumerable<SchedulePreviewEntry> GetSchedulePreview(DateTime referenceDateTime) {
            // Keyed by execution time so that two backups never share one minute in the preview.
            var resultsDict = new Dictionary<DateTime, SchedulePreviewEntry>();
            //Check validity of this schedule.
            if (!anyWeekdaySet() || !IsRunBetweenHoursValid() || !FullBackupsEnabled || FullBackupIntervalHours == 0) {
                return resultsDict.Values; //Return empty list
            }

            try {
                //... otherwise it is valid!
                var nextFullBackupDT = Start;

                // With an hour window set, the first full backup moves to the window start on the
                // Start date, dropping Start's own time of day.
                if (RunBetweenHours) {
                    nextFullBackupDT = new DateTime(nextFullBackupDT.Year, nextFullBackupDT.Month, nextFullBackupDT.Day, RunBetweenStartTime.Hour, RunBetweenStartTime.Minute, 0);
                }


                // Stepping back one interval keeps the last full backup before the reference time
                // in play, so diff and log entries after it still show. Example: Start 08:00,
                // interval 24, reference three days later at 12:00 gives a first full backup of
                // the day before at 08:00, which is not listed itself.
                while (nextFullBackupDT < referenceDateTime.AddHours(-FullBackupIntervalHours)) { //Skip ahead until within one full backup interval of the reference time
                    nextFullBackupDT = nextFullBackupDT.AddHours(FullBackupIntervalHours);
                }

                do {
                    // Normalizing moves the full backup to the next allowed day, then minute by
                    // minute into the allowed hours; the next full backup is then counted from
                    // this shifted time, not from the original grid.
                    normalizeDateTime(ref nextFullBackupDT);
                    var projectedFBDT = nextFullBackupDT.AddHours(FullBackupIntervalHours);

                    //Add Full Backup
                    if (nextFullBackupDT >= referenceDateTime) resultsDict.Add(
                        nextFullBackupDT,
                        new SchedulePreviewEntry {
                            ExecutionDateTime = nextFullBackupDT,
                            BackupType = "Full"
                        }
                    );

                    //Add Diff Backup
                    if (this.DifferentialBackupsEnabled) {
                        // A zero interval would never advance resultEntry, so the loop below would
                        // never end.
                        if (DifferentialBackupIntervalHours > 0 || DifferentialBackupIntervalMins > 0) { //Don't start diffs every 0minutes!
                            var resultEntry = nextFullBackupDT;
                            // The last step can pass projectedFBDT or End; the check after
                            // normalizing stops it from being listed, and the loop condition ends
                            // on the next round.
                            while ((resultEntry < projectedFBDT) && (!this.End.HasValue || resultEntry <= this.End)) {
                                resultEntry = resultEntry.AddHours(DifferentialBackupIntervalHours).AddMinutes(DifferentialBackupIntervalMins);
                                normalizeDateTime(ref resultEntry); //Normalize date: Hours, DayOfWeek!
                                if (resultEntry < projectedFBDT && resultEntry >= referenceDateTime && (!this.End.HasValue || resultEntry <= this.End))
                                    resultsDict.Add(
                                        resultEntry,
                                        new SchedulePreviewEntry {
                                            ExecutionDateTime = resultEntry,
                                            BackupType = " Diff"
                                        }
                                    );
                            }
                        }
                    }

                    //Add TransLog Backup
                    if (this.TransLogBackupsEnabled) {
                        // Same guard as for differentials: a zero interval would loop forever.
                        if (TransLogBackupIntervalHours > 0 || TransLogBackupIntervalMins > 0) {
                            var resultEntry = nextFullBackupDT;
                            while ((resultEntry < projectedFBDT) && (!this.End.HasValue || resultEntry <= this.End)) {
                                resultEntry = resultEntry.AddHours(TransLogBackupIntervalHours).AddMinutes(TransLogBackupIntervalMins);
                                normalizeDateTime(ref resultEntry); //Normalize date: Hours, DayOfWeek!

                                // Log entries that fall on the same minute as a full or diff entry
                                // are skipped, because the dictionary is keyed by time and Add
                                // throws on a duplicate key.
                                if (resultEntry < projectedFBDT && resultEntry >= referenceDateTime && (!this.End.HasValue || resultEntry <= this.End) && !resultsDict.ContainsKey(resultEntry))
                                    resultsDict.Add(
                                        resultEntry,
                                        new SchedulePreviewEntry {
                                            ExecutionDateTime = resultEntry,
                                            BackupType = "Log"
                                        }
                                    );
                            }
                        }
                    }

                    nextFullBackupDT = projectedFBDT;
                } while ((!this.End.HasValue || nextFullBackupDT <= this.End) && resultsDict.Count <= 10);

                //Add the one Full Backup thats >End to complete x backups
                normalizeDateTime(ref nextFullBackupDT);
                resultsDict.Add(
                    nextFullBackupDT,
                    new SchedulePreviewEntry {
                        ExecutionDateTime = nextFullBackupDT,
                        BackupType = "Full"
                    }
                );


            } catch (ArgumentOutOfRangeException) { //Looks like no progress was possible anymore => exit here to escape the loop
            }

            return resultsDict.Values.OrderBy((e) => e.ExecutionDateTime);
        }


        #endregion Public Results
    }

}
