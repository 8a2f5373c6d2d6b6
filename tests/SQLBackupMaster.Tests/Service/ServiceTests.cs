using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Threading.Tasks;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.Service;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// The service as it starts (SQLBackupMasterService), its clients' ServiceManager, and its scheduler,
    /// with jobs that back up a database of the SQL Server stand-in to a folder.
    /// </summary>
    [Collection("Service")]
    public sealed class ServiceTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        private readonly SqlServerFixture _sql;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "service-start-" + Guid.NewGuid().ToString("N"));

        public ServiceTests(SqlServerFixture sql)
        {
            _sql = sql;
            Directory.CreateDirectory(_folder);
            if (!File.Exists(Path.Combine(_sql.DataDirectory, "Shop.mdf")))
                _sql.CreateDatabase("Shop");
        }

        private sealed class TestService : SQLBackupMasterService
        {
            public void Start() => OnStart(new string[0]);

            public void End() => OnStop();
        }

        /// <summary>
        /// Mono's net.tcp channels leave a TransactionScope on the thread that opens them (the host, a
        /// client's first call), which SqlClient connections opened there later would enlist in.
        /// </summary>
        private static void OnOwnThread(Action action)
        {
            Task.Factory.StartNew(action, TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private sealed class Callbacks : CallbackHandlerBase
        {
            public readonly BlockingCollection<BackupJob> Jobs = new BlockingCollection<BackupJob>();

            public override void NotifyJobProgress(BackupJob backupJob, DatabaseBackupType backupType, string description) => Jobs.Add(backupJob);

            public override void NotifyJobTransferProgress(BackupJob backupJob, DatabaseBackupType backupType, BackupJobExecutionContext.TransferProgressEventArgs args, string description)
            {
            }

            public override void NotifyServiceShutdown()
            {
            }

            public override void NotifyScheduledReportStatus(ScheduledReport scheduledReport)
            {
            }
        }

        private BackupJob NewJob(string database = "Shop")
        {
            var server = new SqlConnectionStringBuilder(_sql.ConnectionString);
            var job = new BackupJob { Name = "Service " + Guid.NewGuid() };
            job.Source.ServerInstance = server.DataSource;
            job.Source.UseWindowsAuth = false;
            job.Source.UserName = server.UserID;
            job.Source.Password = server.Password;
            job.Source.BackupDatabaseNames.Add(database);
            job.Settings.TempFolder = Path.Combine(_folder, "temp");
            var destination = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
            destination.Settings["RemoteDir"] = Directory.CreateDirectory(Path.Combine(_folder, job.Name)).FullName;
            job.Destinations.Add(destination);
            return job;
        }

        [Fact]
        public void AJobSavedAndRunThroughTheServiceSendsItsFinalStatusByCallback()
        {
            OnOwnThread(() =>
            {
                // The service's and the clients' configuration, pointed at a free port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var address = new Uri("net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/SQLBackupMaster/ClientComm");
                listener.Stop();
                ((ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services")).Services[0].Endpoints[0].Address = address;
                ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints[0].Address = address;

                var service = new TestService();
                service.Start();
                var callbacks = new Callbacks();
                try
                {
                    Assert.True(ServiceManager.Instance.RegisterClientCallback(callbacks));
                    var job = NewJob();
                    ServiceManager.Instance.SaveBackupJob(job);
                    Assert.Contains(ServiceManager.Instance.GetBackupJobs(), j => j.ID == job.ID);

                    ServiceManager.Instance.ExecuteBackupJob(job.ID, DatabaseBackupType.Full);
                    BackupJob notified;
                    do
                        Assert.True(callbacks.Jobs.TryTake(out notified, 60000));
                    while (notified.ID != job.ID || !(notified.JobStatus is JobStatus.Finished or JobStatus.FinishedWithErrors or JobStatus.Failed or JobStatus.Cancelled));

                    Assert.Equal(JobStatus.Finished, notified.JobStatus);
                    Assert.Single(Directory.GetFiles(Path.Combine(_folder, job.Name)));
                }
                finally
                {
                    // No UnRegisterClientCallback: under Mono a duplex client's Close waits a minute for
                    // the session's end (mono/mono#21163); the service's stop ends the session instead.
                    service.End();
                }
            });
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
                job.BackupSchedule.Start = DateTime.Now.AddSeconds(1);
                BackupJobManager.Instance.SaveBackupJob(job);
            }
            var (due, paused, retry, waiting) = (jobs[0], jobs[1], jobs[2], jobs[3]);
            BackupJobManager.Instance.SetJobSchedulePaused(paused.ID, true);
            retry.BackupSchedule.Start = waiting.BackupSchedule.Start = DateTime.Now.AddDays(1);
            retry.IsRetryState = waiting.IsRetryState = true;
            retry.LastScheduledBackupAttempt = DateTime.Now.AddMinutes(-6);
            waiting.LastScheduledBackupAttempt = DateTime.Now.AddMinutes(-4);

            var now = DateTime.Now.AddSeconds(5);
            scheduler.Tick(now);

            Assert.True(SpinWait.SpinUntil(() => due.IsFinished && retry.IsFailed, 60000));
            Assert.Equal((DatabaseBackupType?)DatabaseBackupType.Full, due.LastBackupType);
            Assert.Equal((now, true, 2), (retry.LastScheduledBackupAttempt.Value, retry.IsRetryState, retry.RetryCounter));
            Assert.Equal(now, due.LastScheduledBackupAttempt);
            Assert.Equal((JobStatus.NeverRun, JobStatus.NeverRun), (paused.JobStatus, waiting.JobStatus));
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
