/*
 * Defines the contracts a backup destination plugin fulfils. Every IDestinationPlugin operation
 * takes a BackupDestination and a BackupJobExecutionContext. Listing, deletion, download and
 * metadata calls work through caller-supplied objects instead of return values. IRemoteSession
 * splits remote work into single steps, such as connect, login, upload and disconnect, and into
 * Execute*Session methods. Each plugin operation except Configure has a session counterpart that
 * takes the same remaining parameters.
 */
using SQLBackupMaster.Data;
using System.Collections.Generic;
using System.Windows;

namespace SQLBackupMaster.Plugin.Core;

public static class DestinationCategories
{
    /// <summary>
    /// Because this is const, its value is compiled into every assembly that references it.
    /// </summary>
    public const string S3Compatible = "S3 Compatible";
}

public interface IDestinationPlugin
{
    void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext);

    void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext);

    void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext);

    /// <summary>
    /// Configure is the only member that receives UI and settings objects, including an owner
    /// Window, and the only one that returns a result.
    /// </summary>
    bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window);

    /// <summary>
    /// Results are added to the list the caller passes in, so the caller owns that list.
    /// </summary>
    void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned);

    void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList);

    void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned);

    void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList);

    void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList);

    /// <summary>
    /// The found metadata is written into the supplied instance rather than returned.
    /// </summary>
    void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata);
}

public interface IDestinationTestProvider
{
    void TestDestination(BackupDestination dest, BackupJob job);
}

public interface IRemoteSession
{
    /// <summary>
    /// Each step hands back an allowRetry flag through an out parameter.
    /// </summary>
    void Connect(out bool allowRetry);
    void Login(out bool allowRetry);
    void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry);
    void Disconnect();
    void DeletePath(string fileName);
    /// <summary>
    /// With no existsOnly argument the parameter is false; the bool return reports whether the file
    /// exists.
    /// </summary>
    bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false);
    void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned);
    void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders);
    void DownloadFile(string fileName, string targetPath);

    /// <summary>
    /// These session methods omit the destination and context that the plugin methods take.
    /// </summary>
    void ExecuteFilesDownloadSession(List<RemoteFileMetadata> remoteFileList);
    void ExecuteFilesDeleteSession(List<RemoteFileMetadata> remoteFileList);
    void ExecuteFoldersFilesListSession(List<RemoteFileMetadata> remoteFileList, bool includeUnowned);
    void ExecuteFilesListSession(List<RemoteFileMetadata> remoteFileList, bool includeUnowned);
    void ExecuteFoldersListSession(List<RemoteFileMetadata> remoteFileList);
    void ExecuteTestSession();
    void ExecuteGetFileMetadata(string fileName, RemoteFileMetadata remoteFileMetadata);
    void ExecuteBackupSession();
    void ExecuteCleanupSession();
}
