/*
 * Runs OneDrive and OneDrive for Business against GraphServerStandIn, whose drive is the local
 * "Drive" folder under root. Each row of the theory sets the destination's ID, confirms
 * DestinationPluginController refuses it with LicenseException, and stores a refresh token through
 * its AuthHelper. It then drives the plugin directly through upload, folder and file listing,
 * download and delete, checking each result in the drive folder. Dispose stops the server, deletes
 * root and removes the per-destination registry keys for both destination kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Plugin.OneDriveBase;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// OneDrive and OneDrive for Business against the Graph stand-in (stubs/GraphServer), whose drive
    /// is a local folder. Both need a licence above Free, which no key here can give, so the manager
    /// refuses them and the jobs run on the plugins themselves, behind that check.
    /// </summary>
    [Collection("Service")]
    public class OneDriveDestinationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "sbm-onedrive-" + Guid.NewGuid().ToString("N"));
        private readonly GraphServerStandIn.Server server;
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        private readonly BackupDestination dest = new BackupDestination { IsEnabled = true };

        public OneDriveDestinationTests()
        {
            // The drive is a local folder under root, so the test checks uploads by reading files
            // directly.
            server = new GraphServerStandIn.Server(0, Path.Combine(root, "Drive"));
            server.Start();
            job.Settings.TempFolder = Path.Combine(root, "Temp");
            job.Destinations.Add(dest);
            dest.Settings["RemoteDir"] = "Backups";
            dest.Settings["GraphUrl"] = server.Address + "/v1.0";
            dest.Settings["TokenUrl"] = server.Address + "/common/oauth2/v2.0/token";
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(root, true);
            foreach (string tokens in new[] { @"\OneDrive\", @"\OneDriveBusiness\" })
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + GlobalStrings.CompanyAppPath + tokens + dest.UniqueID, false);
        }

        /// <summary>
        /// Each row gives the destination ID, a plugin instance and the matching AuthHelper.
        /// </summary>
        public static IEnumerable<object[]> Destinations => new[]
        {
            new object[] { "OneDriveDestination", new Plugin.OneDrive.OneDriveDestinationPlugin(), new Plugin.OneDrive.AuthHelper() },
            new object[] { "OneDriveBusinessDestination", new Plugin.OneDriveBusinessDestination.OneDriveBusinessDestinationPlugin(), new Plugin.OneDriveBusinessDestination.AuthHelper() },
        };

        private BackupJobExecutionContext Context() => new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());

        [Theory, MemberData(nameof(Destinations))]
        public void BackupIsUploadedVerifiedListedDownloadedAndDeletedThroughGraph(string id, IDestinationPlugin plugin, AuthHelperBase auth)
        {
            dest.ID = id;
            Assert.Throws<LicenseException>(() => DestinationPluginController.Instance.ExecuteDestinationBackup(dest, Context()));
            // What the settings window keeps after sign-in; the session trades it for an access token.
            auth.StoreAuthInfo(new AuthInfo { refresh_token = "from-sign-in" }, dest);
            job.Settings.UseDatabaseFolders = true;
            job.Settings.EnableFailedUploadRetries = false;
            // The stored name swaps the job ID for the destination's UniqueID.
            string name = "Sales_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_J" + job.ID + "_Full.zip", uploaded = name.Replace(job.ID, dest.UniqueID);
            // Larger than one upload part (960 KiB), so the upload session takes it in two.
            string content = string.Concat(Enumerable.Range(0, 200000).Select(i => i + ","));
            var context = Context();
            File.WriteAllText(Path.Combine(job.Settings.TempFolderResolved, name), content);
            context.TempBackupFiles.Add(new FileInfo(Path.Combine(job.Settings.TempFolder, name)));

            plugin.ExecuteBackup(dest, context);
            // UseDatabaseFolders puts the upload under Backups/Sales on the drive.
            string driveFolder = Path.Combine(root, "Drive", "Backups", "Sales");
            Assert.Equal(content, File.ReadAllText(Path.Combine(driveFolder, uploaded)));

            var folders = new List<RemoteFileMetadata>();
            plugin.GetRemoteFolders(dest, Context(), folders);
            Assert.Equal("Sales", Assert.Single(folders).Name);

            // Graph paths use forward slashes.
            dest.RemoteDir = "Backups/Sales";
            File.WriteAllText(Path.Combine(driveFolder, "not-ours.zip"), "x");
            var files = new List<RemoteFileMetadata>();
            plugin.GetRemoteFiles(dest, Context(), files, false);
            // The listed size must equal the uploaded byte count, and the file that does not fit
            // the naming must be skipped.
            Assert.Equal(content.Length, Assert.Single(files, f => f.Name == uploaded).Size);
            Assert.Single(files);

            var download = Context();
            plugin.DownloadRemoteFiles(dest, download, files);
            Assert.Equal(content, File.ReadAllText(Assert.Single(download.TempBackupFiles).FullName));

            plugin.DeleteRemoteFiles(dest, Context(), files);
            Assert.False(File.Exists(Path.Combine(driveFolder, uploaded)));
        }
    }
}
