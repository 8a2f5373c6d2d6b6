/*
 * Provides the Box destination plugin: each backup, test, cleanup, listing, delete, download and
 * metadata entry point creates a new BoxSession for the given destination and context, then hands
 * the work to one matching session method. No session is kept between calls, so every operation
 * connects and works on its own. Backup and cleanup create their sessions with logging enabled;
 * all other operations disable it. Configure does not touch Box directly and instead opens the
 * settings dialog.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.BoxDestination;

[QueryMetadata(ID = "BoxDestination", Description = "Box", ImagePath = "box.png",
    MinLicenseType = LicenseType.Free, SortIndex = 3, RequiresAuth = true)]
public class BoxDestinationPlugin : DestinationPluginBase
{
    public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
    {
        // The false argument turns session logging off for the connection test, as it does for the
        // listing, delete, download and metadata calls below.
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteTestSession();
    }

    public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
    {
        // Backup and cleanup are the only operations that pass true for logging.
        var boxSession = new BoxSession(dest, execContext, true);
        boxSession.ExecuteBackupSession();
    }

    public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
    {
        var boxSession = new BoxSession(dest, execContext, true);
        boxSession.ExecuteCleanupSession();
    }

    public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings,
        IDestinationTestProvider testProvider, Window window)
    {
        // The dialog receives the test provider so its Test button can check a copy of the
        // settings before they are saved.
        var configurationWindow = new ConfigurationWindow(job, dest, globalSettings, testProvider);
        configurationWindow.Owner = window;
        // ShowDialog returns a nullable bool, so both a cancelled dialog (false) and a dialog
        // closed without a result (null) report false.
        return configurationWindow.ShowDialog() == true;
    }

    public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
        List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
    {
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteFilesListSession(remoteFileList, includeUnowned);
    }

    public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext,
        List<RemoteFileMetadata> remoteFileList)
    {
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteFoldersListSession(remoteFileList);
    }

    public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext,
        List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
    {
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
    }

    public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
        List<RemoteFileMetadata> remoteFileList)
    {
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteFilesDeleteSession(remoteFileList);
    }

    public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext,
        List<RemoteFileMetadata> remoteFileList)
    {
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteFilesDownloadSession(remoteFileList);
    }

    public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext,
        string fileName, RemoteFileMetadata remoteFileMetadata)
    {
        var boxSession = new BoxSession(dest, execContext, false);
        boxSession.ExecuteGetFileMetadata(fileName, remoteFileMetadata);
    }
}
