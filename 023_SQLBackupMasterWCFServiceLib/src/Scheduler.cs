using System;
using System.Linq;
using System.Threading;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.WCFServiceLib
{
    /// <summary>
    /// The service's scheduler: a timer that starts each scheduled job and scheduled report when its
    /// next run is due. The run times are the job's own (BackupSchedule.GetSchedulePreview,
    /// BackupJob.NextRun for a retry) and the report's (ScheduledReportManager.GetNextRun).
    /// </summary>
    public class Scheduler : IDisposable
    {
        private readonly Timer timer;
        private readonly object oTickLock = new object();

        /// <summary>
        /// A job never started by the scheduler is due from the first run after the scheduler started,
        /// so runs missed before then are not made up.
        /// </summary>
        private readonly DateTime started = DateTime.Now;

        public Scheduler()
        {
            timer = new Timer(_ => Tick(DateTime.Now));
        }

        public void Start(TimeSpan interval)
        {
            timer.Change(TimeSpan.Zero, interval);
        }

        /// <summary>
        /// Starts the jobs and reports that are due at now; a tick that finds the previous one still going is skipped.
        /// </summary>
        public void Tick(DateTime now)
        {
            if (!Monitor.TryEnter(oTickLock))
                return;
            try
            {
                foreach (var job in BackupJobManager.Instance.BackupJobList.ToList().Where(j => j.IsQualifiedForScheduledExec))
                {
                    var backupType = GetDueBackupType(job, now);
                    if (backupType == null)
                        continue;

                    // A retry run counts up; BackupExecutive ends the retry state past RetryFailedMaxAttempts.
                    if (job.IsRetryState)
                        job.RetryCounter++;
                    job.LastScheduledBackupAttempt = now;
                    BackupJobManager.Instance.ExecuteBackupJobAsync(job.ID, backupType.Value, initiatedByScheduler: true);
                }

                foreach (var report in ScheduledReportManager.Instance.ScheduledReports.Where(r => ScheduledReportManager.IsDue(r, now)))
                    ScheduledReportManager.Instance.RunScheduledReportAsync(report.ID, initiatedByScheduler: true);
            }
            catch (Exception ex)
            {
                GlobalErrorLog.Instance.WriteString("Scheduler: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(oTickLock);
            }
        }

        /// <summary>
        /// A job in retry state runs Full once its retry wait is over; otherwise the first run of its
        /// schedule after its last scheduled attempt is due once its time has come.
        /// </summary>
        private DatabaseBackupType? GetDueBackupType(BackupJob job, DateTime now)
        {
            if (job.IsRetryState)
                return job.NextRun <= now ? DatabaseBackupType.Full : (DatabaseBackupType?)null;

            var last = job.LastScheduledBackupAttempt ?? started;
            var entry = job.BackupSchedule.GetSchedulePreview(last).FirstOrDefault(e => e.ExecutionDateTime > last);
            if (entry == null || entry.ExecutionDateTime > now)
                return null;

            // The preview names its types "Full", " Diff" and "Log", DatabaseBackupType's member names.
            return (DatabaseBackupType)Enum.Parse(typeof(DatabaseBackupType), entry.BackupType.Trim());
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
