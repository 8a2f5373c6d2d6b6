/*
 * Connects the folder destination to the plugin host. Each operation creates a new FolderSession
 * for the given destination and execution context and calls one session method on it, so no state
 * is kept between calls. The third session argument is true for backup and cleanup and false for
 * test, listing, deletion, download and metadata lookup. Configure is the only method without a
 * session; it opens the settings window as a modal dialog.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.FolderDestination
{
    /// <summary>
    /// Main Plugin Class for Local or remote folder storage
    /// </summary>
    [QueryMetadataAttribute(
        ID = "FolderDestination",
        Description = "Local or Network Folder",
        ImagePath = "FolderDestination.png",
        MinLicenseType = LicenseType.Free)]
    public class FolderDestinationPlugin : DestinationPluginBase
    {
        /// <inheritdoc/>
        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Unlike backup and cleanup, the test session is created with false as its third
            // argument.
            new FolderSession(dest, execContext, false).ExecuteTestSession();
        }

        /// <inheritdoc/>
        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Backup and cleanup are the two operations that pass true to the session.
            new FolderSession(dest, execContext, true).ExecuteBackupSession();
        }

        /// <inheritdoc/>
        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            new FolderSession(dest, execContext, true).ExecuteCleanupSession();
        }

        /// <inheritdoc/>
        public override bool Configure(
            BackupJob job,
            BackupDestination dest,
            GlobalSettings globalSettings,
            IDestinationTestProvider testProvider,
            Window window)
        {
            // Making the host window the owner keeps the dialog tied to it while it is open.
            var settingsWindow = new ConfigurationWindow(job, dest, globalSettings, testProvider)
            {
                Owner = window
            };

            // ShowDialog returns a nullable bool, so both false and null count as not configured;
            // only an OK close returns true.
            return settingsWindow.ShowDialog() == true;
        }

        /// <inheritdoc/>
        public override void GetRemoteFiles(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList,
            bool includeUnowned)
        {
            // The caller's list and the unowned-files flag are passed straight to the session.
            new FolderSession(dest, execContext, false).ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        /// <inheritdoc/>
        public override void GetRemoteFolders(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            new FolderSession(dest, execContext, false).ExecuteFoldersListSession(remoteFileList);
        }

        /// <inheritdoc/>
        public override void GetRemoteFoldersAndFiles(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList,
            bool includeUnowned)
        {
            new FolderSession(dest, execContext, false).ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        /// <inheritdoc/>
        public override void DeleteRemoteFiles(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            // Deletion works from the caller's list of file metadata instead of a fresh listing.
            new FolderSession(dest, execContext, false).ExecuteFilesDeleteSession(remoteFileList);
        }

        /// <inheritdoc/>
        public override void DownloadRemoteFiles(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            new FolderSession(dest, execContext, false).ExecuteFilesDownloadSession(remoteFileList);
        }

        /// <inheritdoc/>
        public override void GetRemoteFileMetadata(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            string fileName,
            RemoteFileMetadata remoteFileMetadata)
        {
            // The single-file lookup passes the caller's metadata object to the session along with
            // the file name.
            new FolderSession(dest, execContext, false).ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }
    }
}
