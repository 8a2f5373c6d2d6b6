/*
 * Stores backup files as blobs in one Azure Blob Storage container through the Azure SDK. Connect
 * reads the account name, the decrypted key, an optional endpoint and the container from the
 * destination's settings, and keeps a container client in _container that every later call needs.
 * Login then creates the container if it is missing. Uploads and downloads pass byte counts to
 * ExecContext.FireTransferEvent. Listing covers one level under the prefix built from RemoteDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure;
using Azure.Core.Pipeline;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.AzureStorageDestination
{
    /// <summary>
    /// Blobs in one container of an Azure storage account, signed with the account key; the folder
    /// is the blob names' prefix. Connect builds the client, Login makes sure the container exists
    /// (and so checks the key).
    /// </summary>
    public sealed class AzureStorageSession : RemoteSessionBase
    {
        private BlobContainerClient _container;
        /// <summary>
        /// Bytes last passed on during the current upload; UploadFile resets it to 0 before each
        /// upload.
        /// </summary>
        private long _lastBytesTransferredMarker;

        public AzureStorageSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) : base(dest, execContext, loggingEnabled)
        {
            // Backslashes become PathDelimiter and delimiters at both ends are trimmed, so with
            // '/' the value "\backups\db\" becomes "backups/db".
            RemoteDir = RemoteDir.Replace("\\", PathDelimiter.ToString()).Trim(PathDelimiter);
        }

        /// <summary>
        /// With '/', "backups/db" gives "backups/db/"; an empty RemoteDir gives no prefix, so the
        /// container root is used.
        /// </summary>
        private string Prefix => string.IsNullOrEmpty(RemoteDir) ? string.Empty : RemoteDir + PathDelimiter;

        private BlobClient GetBlob(string fileName) => _container.GetBlobClient(GetRemoteFilePath(fileName, RemoteDir, PathDelimiter.ToString()));

        public override void Connect(out bool allowRetry)
        {
            // Building the clients sends no request to Azure, so a failure here may be retried.
            allowRetry = true;
            string account = BackupDestination.TryGetRequiredSetting("AccountName");
            string key = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("AccountKey"));
            // An empty endpoint is the account's own blob service in Azure.
            string endpoint = BackupDestination.GetSettingOrDefault("Endpoint", string.Empty);
            var options = new BlobClientOptions { Transport = new HttpClientTransport(GetHttpClient(ExecContext.GlobalSettings)) };
            // The shared key credential signs each request; the service first checks the key on
            // Login's call.
            var service = new BlobServiceClient(new Uri(string.IsNullOrEmpty(endpoint) ? "https://" + account + ".blob.core.windows.net" : endpoint), new StorageSharedKeyCredential(account, key), options);
            _container = service.GetBlobContainerClient((string)BackupDestination.TryGetRequiredSetting("Container"));
        }

        public override void Login(out bool allowRetry)
        {
            // A rejected key or missing rights fails here in the same way on every attempt, so no
            // retry is allowed.
            allowRetry = false;
            // CreateIfNotExists leaves an existing container as it is, so this also serves as the
            // first authenticated request.
            _container.CreateIfNotExists(cancellationToken: ExecContext.CancellationToken);
        }

        public override void Disconnect()
        {
        }

        public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
        {
            wasMoved = false;
            allowRetry = true;
            long total = new FileInfo(sourcePath).Length;
            _lastBytesTransferredMarker = 0;
            // Progress is passed on at most once per 256KB, and when nothing moved (the start).
            var progress = new ProgressHandler(bytes =>
            {
                // With total 1,000,000: a report of 0 passes because it equals the marker, 200,000
                // is skipped, 300,000 passes (more than 262144 past 0), and 1,000,000 passes
                // because it equals total.
                if (bytes - _lastBytesTransferredMarker > 262144 || bytes == _lastBytesTransferredMarker || bytes == total)
                {
                    ExecContext.FireTransferEvent(total, bytes, fileName);
                    _lastBytesTransferredMarker = bytes;
                }
            });
            // wasMoved stays false, so the local file is left where it is.
            GetBlob(fileName).Upload(sourcePath, new BlobUploadOptions { ProgressHandler = progress }, ExecContext.CancellationToken);
        }

        public override void DeletePath(string fileName)
        {
            // DeleteIfExists treats a missing blob as no error; snapshots are removed too, since
            // Azure refuses to delete a blob that still has snapshots.
            GetBlob(fileName).DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: ExecContext.CancellationToken);
        }

        /// <summary>
        /// Returns false only for a 404; LastMod is filled only when existsOnly is false.
        /// </summary>
        public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false)
        {
            try
            {
                // One properties request per call; a missing blob throws RequestFailedException
                // with status 404, which becomes false, while any other failure propagates.
                BlobProperties properties = GetBlob(fileName).GetProperties(cancellationToken: ExecContext.CancellationToken);
                if (!existsOnly)
                    remoteFileMetadata.LastMod = properties.LastModified.LocalDateTime;
                return true;
            }
            catch (RequestFailedException e) when (e.Status == 404)
            {
                return false;
            }
        }

        /// <summary>
        /// Listing with a delimiter yields the blobs directly under Prefix plus one prefix item for
        /// each subfolder, not the blobs inside those subfolders.
        /// </summary>
        private IEnumerable<BlobHierarchyItem> List() => _container.GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, PathDelimiter.ToString(), Prefix, ExecContext.CancellationToken);

        /// <summary>
        /// Without includeUnowned, only blobs whose name holds this destination's UniqueID.
        /// </summary>
        public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
        {
            // Names are made relative to the folder, so "backups/db/x.bak" gives "x.bak"; a
            // missing length counts as 0.
            remoteFiles.AddRange(List().Where(i => i.IsBlob && (includeUnowned || i.Blob.Name.Contains(BackupDestination.UniqueID)))
                .Select(i => new RemoteFileMetadata(i.Blob.Name.Substring(Prefix.Length), i.Blob.Properties.LastModified?.LocalDateTime, i.Blob.Properties.ContentLength ?? 0, false)));
        }

        public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
        {
            // Folder prefixes end in the delimiter, which is trimmed, so "backups/db/old/" gives
            // "old".
            remoteFolders.AddRange(List().Where(i => i.IsPrefix).Select(i => new RemoteFileMetadata(i.Prefix.Substring(Prefix.Length).TrimEnd(PathDelimiter), DateTime.MinValue, 0, true)));
        }

        public override void DownloadFile(string fileName, string targetPath)
        {
            var blob = GetBlob(fileName);
            // The size is fetched first so each progress report carries a total, which costs one
            // extra request per download.
            long total = blob.GetProperties(cancellationToken: ExecContext.CancellationToken).Value.ContentLength;
            blob.DownloadTo(targetPath, new BlobDownloadToOptions { ProgressHandler = new ProgressHandler(bytes => ExecContext.FireTransferEvent(total, bytes, fileName)) }, ExecContext.CancellationToken);
        }

        /// <summary>
        /// Reports on the SDK's own thread, in order (Progress&lt;T&gt; would post to the thread pool).
        /// </summary>
        private sealed class ProgressHandler : IProgress<long>
        {
            private readonly Action<long> _report;

            public ProgressHandler(Action<long> report) => _report = report;

            public void Report(long value) => _report(value);
        }
    }
}
