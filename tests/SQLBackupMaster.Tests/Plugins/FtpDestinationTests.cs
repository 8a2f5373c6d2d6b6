/*
 * Runs the FTP destination through DestinationPluginController against the local vsftpd and sshd
 * from FtpServersFixture. Destination fills dest.Settings by connection type and adds the
 * destination to the job. The theory then runs upload with cleanup, listing, download and delete
 * for plain FTP, explicit FTPS and SFTP with a private key. The last test runs a whole service job
 * from the SQL fixture's database to SFTP. An Azure destination is added alongside, and its
 * licence refusal leaves the job FinishedWithErrors while the SFTP upload still lands.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The FTP destination through DestinationPluginController against vsftpd and sshd on this
    /// machine, with the settings its screen (ViewModelFtpSettings) writes. Every test of the shared
    /// DestinationPluginController is in the Service collection: its first use composes the
    /// plugins, which two threads at once break under Mono's MEF.
    /// </summary>
    [Collection("Service")]
    public class FtpDestinationTests : IClassFixture<FtpServersFixture>, IClassFixture<SqlServerFixture>
    {
        private readonly FtpServersFixture servers;
        private readonly SqlServerFixture sql;
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        private DestinationPluginController Plugins => DestinationPluginController.Instance;

        public FtpDestinationTests(FtpServersFixture servers, SqlServerFixture sql)
        {
            this.servers = servers;
            this.sql = sql;
            // The temp folder sits under the fixture's Root, so the fixture's Dispose removes it.
            job.Settings.TempFolder = Path.Combine(servers.Root, "Temp-" + job.ID);
            job.Settings.EnableFailedUploadRetries = false;
        }

        /// <summary>
        /// The servers run on this machine, so the remote folder is also a local path the test can
        /// read and write directly.
        /// </summary>
        private string RemoteDir => Path.Combine(servers.Home, job.ID);

        private BackupDestination Destination(string connectionType, string password, bool privateKey = false)
        {
            var dest = new BackupDestination { ID = "FTPDestination", IsEnabled = true };
            job.Destinations.Add(dest);
            dest.Settings["RemoteDir"] = RemoteDir;
            dest.Settings["Host"] = "127.0.0.1";
            dest.Settings["Port"] = connectionType == "SFTP" ? servers.SftpPort : servers.FtpPort;
            dest.Settings["ConnectionType"] = connectionType;
            dest.Settings["Username"] = servers.User;
            // The user's private key uses the same passphrase, so this one encrypted value serves
            // both password and key login.
            dest.Settings["Password"] = CryptoHelper.EncryptString(password);
            dest.Settings["AuthType"] = privateKey ? "PrivateKeyFile" : "Password";
            dest.Settings["PrivateKeyPath"] = servers.KeyPath;
            // vsftpd presents a self-signed certificate, which would otherwise be rejected.
            dest.Settings["AcceptAllCertificates"] = true;
            dest.Settings["AllowedTlsVersions"] = 8; // TLS 1.2, as the screen stores it
            dest.Settings["LogFTPSession"] = false;
            return dest;
        }

        private BackupJobExecutionContext Context() => new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());

        private static string Stamp(int daysAgo) => DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmss");

        [Theory]
        [InlineData("FTP", false)]
        [InlineData("FTPSExplicit", false)]
        [InlineData("SFTP", true)]
        public void BackupIsUploadedVerifiedCleanedUpListedDownloadedAndDeleted(string connectionType, bool privateKey)
        {
            var dest = Destination(connectionType, servers.Password, privateKey);
            dest.DeleteAfter = TimeSpan.FromDays(7);
            Plugins.ExecuteDestinationTest(dest, Context());

            var context = Context();
            context.DatabasesEligibleForCleanup.Add("Sales");
            string full = "Sales_" + Stamp(0) + "_J" + job.ID + "_Full.zip", old = "Sales_" + Stamp(30) + "_J" + dest.UniqueID + "_Full.zip";
            // The temp folder is created here before the archive is written into it.
            Directory.CreateDirectory(job.Settings.TempFolderResolved);
            File.WriteAllText(Path.Combine(job.Settings.TempFolderResolved, full), "full backup");
            context.TempBackupFiles.Add(new FileInfo(Path.Combine(job.Settings.TempFolderResolved, full)));
            // This relies on the connection test above having created RemoteDir. The 30-day file
            // named for the destination should fall to cleanup.
            File.WriteAllText(Path.Combine(RemoteDir, old), "old backup");

            Plugins.ExecuteDestinationBackup(dest, context);

            string name = full.Replace(job.ID, dest.UniqueID);
            Assert.Equal("full backup", File.ReadAllText(Path.Combine(RemoteDir, name)));
            Assert.False(File.Exists(Path.Combine(RemoteDir, old)));

            var files = new List<RemoteFileMetadata>();
            Plugins.GetDestinationFileListing(dest, Context(), files, false);
            Assert.Equal(name, Assert.Single(files).Name);

            var download = Context();
            Plugins.DownloadDestinationFiles(dest, download, files);
            Assert.Equal("full backup", File.ReadAllText(Assert.Single(download.TempBackupFiles).FullName));

            Plugins.DeleteDestinationFiles(dest, Context(), files);
            Assert.False(File.Exists(Path.Combine(RemoteDir, name)));
        }

        [Theory]
        [InlineData("FTP", "Login incorrect")]
        [InlineData("SFTP", "Permission denied")]
        public void AWrongPasswordFailsWithTheServersLoginError(string connectionType, string error)
        {
            var dest = Destination(connectionType, "wrong");

            // The expected text is each server's own login failure: vsftpd's "Login incorrect" or
            // sshd's "Permission denied".
            Assert.Contains(error, Assert.ThrowsAny<Exception>(() => Plugins.ExecuteDestinationTest(dest, Context())).Message);
        }

        [Fact]
        public async Task AServiceJobSendsItsArchiveToTheSftpServerAndTheAzureDestinationIsRefused()
        {
            sql.CreateDatabase("Sales");
            sql.SetJobSource(job, "Sales");
            var dest = Destination("SFTP", servers.Password);
            job.Destinations.Add(new BackupDestination { ID = "AzureStorageDestination", IsEnabled = true });
            // The manager runs jobs by ID, so the job is saved first.
            BackupJobManager.Instance.SaveBackupJob(job);

            await BackupJobManager.Instance.ExecuteBackupJobAsync(job.ID, DatabaseBackupType.Full);

            // The refused Azure destination makes the run finish with errors.
            Assert.Equal(JobStatus.FinishedWithErrors, job.JobStatus);
            // Exactly one archive reaches the SFTP folder. Its name is "Sales_", a 14-digit stamp,
            // then the destination's UniqueID and "_Full.zip".
            Assert.Matches("^Sales_[0-9]{14}_J" + dest.UniqueID + "_Full.zip$", Path.GetFileName(Assert.Single(Directory.GetFiles(RemoteDir))));
        }
    }
}
