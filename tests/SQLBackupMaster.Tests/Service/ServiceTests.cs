/*
 * Drives backup jobs through the running service. One job is saved and started by ServiceManager,
 * and its final status comes back on the shared callback. Several others are handed to a new
 * Scheduler's Tick to check which ones it starts. NewJob backs up a database of the test SQL
 * Server to a folder destination of its own, under a per-instance folder. Every job name begins
 * with Service, so Dispose can delete them all along with the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// The service as it starts (ServiceHostFixture), its clients' ServiceManager, and its scheduler,
    /// with jobs that back up a database of the SQL Server stand-in to a folder.
    /// </summary>
    [Collection("Service")]
    public sealed class ServiceTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        private readonly SqlServerFixture _sql;
        private readonly ServiceHostFixture _service;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "service-start-" + Guid.NewGuid().ToString("N"));

        public ServiceTests(SqlServerFixture sql, ServiceHostFixture service)
        {
            _sql = sql;
            _service = service;
            Directory.CreateDirectory(_folder);
            // The database outlives the test instance, so it is created only when its .mdf is
            // missing.
            if (!File.Exists(Path.Combine(_sql.DataDirectory, "Shop.mdf")))
                _sql.CreateDatabase("Shop");
        }

        /// <summary>
        /// Each job gets a unique name and its own destination folder named after it, so a test can
        /// count the archives that one run produced.
        /// </summary>
        private BackupJob NewJob(string database = "Shop")
        {
            var job = new BackupJob { Name = "Service " + Guid.NewGuid() };
            _sql.SetJobSource(job, database);
            job.Settings.TempFolder = Path.Combine(_folder, "temp");
            var destination = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
            destination.Settings["RemoteDir"] = Directory.CreateDirectory(Path.Combine(_folder, job.Name)).FullName;
            job.Destinations.Add(destination);
            return job;
        }

        [Fact]
        public void AJobSavedAndRunThroughTheServiceSendsItsFinalStatusByCallback()
        {
            // Progress callbacks arrive from the service; the blocking collection queues them for
            // the test to take.
            var notified = new BlockingCollection<BackupJob>();
            Action<BackupJob> onProgress = notified.Add;
            _service.Callback.JobProgress += onProgress;
            try
            {
                var job = NewJob();
                ServiceManager.Instance.SaveBackupJob(job);
                Assert.Contains(ServiceManager.Instance.GetBackupJobs(), j => j.ID == job.ID);

                ServiceManager.Instance.ExecuteBackupJob(job.ID, DatabaseBackupType.Full);
                BackupJob last;
                // Takes notifications until one for this job carries a final status, waiting up to
                // 60 seconds for each; notifications for other jobs or earlier stages are skipped.
                do
                    Assert.True(notified.TryTake(out last, 60000));
                while (last.ID != job.ID || !(last.JobStatus is JobStatus.Finished or JobStatus.FinishedWithErrors or JobStatus.Failed or JobStatus.Cancelled));

                Assert.Equal(JobStatus.Finished, last.JobStatus);
                Assert.Single(Directory.GetFiles(Path.Combine(_folder, job.Name)));
            }
            finally
            {
                // Unsubscribing keeps later tests' notifications out of this collection.
                _service.Callback.JobProgress -= onProgress;
            }
        }

        [Fact]
        public void TheSchedulerStartsDueJobsAndRetriesAndLeavesPausedOnesAlone()
        {
            var scheduler = new Scheduler();
            // the retry job's database is missing, so its retry fails again and stays in retry state
            var jobs = new[] { NewJob(), NewJob(), NewJob("Missing"), NewJob() };
            foreach (var job in jobs)
            {
                job.BackupSchedule.FullBackupsEnabled = true;
                // Start is one second ahead; the tick five seconds ahead makes it due.
                job.BackupSchedule.Start = DateTime.Now.AddSeconds(1);
                BackupJobManager.Instance.SaveBackupJob(job);
            }
            var (due, paused, retry, waiting) = (jobs[0], jobs[1], jobs[2], jobs[3]);
            BackupJobManager.Instance.SetJobSchedulePaused(paused.ID, true);
            // Moving these starts a day ahead leaves only the retry rule to start them.
            retry.BackupSchedule.Start = waiting.BackupSchedule.Start = DateTime.Now.AddDays(1);
            retry.IsRetryState = waiting.IsRetryState = true;
            // Last attempts six and four minutes back: the test expects the first to be retried
            // and the second to wait.
            retry.LastScheduledBackupAttempt = DateTime.Now.AddMinutes(-6);
            waiting.LastScheduledBackupAttempt = DateTime.Now.AddMinutes(-4);

            var now = DateTime.Now.AddSeconds(5);
            scheduler.Tick(now);

            Assert.True(SpinWait.SpinUntil(() => due.IsFinished && retry.IsFailed, 60000));
            Assert.Equal((DatabaseBackupType?)DatabaseBackupType.Full, due.LastBackupType);
            // The retry ran at the tick's time, failed again and stays in retry state with its
            // counter at 2.
            Assert.Equal((now, true, 2), (retry.LastScheduledBackupAttempt.Value, retry.IsRetryState, retry.RetryCounter));
            Assert.Equal(now, due.LastScheduledBackupAttempt);
            Assert.Equal((JobStatus.NeverRun, JobStatus.NeverRun), (paused.JobStatus, waiting.JobStatus));
            // The paused job was never attempted, so no attempt time was recorded.
            Assert.Null(paused.LastScheduledBackupAttempt);
        }

        public void Dispose()
        {
            foreach (var job in BackupJobManager.Instance.BackupJobList.Where(j => j.Name.StartsWith("Service ")).ToList())
                BackupJobManager.Instance.DeleteBackupJob(job.ID);
            Directory.Delete(_folder, true);
        }
    }
}
