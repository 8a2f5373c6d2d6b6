/*
 * Connects the backup host's remote-session operations to Box through a BoxClient. Connect builds
 * that client from the OAuth session held for the destination, and any refreshed tokens are
 * written back through SessionAuthenticated. Box addresses items by id, not by path, so RemoteDir
 * is resolved one segment at a time from the root folder "0" by GetFolderId. Each level's children
 * are listed with the paged GetFolderItems, and file operations find their ids through GetFileId.
 * Every Box call blocks with Wait or Result, so failures surface as AggregateException. BoxClient
 * throws until Connect has run.
 */
using Box.V2;
using Box.V2.Config;
using Box.V2.Models;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.BoxDestination.Utility;
using SQLBackupMaster.Plugin.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SQLBackupMaster.Data.Utility;
using File = System.IO.File;
using Path = System.IO.Path;

namespace SQLBackupMaster.Plugin.BoxDestination;

public sealed class BoxSession : RemoteSessionBase
{
    private BoxClient _boxClient;

    public BoxSession(BackupDestination dest, BackupJobExecutionContext execContext,
        bool loggingEnabled)
        : base(dest, execContext, loggingEnabled)
    {
        // Normalises RemoteDir to backslash-separated form with no leading or trailing delimiter;
        // for example "/Backups/SQL/" becomes "Backups\SQL".
        RemoteDir = RemoteDir.Replace("/", PathDelimiter.ToString());
        RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
    }

    public override char PathDelimiter => '\\';

    public BoxClient BoxClient => _boxClient ?? throw new InvalidOperationException("Not connected");

    #region Public Methods

    public override void Connect(out bool allowRetry)
    {
        allowRetry = true;

        // allowRetry stays true, so a failure while building the client may be retried by the
        // caller.
        var configBuilder = new BoxConfigBuilder(AuthHelper.BoxClientID, AuthHelper.BoxClientSecret,
            new Uri(AuthHelper.BoxRedirectUri));

        configBuilder.SetUserAgent(GlobalStrings.ProductUserAgent);

        IWebProxy proxy = ExecContext.GlobalSettings.UseHttpProxy ? GetWebProxy(ExecContext.GlobalSettings) : null;
        configBuilder.SetWebProxy(proxy);
        // The twelve-hour timeout gives long uploads and downloads of large backup files time to
        // finish in one request.
        configBuilder.SetTimeout(TimeSpan.FromHours(12.0));

        _boxClient = new BoxClient(configBuilder.Build(), AuthHelper.GetOAuthSession(BackupDestination));

        // When the Box SDK authenticates or refreshes a session, the new tokens are saved back
        // onto the destination, so later sessions start from the current tokens.
        _boxClient.Auth.SessionAuthenticated += OnAuthSessionAuthenticated;
    }

    private void OnAuthSessionAuthenticated(object sender, Box.V2.Auth.SessionAuthenticatedEventArgs e)
    {
        AuthHelper.StoreOAuthSession(e.Session, BackupDestination);
    }

    public override void Login(out bool allowRetry)
    {
        // Authentication already happened through the OAuth session in Connect, so there is no
        // separate login step and nothing to retry.
        allowRetry = false;
    }

    public Task<BoxUser> GetUserInfoAsync(IEnumerable<string> fields)
    {
        return BoxClient.UsersManager.GetCurrentUserInformationAsync(fields);
    }

    public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
    {
        wasMoved = false;
        allowRetry = true;

        // Requests the current user's name and discards the result; an authorization failure
        // surfaces here, before any folder is created.
        GetUserInfoAsync(new[] {"name"}).Wait();

        // Get directory id
        var remoteFolderId = GetFolderId(RemoteDir, true);

        using (var fileStream = new FileStream(sourcePath, FileMode.Open))
        using (var progressStream = new ProgressStream(fileStream, 0x80000))
        {
            // The handler reports transfer progress and throws when cancellation is requested, so
            // cancellation aborts the upload while the stream is being read.
            progressStream.ProgressChanged += (sender, e) =>
            {
                ExecContext.FireTransferEvent(e.TotalLength, e.BytesRead, fileName);
                ExecContext.CancellationToken.ThrowIfCancellationRequested();
            };

            var fileRequest = new BoxFileRequest
            {
                Name = fileName,
                Parent = new BoxRequestEntity {Id = remoteFolderId},
                Type = BoxType.file,
            };

            BoxClient.FilesManager.UploadAsync(fileRequest, progressStream).Wait();
        }
    }

