/*
 * Adapts the host's destination-plugin contract to Backblaze B2 through its S3-compatible API.
 * Each operation builds a new BackblazeS3Session for the given destination and execution context
 * and hands the work to one of its Execute methods, so no session or connection outlives a call.
 * Logging is turned on only for backup and cleanup. Configure opens a modal settings window owned
 * by the caller's window.
 */
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using System.Collections.Generic;
using System.Windows;

namespace SQLBackupMaster.Plugin.BackblazeS3Destination
{
    [QueryMetadata(ID = "BackblazeS3Destination", Description = "Backblaze B2 (S3)", ImagePath = "Backblaze.png", MinLicenseType = LicenseType.Professional, SortIndex = 25, Category = "S3 Compatible", RequiresAuth = false)]
    public class BackblazeS3DestinationPlugin : DestinationPluginBase
    {
        #region DestinationPluginBase Members

        /// <summary>
        /// Returns true only when the dialog closes with DialogResult true; false or null (closed
        /// without choosing) counts as cancelled.
        /// </summary>
        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
        {
            // Setting Owner before ShowDialog keeps the settings window modal over, and centred
            // relative to, the host window.
            return new ConfigurationWindow(job, dest, globalSettings, testProvider) { Owner = window }.ShowDialog() == true;
        }

        public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            // Deleting, downloading, testing, metadata and listing calls pass false for logging;
            // only backup and cleanup create logging sessions.
            var session = new BackblazeS3Session(dest, execContext, false);
            session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Cleanup runs in a logging session, like backup.
            var session = new BackblazeS3Session(dest, execContext, true);
            session.ExecuteCleanupSession();
        }

        public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new BackblazeS3Session(dest, execContext, false);
            session.ExecuteFilesDownloadSession(remoteFileList);
        }

        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            var session = new BackblazeS3Session(dest, execContext, true);
            session.ExecuteBackupSession();
        }

        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            var session = new BackblazeS3Session(dest, execContext, false);
            session.ExecuteTestSession();
        }

        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            var session = new BackblazeS3Session(dest, execContext, false);
            // The session writes its results into the caller's remoteFileMetadata object rather
            // than returning a new one.
            session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }

        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new BackblazeS3Session(dest, execContext, false);
            // Results are added to the caller's remoteFileList; includeUnowned is passed straight
            // through for the session to decide which objects to list.
            session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new BackblazeS3Session(dest, execContext, false);
            session.ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new BackblazeS3Session(dest, execContext, false);
            // Folders and files come back together in one list from a single session.
            session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        #endregion
    }
}
