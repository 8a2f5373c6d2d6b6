using System;
using System.Collections.Generic;
using System.IO;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.AmazonS3Destination;
using SQLBackupMaster.Plugin.BackblazeS3Destination;
using SQLBackupMaster.Plugin.CustomS3Destination;
using SQLBackupMaster.Plugin.GoogleStorageS3Destination;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Plugin.S3Base;
using SQLBackupMaster.Plugin.WasabiS3Destination;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The S3 destinations as the service runs them (through DestinationPluginController), set up
    /// through their settings screens' view models and pointed at a local S3 server.
    /// </summary>
    public class S3DestinationTests : IClassFixture<S3ServerFixture>, IDisposable
    {
        private readonly S3ServerFixture server;
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        private DestinationPluginController Plugins => DestinationPluginController.Instance;

        public S3DestinationTests(S3ServerFixture server)
        {
            this.server = server;
            job.Settings.TempFolder = Path.Combine(Path.GetTempPath(), "sbm-s3-" + Guid.NewGuid().ToString("N"));
            job.Settings.EnableFailedUploadRetries = false;
        }

        public void Dispose() => Directory.Delete(job.Settings.TempFolder, true);

        private BackupJobExecutionContext Context() => new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());

        private static string Archive(string jobId, int daysAgo) => "Sales_" + DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmss") + "_J" + jobId + "_Full.zip";

        /// <summary>
        /// A destination of the plugin, as its screen saves it: keys, bucket, folder and service URL.
        /// </summary>
        private BackupDestination Destination(string id, string bucket, string folder)
        {
            server.CreateBucket(bucket);
            var dest = new BackupDestination { ID = id, IsEnabled = true };
            ViewModelS3SettingsCommon screen = id switch
            {
                "AmazonS3Destination" => new ViewModelAmazonS3Settings(dest) { ConcurrentRequests = 2 },
                "GoogleStorageS3Destination" => new ViewModelGoogleStorageS3Settings(dest),
                "CustomS3Destination" => new ViewModelCustomS3Settings(dest),
                "BackblazeS3Destination" => new ViewModelBackblazeS3Settings(dest),
                _ => new ViewModelWasabiS3Settings(dest)
            };
            screen.AccessKey = "key";
            screen.SecretKey = "secret";
            screen.Bucket = bucket;
            screen.RemoteDir = folder;
            screen.SpecifyServiceURL = true;
            screen.ServiceURL = server.Url;
            screen.CommitChanges();
            job.Destinations.Add(dest);
            return dest;
        }

        /// <summary>
        /// Runs a backup of one archive to the destination; returns its name there.
        /// </summary>
        private string Backup(BackupDestination dest, BackupJobExecutionContext context)
        {
            string name = Archive(job.ID, 0), path = Path.Combine(job.Settings.TempFolderResolved, name);
            File.WriteAllText(path, "full backup");
            context.TempBackupFiles.Add(new FileInfo(path));
            Plugins.ExecuteDestinationBackup(dest, context);
            return name.Replace(job.ID, dest.UniqueID);
        }

        [Fact]
        public void AmazonS3UploadsVerifiesCleansUpListsDownloadsAndDeletes()
        {
            var dest = Destination("AmazonS3Destination", "amazon", @"Srv\Job");
            // Amazon's own service address: S3_URL, honoured with signature version 4.
            dest.Settings["S3_SIGNATURE_VERSION_4"] = true;
            dest.Settings["S3_URL"] = server.Url;
            dest.DeleteAfter = TimeSpan.FromDays(7);
            job.Settings.UseDatabaseFolders = true;
            string old = Archive(dest.UniqueID, 30);
            server.Put("amazon", "Srv/Job/Sales/" + old, "old backup");
            var context = Context();
            context.DatabasesEligibleForCleanup.Add("Sales");

            string uploaded = Backup(dest, context);

            Assert.Equal("full backup", server.Get("amazon", "Srv/Job/Sales/" + uploaded));
            Assert.Null(server.Get("amazon", "Srv/Job/Sales/" + old));

            var folders = new List<RemoteFileMetadata>();
            Plugins.GetDestinationFolderListing(dest, Context(), folders);
            Assert.Equal("Sales", Assert.Single(folders).Name);

            dest.RemoteDir = "Srv/Job/Sales";
            server.Put("amazon", "Srv/Job/Sales/not-ours.zip", "x");
            var files = new List<RemoteFileMetadata>();
            Plugins.GetDestinationFileListing(dest, Context(), files, false);
            Assert.Equal(uploaded, Assert.Single(files).Name);

            var download = Context();
            Plugins.DownloadDestinationFiles(dest, download, files);
            Assert.Equal("full backup", File.ReadAllText(Assert.Single(download.TempBackupFiles).FullName));

            Plugins.DeleteDestinationFiles(dest, Context(), files);
            Assert.Null(server.Get("amazon", "Srv/Job/Sales/" + uploaded));
        }

        /// <summary>
        /// Each screen's bucket, folder and service URL reach the server; the Free edition refuses
        /// the destinations that need a Professional licence before they send anything.
        /// </summary>
        [Theory]
        [InlineData("GoogleStorageS3Destination", true)]
        [InlineData("CustomS3Destination", false)]
        [InlineData("BackblazeS3Destination", false)]
        [InlineData("WasabiS3Destination", false)]
        public void EachScreensSettingsReachTheLocalServerWhereTheLicenceAllows(string id, bool freeEdition)
        {
            string bucket = id.Replace("S3Destination", "").ToLowerInvariant();
            var dest = Destination(id, bucket, "Backups");

            if (freeEdition)
                Assert.Equal("full backup", server.Get(bucket, "Backups/" + Backup(dest, Context())));
            else
                Assert.Throws<LicenseException>(() => Backup(dest, Context()));
        }
    }
}
