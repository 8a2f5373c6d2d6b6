/*
 * Drives the Box and Dropbox destination plugins end to end against accounts held in local
 * folders. SignedIn signs a destination in and returns its account folder. The theory then
 * uploads, lists, downloads and deletes one backup through DestinationPluginController for each
 * plugin. The other test has the service run a whole job to Box, Dropbox and Google Drive at once
 * and checks what lands in each account. Each test instance gets its own root folder and job;
 * Dispose removes the folder and each destination's registry key.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Box.V2;
using Box.V2.Config;
using Dropbox.Api;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.BoxDestination.Utility;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// Box, Dropbox and Google Drive through DestinationPluginController and in a job the service runs,
    /// against the stand-in accounts in stubs/ (each a local folder named by an environment variable).
    /// </summary>
    [Collection("Service")]
    public class CloudDestinationTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        /// <summary>
        /// Creates the database and sets the job's source for the test that runs a job through the
        /// service.
        /// </summary>
        private readonly SqlServerFixture sql;
        /// <summary>
        /// A fresh GUID per test instance keeps accounts and temp files apart between tests.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "sbm-cloud-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The job ID goes into each archive name as "_J" plus the ID, which the upload then
        /// rewrites.
        /// </summary>
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        private DestinationPluginController Plugins => DestinationPluginController.Instance;

        /// <summary>
        /// The temp folder lies under root, so Dispose removes it too.
        /// </summary>
        public CloudDestinationTests(SqlServerFixture sql)
        {
            this.sql = sql;
            job.Settings.TempFolder = Path.Combine(root, "Temp");
        }

        /// <summary>
        /// Runs for every destination SignedIn added; the false argument lets a destination with no
        /// such key pass without an exception.
        /// </summary>
        public void Dispose()
        {
            foreach (var dest in job.Destinations)
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VelsaNix\BackupytoyBaseData\Box-Destination\" + dest.UniqueID, false);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        /// <summary>
        /// Each call returns a new context, so a download's TempBackupFiles holds only what that
        /// call fetched.
        /// </summary>
        private BackupJobExecutionContext Context() => new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());

        /// <summary>A destination of the plugin, signed in to a new stand-in account the way its settings window does.</summary>
        private BackupDestination SignedIn(string id, out string account)
        {
            var dest = new BackupDestination { ID = id, IsEnabled = true };
            job.Destinations.Add(dest);
            account = Path.Combine(root, id);
            if (id == "BoxDestination")
            {
                Environment.SetEnvironmentVariable("BOX_STANDIN_ROOT", account);
                var client = new BoxClient(new BoxConfig(AuthHelper.BoxClientID, AuthHelper.BoxClientSecret, new Uri(AuthHelper.BoxRedirectUri)), null, false);
                // The session from code "code" is stored on the destination; .Result blocks until
                // the sign-in completes.
                AuthHelper.StoreOAuthSession(client.Auth.AuthenticateAsync("code").Result, dest);
            }
            else
            {
                Environment.SetEnvironmentVariable("DROPBOX_STANDIN_ROOT", account);
                // The access token is kept encrypted under "accessToken" in the destination's
                // settings.
                dest.Settings["accessToken"] = CryptoHelper.EncryptString(DropboxOAuth2Helper.ProcessCodeFlowAsync("code", "key", "secret", "https://localhost/").Result.AccessToken);
            }
            return dest;
        }

        [Theory]
        [InlineData("BoxDestination")]
        [InlineData("DropBoxDestination")]
        public void BackupIsUploadedVerifiedListedDownloadedAndDeleted(string id)
        {
            var dest = SignedIn(id, out string account);
            // With UseDatabaseFolders the backslashed RemoteDir becomes nested folders with a
            // folder per database beneath: Backups, SQL, Sales.
            dest.Settings["RemoteDir"] = @"Backups\SQL";
            job.Settings.UseDatabaseFolders = true;
            var backup = Context();
            // Example shape: "Sales_" plus a 14-digit timestamp plus "_J" plus the job ID plus
            // "_Full.zip".
            string name = "Sales_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_J" + job.ID + "_Full.zip";
            // Over 4 MiB: Dropbox sends it in three chunks of an upload session.
            var content = new byte[4_500_000];
            // A fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(content);
            File.WriteAllBytes(Path.Combine(job.Settings.TempFolderResolved, name), content);
            // The file is registered as the context's temp backup, which is what
            // ExecuteDestinationBackup uploads.
            backup.TempBackupFiles.Add(new FileInfo(Path.Combine(job.Settings.TempFolder, name)));

            Plugins.ExecuteDestinationBackup(dest, backup);

            // The uploaded copy carries the destination's UniqueID where the job ID was.
            name = name.Replace(job.ID, dest.UniqueID);
            string remote = Path.Combine(account, "Backups", "SQL", "Sales", name);
            Assert.Equal(content, File.ReadAllBytes(remote));

            var folders = new List<RemoteFileMetadata>();
            // Listing folders under RemoteDir yields only the database folder just made.
            Plugins.GetDestinationFolderListing(dest, Context(), folders);
            Assert.Equal("Sales", Assert.Single(folders).Name);

            // Forward slashes here point the listing at the Sales folder itself.
            dest.RemoteDir = "Backups/SQL/Sales";
            // A zip whose name does not follow the backup pattern must be neither listed nor
            // deleted.
            File.WriteAllText(Path.Combine(account, "Backups", "SQL", "Sales", "not-ours.zip"), "x");
            // Box gives a folder's information with its first 100 items only; ours comes after these.
            for (int i = 0; i < 100; i++)
                File.WriteAllText(Path.Combine(account, "Backups", "SQL", "Sales", "A" + i + ".zip"), "x");
            var files = new List<RemoteFileMetadata>();
            Plugins.GetDestinationFileListing(dest, Context(), files, false);
            // Only the uploaded archive is listed, with its full size; the 100 filler files and
            // not-ours.zip are left out.
            Assert.Equal((name, content.Length), (Assert.Single(files).Name, Assert.Single(files).Size));

            var download = Context();
            Plugins.DownloadDestinationFiles(dest, download, files);
            // The downloaded copy is byte-for-byte the uploaded content.
            Assert.Equal(content, File.ReadAllBytes(Assert.Single(download.TempBackupFiles).FullName));

            Plugins.DeleteDestinationFiles(dest, Context(), files);
            Assert.False(File.Exists(remote));
            // Deletion removed only the listed file.
            Assert.True(File.Exists(Path.Combine(account, "Backups", "SQL", "Sales", "not-ours.zip")));
        }

        [Fact]
        public async Task AJobRunByTheServiceSendsItsArchiveToBoxAndDropboxWhileGoogleDriveStopsAtItsHiddenTokenSettingName()
        {
            // The database and the source are set before SignedIn, whose destinations the job then
            // sends to.
            sql.CreateDatabase("Stock");
            sql.SetJobSource(job, "Stock");
            var box = SignedIn("BoxDestination", out string boxAccount);
            var dropbox = SignedIn("DropBoxDestination", out string dropboxAccount);
            // The Google Drive window keeps the token under "RefreshToken"; AuthHelper reads it under
            // a hidden name that StringLookup does not decode (README).
            var drive = new BackupDestination { ID = "GoogleDriveDestination", IsEnabled = true };
            // The token is encrypted the way the plugins read their settings.
            drive.Settings["RefreshToken"] = CryptoHelper.EncryptString("token");
            job.Destinations.Add(drive);
            job.Settings.EnableFailedUploadRetries = false;
            // Saving through BackupJobManager lets the service find the job when it runs.
            BackupJobManager.Instance.SaveBackupJob(job);
            var context = Context();

            await BackupExecutive.Instance.AddExecuteJob(context);

            // Two destinations succeed and Google Drive fails, so the job ends with errors rather
            // than failing.
            Assert.Equal(JobStatus.FinishedWithErrors, job.JobStatus);
            // With no RemoteDir set, exactly one archive sits at each account's root, named with
            // that destination's UniqueID.
            Assert.Matches("^Stock_[0-9]{14}_J" + box.UniqueID + "_Full.zip$", Path.GetFileName(Directory.GetFiles(boxAccount).Single()));
            Assert.Matches("^Stock_[0-9]{14}_J" + dropbox.UniqueID + "_Full.zip$", Path.GetFileName(Directory.GetFiles(dropboxAccount).Single()));
            // Only Google Drive records a destination error; its message is checked for the text
            // shown.
            Assert.Contains("is missing: -2016271288", Assert.Single(context.DestinationErrors).Message);
        }
    }
}
