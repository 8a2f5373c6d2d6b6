using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Upload;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.GoogleDriveDestination.Utility;
using File = Google.Apis.Drive.v3.Data.File;

namespace SQLBackupMaster.Plugin.GoogleDriveDestination
{
   public sealed class GoogleDriveSession : RemoteSessionBase
   {
      private DriveService driveService;

      /// <summary>
      /// The Windows delimiter a stored RemoteDir may hold; it is turned into PathDelimiter.
      /// </summary>
      private const string DefaultRemotePathDelimiter = @"\";

      /// <summary>
      /// Remote paths are normalised once here, so every later lookup sees a path with no leading
      /// or trailing delimiter.
      /// </summary>
      public GoogleDriveSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
         : base(dest, execContext, loggingEnabled)
      {
         // Replace the remote path delimiters
         RemoteDir = RemoteDir.Replace(DefaultRemotePathDelimiter, PathDelimiter.ToString());

         // Trim leading and trailing delimiters from the remote path
         RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
      }

      /// <summary>
      /// Any call before Connect throws here rather than failing later with a null reference.
      /// </summary>
      public DriveService DriveService => driveService ?? throw new InvalidOperationException("Not connected to Google Drive.");

      public override void Connect(out bool allowRetry)
      {
         allowRetry = true;

         // The credential comes from the destination's stored settings; the HTTP timeout is
         // applied after construction, on the created client.
         driveService = new DriveService(new BaseClientService.Initializer
         {
            HttpClientInitializer = AuthHelper.GetUserCredential(BackupDestination),
            // Apply proxy settings if configured
            HttpClientFactory = new ProxyHttpClientFactory(ExecContext.GlobalSettings),
            ApplicationName = GlobalStrings.ApplicationName
         }) {HttpClient = {Timeout = HttpClientTimeout}};
      }

      public User GetUserInfo()
      {
         var request = DriveService.About.Get();
         request.Fields = "user";

         return request.Execute().User;
      }

      /// <summary>
      /// Unused - the configuration window currently initiates the session connection
      /// </summary>
      public override void Login(out bool allowRetry)
      {
         allowRetry = false;
      }

      public override void DownloadFile(string fileName, string targetPath)
      {
         var file = GetFile(fileName) ?? throw new InvalidOperationException($"File {fileName} not found.");
         var downloadLength = file.Size.GetValueOrDefault();
         long downloadedLength = 0;

         var request = DriveService.Files.Get(file.Id);
         // Progress events fire per 512 KB chunk, which sets how often transfer events and
         // cancellation checks run.
         request.MediaDownloader.ChunkSize = 512 * 1024;

         // Throwing from this handler aborts the download; a failed status is let through so its
         // own error is not masked by a cancellation.
         request.MediaDownloader.ProgressChanged += progress =>
         {
            // Throw an exception and stop the download if the session is cancelled
            if (progress.Status != DownloadStatus.Failed)
               ExecContext.CancellationToken.ThrowIfCancellationRequested();

            switch (progress.Status)
            {
               case DownloadStatus.Downloading:
                  // BytesDownloaded is already the running total of the download.
                  downloadedLength = progress.BytesDownloaded;
                  ExecContext.FireTransferEvent(downloadLength, downloadedLength, fileName);
                  break;
               case DownloadStatus.Completed:
                  ExecContext.FireTransferEvent(downloadLength, downloadLength, fileName);
                  break;
            }
         };

         // FileMode.Create truncates an existing target file, so a partial earlier download is
         // overwritten.
         using var fsTarget = new System.IO.FileStream(targetPath, System.IO.FileMode.Create);
         request.Download(fsTarget);
      }

