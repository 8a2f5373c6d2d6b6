/*
 * Runs the Folder destination the way the service does, through the shared
 * DestinationPluginController. Each test instance has its own temp root. Under it, "Base" is the
 * destination folder and "Temp" is the job's temp folder, and Dispose deletes the whole root. Temp
 * archives are named with the job ID and stored ones with the destination's UniqueID. Listing,
 * cleanup and deletion only consider files matching that stored pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Manager;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The Folder destination as the service runs it: through DestinationPluginController, which
    /// loads the plugin from the plugin folder.
    /// </summary>
    [Collection("Service")]
    public class FolderDestinationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "sbm-folder-" + Guid.NewGuid().ToString("N"));
        private readonly string baseDir;
        private readonly BackupJob job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
        private readonly BackupDestination dest = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
        /// <summary>
        /// The singleton keeps its state across tests. The Service collection stops its tests from
        /// running in parallel.
        /// </summary>
        private DestinationPluginController Plugins => DestinationPluginController.Instance;

        public FolderDestinationTests()
        {
            baseDir = Path.Combine(root, "Base");
            job.Settings.TempFolder = Path.Combine(root, "Temp");
            job.Destinations.Add(dest);
            // RemoteDir is set through the Settings dictionary.
            dest.Settings["RemoteDir"] = baseDir;
        }

        public void Dispose() => Directory.Delete(root, true);

        private BackupJobExecutionContext Context(DatabaseBackupType type = DatabaseBackupType.Full) => new BackupJobExecutionContext(job, type, new GlobalSettings());

        private string TempFile(string name, string text)
        {
            string path = Path.Combine(job.Settings.TempFolderResolved, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Builds a yyyyMMddHHmmss local timestamp `daysAgo` days back, the part of a name that
        /// cleanup dates a backup by.
        /// </summary>
        private static string Stamp(int daysAgo) => DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmss");

        [Fact]
        public void TestUploadsAndRemovesItsFileLeavingNothing()
        {
            // The test upload creates the destination folder but takes its probe file out of Base
            // and out of the temp folder again.
            Plugins.ExecuteDestinationTest(dest, new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings()) { IsTest = true });

            Assert.True(Directory.Exists(baseDir));
            Assert.Empty(Directory.GetFileSystemEntries(baseDir));
            Assert.Empty(Directory.GetFiles(job.Settings.TempFolder));
        }

        [Fact]
        public void BackupsAreUploadedUnderDatabaseAndTypeFoldersThenListedDownloadedAndDeleted()
        {
            // With both options on, each file goes to Base/<database>/<type>. The database name
            // comes from the part before the stamp, and the type from the suffix.
            job.Settings.UseDatabaseFolders = job.Settings.UseBackupTypeFolders = true;
            // Another enabled destination follows, so this one copies (CopyFileEx) rather than moves.
            job.Destinations.Add(new BackupDestination { ID = "FolderDestination", IsEnabled = true });
            var context = Context();
            string full = "Sales_" + Stamp(0) + "_J" + job.ID + "_Full.zip", log = "Sales_" + Stamp(0) + "_J" + job.ID + "_Log.zip";
            context.TempBackupFiles.Add(new FileInfo(TempFile(full, "full backup")));
            context.TempBackupFiles.Add(new FileInfo(TempFile(log, "log backup")));
            var progress = new List<long>();
            context.TransferProgress += (sender, e) => progress.Add(e.BytesTransferred);

            Plugins.ExecuteDestinationBackup(dest, context);

            string fullName = full.Replace(job.ID, dest.UniqueID);
            Assert.Equal("full backup", File.ReadAllText(Path.Combine(baseDir, "Sales", "Full", fullName)));
            Assert.True(File.Exists(Path.Combine(baseDir, "Sales", "Log", log.Replace(job.ID, dest.UniqueID))));
            Assert.True(File.Exists(Path.Combine(job.Settings.TempFolder, full)));
            // "full backup" has 11 characters, so at least one progress report must show all 11
            // bytes transferred.
            Assert.Contains("full backup".Length, progress);

            var folders = new List<RemoteFileMetadata>();
            Plugins.GetDestinationFolderListing(dest, Context(), folders);
            // A folder listing of Base shows only the database folder, so exactly one entry named
            // "Sales".
            Assert.Equal("Sales", Assert.Single(folders).Name);

            dest.RemoteDir = Path.Combine(baseDir, "Sales", "Full");
            var files = new List<RemoteFileMetadata>();
            // This file does not follow the "_J<UniqueID>_" naming, so the listing must skip it.
            File.WriteAllText(Path.Combine(dest.RemoteDir, "not-ours.zip"), "x");
            Plugins.GetDestinationFileListing(dest, Context(), files, false);
            Assert.Equal(fullName, Assert.Single(files).Name);

            var download = Context();
            Plugins.DownloadDestinationFiles(dest, download, files);
            // Downloading puts the file into the context's temp backup files.
            Assert.Equal("full backup", File.ReadAllText(Assert.Single(download.TempBackupFiles).FullName));

            Plugins.DeleteDestinationFiles(dest, Context(), files);
            Assert.False(File.Exists(Path.Combine(dest.RemoteDir, fullName)));
        }

        [Fact]
        public void CleanupDeletesOnlyOutdatedBackupsAndKeepsTheNewestFullWhenAsked()
        {
            dest.DeleteAfter = TimeSpan.FromDays(7);
            Directory.CreateDirectory(baseDir);
            // The names are a 30-day Full, a 20-day Full and a 1-day Diff, all named for this
            // destination.
            string[] names = { "Sales_" + Stamp(30) + "_J" + dest.UniqueID + "_Full.zip", "Sales_" + Stamp(20) + "_J" + dest.UniqueID + "_Full.zip", "Sales_" + Stamp(1) + "_J" + dest.UniqueID + "_Diff.zip" };
            foreach (string name in names)
                File.WriteAllText(Path.Combine(baseDir, name), name);
            // A log backup run deletes by age alone, not Diff and Log backups by type.
            var context = Context(DatabaseBackupType.Log);
            context.DatabasesEligibleForCleanup.Add("Sales");

            Plugins.RunCleanup(dest, context);
            // With retain-most-recent-full on, only the 30-day Full goes. The 20-day Full, though
            // older than 7 days, is kept as the newest full backup. Both lists are sorted, so
            // file-system order does not matter.
            Assert.Equal(names.Skip(1).OrderBy(n => n), Directory.GetFiles(baseDir).Select(Path.GetFileName).OrderBy(n => n));

            job.Settings.AutoDeleteRetainMostRecentFull = false;
            Plugins.RunCleanup(dest, context);
            // With retention off, the 20-day Full is past DeleteAfter too, leaving only the Diff.
            Assert.Equal(names.Skip(2), Directory.GetFiles(baseDir).Select(Path.GetFileName));
        }

        [Fact]
        public void UploadToAFolderThatCannotBeCreatedFailsWithTheSessionsError()
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "file"), "a file, not a folder");
            // A regular file sits where a folder in the path is needed, so Base can never be
            // created.
            dest.Settings["RemoteDir"] = Path.Combine(root, "file", "Base");
            job.Settings.EnableFailedUploadRetries = false;
            var context = Context();
            context.TempBackupFiles.Add(new FileInfo(TempFile("Sales_" + Stamp(0) + "_J" + job.ID + "_Full.zip", "full backup")));

            var error = Assert.ThrowsAny<Exception>(() => Plugins.ExecuteDestinationBackup(dest, context));
            // The error names the destination by its ID.
            Assert.Contains("Destination #FolderDestination could not create folder", error.Message);
        }
    }
}
