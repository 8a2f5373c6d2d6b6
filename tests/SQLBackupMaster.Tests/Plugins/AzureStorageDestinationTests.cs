/*
 * Runs the Azure Blob destination against the azurite server from AzuriteFixture. Each test adds a
 * destination to the job and fills it through ViewModelAzureStorageSettings.CommitChanges. It
 * confirms that DestinationPluginController throws LicenseException for it, then drives a fresh
 * AzureStorageDestinationPlugin directly. xUnit builds a new instance per test, so every test gets
 * its own job ID, temp folder and blob container. Archives carry the job ID in their temp name and
 * the destination's UniqueID once stored remotely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Azure;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.AzureStorageDestination;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.Manager;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The Azure destination, set up through its screen's view model and pointed at azurite. It needs a
    /// Standard licence, which no key here can give: the manager refuses it, and its jobs then run on
    /// the plugin itself, behind that check.
    /// </summary>
    [Collection("Service")]
    public class AzureStorageDestinationTests : IClassFixture<AzuriteFixture>
    {
        private readonly AzuriteFixture azurite;
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        /// <summary>
        /// Each test gets a container name of its own, so blobs from one test never show up in
        /// another's listing.
        /// </summary>
        private readonly string container = "c" + Guid.NewGuid().ToString("N");

        public AzureStorageDestinationTests(AzuriteFixture azurite)
        {
            this.azurite = azurite;
            job.Settings.TempFolder = Path.Combine(Path.GetTempPath(), "sbm-azure-" + job.ID);
            // Failed uploads are not retried, so a failing transfer surfaces at once instead of
            // after retries.
            job.Settings.EnableFailedUploadRetries = false;
        }

        private BackupJobExecutionContext Context() => new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());

        /// <summary>
        /// Builds the archive name "Sales_&lt;14-digit local stamp&gt;_J&lt;id&gt;_Full.zip". With
        /// daysAgo = 30 the stamp lies 30 days back, past a 7-day DeleteAfter.
        /// </summary>
        private static string Archive(string jobId, int daysAgo) => "Sales_" + DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmss") + "_J" + jobId + "_Full.zip";

        /// <summary>
        /// Registers and configures an Azure destination on the job, then asserts the licence
        /// refusal. It returns a plugin instance that bypasses the manager. The RemoteDir "Srv\Job"
        /// turns up as the blob prefix "Srv/Job/".
        /// </summary>
        private IDestinationPlugin Refused(string key, out BackupDestination dest)
        {
            dest = new BackupDestination { ID = "AzureStorageDestination", IsEnabled = true };
            job.Destinations.Add(dest);
            new ViewModelAzureStorageSettings(dest) { AccountName = azurite.Account, AccountKey = key, Container = container, RemoteDir = @"Srv\Job", Endpoint = azurite.Endpoint }.CommitChanges();
            // The lambda below cannot capture the out parameter `dest`, which C# forbids, so it
            // captures this local copy instead.
            var backup = dest;
            var error = Assert.Throws<LicenseException>(() => DestinationPluginController.Instance.ExecuteDestinationBackup(backup, Context()));
            Assert.StartsWith("Azure Blob Storage destination requires a Standard license", error.Message);
            return new AzureStorageDestinationPlugin();
        }

        [Fact]
        public void UploadsVerifiesCleansUpListsDownloadsAndDeletes()
        {
            var plugin = Refused(azurite.Key, out var dest);
            // The connection test with the correct key must pass before the backup steps.
            plugin.ExecuteTest(dest, Context());
            dest.DeleteAfter = TimeSpan.FromDays(7);
            // `old` already carries the destination's UniqueID and is 30 days old. Cleanup
            // therefore treats it as this destination's backup and past its 7-day DeleteAfter.
            string full = Archive(job.ID, 0), old = Archive(dest.UniqueID, 30), path = Path.Combine(job.Settings.TempFolderResolved, full);
            azurite.Container(container).GetBlobClient("Srv/Job/" + old).Upload(new BinaryData("old backup"));
            File.WriteAllText(path, "full backup");
            var context = Context();
            context.TempBackupFiles.Add(new FileInfo(path));
            // Only databases listed here are considered for cleanup, so without "Sales" the old
            // blob would remain.
            context.DatabasesEligibleForCleanup.Add("Sales");

            plugin.ExecuteBackup(dest, context);

            // The upload renames the archive from the job ID to the destination's UniqueID.
            string name = full.Replace(job.ID, dest.UniqueID);
            Assert.Equal("full backup", azurite.Container(container).GetBlobClient("Srv/Job/" + name).DownloadContent().Value.Content.ToString());
            Assert.False(azurite.Container(container).GetBlobClient("Srv/Job/" + old).Exists());

            var files = new List<RemoteFileMetadata>();
            plugin.GetRemoteFiles(dest, Context(), files, false);
            // After cleanup removed the old blob, the listing holds just the new upload.
            Assert.Equal(name, Assert.Single(files).Name);

            var download = Context();
            plugin.DownloadRemoteFiles(dest, download, files);
            Assert.Equal("full backup", File.ReadAllText(Assert.Single(download.TempBackupFiles).FullName));

            plugin.DeleteRemoteFiles(dest, Context(), files);
            Assert.False(azurite.Container(container).GetBlobClient("Srv/Job/" + name).Exists());
            // The class has no Dispose, so the test removes its own temp folder.
            Directory.Delete(job.Settings.TempFolder, true);
        }

        [Fact]
        public void AWrongKeyFailsWithTheServersAuthenticationError()
        {
            // The key is validly encoded but is not the account's key. The set-up still passes,
            // and the request signed with it is refused.
            var plugin = Refused(Convert.ToBase64String(new byte[64]), out var dest);

            var error = Assert.Throws<RequestFailedException>(() => plugin.ExecuteTest(dest, Context()));
            // The plugin lets the SDK's RequestFailedException through, carrying azurite's HTTP
            // 403.
            Assert.Equal(403, error.Status);
        }
    }
}
