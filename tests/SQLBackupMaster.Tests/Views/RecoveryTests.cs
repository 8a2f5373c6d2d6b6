/*
 * Walks the recovery path without the windows. A job runs a full backup to a folder destination,
 * and its log entries are read back. The destination listing is parsed into a RemoteFileViewModel,
 * downloaded, unzipped to the .bak and restored over the live database. Other tests check the
 * password handling of encrypted zip and 7z archives and the log window's default date range.
 * xUnit creates a new instance per test, so each test gets its own temp folder, made in the
 * constructor and deleted in Dispose, while the SQL fixture is shared by the class. The "Service"
 * collection keeps these tests from running in parallel with the other tests in it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using nsoftware.IPWorksZip;
using Rebex.IO;
using Rebex.IO.Compression;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.ViewModels;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Views
{
    /// <summary>
    /// The work of the remote files, restore and unzip windows. Their view models reach WPF
    /// (Application.Current.Dispatcher, WaitCursor, ListCollectionView) in the same methods, so
    /// under Mono the tests take the steps they take, through the same calls.
    /// </summary>
    [Collection("Service")]
    public sealed class RecoveryTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        private readonly SqlServerFixture _sql;
        /// <summary>
        /// A new GUID per instance keeps each test's files apart from every other run.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "recovery-test-" + Guid.NewGuid().ToString("N"));

        public RecoveryTests(SqlServerFixture sql)
        {
            _sql = sql;
            Directory.CreateDirectory(_folder);
        }

        private byte[] Fill(string file, int seed)
        {
            // Each test uses a different seed so that contents written at different stages can be
            // told apart. The returned array is what the test later compares against.
            var content = new byte[200000];
            new Random(seed).NextBytes(content);
            File.WriteAllBytes(file, content);
            return content;
        }

        [Fact]
        public async Task AServiceBackupInAFolderDestinationIsListedDownloadedUnzippedAndRestoredOverItsDatabase()
        {
            _sql.CreateDatabase("Shop");
            var dataFile = SQLServerHelper.GetDatabaseFiles(_sql.ConnectionString, "Shop").Single(f => f.DbFileType == DatabaseFileType.Data).Path;
            // This seed-3 content is what the backup captures and what the restore must later
            // bring back.
            var content = Fill(dataFile, 3);
            var job = new BackupJob { Name = "Shop nightly" };
            _sql.SetJobSource(job, "Shop");
            // The temp folder sits inside _folder, so Dispose also removes the job's working
            // files.
            job.Settings.TempFolder = Path.Combine(_folder, "temp");
            var destination = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
            destination.Settings["RemoteDir"] = Path.Combine(_folder, "destination");
            job.Destinations.Add(destination);
            // The job is saved before it runs because the manager runs it by ID. The status
            // asserted below is read from this same job object.
            BackupJobManager.Instance.SaveBackupJob(job);
            await BackupJobManager.Instance.ExecuteBackupJobAsync(job.ID, DatabaseBackupType.Full);
            Assert.Equal(JobStatus.Finished, job.JobStatus);
            // Overwriting the data file after the backup makes the final comparison prove that the
            // restore really replaced it.
            Fill(dataFile, 4);

            // The log window: the run's entries, read back and grouped by run as LogViewModel.LoadLogs does.
            var entries = new List<LogEntry>();
            // The window runs from yesterday to two days ahead, so it covers today's run whatever
            // the hour.
            new LogReader().GetLogEntries(entries, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2), new LogEventSource { SourceID = job.ID }, out _);
            // Single fails unless the job wrote exactly one run, grouped by ContextID.
            var run = entries.Where(e => e.SourceID == job.ID).GroupBy(e => e.ContextID).Single();
            Assert.Contains(run, e => e.SourceName == job.Name && e.BackupType == "Full" && e.Message.StartsWith("Completed SQL backup"));

            // RecoveryExplorerViewModel: the destination's listing at its root.
            var context = new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings());
            // The deep copy lets RemoteDir move to the root without changing the job's own
            // destination.
            var dest = job.Destinations[0].DeepCopy();
            dest.RemoteDir = dest.RemoteDirRoot;
            var listing = new List<RemoteFileMetadata>();
            DestinationPluginController.Instance.GetDestinationFolderFileListing(dest, context, listing, false);
            // Single requires the destination to hold exactly one file, the backup just made. Its
            // database and type are parsed from that file.
            var remote = new RemoteFileViewModel(listing.Single(), job.Source.DeepCopy());
            Assert.True(remote.ParsedSuccessfully);
            Assert.Equal(("Shop", DatabaseBackupType.Full), (remote.Database, remote.BackupType));

            // RestoreDatabaseViewModel: DownloadFile, Decompress (the .bak inside the zip), RecoverDatabase.
            DestinationPluginController.Instance.DownloadDestinationFiles(dest, context, new List<RemoteFileMetadata> { remote.RemoteFileMetaData });
            // The download lands in the context's TempBackupFiles, and one remote file must yield
            // exactly one local file.
            var download = context.TempBackupFiles.Single();
            Assert.Equal(SbmFileUtil.ZipBackupFileExtension, download.Extension);
            string bakFile;
            using (var zip = new ZipArchive(download.FullName, ArchiveOpenMode.Open))
            {
                // The zip's first item must be the .bak. It is extracted next to the zip,
                // overwriting any earlier copy.
                var item = zip.GetItems()[0];
                Assert.Equal(SbmFileUtil.BackupFileExtension, Path.GetExtension(item.Name));
                bakFile = Path.Combine(download.DirectoryName, item.Name);
                item.ExtractToFile(bakFile, ActionOnExistingFiles.OverwriteAll);
            }

            // The connection is built from the source stored on the RemoteFileViewModel, not from
            // the job, and 15 becomes its ConnectTimeout.
            var master = SQLServerHelper.BuildMasterAdminConnString(remote.BackupSource.ServerInstance, remote.BackupSource.UseWindowsAuth, remote.BackupSource.UserName,
                remote.BackupSource.Password, 15, remote.BackupSource.TrustServerCertificate, remote.BackupSource.EncryptionConnection);
            var files = SQLServerHelper.GetDatabaseFiles(master, "Shop");
            // The backup's logical file names match the live database's, so the live files can be
            // passed unchanged and the restore writes over the same paths.
            Assert.Equal(SQLServerHelper.GetDatabaseBackupFiles(master, bakFile).Select(f => f.Name), files.Select(f => f.Name));
            // The restore needs sole use of the database, so other connections are closed first.
            SQLServerHelper.KillDatabaseConnections(master, "Shop");
            SQLServerHelper.RestoreDatabase(master, "Shop", bakFile, true, remote.BackupType, files, 60, CancellationToken.None);

            // The seed-3 bytes return, replacing the seed-4 ones written after the backup.
            Assert.Equal(content, File.ReadAllBytes(dataFile));
            Assert.True(SQLServerHelper.IsDatabaseOnline(master, "Shop"));
        }

        /// <summary>
        /// The log window's first open: with no range saved, LogViewModel takes a range that its
        /// list offers, which differs from its initial empty one, so that setting it loads the logs.
        /// </summary>
        [Fact]
        public void WithNoSavedRangeTheLogWindowStartsOnANamedRangeItOffers()
        {
            // The saved range is removed so that the setting falls back to its default. The false
            // argument makes a missing value no error.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\" + GlobalStrings.CompanyAppPath))
                key.DeleteValue(nameof(UserSettingsRegistry.LogViewSelectedDateRange), false);

            // NamedDateRange is looked up by reflection in the view models' assembly under its
            // bare name. Its static list method is then invoked with no target.
            var ranges = typeof(LogViewModel).Assembly.GetType("NamedDateRange");
            var offered = (List<string>)ranges.GetMethod("GetDateRangeList").Invoke(null, null);
            Assert.Contains(UserSettingsRegistry.LogViewSelectedDateRange, offered);
        }

        [Fact]
        public void AnEncryptedZipOr7zOpensOnlyWithItsPasswordAsTheUnzipAndRestoreWindowsAskForIt()
        {
            // The original .bak is deleted after zipping, so each later read proves an extraction
            // rather than a leftover file.
            var bak = Path.Combine(_folder, "Shop_20240102030405_J7_Full.bak");
            var content = Fill(bak, 5);
            var zipFile = Path.ChangeExtension(bak, ".zip");
            using (var zip = new ZipArchive(zipFile, ArchiveOpenMode.Create) { EncryptionAlgorithm = EncryptionAlgorithm.Aes256, Password = "right" })
                zip.AddFile(bak, Path.GetFileName(bak), ActionOnExistingFiles.OverwriteAll);
            File.Delete(bak);

            // UnzipViewModel: the password the user types is handed over in PasswordRequired.
            foreach (var typed in new[] { "wrong", "right" })
            {
                // Each password is tried on a freshly opened archive, and the handler supplies the
                // typed text whenever the archive asks for one.
                using (var zip = new ZipArchive(zipFile, ArchiveOpenMode.Open))
                {
                    zip.PasswordRequired += (sender, e) => e.Password = typed;
                    if (typed == "wrong")
                        Assert.Equal(ArchiveProblemType.PasswordRequired, Assert.Throws<ZipException>(() => zip.ExtractAll(Path.Combine(_folder, "out"))).ProblemType);
                    else
                        zip.ExtractAll(Path.Combine(_folder, "out"));
                }
            }
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(_folder, "out", Path.GetFileName(bak))));

            // RestoreDatabaseViewModel.Decompress: the job's password once, then the one typed in.
            using (var zip = new ZipArchive(zipFile, ArchiveOpenMode.Open))
            {
                // With retries set to zero, the wrong password set in the handler ends the first
                // extraction with PasswordRequired. A second attempt is then made with the right
                // password set directly on the archive.
                zip.Options.MaxPasswordRetryCount = 0;
                zip.PasswordRequired += (sender, e) => zip.Password = "wrong";
                var item = zip.GetItems()[0];
                Assert.Equal(ArchiveProblemType.PasswordRequired, Assert.Throws<ZipException>(() => item.ExtractToFile(bak, ActionOnExistingFiles.OverwriteAll)).ProblemType);
                zip.Password = "right";
                // The same item object extracts once the archive's password is corrected.
                item.ExtractToFile(bak, ActionOnExistingFiles.OverwriteAll);
            }
            Assert.Equal(content, File.ReadAllBytes(bak));

            // 7z (the restore's Decrypt, the unzip's 7z branch): scanned, then extracted with the password given.
            var sevenZipFile = Path.ChangeExtension(bak, ".7z");
            // The 7z archive is built with the password "right", and the .bak is then deleted so
            // that the extraction below must recreate it.
            using (var archive = new Sevenzip { ArchiveFile = sevenZipFile, Password = "right" })
            {
                archive.Files.Add(new SevenZipFile(Path.GetFileName(bak), bak));
                archive.Compress();
            }
            File.Delete(bak);
            // ExtractToPath is _folder, so the extracted file lands back at bak's path.
            using (var archive = new Sevenzip { ArchiveFile = sevenZipFile, ExtractToPath = _folder })
            {
                // Scan reads the archive's listing and settings without extracting, which lets the
                // encryption flag, name and size be checked first.
                archive.Scan();
                Assert.Equal("1", archive.Config("AESEncryption"));
                var item = archive.Files.Single();
                Assert.Equal((Path.GetFileName(bak), content.LongLength), (item.CompressedName, item.DecompressedSize));
                archive.Password = "wrong";
                // A wrong password makes extraction throw, and the archive stays usable for the
                // retry that follows.
                Assert.Equal(105, Assert.Throws<IPWorksZipException>(() => archive.Extract(item.CompressedName)).Code);
                archive.Password = "right";
                archive.Extract(item.CompressedName);
            }
            Assert.Equal(content, File.ReadAllBytes(bak));
        }

        public void Dispose()
        {
            // The recursive delete removes the temp, destination and extraction folders together.
            Directory.Delete(_folder, true);
        }
    }
}