    /// <summary>
    /// Walks the path from the root id "0", listing each level and matching the next segment
    /// case-insensitively against folders only. For "Backups\SQL" it lists root, takes the id of
    /// "Backups", then lists that folder to find "SQL". It returns "0" for an empty path. If a
    /// segment is missing, it returns null when creating is off; otherwise it creates the folder.
    /// </summary>
    private string GetFolderId(string path, bool createIfDoesntExist)
    {
        var remoteFolderId = "0"; // 0 is root in box, it will always be the top parent
        if (string.IsNullOrEmpty(path))
        {
            return remoteFolderId;
        }

        var itemNames = path.Split(PathDelimiter)
            .ToList()
            .Where(p => !string.IsNullOrEmpty(p));
        foreach (var itemName in itemNames)
        {
            var remoteFolders = GetFolderItems(remoteFolderId, new List<string> {"name"});
            if (!remoteFolders.Exists(item =>
                    item.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase) &&
                    item.Type.Equals(BoxType.folder.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                if (createIfDoesntExist)
                {
                    var folderRequest = new BoxFolderRequest
                    {
                        Name = itemName,
                        Parent = new BoxRequestEntity {Id = remoteFolderId},
                    };
                    var folder = BoxClient.FoldersManager.CreateAsync(folderRequest, null).Result;

                    // The new folder is empty, so the loop moves straight to the next segment
                    // using this id; that next pass lists the new folder, finds nothing and
                    // creates again.
                    remoteFolderId = folder.Id;
                    continue;
                }

                // Doesn't exist and we don't want to create it
                return null;
            }

            // Single throws if two folders in the same parent differ only by letter case, because
            // both match the case-insensitive comparison.
            var targetFolder = remoteFolders
                .Single(item =>
                    item.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase) &&
                    item.Type.Equals(BoxType.folder.ToString(), StringComparison.OrdinalIgnoreCase));

            remoteFolderId = targetFolder.Id;
        }

        return remoteFolderId;
    }

    /// <summary>
    /// Returns null when the folder path or the file does not exist. Like GetFolderId, it matches
    /// case-insensitively and throws through Single when more than one file matches.
    /// </summary>
    private string GetFileId(string fileName, string remoteFolderPath)
    {
        var remoteFolderId = GetFolderId(remoteFolderPath, false);
        if (remoteFolderId is null || string.IsNullOrEmpty(remoteFolderId))
        {
            return null;
        }

        var remoteFiles = GetFolderItems(remoteFolderId, new List<string> {"name"}); 
        if (!remoteFiles.Exists(item =>
                item.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase) &&
                item.Type.Equals(BoxType.file.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        var remoteFile = remoteFiles
            .Single(item =>
                item.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase) &&
                item.Type.Equals(BoxType.file.ToString(), StringComparison.OrdinalIgnoreCase));

        return remoteFile.Id;
    }

    /// <summary>
    /// Fetches pages of 100 entries, using the count gathered so far as the offset, until it
    /// reaches the reported total; 250 items take offsets 0, 100 and 200. Passing null fields
    /// leaves the choice of returned fields to the SDK.
    /// </summary>
    private List<BoxItem> GetFolderItems(string folderId, IReadOnlyCollection<string> fields)
    {
        var remoteItems = new List<BoxItem>();
        BoxCollection<BoxItem> remoteItemPage;
        do
        {
            remoteItemPage = BoxClient.FoldersManager.GetFolderItemsAsync(folderId,
                100,
                remoteItems.Count,
                fields).Result;

            remoteItems.AddRange(remoteItemPage.Entries);
        } while (remoteItems.Count < remoteItemPage.TotalCount);

        return remoteItems;
    }

    public override void Disconnect()
    {
    }

    public override void DeletePath(string fileName)
    {
        // A file that is not found makes the delete a silent no-op rather than an error.
        var fileId = GetFileId(fileName, RemoteDir);
        if (!string.IsNullOrEmpty(fileId))
        {
            BoxClient.FilesManager.DeleteAsync(fileId).Wait();
        }
    }

    public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata,
        bool existsOnly = false)
    {
        var fileId = GetFileId(fileName, RemoteDir);
        if (!string.IsNullOrEmpty(fileId))
        {
            // When existsOnly is set, the extra metadata request is skipped and only presence is
            // reported.
            if (!existsOnly)
            {
                var remoteFile = BoxClient.FilesManager.GetInformationAsync(fileId).Result;

                var lastMod = remoteFile.ContentModifiedAt?.LocalDateTime;
                // LastMod keeps whatever value the caller set when Box has no content-modified
                // time; Size falls back to 0.
                if (lastMod.HasValue)
                {
                    remoteFileMetadata.LastMod = lastMod;
                }

                remoteFileMetadata.Size = remoteFile.Size ?? 0;
            }

            return true;
        }

        return false;
    }

