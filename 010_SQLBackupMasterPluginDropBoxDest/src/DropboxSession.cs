/*
 * Adapts a backup destination to a Dropbox account, through the Dropbox.Api client. The
 * constructor normalizes the remote folder. Connect must run first: it builds the client from the
 * stored encrypted access token, and every other member reaches that client through the
 * DropboxClient property. Uploads go through a ProgressStream that reports transfer progress and
 * checks for cancellation. Files up to one chunk are sent in a single call, and larger files go
 * through an upload session in fixed-size chunks. Listing, download, delete and metadata lookups
 * all resolve names against the normalized RemoteDir.
 */
using System.Data;

namespace SQLBackupMaster.Plugin.DropBoxDestination
{
    using Core;
    using Data;
    using Dropbox.Api;
    using Dropbox.Api.Files;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Data.Utility;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Net.Http;
    using System.Net.Http.Headers;

    public sealed class DropboxSession : RemoteSessionBase
    {
        
        public static String DropBoxProviderKey { get { return "YOUR_DROPBOX_APP_KEY"; ; } }
        public static string DropBoxProviderSecret { get { return "YOUR_DROPBOX_APP_SECRET"; } }
        public static string DropboxRedirectUri { get { return "https://redirect.example/oauth"; } }

        /// <summary>
        /// Chunk size in bytes (2 MiB). It is the threshold between a single upload and a chunked
        /// upload session, and it is also the ProgressStream reporting interval.
        /// </summary>
        private const int chunkSizeByte = 2097152;

        private Dropbox.Api.DropboxClient dropboxClient;

        /// <summary>
        /// Constr.
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="execContext"></param>
        /// <param name="loggingEnabled"></param>
        public DropboxSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
            : base(dest, execContext, loggingEnabled)
        {
            /*remote dir treatment*/
            this.RemoteDir = this.RemoteDir.Replace(@"\", PathDelimiter.ToString());
            // Backslashes become the delimiter, then outer delimiters are trimmed and exactly one
            // leading delimiter is added. For example, "\backups\daily\" becomes delimiter +
            // "backups" + delimiter + "daily". An empty setting becomes the bare delimiter, which
            // the listing methods map to the account root.
            this.RemoteDir = this.RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
            this.RemoteDir = PathDelimiter + this.RemoteDir;            
        }

        public DropboxClient DropboxClient
        {
            get
            {
                // Stays null until Connect assigns it, so any call made before Connect fails here
                // instead of with a null reference deeper down.
                if (this.dropboxClient == null)
                    throw new InvalidOperationException("DropBox session is not initialized.");

                return this.dropboxClient;
            }
            set
            {
                this.dropboxClient = value;
            }
        }

        /// <summary>
        /// Connect to remote storage: create session.
        /// </summary>
        public override void Connect(out bool allowRetry)
        {
            allowRetry = true;
     

            // The stored "accessToken" setting is encrypted and is decrypted on every connect. The
            // client then uses the HTTP client built from the global settings and retries failed
            // requests up to five times.
            var token = CryptoHelper.DecryptString(this.BackupDestination.TryGetRequiredSetting("accessToken"));
            DropboxClient = new DropboxClient(token, new DropboxClientConfig(GlobalStrings.ApplicationName)
            {
                HttpClient = GetHttpClient(ExecContext.GlobalSettings),
                UserAgent = GlobalStrings.ProductUserAgent,
                MaxRetriesOnError = 5, // Maximum number of times to retry.
            });

        }

        public override void Login(out bool allowRetry)
        {
            allowRetry = true;

            /*crea sottocartella remota se non esiste*/
            if (!string.IsNullOrWhiteSpace(this.RemoteDir))
            {
                LanguageUtils.IgnoreErrors(() => {
                    // Creates RemoteDir with autorename off, so the configured name is kept. The
                    // call is wrapped in LanguageUtils.IgnoreErrors, and the wait is tied to the
                    // job's cancellation token.
                    DropboxClient.Files.CreateFolderV2Async(RemoteDir, false).Wait(ExecContext.CancellationToken);
                });
            }
        }

        public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
        {
            wasMoved = false;
            allowRetry = true;

            long fileSize = new FileInfo(sourcePath).Length;

            // Opens with FileShare.None, so the backup file cannot be written by other processes
            // while it is being sent.
            using (var inputStreamBase = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.SequentialScan))
            using (var inputStream = new ProgressStream(inputStreamBase, chunkSizeByte))
            {
                // Runs as the ProgressStream reports reads. Throwing here on cancellation aborts
                // the upload from inside the stream read.
                inputStream.ProgressChanged += (sender, pe) =>
                {
                    this.ExecContext.FireTransferEvent(pe.TotalLength, pe.BytesRead, sourcePath);
                    this.ExecContext.CancellationToken.ThrowIfCancellationRequested();

                };
                //send small file directly
                if (fileSize <= chunkSizeByte)
                {                    
                    // Retries only on rate limiting. Other exceptions leave the method. A file of
                    // exactly chunkSizeByte bytes still takes this single-call path.
                    while (true)
                    {
                        ExecContext.CancellationToken.ThrowIfCancellationRequested();
                        // A retry sends the file again from its start.
                        inputStream.Position = 0;
                        try
                        {
                            DropboxClient.Files.UploadAsync(this.CombinePath(this.RemoteDir, fileName), WriteMode.Overwrite.Instance, false, null, false, null, false, null, inputStream)
                            .GetAwaiter().GetResult();
                            break;
                        }
                        catch (RateLimitException ex)
                        {
                            // RetryAfter is in seconds, so it is multiplied by 1000 for
                            // Task.Delay. Cancelling the job ends the delay early, and the Wait
                            // then throws.
                            Task.Delay(ex.RetryAfter * 1000, ExecContext.CancellationToken).Wait(CancellationToken.None);
                        }
                    }
                }
                //send a big file in chunks
                else
                {
                    // This branch runs only for files larger than one chunk, so SendChunkFileAsync
                    // always gets at least two chunks and therefore reaches the finish call.
                    SendChunkFileAsync(this.CombinePath(this.RemoteDir, fileName), inputStream, chunkSize: chunkSizeByte).Wait(CancellationToken.None);
                }
            };
        }

