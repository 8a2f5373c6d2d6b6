/*
 * Runs report queries and scheduled reports against the servers of the enabled jobs, with one
 * enabled job pointed at the test SQL Server by SQL login. The constructor disables every other
 * saved job, so only this server is reported on. Dispose deletes every scheduled report, the job
 * and the export folder. Scheduled reports go through ScheduledReportManager's singleton, which
 * also saves them to the scheduled report file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// Report data and scheduled reports for the servers of the enabled jobs, here the SQL Server
    /// stand-in with a database of its own.
    /// </summary>
    [Collection("Service")]
    public sealed class ReportTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        /// <summary>
        /// The server's data source exactly as the connection string gives it; reports name the
        /// instance by this string.
        /// </summary>
        private readonly string _server;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "reports-" + Guid.NewGuid().ToString("N"));
        private readonly BackupJob _job = new BackupJob { Name = "Reports " + Guid.NewGuid() };
        private static ScheduledReportManager Reports => ScheduledReportManager.Instance;

        public ReportTests(SqlServerFixture sql)
        {
            // The database file outlives a test instance, so it is created only when its .mdf is
            // not yet in the data directory.
            if (!File.Exists(Path.Combine(sql.DataDirectory, "Ledger.mdf")))
                sql.CreateDatabase("Ledger");
            var connection = new SqlConnectionStringBuilder(sql.ConnectionString);
            _server = connection.DataSource;
            _job.Source.ServerInstance = _server;
            _job.Source.UseWindowsAuth = false;
            _job.Source.UserName = connection.UserID;
            _job.Source.Password = connection.Password;
            // The jobs other tests left behind name stand-ins that are gone; only this one stays enabled.
            foreach (var job in BackupJobManager.Instance.BackupJobList.ToList())
                job.Enabled = false;
            BackupJobManager.Instance.SaveBackupJob(_job);
        }

        [Fact]
        public void ReportDataComesFromTheServersOfTheEnabledJobs()
        {
            // Single means the list holds exactly one entry for this instance.
            var sizes = new ClientComm().GetDatabaseFileSizes().Single(d => d.InstanceName == _server);

            Assert.Contains(sizes.DbFileSizes, f => f.Database == "Ledger" && f.FilePath.EndsWith("Ledger.mdf"));
        }

        [Fact]
        public async Task AScheduledReportRunSavesItsZippedTableAndAFailedOneSaysSo()
        {
            // Compress makes the run write one zip into _folder, which the check below opens.
            var report = new ScheduledReport(ReportType.RecoveryModels, new ReportParameters()) { SaveExportFilePath = _folder, Compress = true };
            Reports.SaveScheduledReport(report);

            await Reports.RunScheduledReportAsync(report.ID);

            Assert.Equal(ScheduledReportStatus.Ready, Reports.GetScheduledReportByID(report.ID).ReportStatus);
            Assert.NotNull(report.LastRun);
            // The zip holds one entry, a table with a quoted row for this server's Ledger
            // database.
            using (var zip = new ZipFile(Directory.GetFiles(_folder).Single()))
            using (var table = new StreamReader(zip.GetInputStream(zip.Cast<ZipEntry>().Single())))
                Assert.Contains("\"" + _server + "\",\"Ledger\"", table.ReadToEnd());
            Assert.Contains(report.ID, File.ReadAllText(GlobalStrings.ScheduledReportJobFile));

            // an export folder that is a file
            report.SaveExportFilePath = Directory.GetFiles(_folder).Single();
            await Reports.RunScheduledReportAsync(report.ID);
            Assert.Equal(ScheduledReportStatus.Failed, report.ReportStatus);
        }

        [Fact]
        public void TheSchedulerStartsADueReportAndItsRecurrenceComesNext()
        {
            var scheduler = new Scheduler();
            // Due started a minute ago and recurs every second day; later starts an hour from now,
            // after the tick.
            var due = new ScheduledReport(ReportType.BackupSchedule, new ReportParameters()) { StartDateTime = DateTime.Now.AddMinutes(-1), RecurrencePattern = "FREQ=DAILY;INTERVAL=2" };
            var later = new ScheduledReport(ReportType.BackupSchedule, new ReportParameters()) { StartDateTime = DateTime.Now.AddHours(1) };
            Reports.SaveScheduledReport(due);
            Reports.SaveScheduledReport(later);

            scheduler.Tick(DateTime.Now);

            Assert.NotNull(due.LastRun);
            Assert.Null(later.LastRun);
            // The run itself finishes in the background; this waits up to 30 seconds for Ready.
            Assert.True(SpinWait.SpinUntil(() => due.ReportStatus == ScheduledReportStatus.Ready, 30000));
            // Example: a start at S recurring every 2 days gives a next run of S plus 48 hours.
            Assert.Equal(due.StartDateTime.AddDays(2), ScheduledReportManager.GetNextRun(due));
        }

        public void Dispose()
        {
            foreach (var report in Reports.ScheduledReports)
                Reports.DeleteScheduledReport(report.ID);
            BackupJobManager.Instance.DeleteBackupJob(_job.ID);
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }
    }
}
