/*
 * Exercises the S3 destination plugins against a local S3 server, configuring each destination
 * through its settings view model and checking what ends up in its bucket. Destination creates a
 * bucket, fills and commits the plugin's screen and adds the destination to the test's job. Backup
 * writes a small archive into the job's temp folder and runs the plugin directly. Refused first
 * checks that the plugin manager rejects the destination. xUnit builds a new instance per test, so
 * each test has its own job, GUID id and temp folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.AmazonS3Destination;
using SQLBackupMaster.Plugin.BackblazeS3Destination;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.CustomS3Destination;
using SQLBackupMaster.Plugin.GoogleStorageS3Destination;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Plugin.S3Base;
using SQLBackupMaster.Plugin.WasabiS3Destination;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The S3 destinations, set up through their settings screens' view models and pointed at a local
    /// S3 server. Custom S3, Backblaze and Wasabi need a Professional licence, which no key here can
    /// give: the manager refuses them, and their jobs then run on the plugins themselves, behind that check.
    /// </summary>
    [Collection("Service")]
    public class S3DestinationTests : IClassFixture<S3ServerFixture>, IClassFixture<SqlServerFixture>, IDisposable
    {
        private readonly S3ServerFixture server;
        private readonly SqlServerFixture sql;
        /// <summary>
        /// The GUID id appears once in every archive name, so the Replace in Backup swaps exactly
        /// that token for the destination's UniqueID.
        /// </summary>
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        private DestinationPluginController Plugins => DestinationPluginController.Instance;

        public S3DestinationTests(S3ServerFixture server, SqlServerFixture sql)
        {
            this.server = server;
            this.sql = sql;
            job.Settings.TempFolder = Path.Combine(Path.GetTempPath(), "sbm-s3-" + Guid.NewGuid().ToString("N"));
            job.Settings.EnableFailedUploadRetries = false;
        }

        public void Dispose() => Directory.Delete(job.Settings.TempFolder, true);

        /// <summary>
        /// Each call builds a new Full-backup context with default global settings, so nothing
        /// added to one context's file list carries into the next; the tests take a fresh one for
        /// every listing, download and delete.
        /// </summary>
        private BackupJobExecutionContext Context() => new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());

        /// <summary>
        /// The stamp is local time moved back daysAgo days in yyyyMMddHHmmss form, 14 digits, and
        /// the id follows _J; Archive(id, 30) names an archive thirty days older than Archive(id,
        /// 0).
        /// </summary>
        private static string Archive(string jobId, int daysAgo) => "Sales_" + DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmss") + "_J" + jobId + "_Full.zip";

        /// <summary>
        /// A destination of the plugin as its screen saves it (keys, bucket, folder, service URL), in a
        /// new bucket of the server.
        /// </summary>
        private BackupDestination Destination(string id, string bucket, string folder)
        {
            server.CreateBucket(bucket);
            var dest = new BackupDestination { ID = id, IsEnabled = true };
            // Any id not named in the switch gets the Wasabi screen.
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
            // Commits the screen's values into dest.Settings; the two keys below are written after
            // it, on top of what the commit stored.
            screen.CommitChanges();
            // Amazon's service address is not on its screen: S3_URL, honoured with signature version 4.
            dest.Settings["S3_SIGNATURE_VERSION_4"] = true;
            dest.Settings["S3_URL"] = server.Url;
            job.Destinations.Add(dest);
            return dest;
        }

        private IDestinationPlugin Refused(BackupDestination dest, IDestinationPlugin plugin)
        {
            Assert.Throws<LicenseException>(() => Plugins.ExecuteDestinationBackup(dest, Context()));
            return plugin;
        }

        /// <summary>
        /// Runs a backup of one archive to the destination; returns its name there.
        /// </summary>
        private string Backup(IDestinationPlugin plugin, BackupDestination dest, BackupJobExecutionContext context)
        {
            string name = Archive(job.ID, 0), path = Path.Combine(job.Settings.TempFolderResolved, name);
            File.WriteAllText(path, "full backup");
            context.TempBackupFiles.Add(new FileInfo(path));
            plugin.ExecuteBackup(dest, context);
            // Example: with job id g, the local file Sales_<stamp>_Jg_Full.zip is looked for on
            // the server as Sales_<stamp>_J<UniqueID>_Full.zip, the name the plugin stores it
            // under.
            return name.Replace(job.ID, dest.UniqueID);
        }

        [Fact]
        public void CustomS3UploadsVerifiesCleansUpListsDownloadsAndDeletes()
        {
            // The folder is given with a backslash, but the server keys checked below use
            // Srv/Job/, so the plugin sends it with a forward slash.
            var dest = Destination("CustomS3Destination", "custom", @"Srv\Job");
            var plugin = Refused(dest, new CustomS3DestinationPlugin());
            // Archives older than seven days are to be removed; the one put below is thirty days
            // old and carries the destination's UniqueID, so it counts as this destination's.
            dest.DeleteAfter = TimeSpan.FromDays(7);
            job.Settings.UseDatabaseFolders = true;
            string old = Archive(dest.UniqueID, 30);
            server.Put("custom", "Srv/Job/Sales/" + old, "old backup");
            var context = Context();
            // Sales is listed for cleanup, and the old archive is expected to be gone after the
            // upload.
            context.DatabasesEligibleForCleanup.Add("Sales");

            string uploaded = Backup(plugin, dest, context);

            Assert.Equal("full backup", server.Get("custom", "Srv/Job/Sales/" + uploaded));
            Assert.Null(server.Get("custom", "Srv/Job/Sales/" + old));

            var folders = new List<RemoteFileMetadata>();
            plugin.GetRemoteFolders(dest, Context(), folders);
            Assert.Equal("Sales", Assert.Single(folders).Name);

            // Pointing RemoteDir straight at the database folder lets GetRemoteFiles list the
            // archives; not-ours.zip does not follow the archive naming and is expected to be left
            // out of the list.
            dest.RemoteDir = "Srv/Job/Sales";
            server.Put("custom", "Srv/Job/Sales/not-ours.zip", "x");
            var files = new List<RemoteFileMetadata>();
            plugin.GetRemoteFiles(dest, Context(), files, false);
            Assert.Equal(uploaded, Assert.Single(files).Name);

            var download = Context();
            plugin.DownloadRemoteFiles(dest, download, files);
            Assert.Equal("full backup", File.ReadAllText(Assert.Single(download.TempBackupFiles).FullName));

            // Deleting the listed file removes the object, so Get, which returns null on 404,
            // gives null.
            plugin.DeleteRemoteFiles(dest, Context(), files);
            Assert.Null(server.Get("custom", "Srv/Job/Sales/" + uploaded));
        }

        [Fact]
        public void ACancelledUploadAbortsOnlyItsOwnPendingUploads()
        {
            var dest = Destination("AmazonS3Destination", "cancelled", "Backups");
            // Starts a multipart upload for another key directly on the server, leaving a pending
            // upload that belongs to no destination of this job.
            using (var http = new System.Net.Http.HttpClient())
                http.PostAsync(server.Url + "/cancelled/Backups/other-job.zip?uploads", null).Result.EnsureSuccessStatusCode();
            var context = Context();
            // The first progress report cancels the run, so the upload is cut off partway.
            context.TransferProgress += (sender, e) => context.CancellationTokenSource.Cancel();
            string path = Path.Combine(job.Settings.TempFolderResolved, Archive(job.ID, 0));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[20 * 1024 * 1024]);
            context.TempBackupFiles.Add(new FileInfo(path));

            // Record.Exception swallows whatever the cancelled run throws; the test judges only
            // the token and the pending uploads.
            Record.Exception(() => Plugins.ExecuteDestinationBackup(dest, context));

            Assert.True(context.CancellationToken.IsCancellationRequested);
            // Bucket?uploads lists the multipart uploads still pending: the other job's must
            // remain, and none whose key carries this destination's UniqueID may.
            string pending = server.List("cancelled?uploads");
            Assert.Contains("<Key>Backups/other-job.zip</Key>", pending);
            Assert.DoesNotContain(dest.UniqueID, pending);
        }

        public static IEnumerable<object[]> ProfessionalPlugins => new[]
        {
            new object[] { "BackblazeS3Destination", new BackblazeS3DestinationPlugin() },
            new object[] { "WasabiS3Destination", new WasabiS3DestinationPlugin() },
        };

        [Theory, MemberData(nameof(ProfessionalPlugins))]
        public void TheScreensBucketFolderAndServiceUrlReachTheServer(string id, IDestinationPlugin plugin)
        {
            var dest = Destination(id, id.ToLowerInvariant(), "Backups");

            // The key is Backups/ plus the name Backup returns, showing that the bucket, folder
            // and service URL from the screen all reached the server.
            Assert.Equal("full backup", server.Get(id.ToLowerInvariant(), "Backups/" + Backup(Refused(dest, plugin), dest, Context())));
        }

        [Fact]
        public async Task AServiceJobSendsItsArchiveToEachS3DestinationTheLicenceAllows()
        {
            sql.CreateDatabase("Sales");
            sql.SetJobSource(job, "Sales");
            string[] ids = { "AmazonS3Destination", "GoogleStorageS3Destination", "CustomS3Destination", "BackblazeS3Destination", "WasabiS3Destination" };
            var destinations = ids.Select(id => Destination(id, "job-" + id.ToLowerInvariant(), "Backups")).ToList();
            BackupJobManager.Instance.SaveBackupJob(job);

            await BackupJobManager.Instance.ExecuteBackupJobAsync(job.ID, DatabaseBackupType.Full);

            // Three destinations are refused, so the run ends FinishedWithErrors rather than
            // Finished.
            Assert.Equal(JobStatus.FinishedWithErrors, job.JobStatus);
            // For each destination, the archive is expected in its bucket exactly when it is
            // Amazon or Google: Equal compares that expectation with the regex match over the
            // bucket listing.
            foreach (var dest in destinations)
                Assert.Equal(dest.ID is "AmazonS3Destination" or "GoogleStorageS3Destination",
                    Regex.IsMatch(server.List("job-" + dest.ID.ToLowerInvariant()), "<Key>Backups/Sales_[0-9]{14}_J" + dest.UniqueID + "_Full.zip</Key>"));
        }
    }
}
