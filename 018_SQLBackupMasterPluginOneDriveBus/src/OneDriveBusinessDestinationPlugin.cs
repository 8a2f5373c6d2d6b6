/*
 * Destination plugin that registers OneDrive for Business with the host and maps each host
 * operation to one call on a new OneDriveBusinessSession. No state is kept between calls, because
 * every method builds its own session from the destination and execution context it is given. The
 * session's third constructor argument enables logging only for backups and cleanups; tests,
 * listings, deletes, downloads and metadata lookups pass false. Configure is the one method that
 * shows UI instead, opening the settings dialog.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination
{
    /// <summary>
    /// Host-facing metadata for this destination, including its image, sort position, the
    /// Professional minimum license type and the RequiresAuth flag.
    /// </summary>
    [QueryMetadata(
        ID = "OneDriveBusinessDestination",
        Description = "OneDrive for Business",
        ImagePath = "OneDrive.png",
        MinLicenseType = LicenseType.Professional,
        SortIndex = 6,
        RequiresAuth = true)]
    public class OneDriveBusinessDestinationPlugin : DestinationPluginBase
    {
        public override void ExecuteTest(BackupDestination dest,
            BackupJobExecutionContext execContext)
        {
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteTestSession();
        }

        public override void ExecuteBackup(BackupDestination dest,
            BackupJobExecutionContext execContext)
        {
            // Backup and cleanup are the only operations that create their session with logging
            // on.
            var session = new OneDriveBusinessSession(dest, execContext, true);
            session.ExecuteBackupSession();
        }

        public override void ExecuteCleanup(BackupDestination dest,
            BackupJobExecutionContext execContext)
        {
            var session = new OneDriveBusinessSession(dest, execContext, true);
            session.ExecuteCleanupSession();
        }

        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings,
            IDestinationTestProvider testProvider, Window window)
        {
            var dlg = new ConfigurationWindow(job, dest, globalSettings, testProvider) { Owner = window };
            // ShowDialog returns null or false when the dialog closes without OK, so only an OK
            // close makes this return true.
            return dlg.ShowDialog() == true;
        }

        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            // The caller's list and includeUnowned flag go to the session unchanged; which entries
            // end up in the list is decided by the session.
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest,
            BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        public override void DeleteRemoteFiles(BackupDestination dest,
            BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            // Delete, download and metadata calls act on the entries or file name they are given,
            // with logging off like the listing calls.
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void DownloadRemoteFiles(BackupDestination dest,
            BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteFilesDownloadSession(remoteFileList);
        }

        public override void GetRemoteFileMetadata(BackupDestination dest,
            BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            var session = new OneDriveBusinessSession(dest, execContext, false);
            session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }
    }
}
