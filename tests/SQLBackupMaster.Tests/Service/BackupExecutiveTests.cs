using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Data;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// Jobs run through BackupExecutive against the SQL Server stand-in, with a Folder destination.
    /// </summary>
    [Collection("Service")]
    public sealed class BackupExecutiveTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        private readonly SqlServerFixture _sql;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "service-test-" + Guid.NewGuid().ToString("N"));

        public BackupExecutiveTests(SqlServerFixture sql)
        {
            _sql = sql;
            Directory.CreateDirectory(Destination);
        }

        private string Destination => Path.Combine(_folder, "destination");

        private BackupJob NewJob(params string[] databases)
        {
            foreach (var database in databases.Where(d => !File.Exists(Path.Combine(_sql.DataDirectory, d + ".mdf"))))
                _sql.CreateDatabase(database);

            var server = new SqlConnectionStringBuilder(_sql.ConnectionString);
            var job = new BackupJob { Name = "Job " + Guid.NewGuid() };
            job.Source.ServerInstance = server.DataSource;
            job.Source.UseWindowsAuth = false;
            job.Source.UserName = server.UserID;
            job.Source.Password = server.Password;
            job.Source.BackupDatabaseNames.AddRange(databases);
            job.Settings.TempFolder = Path.Combine(_folder, "temp");
            var destination = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
            destination.Settings["RemoteDir"] = Destination;
            job.Destinations.Add(destination);
            BackupJobManager.Instance.SaveBackupJob(job);
            return job;
        }

        private static BackupJobExecutionContext Start(BackupJob job, out Task task)
        {
            var context = new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());
            task = BackupExecutive.Instance.AddExecuteJob(context);
            return context;
        }

        [Fact]
        public void AFullBackupArrivesZippedAndEncryptionBelowProfessionalIsLeftOutWithAWarning()
        {
            var job = NewJob("Sales");
            job.Settings.ZipEncryptionType = ZipEncryptionType.AES256;
            job.Settings.ZipPassword = "secret";

            var context = Start(job, out var task);
            task.Wait();

            Assert.Equal(JobStatus.Finished, job.JobStatus);
            Assert.NotNull(job.LastFullBackupSuccess);
            var archive = Directory.GetFiles(Destination).Single();
            Assert.StartsWith("Sales_", Path.GetFileName(archive));
            using (var zip = new ZipFile(archive))
            {
                var entry = zip.Cast<ZipEntry>().Single();
                Assert.Matches("^Sales_[0-9]{14}_J" + job.ID + "_Full$", entry.Name);
                Assert.False(entry.IsCrypted);
                Assert.True(zip.TestArchive(true));
            }
            Assert.Empty(Directory.GetFiles(job.Settings.TempFolder));
            Assert.Contains("encryption disabled", Log.Instance.GetMemoryBufferText(context.ContextID));
        }

        [Fact]
        public void ACancelledJobEndsCancelledWithoutAnArchive()
        {
            var job = NewJob("Orders");
            job.Settings.BatchScriptsEnabled = true;
            job.Settings.BatchScriptBeforeBackup = "sleep 20";

            Start(job, out var task);
            SpinWait.SpinUntil(() => job.IsRunning, 10000);
            BackupExecutive.Instance.CancelJob(job);

            Assert.True(task.Wait(15000));
            Assert.Equal(JobStatus.Cancelled, job.JobStatus);
            Assert.Empty(Directory.GetFiles(Destination));
        }

        [Fact]
        public void AJobWithoutDatabasesFailsOnlyWhenSkippingAllIsAnError()
        {
            var job = NewJob();

            Start(job, out var task);
            task.Wait();
            Assert.Equal(JobStatus.Failed, job.JobStatus);

            job.Settings.SkippingAllBackupsConsideredError = false;
            Start(job, out task);
            task.Wait();
            Assert.Equal(JobStatus.Finished, job.JobStatus);
            Assert.Empty(Directory.GetFiles(Destination));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
