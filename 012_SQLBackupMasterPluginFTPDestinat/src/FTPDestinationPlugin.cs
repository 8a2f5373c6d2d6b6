/*
 * Exposes FTP as a backup destination plugin. Each remote operation creates a new FTPSession for
 * the given destination and execution context and runs one session method, so no connection or
 * state is kept between calls. Configure instead shows ConfigurationWindow as a modal dialog owned
 * by the caller's window and reports whether the user confirmed it. Results of the list and
 * metadata calls are written into the caller's objects.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    /// <summary>
    /// The attribute registers the plugin under ID FTPDestination and marks it as available at the
    /// Free license level, with sort index 1 and no authentication required.
    /// </summary>
    [QueryMetadata(ID = "FTPDestination", Description = "FTP Server", ImagePath = "FTPDestination.png", MinLicenseType = LicenseType.Free, SortIndex = 1, RequiresAuth = false)]
    public class FTPDestinationPlugin : DestinationPluginBase
    {
        public FTPDestinationPlugin()
        {
        }

        /// <summary>
        /// Runs a test session without logging; failures surface as exceptions from the session.
        /// </summary>
        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteTestSession();
        }

        /// <summary>
        /// Backup and cleanup construct the session with loggingEnabled true; tests, listings, downloads,
        /// deletes and metadata lookups use false.
        /// </summary>
        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            new FTPSession(dest, execContext, loggingEnabled: true).ExecuteBackupSession();
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            new FTPSession(dest, execContext, loggingEnabled: true).ExecuteCleanupSession();
        }

        /// <summary>
        /// Returns true only when the dialog closed with DialogResult true, which
        /// ConfigurationWindow allows after validation passes and the changes are committed. A
        /// false or null result returns false.
        /// </summary>
        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
        {
            var configurationWindow = new ConfigurationWindow(job, dest, globalSettings, testProvider)
            {
                Owner = window
            };

            bool? dialogResult = configurationWindow.ShowDialog();
            return dialogResult == true;
        }

        /// <summary>
        /// The session appends into remoteFileList in place, and includeUnowned is passed through
        /// unchanged.
        /// </summary>
        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        /// <summary>
        /// Works on the entries the caller supplies in remoteFileList.
        /// </summary>
        public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteFilesDownloadSession(remoteFileList);
        }

        /// <summary>
        /// Fills the supplied remoteFileMetadata for fileName instead of returning a new object.
        /// </summary>
        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            new FTPSession(dest, execContext, loggingEnabled: false).ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }
    }
}
