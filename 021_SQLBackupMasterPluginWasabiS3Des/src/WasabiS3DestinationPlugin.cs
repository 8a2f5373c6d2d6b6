/*
 * Exposes this S3-compatible destination as a plugin. Configure shows the settings window as a
 * modal dialog, and each remote operation builds a new WasabiS3Session for the given destination
 * and execution context and delegates to one of its Execute methods, so no state is kept between
 * calls.
 */
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.WasabiS3Destination;

/// <summary>
/// Describes the plugin: identifier, display text, icon, category, the minimum license required
/// (Professional) and ordering position.
/// </summary>
[QueryMetadata(ID = "WasabiS3Destination",
    Description = "Wasabi (S3)",
    ImagePath = "Wasabi.png",
    Category = "S3 Compatible",
    MinLicenseType = LicenseType.Professional,
    SortIndex = 30)]
public class WasabiS3DestinationPlugin : DestinationPluginBase
{
    public override bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
    {
        var expected = true;
        var result = new ConfigurationWindow(job, dest, globalSettings, testProvider)
        {
            Owner = window
        }.ShowDialog();
        // ShowDialog returns a nullable bool; only an explicit true counts as configured, so both
        // false and null (closed without a result) return false.
        return result.GetValueOrDefault() == expected & result.HasValue;
    }

    public override void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
    {
        // Deleting runs with session logging off; of all operations here only cleanup and backup
        // pass true.
        new WasabiS3Session(dest, execContext, false).ExecuteFilesDeleteSession(remoteFileList);
    }

    public override void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
    {
        new WasabiS3Session(dest, execContext, true).ExecuteCleanupSession();
    }

    public override void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
    {
        new WasabiS3Session(dest, execContext, false).ExecuteFilesDownloadSession(remoteFileList);
    }

    public override void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext)
    {
        new WasabiS3Session(dest, execContext, true).ExecuteBackupSession();
    }

    public override void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext)
    {
        // Tests build their own session like every other operation, with logging off.
        new WasabiS3Session(dest, execContext, false).ExecuteTestSession();
    }

    public override void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
    {
        new WasabiS3Session(dest, execContext, false).ExecuteGetFileMetadata(fileName, remoteFileMetadata);
    }

    public override void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
    {
        // The list and the includeUnowned flag are passed straight to the session; this class adds
        // no filtering.
        new WasabiS3Session(dest, execContext, false).ExecuteFilesListSession(remoteFileList, includeUnowned);
    }

    public override void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
    {
        new WasabiS3Session(dest, execContext, false).ExecuteFoldersListSession(remoteFileList);
    }

    public override void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
    {
        new WasabiS3Session(dest, execContext, false).ExecuteFoldersFilesListSession(remoteFileList, includeUnowned);
    }
}
