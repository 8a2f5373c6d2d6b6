/*
 * Implements the OneDrive (Personal) destination plugin. Each operation builds a new
 * OneDriveSession from the given destination and execution context and calls the matching Execute
 * method on it, so no state is kept between calls. Logging is on only for backup and cleanup;
 * testing, listing, deleting, downloading and metadata lookups run with it off. Configure instead
 * opens ConfigurationWindow modally and reports whether the user confirmed.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.OneDriveBase;

namespace SQLBackupMaster.Plugin.OneDrive
{
    /// <summary>
    /// Registers the plugin under the ID "OneDriveDestination", with a Standard minimum licence,
    /// sort position 5 and a requirement for authorization.
    /// </summary>
    [QueryMetadata(ID = "OneDriveDestination", Description = "OneDrive (Personal)", ImagePath = "OneDrive.png", MinLicenseType = LicenseType.Standard, SortIndex = 5, RequiresAuth = true)]
    public class OneDriveDestinationPlugin : DestinationPluginBase
    {
        public OneDriveDestinationPlugin()
        {
        }
        
        /// <summary>
        /// Tests run with logging off, unlike backup and cleanup.
        /// </summary>
        public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteTestSession();
        }

        public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            // Backup and cleanup are the only operations here that create a session with logging
            // on.
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: true);
            session.ExecuteBackupSession();
        }

        public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: true);
            session.ExecuteCleanupSession();
        }

        /// <summary>
        /// Setting Owner ties the dialog to the host window. ShowDialog returns null, false or
        /// true, and only true counts as confirmed, so closing via Cancel or the title bar makes
        /// this return false.
        /// </summary>
        public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
        {
            bool? dialogResult = new ConfigurationWindow(job, dest, globalSettings, testProvider) { Owner = window }.ShowDialog();
            return dialogResult == true;
        }

        /// <summary>
        /// The caller's list is handed unchanged to the session, together with the includeUnowned
        /// flag.
        /// </summary>
        public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteFilesListSession(remoteFileList, includeUnowned);
        }

        public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteFoldersListSession(remoteFileList);
        }

        public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
        }

        /// <summary>
        /// Deletion runs with logging off, like the other listing and file operations.
        /// </summary>
        public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteFilesDeleteSession(remoteFileList);
        }

        public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteFilesDownloadSession(remoteFileList);
        }

        public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            OneDriveSession session = new OneDriveSession(dest, execContext, loggingEnabled: false);
            session.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
        }
    }
}