        async Task SendChunkFileAsync(string path, Stream stream, int chunkSize)
        {
            // Rounds up so a partial tail becomes its own chunk. For example, 5242880 bytes /
            // 2097152 = 2.5, which gives 3 chunks: index 0 starts the session, index 1 appends,
            // and index 2 finishes and commits.
            ulong numChunks = (ulong)Math.Ceiling((double)stream.Length / chunkSize);
            // One buffer is reused for every chunk, and each MemoryStream wraps only the bytes
            // read for the current chunk.
            byte[] buffer = new byte[chunkSize];
            string sessionId = null;
            for (ulong idx = 0; idx < numChunks; ++idx)
            {
                var byteRead = await stream.ReadAsync(buffer, 0, chunkSize);
                using (MemoryStream memStream = new MemoryStream(buffer, 0, byteRead))
                {
                    //every chunk upload can fails, so this loop will repeat unitil this chunk will be sent
                    while (true)
                    {
                        ExecContext.CancellationToken.ThrowIfCancellationRequested();
                        // Rewinds the chunk so that a retry after rate limiting sends it again
                        // from its first byte.
                        memStream.Position = 0;
                        try
                        {
                            if (idx == 0)
                            {
                                //first chunk starts the upload session and returns its ID
                                var result = await DropboxClient.Files.UploadSessionStartAsync(false, null, null, memStream);
                                sessionId = result.SessionId;
                            }
                            else
                            {
                                //not first chunk
                                UploadSessionCursor cursor = new UploadSessionCursor(sessionId, (ulong)chunkSize * idx);

                                if (idx == numChunks - 1)
                                {
                                    //last chunk
                                    await DropboxClient.Files.UploadSessionFinishAsync(cursor, new CommitInfo(path, WriteMode.Overwrite.Instance), null, memStream);
                                }
                                else
                                {
                                    //not last chunk
                                    try
                                    {
                                        await DropboxClient.Files.UploadSessionAppendV2Async(cursor, false, null, memStream);
                                    }
                                    catch (ApiException<UploadSessionLookupError> e)
                                    {

                                        // An offset mismatch is rethrown as a plain exception that
                                        // names both the sent offset and the offset the server
                                        // expects. Other lookup errors propagate unchanged.
                                        if (e.ErrorResponse.IsIncorrectOffset)
                                        {
                                            throw new Exception($"Unable to upload file chunk at offset {cursor.Offset}. Server expects offset {e.ErrorResponse.AsIncorrectOffset.Value.CorrectOffset}. Please check virtual hard disk is mounted and processes running");
                                            
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                            // Leaves the retry loop only after this chunk has been accepted, so
                            // the chunks go out strictly in order.
                            break;
                        }
                        catch (RateLimitException ex)
                        {
                            Task.Delay(ex.RetryAfter * 1000, ExecContext.CancellationToken).Wait(CancellationToken.None);
                        }
                    }
                }
            }
        }
        
        public override void Disconnect()
        {
        }

        public override void DeletePath(string fileName)
        {
            DropboxClient.Files.DeleteV2Async(this.CombinePath(this.RemoteDir, fileName)).Wait(ExecContext.CancellationToken);
        }

        public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
        {
            // The root is addressed by an empty path, so a RemoteDir equal to the bare delimiter
            // is sent as an empty string.
            var list = DropboxClient.Files.ListFolderAsync(this.RemoteDir == PathDelimiter.ToString() ? string.Empty : this.RemoteDir).Result;

            foreach (var item in list.Entries)
            {
                ExamineAndAddMetadata(remoteFiles, includeUnowned, item);
            }

            // Dropbox pages large listings. Each continue call uses the cursor from the previous
            // page until HasMore is false.
            while (list.HasMore)
            {
                list = DropboxClient.Files.ListFolderContinueAsync(list.Cursor).Result;

                foreach (var item in list.Entries)
                {
                    this.ExamineAndAddMetadata(remoteFiles, includeUnowned, item);
                }
            }
        }

        public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
        {
            var list = DropboxClient.Files.ListFolderAsync(this.RemoteDir == PathDelimiter.ToString() ? string.Empty : this.RemoteDir).Result;

            // Keeps only live, named folders. They get MinValue as date and 0 as size, and they
            // pass true where files pass false.
            remoteFolders.AddRange(list.Entries.Where(x => x.IsFolder && !x.IsDeleted && !string.IsNullOrWhiteSpace(x.Name)).Select(x => new RemoteFileMetadata(x.Name, DateTime.MinValue, 0, true, false)));

            while (list.HasMore)
            {
                list = DropboxClient.Files.ListFolderContinueAsync(list.Cursor).Result;
                remoteFolders.AddRange(list.Entries.Where(x => x.IsFolder && !x.IsDeleted && !string.IsNullOrWhiteSpace(x.Name)).Select(x => new RemoteFileMetadata(x.Name, DateTime.MinValue, 0, true, false)));
            }
        }

        private void ExamineAndAddMetadata(ICollection<RemoteFileMetadata> remoteFiles, bool includeUnowned, Metadata item)
        {
            // Skips folders and deleted entries, so only live files are recorded.
            if (!item.IsFile || item.IsDeleted)
                return;

            // Unless includeUnowned is set, a file counts only if its name contains this
            // destination's UniqueID.
            if (!includeUnowned && !item.Name.Contains(BackupDestination.UniqueID))
                return;

            if (!string.IsNullOrWhiteSpace(item.Name))
                remoteFiles.Add(new RemoteFileMetadata(item.Name, item.AsFile.ServerModified, (long)item.AsFile.Size, false, false));
        }

        public override void DownloadFile(string fileName, string targetPath)
        {
            var remote = DropboxClient.Files.DownloadAsync(this.CombinePath(this.RemoteDir, fileName)).Result;

            // The size comes from the response metadata and is used as the total for progress
            // events.
            var sourceFileSize = remote.Response.Size;

            // 512 KiB read buffer.
            var buffer = new byte[0x80000];

            long bytesRead = 0;

            {
                using (var fs = remote.GetContentAsStreamAsync().Result)
                using (var f = new FileStream(targetPath, FileMode.Create))
                {
                    var read = fs.Read(buffer, 0, 0x80000);

                    // Copies until the remote stream returns 0 bytes. Cancellation is checked
                    // before each write, and progress is reported after it.
                    while (read > 0)
                    {
                        ExecContext.CancellationToken.ThrowIfCancellationRequested();

                        f.Write(buffer, 0, read);
                        bytesRead += read;

                        this.ExecContext.FireTransferEvent((long)sourceFileSize, bytesRead, fileName);

                        read = fs.Read(buffer, 0, 0x80000);
                    }
                }
            }
        }

        public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false)
        {
            try
            {
                // Lookups through .Result wrap API errors in an AggregateException, which is why
                // the catch below also checks the inner exception.
                var data = DropboxClient.Files.GetMetadataAsync(this.CombinePath(this.RemoteDir, fileName)).Result;

                // Folders and deleted entries are reported as not existing. With existsOnly set,
                // remoteFileMetadata is left untouched.
                if (data.IsFile && !data.IsDeleted)
                {
                    if (!existsOnly)
                    {
                        remoteFileMetadata.Name = data.Name;
                        remoteFileMetadata.LastMod = data.AsFile.ServerModified;
                        remoteFileMetadata.Size = (long)data.AsFile.Size;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                ApiException<GetMetadataError> dex = null;

                if (ex is ApiException<GetMetadataError>)
                    dex = (ApiException<GetMetadataError>)ex;

                if (ex.InnerException is ApiException<GetMetadataError>)
                    dex = (ApiException<GetMetadataError>)ex.InnerException;

                // Only a "path not found" error means the file is absent and gives false. Any
                // other error is rethrown.
                if (dex != null && dex.ErrorResponse.IsPath && dex.ErrorResponse.AsPath.Value.IsNotFound)
                {
                    return false;
                }
                else
                    throw;
            }

            // Reached when the path exists but is not a live file.
            return false;
        }

    }

}
