/*
 * Exposes Azure Blob Storage as a backup destination. Every operation builds a new
 * AzureStorageSession from the destination and execution context and calls exactly one session
 * method, so this class keeps no state between calls. The third constructor argument is true only
 * for backup and cleanup and false for every other operation. Configure is the one method without
 * a session: it shows a modal configuration window instead.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.AzureStorageDestination
{
    /// <summary>
    /// These attribute values describe the plugin: its ID, display description, image, minimum
    /// license type, sort index, and that it does not require auth.
    /// </summary>
    [QueryMetadata(ID = "AzureStorageDestination",
        Description = "Azure Blob Storage",
        ImagePath = @"AzureDestination.png",
        MinLicenseType = LicenseType.Standard,
        SortIndex = 20,
        RequiresAuth = false)]
    public class AzureStorageDestinationPlugin : DestinationPluginBase
    {
        #region Plugin Methods

        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // A session is created per call and dropped afterwards, so nothing carries over from
            // one operation to the next.
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteTestSession();
        }

        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Unlike the test, listing and file operations, backup passes true here; cleanup does
            // the same.
            var session = new AzureStorageSession(dest, execContext, true);
            session.ExecuteBackupSession();
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            var session = new AzureStorageSession(dest, execContext, true);
            session.ExecuteCleanupSession();
        }

        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
        {
            var win = new ConfigurationWindow(job, dest, globalSettings, testProvider)
            {
                Owner = window
            };

            // ShowDialog returns a nullable bool, so a closed or cancelled window (null or false)
            // makes Configure return false; only an explicit true counts as success.
            var result = win.ShowDialog();

            return (result == true);
        }

        /// <summary>
        /// The method returns nothing, so any listing results come back through the caller-supplied
        /// list; includeUnowned is passed to the session unchanged.
        /// </summary>
        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        /// <summary>
        /// The caller's list names the remote files for the session to delete.
        /// </summary>
        public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteFilesDownloadSession(remoteFileList);
        }

        /// <summary>
        /// Nothing is returned; any result for fileName reaches the caller through the supplied
        /// metadata object.
        /// </summary>
        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            var session = new AzureStorageSession(dest, execContext, false);
            session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }

        #endregion
    }
}
