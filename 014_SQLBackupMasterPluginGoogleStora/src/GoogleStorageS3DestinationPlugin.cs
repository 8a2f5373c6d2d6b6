/*
 * Registers the Google Cloud Storage destination with the plugin host through its metadata
 * attribute and maps each host operation onto the S3 session type. Configure opens the settings
 * dialog. Every other override creates a new session for that single call and runs the matching
 * session method, so no session or connection is kept between calls. Only the backup and cleanup
 * sessions are created with logging enabled; the listing, metadata, download, delete and test
 * sessions pass false.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.GoogleStorageS3Destination {
    /// <summary>
    /// ID is the key the host knows the plugin by; the other fields set its display text, image,
    /// category and sort position, and RequiresAuth is false.
    /// </summary>
    [QueryMetadata(ID = "GoogleStorageS3Destination",
        Description = "Google Cloud (S3)",
        ImagePath = "GoogleCloud.png",
        MinLicenseType = LicenseType.Free,
        SortIndex = 20,
        Category = "S3 Compatible",
        RequiresAuth = false)]
    public class GoogleStorageS3DestinationPlugin : DestinationPluginBase {
        /// <summary>
        /// Returns true only when the dialog closes with a true DialogResult, which the window
        /// allows only after validation passes and the changes are committed. Setting Owner ties
        /// the modal dialog to the caller's window.
        /// </summary>
        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window) {
            var wnd = new ConfigurationWindow(job, dest, globalSettings, testProvider) { Owner = window };
            return wnd.ShowDialog() == true;
        }

        public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext) {
            // The third constructor argument turns session logging on, as it also does for the
            // backup session below.
            var session = new GoogleStorageS3Session(dest, execContext, true);
            session.ExecuteCleanupSession();
        }

        public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteFilesDownloadSession(remoteFileList);
        }

        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext) {
            var session = new GoogleStorageS3Session(dest, execContext, true);
            session.ExecuteBackupSession();
        }

        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteTestSession();
        }

        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }

        /// <summary>
        /// includeUnowned is passed straight through to the session, which decides what it filters.
        /// </summary>
        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned) {
            var session = new GoogleStorageS3Session(dest, execContext, false);
            session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }
    }
}