    public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
    {
        var remoteFolder = GetFolderId(RemoteDir, false);
        if (string.IsNullOrEmpty(remoteFolder))
        {
            return;
        }

        // GetFolderItems pages through the whole folder; the ItemCollection that comes back with
        // the folder's information holds only its first page.
        foreach (var item in GetFolderItems(remoteFolder, null))
        {
            if (!item.Type.Equals(BoxType.file.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Without includeUnowned, only files whose names contain this destination's UniqueID
            // are listed.
            if (!includeUnowned && !item.Name.Contains(BackupDestination.UniqueID))
            {
                continue;
            }

            // This makes one extra request per file, so listing a large folder costs one call per
            // matching item.
            var file =
                BoxClient.FilesManager.GetInformationAsync(item.Id).Result; // get GetInformation to populate ModifiedAt

            if (file == null)
            {
                continue;
            }

            // Files with no ModifiedAt value are left out of the results.
            if (file.ModifiedAt.HasValue)
            {
                remoteFiles.Add(new RemoteFileMetadata(
                    file.Name,
                    file.ModifiedAt.Value.LocalDateTime,
                    file.Size ?? 0,
                    false));
            }
        }
    }

    public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
    {
        var remoteFolderId = GetFolderId(RemoteDir, false);
        if (string.IsNullOrEmpty(remoteFolderId))
        {
            return;
        }

        foreach (var item in GetFolderItems(remoteFolderId, null))
        {
            if (!item.Type.Equals(BoxType.folder.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var boxFolder =
                BoxClient.FoldersManager.GetInformationAsync(item.Id).Result;

            if (boxFolder == null)
            {
                continue;
            }

            // Folders are reported with size 0, and any folder without a ModifiedAt value is
            // skipped.
            if (boxFolder.ModifiedAt.HasValue)
            {
                remoteFolders.Add(new RemoteFileMetadata(
                    boxFolder.Name,
                    boxFolder.ModifiedAt.Value.LocalDateTime,
                    0,
                    true,
                    false));
            }
        }
    }

    public override void DownloadFile(string fileName, string targetPath)
    {
        var fileId = GetFileId(fileName, RemoteDir);
        // When the file does not exist, the method returns before the local target file is
        // created.
        if (string.IsNullOrEmpty(fileId))
        {
            return;
        }

        var remoteFile = BoxClient.FilesManager.GetInformationAsync(fileId).Result;

        using var localFileStream = new FileStream(targetPath, FileMode.Create);
        int bytesRead;
        long totalBytesRead = 0;
        var buffer = new byte[0x80000];
        using var stream = BoxClient.FilesManager.DownloadAsync(fileId).Result;
        // Each read is written and reported before the end check, so the final zero-byte read
        // sends one last event with the full total. Progress uses a total of 0 when Box gives no
        // size.
        while (true)
        {
            bytesRead = stream.Read(buffer, 0, buffer.Length);
            totalBytesRead += bytesRead;

            localFileStream.Write(buffer, 0, bytesRead);

            ExecContext.FireTransferEvent(remoteFile.Size ?? 0L, totalBytesRead, fileName);

            if (bytesRead <= 0)
            {
                break;
            }

            // Cancelling leaves a partial local file behind, and the throw after the loop then
            // reports the cancellation to the caller.
            if (ExecContext.CancellationToken.IsCancellationRequested)
            {
                break;
            }
        }

        ExecContext.CancellationToken.ThrowIfCancellationRequested();
    }

    #endregion
}
