/*
 * Connects the backup host to Amazon S3 storage. Each override builds a fresh AmazonS3Session from
 * the destination and execution context and calls one session method on it, so no state is kept
 * between calls. Backup and cleanup create their sessions with logging on, while test, listing,
 * delete, download and metadata calls turn it off. Configure is the only path that opens a window.
 */
using System.Collections.Generic;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Data;
using System.Windows; // For Window

namespace SQLBackupMaster.Plugin.AmazonS3Destination
{
    /// <summary>
    /// Attribute values registered with the plugin: ID, display text, image, a minimum license of
    /// Free, the category, sort position 7 and no authentication requirement.
    /// </summary>
    [QueryMetadata(
        ID = "AmazonS3Destination",
        Description = "Amazon S3",
        ImagePath = "S3Destination.png",
        MinLicenseType = LicenseType.Free,
        Category = "S3 Compatible",
        SortIndex = 7,
        RequiresAuth = false
    )]
    public class AmazonS3DestinationPlugin : DestinationPluginBase
    {
        /// <summary>
        /// Left empty because every operation builds its own session and there are no fields to
        /// set.
        /// </summary>
        public AmazonS3DestinationPlugin()
        {
        }

        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // A test runs with loggingEnabled false, so a connection check is not treated as a backup
            // run.
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteTestSession();
        }

        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Logging is on here because this is the actual backup run.
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: true);
            session.ExecuteBackupSession();
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Cleanup runs with loggingEnabled true, the same as a backup, even though it only removes
            // old files, so the session is set up as it would be for a backup job.
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: true);
            session.ExecuteCleanupSession();
        }

        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
        {
            // The window receives the job, destination, global settings and test provider
            // directly; the plugin itself holds none of them.
            ConfigurationWindow configWindow = new ConfigurationWindow(job, dest, globalSettings, testProvider);
            configWindow.Owner = window;
            // ShowDialog returns a nullable bool, so comparing with true turns both false and null
            // into false.
            return configWindow.ShowDialog() == true;
        }

        /// <summary>
        /// Returns void, so results reach the caller through remoteFileList; includeUnowned is
        /// passed through unchanged.
        /// </summary>
        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteFoldersListSession(remoteFileList);
        }

        /// <summary>
        /// Lists folders and files in one session rather than calling the two separate listing
        /// methods.
        /// </summary>
        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        /// <summary>
        /// Here the list is the input, naming the remote entries to act on.
        /// </summary>
        public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteFilesDownloadSession(remoteFileList);
        }

        /// <summary>
        /// Returns void, so the session writes its results into the remoteFileMetadata object
        /// supplied by the caller.
        /// </summary>
        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            var session = new AmazonS3Session(dest, execContext, loggingEnabled: false);
            session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }
    }
}
