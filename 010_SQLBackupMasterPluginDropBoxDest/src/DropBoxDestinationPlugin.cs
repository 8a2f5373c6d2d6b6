/*
 * Dropbox destination plugin for the backup host, described to it by the QueryMetadata attribute.
 * Each operation builds a fresh DropboxSession from the destination and execution context and runs
 * one session method, so no state carries over between calls. The third constructor argument is
 * true for backup and cleanup and false for test, listing, delete, download and metadata calls.
 * Configure shows ConfigurationWindow as a modal dialog.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.DropBoxDestination
{
    /// <summary>
    /// RequiresAuth is set, matching the dialog's refusal to save without authorization.
    /// </summary>
    [QueryMetadata(ID = "DropBoxDestination", Description = "Dropbox", ImagePath = "DropboxDestination.png", MinLicenseType = LicenseType.Free, SortIndex = 2, RequiresAuth = true)]
	public class DropboxDestinationPlugin : DestinationPluginBase
	{
		public DropboxDestinationPlugin(): base()
		{}

		public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
		{
			DropboxSession ftpSession = new DropboxSession(dest, execContext, false);

			ftpSession.ExecuteTestSession();
		}

		public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
		{
			// Backup passes true, as does cleanup below.
			DropboxSession ftpSession = new DropboxSession(dest, execContext, true);

			ftpSession.ExecuteBackupSession();
		}

		public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
		{
			DropboxSession ftpSession = new DropboxSession(dest, execContext, true);

			ftpSession.ExecuteCleanupSession();
		}

		public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
		{
			// Owner keeps the dialog above the caller's window while it is open.
			ConfigurationWindow dlg = new ConfigurationWindow(job, dest, globalSettings, testProvider){Owner = window};

			bool? result = dlg.ShowDialog();
			
			// A null result, the dialog closed without one, counts as false.
			return result == true;
		}

		public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
			List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
		{
			var ftpSession = new DropboxSession(dest, execContext, false);

			// The session fills the caller's list in place; includeUnowned is passed through
			// unchanged.
			ftpSession.ExecuteFilesListSession(remoteFileList, includeUnowned);
		}

		public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
		{
			var ftpSession = new DropboxSession(dest, execContext, false);

			ftpSession.ExecuteFoldersListSession(remoteFileList);
		}

		public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext,
			List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
		{
			var ftpSession = new DropboxSession(dest, execContext, false);

			ftpSession.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
		}
		
		public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
		{
			var ftpSession = new DropboxSession(dest, execContext, false);

			// The caller's list picks the remote files to delete.
			ftpSession.ExecuteFilesDeleteSession(remoteFileList);
		}

		public override void DownloadRemoteFiles(BackupDestination dest,
			BackupJobExecutionContext execContext,
			List<RemoteFileMetadata> remoteFileList)
		{
			var ftpSession = new DropboxSession(dest, execContext, false);
			// The list picks which remote files are downloaded.
			ftpSession.ExecuteFilesDownloadSession(remoteFileList);
		}

		public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
		{
			var ftpSession = new DropboxSession(dest, execContext, false);

			// Results go into the caller's remoteFileMetadata object, not a return value.
			ftpSession.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
		}
	}
}
