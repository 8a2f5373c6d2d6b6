/*
 * Runs backup file operations against one S3 bucket: upload, download, delete, existence checks,
 * and listings of folders and files under RemoteDir. Each operation gets a fresh TransferUtility
 * from the subclass and disposes it when done, so Login, Connect and Disconnect have nothing to
 * do. The bucket and the encryption and acceleration flags are read once in the constructor. Each
 * object key comes from GetRemoteFilePath using RemoteDir and PathDelimiter. Upload progress is
 * throttled through a byte marker kept in instance fields, so all uploads on one instance share
 * it. When ExecContext's token has been cancelled, an AmazonS3Exception from an upload or download
 * is swallowed instead of rethrown.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SQLBackupMaster.Common;

namespace SQLBackupMaster.Plugin.S3Base
{
    /// <summary>
    /// Subclasses build the configured TransferUtility and may choose another storage class for
    /// uploads.
    /// </summary>
    public abstract class S3SessionBase : RemoteSessionBase
    {
        // Default configuration values.
        public static int DefaultConcurrentRequests = 5;
        public static int DefaultBufferSize = 65536;
        /// <summary>
        /// Required bucket name, used by every request here and by NormalizeServiceUrl to strip a
        /// bucket prefix from a host.
        /// </summary>
        protected readonly string _bucket;
        protected readonly bool _useServerSideEncryption;
        protected readonly bool _useTransferAcceleration;
        // Track bytes transferred to throttle progress events to every 256KB
        protected long _lastBytesTransferredMarker;
        /// <summary>
        /// Set at the start of each UploadFile and read by its progress handler, so progress events
        /// report the most recent upload's name.
        /// </summary>
        protected string _currentUploadFilename = string.Empty;

        protected S3SessionBase(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
            : base(dest, execContext, loggingEnabled)
        {
            _bucket = dest.TryGetRequiredSetting(StorageSettingName.Bucket);
            // Both flags default to false when the destination has no value for them.
            _useServerSideEncryption = dest.GetSettingOrDefault(StorageSettingName.UseServerSideEncryption, false);
            _useTransferAcceleration = dest.GetSettingOrDefault(StorageSettingName.UseTransferAcceleration, false);
        }

        /// <summary>
        /// Standard unless a subclass overrides it; it is applied to every upload request.
        /// </summary>
        protected virtual S3StorageClass GetStorageClass() => S3StorageClass.Standard;

        /// <summary>
        /// Each caller disposes the returned utility in a using block, so an implementation that
        /// returned one shared instance would hand out a disposed object on the next call.
        /// </summary>
        protected abstract TransferUtility GetTransferUtility();

        /// <summary>
        /// wasMoved is always false and allowRetry always true; the call blocks until the transfer
        /// ends or fails.
        /// </summary>
        public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
        {
            wasMoved = false;
            allowRetry = true;
            _currentUploadFilename = fileName;
            
            try
            {
                using (var uploadUtility = GetTransferUtility())
                {
                    // Get MD5 checksum setting from destination configuration
                    var md5Setting = BackupDestination.GetSettingOrDefault(StorageSettingName.EnableMD5Streams, true);
                    
                    // One setting controls both DisableMD5Stream and DisablePayloadSigning, and it
                    // defaults to true, so MD5 streams and payload signing stay on unless turned
                    // off. The AES256 method asks S3 to encrypt the object at rest.
                    var request = new TransferUtilityUploadRequest
                    {
                        Key = GetRemoteFilePath(fileName, RemoteDir, PathDelimiter.ToString()),
                        BucketName = _bucket,
                        FilePath = sourcePath,
                        StorageClass = GetStorageClass(),
                        DisableMD5Stream = !md5Setting,
                        DisablePayloadSigning = !md5Setting,
                        ServerSideEncryptionMethod = _useServerSideEncryption ? ServerSideEncryptionMethod.AES256 : ServerSideEncryptionMethod.None
                    };

                    // The handler reads and writes _lastBytesTransferredMarker, which is not reset
                    // per upload; the stream-reset check below also covers a new upload starting
                    // below the previous upload's last marker.
                    request.UploadProgressEvent += (s, e) =>
                    {
                        var ct = ExecContext.CancellationToken;
                        // After cancellation no further progress is reported, though the SDK may
                        // still raise events.
                        if (ct.IsCancellationRequested) return;
                        
                        // Handle stream reset: if current bytes < last marker, reset marker to 0
                        // This indicates the SDK has reset the stream for a retry
                        if (e.TransferredBytes < _lastBytesTransferredMarker)
                        {
                            _lastBytesTransferredMarker = 0;
                        }
                        
                        // Compute byte delta since last event
                        long byteDelta = e.TransferredBytes - _lastBytesTransferredMarker;
                        
                        // Throttle progress events: only emit when delta crosses 256KB threshold
                        // or on first event (delta == 0 but we still need initial emission)
                        if (byteDelta > 262144 || byteDelta == 0)
                        {
                            // Example with the marker at 0: an event at 100000 bytes gives delta
                            // 100000 and is skipped; 300000 gives delta 300000 > 262144, fires,
                            // and sets the marker to 300000; 400000 is skipped; 600000 fires. An
                            // event equal to the marker gives delta 0 and fires again.
                            ExecContext.FireTransferEvent(e.TotalBytes, e.TransferredBytes, _currentUploadFilename);
                            _lastBytesTransferredMarker = e.TransferredBytes;
                        }
                    };
                    
                    // The finally runs the multipart cleanup whether the upload completes, throws
                    // or is cancelled.
                    try
                    {
                        // Waits without a token so the wait always returns after the
                        // task ends. Cancellation reaches the SDK only through the token passed to
                        // UploadAsync.
                        uploadUtility.UploadAsync(request, ExecContext.CancellationToken).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        // Clean up any abandoned multipart uploads if cancellation occurred
                        if (ExecContext.CancellationToken.IsCancellationRequested)
                        {
                            // Only pending multipart uploads for this file's key are aborted.
                            try
                            {
                                // Abort the multipart uploads for this key, including the cancelled one
                                var uploads = uploadUtility.S3Client.ListMultipartUploads(new ListMultipartUploadsRequest { BucketName = _bucket, Prefix = request.Key }).MultipartUploads;
                                // The listing Prefix matches every key that starts with this key,
                                // for example "a.bak" also matching "a.bak2", so the Where keeps
                                // exact matches only.
                                foreach (var upload in uploads.Where(u => u.Key == request.Key))
                                    uploadUtility.S3Client.AbortMultipartUpload(new AbortMultipartUploadRequest { BucketName = _bucket, Key = request.Key, UploadId = upload.UploadId });
                            }
                            catch (Exception)
                            {
                                // Suppress cleanup errors - best effort only
                            }
                        }
                    }
                }
            }
            catch (AmazonS3Exception)
            {
                // After cancellation an S3 error ends the call normally; any other S3 error is
                // rethrown with its original stack.
                if (ExecContext.CancellationToken.IsCancellationRequested)
                    return;
                throw;
            }
        }

        /// <summary>
        /// Login and Connect do no work and never ask for a retry, because each operation opens its
        /// own client.
        /// </summary>
        public override void Login(out bool allowRetry)
        {
            allowRetry = false;
        }

        public override void Connect(out bool allowRetry)
        {
            allowRetry = false;
        }

        public override void Disconnect()
        {
        }

        /// <summary>
        /// Deletes the object and, on a versioned bucket, also deletes its stored versions.
        /// </summary>
        public override void DeletePath(string fileName)
        {
            using (TransferUtility fileTransferUtility = GetTransferUtility())
            {
                var objectKey = GetRemoteFilePath(fileName, RemoteDir, PathDelimiter.ToString());
                var response = fileTransferUtility.S3Client.DeleteObject(
                    new DeleteObjectRequest
                    {
                        BucketName = _bucket,
                        Key = objectKey
                    });

                // S3 reports "true" in DeleteMarker when the bucket is versioned and the delete
                // only added a marker. Each listed version whose key equals the object key,
                // ignoring case, is then removed by VersionId.
                if (!string.IsNullOrEmpty(response.DeleteMarker) && response.DeleteMarker.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
                {
                    // Versioning was on, now need to delete version.
                    var versions = fileTransferUtility.S3Client.ListVersions(_bucket, objectKey).Versions
                        .Where(v => v.Key.Equals(objectKey, StringComparison.OrdinalIgnoreCase));

                    foreach (var version in versions)
                    {
                        fileTransferUtility.S3Client.DeleteObject(
                            new DeleteObjectRequest
                            {
                                BucketName = _bucket,
                                Key = version.Key,
                                VersionId = version.VersionId
                            });
                    }
                }
            }
        }

        /// <summary>
        /// With Delimiter set, S3 returns one CommonPrefix per direct subfolder of the prefix
        /// instead of the objects below it.
        /// </summary>
        public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
        {
            using (var fileTransferUtility = GetTransferUtility())
            {
                var request = new ListObjectsRequest
                {
                    BucketName = _bucket,
                    Prefix = string.IsNullOrEmpty(RemoteDir) ? string.Empty : RemoteDir + PathDelimiter,
                    Delimiter = PathDelimiter.ToString()
                };

                // Pages through the results: each truncated response's NextMarker becomes the next
                // request's Marker, and a null request ends the loop.
                do
                {
                    ListObjectsResponse response = fileTransferUtility.S3Client.ListObjects(request);

                    foreach (var folder in response.CommonPrefixes)
                    {
                        // Only prefixes that end with the delimiter count as folders.
                        if (folder.Last() != PathDelimiter)
                            continue;
                        var folderName = folder.TrimEnd(PathDelimiter);
                        var lastPathDelimiterPos = folderName.LastIndexOf(PathDelimiter.ToString(), StringComparison.Ordinal);
                        if (lastPathDelimiterPos != -1)
                        {
                            // Example with RemoteDir "backups" and '/': folder "backups/db1/"
                            // trims to "backups/db1", the last '/' is at index 7, and removing 8
                            // characters from the untrimmed folder leaves "db1/", which the
                            // TrimEnd below turns into "db1".
                            folderName = folder.Remove(0, lastPathDelimiterPos + 1);
                        }

                        // Prefixes carry no date or size, so folders get DateTime.MinValue and 0.
                        remoteFolders.Add(new RemoteFileMetadata(folderName.TrimEnd(PathDelimiter), DateTime.MinValue, 0, true));
                    }

                    if (response.IsTruncated)
                    {
                        request.Marker = response.NextMarker;
                    }
                    else
                    {
                        request = null;
                    }
                } while (request != null);
            }
        }

        /// <summary>
        /// A file already at targetPath is deleted before the download starts, even if the download
        /// then fails.
        /// </summary>
        public override void DownloadFile(string fileName, string targetPath)
        {
            if (File.Exists(targetPath))
                File.Delete(targetPath);

            try
            {
                using (TransferUtility fileTransferUtility = GetTransferUtility())
                {
                    TransferUtilityDownloadRequest request = new TransferUtilityDownloadRequest();
                    request.Key = GetRemoteFilePath(fileName, RemoteDir, PathDelimiter.ToString());
                    request.BucketName = _bucket;
                    request.FilePath = targetPath;

                    // Unlike upload, every download progress event is forwarded without
                    // throttling.
                    request.WriteObjectProgressEvent += (s, e) =>
                    {
                        ExecContext.FireTransferEvent(e.TotalBytes, e.TransferredBytes, fileName);
                    };
                    fileTransferUtility.DownloadAsync(request, ExecContext.CancellationToken).GetAwaiter().GetResult();
                }
            }
            catch (AmazonS3Exception)
            {
                if (ExecContext.CancellationToken.IsCancellationRequested)
                    return;
                throw;
            }
        }

        /// <summary>
        /// Sends a metadata-only request, so no object content is transferred. Only LastMod is
        /// filled in, and only when existsOnly is false. A 404 returns false; other S3 errors, such
        /// as access denied, propagate.
        /// </summary>
        public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false)
        {
            try
            {
                using (var fileTransferUtility = GetTransferUtility())
                {
                    var remotePath = GetRemoteFilePath(fileName, RemoteDir, PathDelimiter.ToString());

                    GetObjectMetadataResponse response = fileTransferUtility.S3Client.GetObjectMetadata(
                        new GetObjectMetadataRequest
                        {
                            BucketName = _bucket,
                            Key = remotePath
                        });
                    if (!existsOnly)
                    {
                        remoteFileMetadata.LastMod = response.LastModified;
                    }

                    return true;
                }
            }
            catch (AmazonS3Exception e)
            {
                if (e.StatusCode == HttpStatusCode.NotFound)
                    return false;
                throw;
            }
        }

        protected string NormalizeServiceUrl(string serviceUrl)
        {
            var result = string.Empty;
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                var builder = new UriBuilder(serviceUrl.Contains("://") ? serviceUrl : "https://" + serviceUrl);

                if (builder.Host.StartsWith(_bucket, StringComparison.OrdinalIgnoreCase))
                {
                    builder.Host = builder.Host.Remove(0, _bucket.Length);
                    builder.Host = builder.Host.TrimStart('.');
                }

                result = builder.ToString();
            }

            return result;
        }

        /// <summary>
        /// Because Delimiter is set, S3Objects holds only the objects directly under the prefix,
        /// not those in subfolders. Paging works the same way as in ListRemoteFolders.
        /// </summary>
        public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
        {
            using (var fileTransferUtility = GetTransferUtility())
            {
                var request = new ListObjectsRequest
                {
                    BucketName = _bucket,
                    Prefix = string.IsNullOrEmpty(RemoteDir) ? string.Empty : RemoteDir + PathDelimiter,
                    Delimiter = PathDelimiter.ToString()
                };

                do
                {
                    ListObjectsResponse response = fileTransferUtility.S3Client.ListObjects(request);

                    foreach (var file in response.S3Objects)
                    {
                        // Keys ending in the delimiter are folder placeholder objects, not files.
                        if (file.Key.Last() == PathDelimiter) continue;

                        // Unless includeUnowned is set, a file is listed only if its key contains
                        // this destination's UniqueID as a case-sensitive substring.
                        if (includeUnowned || file.Key.Contains(BackupDestination.UniqueID))
                        {
                            var fileName = file.Key;
                            var lastPathDelimiterPos = fileName.LastIndexOf(PathDelimiter.ToString(), StringComparison.Ordinal);
                            if (lastPathDelimiterPos != -1)
                            {
                                // Keeps only the last path segment, so "backups/db1.bak" is listed
                                // as "db1.bak".
                                fileName = file.Key.Remove(0, lastPathDelimiterPos + 1);
                            }

                            remoteFiles.Add(new RemoteFileMetadata(fileName, Convert.ToDateTime(file.LastModified), file.Size, false));
                        }
                    }

                    if (response.IsTruncated)
                    {
                        request.Marker = response.NextMarker;
                    }
                    else
                    {
                        request = null;
                    }
                } while (request != null);
            }
        }

        /// <summary>
        /// Leaves the config unchanged unless the proxy is enabled and has an address. Credentials
        /// are attached only when a login is set, and then the stored password is sent as it is.
        /// </summary>
        protected void ApplyGlobalProxyConfig(ClientConfig config)
        {
            // Apply global HTTP proxy settings if enabled
            if (ExecContext.GlobalSettings.UseHttpProxy && !string.IsNullOrEmpty(ExecContext.GlobalSettings.HttpProxyAddress))
            {
                config.ProxyHost = ExecContext.GlobalSettings.HttpProxyAddress;
                config.ProxyPort = ExecContext.GlobalSettings.HttpProxyPort;

                if (!string.IsNullOrEmpty(ExecContext.GlobalSettings.HttpProxyLogin))
                {
                    config.ProxyCredentials = new NetworkCredential(ExecContext.GlobalSettings.HttpProxyLogin, ExecContext.GlobalSettings.HttpProxyPassword);
                }
            }
        }
    }
}