      public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
      {
         wasMoved = false;
         allowRetry = true;
         var fileNameTrimmed = fileName;

         // With an empty RemoteDir the file has no parent set and goes to the Drive root.
         File targetFolder = null;

         //Convert your target folder string into a new Google Drive folder File here
         if (!string.IsNullOrEmpty(RemoteDir))
            targetFolder = GetOrCreateFolder(null, RemoteDir);

         //Set file metadata, including target folder and expected mimetype, here:

         var uploadMetadata = new File
         {
            Name = fileNameTrimmed,
            Description = GlobalStrings.ApplicationName + " SQL Server backup",
            MimeType = "application/gzip",
            Parents = targetFolder == null ? null : new List<string> {targetFolder.Id}
         };

         //Set the expected upload size and FileStream parameters here
         long uploadLength = new System.IO.FileInfo(sourcePath).Length;

         using (var fsSource = new System.IO.FileStream(sourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
         {
            const int chunkSize = 10 * 1024 * 1024;

            var request = DriveService.Files.Create(uploadMetadata, fsSource, uploadMetadata.MimeType);
            // Files over 10 MB upload in 10 MB chunks, smaller ones in 1 MB chunks; e.g. a 50 MB
            // file takes 5 requests.
            request.ChunkSize = uploadLength > 10 * 1024 * 1024 ? chunkSize : 0x400 * 1024;
            request.Fields = "id";

            //Report the upload progress here
            request.ProgressChanged += progress =>
            {
               // Cancellation is checked on each progress event, so an upload stops at the next
               // chunk boundary.
               if (progress.Status != UploadStatus.Failed)
                  ExecContext.CancellationToken.ThrowIfCancellationRequested();

               if (progress.Exception != null)
                  throw progress.Exception;

               switch (progress.Status)
               {
                  case UploadStatus.Uploading:
                     ExecContext.FireTransferEvent(uploadLength, progress.BytesSent, fileNameTrimmed);
                     break;
                  case UploadStatus.Completed:
                     ExecContext.FireTransferEvent(uploadLength, uploadLength, fileNameTrimmed);
                     break;
               }
            };

            // Upload reports failure through the returned progress instead of throwing, so the
            // exception is rethrown below.
            var progress = request.Upload();

            if (progress.Exception != null)
               throw progress.Exception;
         }
      }

      /// <summary>
      /// Not used.
      /// </summary>
      public override void Disconnect()
      {
      }

      public override void DeletePath(string fileName)
      {
         // A missing file is not an error; deleting it does nothing.
         var file = GetFile(fileName);
         if (file != null)
            DriveService.Files.Delete(file.Id).Execute();
      }

      public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
      {
         var request = DriveService.Files.List();
         request.Fields = "nextPageToken, files(id,name,modifiedTime,size)";
         request.Q = "trashed = false and mimeType = 'application/vnd.google-apps.folder'";

         // If the remote path is not the root, restrict the query to the remote folder
         if (!string.IsNullOrEmpty(RemoteDir))
         {
            // Listing a remote path that does not exist yet creates it as a side effect.
            var remotePath = GetOrCreateFolder(null, RemoteDir);
            if (remotePath != null)
               request.Q += " and '" + remotePath.Id + "' in parents";
         }

         // Execute the file listing query against remote session
         var filesList = ExecuteFileQuery(request);

         remoteFolders.AddRange(filesList.Select(file => new RemoteFileMetadata(file.Name, file.ModifiedTimeDateTimeOffset?.DateTime, file.Size.GetValueOrDefault(), true, false)));
      }

      public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
      {
         var request = DriveService.Files.List();
         request.Fields = "nextPageToken, files(id,name,modifiedTime,size)";
         request.Q = "trashed = false and mimeType != 'application/vnd.google-apps.folder'";

         // If the remote path is not the root, restrict the query to the remote folder
         if (!string.IsNullOrEmpty(RemoteDir))
         {
            var remotePath = GetOrCreateFolder(null, RemoteDir);
            if (remotePath != null)
               request.Q += " and '" + remotePath.Id + "' in parents";
         }

         // Execute the file listing query against remote session
         var filesList = ExecuteFileQuery(request);

         foreach (var file in filesList)
         {
            // Ownership is decided only by the file name containing the destination's UniqueID.
            if (includeUnowned || file.Name.Contains(BackupDestination.UniqueID))
               remoteFiles.Add(new RemoteFileMetadata(file.Name, file.ModifiedTimeDateTimeOffset?.DateTime, file.Size.GetValueOrDefault(), false, false));
         }
      }

      /// <summary>
      /// The 'files' field of Google.Apis.Drive.v3.Data.FileList has a cap to minimise network traffic.
      /// This method is to continue loading files whilst there are more pages to load and a limit has been
      /// imposed on the response (only 100 files are returned by default).
      /// </summary>
      private static IEnumerable<File> ExecuteFileQuery(FilesResource.ListRequest fileListRequest)
      {
         // 1000 rows per page keeps the number of round trips low on large folders.
         fileListRequest.PageSize = 1000;

         var files = new List<File>();
         do
         {
            // A failed page ends paging and the error is passed on to the caller.
            try
            {
               var response = fileListRequest.Execute();
               files.AddRange(response.Files);
               fileListRequest.PageToken = response.NextPageToken;
            }
            catch (Exception)
            {
               //Something went wrong - clear the page token so that the query stops and pass the failure on.
               fileListRequest.PageToken = null;
               throw;
            }
         } while (!string.IsNullOrEmpty(fileListRequest.PageToken));

         return files;
      }

      public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly= false)
      {
         var file = GetFile(fileName);
         if (file != null)
         {
            if (!existsOnly)
            {
               remoteFileMetadata.LastMod = file.ModifiedTimeDateTimeOffset?.DateTime;
               remoteFileMetadata.Size = file.Size.GetValueOrDefault();
            }

            return true;
         }

         return false;
      }

      private File GetOrCreateFolder(File parentFolder, string path)
      {
         var subFolder = parentFolder;

         //Iterate through each path entry and either create it (if it does not exist) or set subFolder to its id

         foreach (var p in path.Split(new[] {'/', '\\'}, StringSplitOptions.RemoveEmptyEntries))
         {
            var request = DriveService.Files.List();
            request.Fields = "nextPageToken, files(id,name,modifiedTime,size)";
            // Single quotes are doubled to escape them in the Drive query string; each segment is
            // looked up under its parent, or under "root" for the first one.
            request.Q = "trashed = false and mimeType = 'application/vnd.google-apps.folder' and name = '" + p.Replace("'", "''") + "' and '" + (subFolder != null ? subFolder.Id : "root") + "' in parents";

            var response = request.Execute();
            // If more than one folder has the same name under a parent, the first one returned is
            // used.
            var result = response.Files.Count > 0 ? response.Files[0] : null;

            if (result == null)
            {
               result = new File {Name = p, MimeType = "application/vnd.google-apps.folder"};
               if (subFolder != null)
                  result.Parents = new List<string> {subFolder.Id};
               // The created folder becomes the parent for the next segment, so a missing path is
               // built one level at a time.
               subFolder = DriveService.Files.Create(result).Execute();
            }
            else
               subFolder = result;
         }

         return subFolder;
      }

      //Google Drive uses remote IDs internally to identify files. Resolve the remote ID for the selected file so it can be used to delete the remote file
      private File GetFile(string path)
      {
         var request = DriveService.Files.List();
         request.Fields = "files(id, name, modifiedTime, size)";
         // The match is by name across the whole drive, not only inside RemoteDir; with duplicate
         // names the first result is used.
         request.Q = "name = '" + path.Replace("'", "''") + "' and trashed = false";

         var fileResponse = request.Execute();

         return fileResponse.Files.Count == 0 ? null : fileResponse.Files[0];
      }

      public class ProxyHttpClientFactory : HttpClientFactory
      {
         private readonly GlobalSettings globalSettings;

         public ProxyHttpClientFactory(GlobalSettings globalSettings)
         {
            this.globalSettings = globalSettings;
         }

         protected override System.Net.Http.HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
         {
            // With the proxy off, the library's default handler is used unchanged.
            if (globalSettings.UseHttpProxy)
            {
               return new System.Net.Http.HttpClientHandler
               {
                  Proxy = GetWebProxy(globalSettings),
                  UseProxy = globalSettings.UseHttpProxy
               };
            }

            return base.CreateHandler(args);
         }
      }
   }
}
