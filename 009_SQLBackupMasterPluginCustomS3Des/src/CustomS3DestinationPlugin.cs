/*
 * Registers the custom S3-compatible destination with the host and routes each host operation to
 * the matching CustomS3Session method. Every call builds a new session from the given destination
 * and execution context, so no state carries over between calls. Only ExecuteBackup and
 * ExecuteCleanup turn session logging on. Configure opens the settings dialog instead and reports
 * whether it was accepted.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.CustomS3Destination
{
    /// <summary>
    /// The metadata sets the plugin's ID, display text, image, sort position and category, and
    /// makes it require at least a Professional license.
    /// </summary>
    [QueryMetadata(ID = "CustomS3Destination", Description = "Custom S3 Compatible", ImagePath = "S3Custom.png", MinLicenseType = LicenseType.Professional, SortIndex = 35, Category = "S3 Compatible")]
    public class CustomS3DestinationPlugin : DestinationPluginBase
    {
        public CustomS3DestinationPlugin()
        {
        }

        /// <summary>
        /// Returns true only when the dialog closes with DialogResult true, which
        /// ConfigurationWindow sets after validation passes and changes are committed.
        /// </summary>
        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings,
            IDestinationTestProvider testProvider, Window window)
        {
            // Setting Owner to the host window keeps the modal dialog tied to, and shown above,
            // its caller.
            var configurationWindow = new ConfigurationWindow(job, dest, globalSettings, testProvider)
                { Owner = window };
            return configurationWindow.ShowDialog() == true;
        }

        public override void DeleteRemoteFiles(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            // Deleting, like downloading, listing, metadata lookup and the test, runs with logging
            // turned off.
            var customS3Session = new CustomS3Session(dest, execContext, false);
            customS3Session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Cleanup and backup are the only sessions created with logging turned on.
            var customS3Session = new CustomS3Session(dest, execContext, true);
            customS3Session.ExecuteCleanupSession();
        }

        public override void DownloadRemoteFiles(
            BackupDestination dest,
            BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            var customS3Session = new CustomS3Session(dest, execContext, false);
            customS3Session.ExecuteFilesDownloadSession(remoteFileList);
        }

        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            var customS3Session = new CustomS3Session(dest, execContext, true);
            customS3Session.ExecuteBackupSession();
        }

        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // This test runs through an execution context, apart from the IDestinationTestProvider
            // that the dialog calls.
            var customS3Session = new CustomS3Session(dest, execContext, false);
            customS3Session.ExecuteTestSession();
        }

        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext,
            string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            var customS3Session = new CustomS3Session(dest, execContext, false);
            // The session fills the caller's remoteFileMetadata object in place instead of
            // returning a new one.
            customS3Session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }

        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var customS3Session = new CustomS3Session(dest, execContext, false);
            // includeUnowned is passed through unchanged; the session decides which files count as
            // unowned.
            customS3Session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList)
        {
            var customS3Session = new CustomS3Session(dest, execContext, false);
            // Folder results go into the same RemoteFileMetadata list type that file listings use,
            // filled in by the session.
            customS3Session.ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext,
            List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var customS3Session = new CustomS3Session(dest, execContext, false);
            customS3Session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }
    }
}
