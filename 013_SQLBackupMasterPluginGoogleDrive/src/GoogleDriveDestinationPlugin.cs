using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.GoogleDriveDestination
{
   /// <summary>
   /// Registers the plugin under the ID "GoogleDriveDestination"; RequiresAuth marks it as needing
   /// an authorized account before it can be used.
   /// </summary>
   [QueryMetadata(
      ID = "GoogleDriveDestination",
      Description = "Google Drive",
      ImagePath = "GoogleDriveDestination.png",
      MinLicenseType = LicenseType.Free,
      SortIndex = 4,
      RequiresAuth = true)]
   public class GoogleDriveDestinationPlugin : DestinationPluginBase
   {
      /// <summary>
      /// Tests the backup destination. Throws an exception if test fails.
      /// </summary>
      public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
      {
         // Test, listing, download, delete and metadata sessions are created with logging off;
         // only backup and cleanup sessions log.
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteTestSession();
      }

      /// <summary>
      /// Uploads the backup files to destination.
      /// </summary>
      public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
      {
         // Each operation builds a new session, so no connection or folder lookup is shared
         // between calls.
         var remoteSession = new GoogleDriveSession(dest, execContext, true);
         remoteSession.ExecuteBackupSession();
      }

      /// <summary>
      /// Deletes old backups at destination and cleans up temporary files used for backup transfer.
      /// </summary>
      public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
      {
         // Cleanup runs with logging on, like the backup itself, so deletions of old backups are
         // recorded.
         var remoteSession = new GoogleDriveSession(dest, execContext, true);
         remoteSession.ExecuteCleanupSession();
      }

      /// <summary>
      /// Launches the backup destination configuration window. Returns true if the user confirmed with OK (changes were made), otherwise false.
      /// </summary>
      public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
      {
         var dialog = new ConfigurationWindow(job, dest, globalSettings, testProvider) {Owner = window};
         // ShowDialog returns a nullable bool, so a closed window with no result counts as false.
         return (dialog.ShowDialog() == true);
      }

      /// <summary>
      /// Retrieve only backup files listing from remote path.
      /// </summary>
      public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
         List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
      {
         // With includeUnowned false, only files whose names contain this destination's UniqueID
         // are returned.
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteFilesListSession(remoteFileList, includeUnowned);
      }

      /// <summary>
      /// Retrieve only folders listing from remote path.
      /// </summary>
      public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
      {
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteFoldersListSession(remoteFileList);
      }

      /// <summary>
      /// Retrieve both folders and backup files listing from remote path.
      /// </summary>
      public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext,
         List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
      {
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
      }

      /// <summary>
      /// Delete a list of files in a remote path.
      /// </summary>
      public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
      {
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteFilesDeleteSession(remoteFileList);
      }

      /// <summary>
      /// Download a list of files in a remote path.
      /// </summary>
      public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
      {
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteFilesDownloadSession(remoteFileList);
      }

      /// <summary>
      /// Get metadata about single file from remote path.
      /// </summary>
      public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
      {
         var remoteSession = new GoogleDriveSession(dest, execContext, false);
         remoteSession.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
      }
   }
}
