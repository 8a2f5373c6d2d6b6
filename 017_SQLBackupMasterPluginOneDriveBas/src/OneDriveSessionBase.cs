/*
 * Stores backups on the signed-in user's OneDrive through the Microsoft Graph SDK: uploads,
 * downloads, deletes, existence checks and listings of one remote directory. Each operation builds
 * a fresh GraphServiceClient whose bearer token comes from the subclass's GetAccessToken, looks up
 * the user's drive, and addresses items by path under the drive root, with RemoteDir as an
 * optional prefix. The SDK's async calls are blocked on with .Result or .Wait, so failures arrive
 * wrapped in AggregateException. The two TranslateGraphException overloads unwrap these and
 * rethrow Graph errors as plain exceptions carrying the status, code and message. Connect, Login
 * and Disconnect do no network work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Kiota.Abstractions.Authentication;

namespace SQLBackupMaster.Plugin.OneDriveBase
{
    public abstract class OneDriveSessionBase : RemoteSessionBase
    {
		/// <summary>
		/// Called by the token provider whenever the Graph client needs a token, and called
		/// directly by DownloadFile for the download request.
		/// </summary>
		public abstract string GetAccessToken();
		
		// The Graph library's own HTTP handler on .NET Framework is WinHttpHandler, which needs Windows'
		// winhttp.dll; HttpClientHandler runs everywhere. GraphUrl points a run at another Graph address.
		public GraphServiceClient GetGraphServiceClient() => new(GraphClientFactory.Create(finalHandler: new HttpClientHandler { AllowAutoRedirect = false }),
			new BaseBearerTokenAuthenticationProvider(new TokenProvider(GetAccessToken)), BackupDestination.GetSettingOrDefault<string>("GraphUrl", null));
		protected OneDriveSessionBase(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) : base(dest, execContext, loggingEnabled)
		{
		}

        public override void Connect(out bool allowRetry)
        {
            allowRetry = false;
        }

        public override void Login(out bool allowRetry)
        {
            allowRetry = true;
        }

        public override void Disconnect()
        {
        }

        /// <summary>
        /// Sends the file in slices through a Graph upload session; allowRetry is left true, so the
        /// caller may retry after a failure.
        /// </summary>
        public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
        {
            wasMoved = false;
            allowRetry = true;

            using var graphClient = GetGraphServiceClient();
            try
            {
                // conflictBehavior "replace" makes the upload overwrite an existing item of the
                // same name instead of failing or renaming it.
                var uploadSessionRequestBody = new CreateUploadSessionPostRequestBody
                {
                    Item = new DriveItemUploadableProperties
                    {
                        AdditionalData = new Dictionary<string, object>
                        {
                            { "@microsoft.graph.conflictBehavior", "replace" }
                        }
                    },
                };

                var drive = graphClient.Me.Drive.GetAsync().Result;

                // Upload paths use '/' with a leading slash; for example, RemoteDir "Backups" and
                // "db.bak" give "/Backups/db.bak".
                var folderPath = string.IsNullOrEmpty(RemoteDir) ? string.Empty : "/" + RemoteDir;

                var uploadSession = graphClient.Drives[drive.Id].Root.ItemWithPath(folderPath + "/" + fileName).CreateUploadSession
                    .PostAsync(uploadSessionRequestBody).Result;

                using var fileStream = System.IO.File.OpenRead(sourcePath);

                // The slice size is 30 * 32 * 1024 = 983,040 bytes, so a 10,000,000-byte file goes
                // up as 10 full slices and one of 169,600 bytes.
                var task = new LargeFileUploadTask<DriveItem>(uploadSession, fileStream, 30 * 32 * 1024, graphClient.RequestAdapter);

                long fileSize = fileStream.Length;
                // Progress<T> posts reports to the SynchronizationContext captured here, or to the
                // thread pool when there is none, so transfer events may be raised on another
                // thread.
                var progress = new Progress<long>(totalBytes => { ExecContext.FireTransferEvent(fileSize, totalBytes, fileName); });
                // The 3 is the most tries the SDK makes for the upload.
                task.UploadAsync(progress, 3, ExecContext.CancellationToken).Wait();
            }
            catch (ODataError apiEx)
            {
                TranslateGraphException(apiEx);
            }
            catch (AggregateException apiEx)
            {
                TranslateGraphException(apiEx);
            }
        }

		public override void DeletePath(string fileName)
        {
            try
            {
                using var graphClient = GetGraphServiceClient();
                var drive = graphClient.Me.Drive.GetAsync().Result;

                var filePath = GetFullRemotePath(fileName);

                graphClient.Drives[drive.Id].Root.ItemWithPath(filePath).DeleteAsync().Wait();
            }
            catch (ODataError apiEx)
            {
                TranslateGraphException(apiEx);
            }
            catch (AggregateException apiEx)
            {
                TranslateGraphException(apiEx);
            }
        }

        /// <summary>
        /// Any exception, whether from a missing item or from a failed request, is reported as
        /// false. Select limits the response to the three fields copied out below.
        /// </summary>
        public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false)
        {
            try
            {
                using var graphClient = GetGraphServiceClient();
                var drive = graphClient.Me.Drive.GetAsync().Result;

                var remotePath = GetFullRemotePath(fileName);

                var item = graphClient.Drives[drive.Id].Root.ItemWithPath(remotePath).GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Select = ["name", "lastModifiedDateTime", "size"];
				}).Result;

                remoteFileMetadata.Name = item.Name ?? string.Empty;
                remoteFileMetadata.LastMod = item.LastModifiedDateTime?.DateTime;
                // A missing size is recorded as 0.
                remoteFileMetadata.Size = item.Size ?? 0;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// With an empty RemoteDir the name is used as is; otherwise "Backups" and "db.bak" are
        /// joined as "Backups" + PathDelimiter + "db.bak".
        /// </summary>
        private string GetFullRemotePath(string fileName)
        {
            return string.IsNullOrEmpty(RemoteDir) ? fileName : RemoteDir + PathDelimiter + fileName;
        }

        /// <summary>
        /// With fileMode true it collects files, and with false it collects folders; includeUnowned
        /// only has an effect in file mode.
        /// </summary>
        private void ListFilesOrFolders(ICollection<RemoteFileMetadata> remoteObjects, bool includeUnowned, bool fileMode)
        {
            try
            {
                using var graphClient = GetGraphServiceClient();
                var drive = graphClient.Me.Drive.GetAsync().Result;

                // The root is fetched directly when there is no RemoteDir, because ItemWithPath
                // needs a path.
                var folder = string.IsNullOrEmpty(RemoteDir) ? graphClient.Drives[drive.Id].Root.GetAsync().Result : graphClient.Drives[drive.Id].Root.ItemWithPath(RemoteDir).GetAsync().Result;
                var files = graphClient.Drives[drive.Id].Items[folder.Id].Children.GetAsync(requestConfiguration =>
				{
                    // Pages hold up to 200 children. The loop below follows OdataNextLink to the
                    // last page, so every child is gathered before any filtering.
                    requestConfiguration.QueryParameters.Top = 200;
                    requestConfiguration.QueryParameters.Select = [ "name", "lastModifiedDateTime", "size", "folder", "@microsoft.graph.downloadUrl"];
				}).Result;

                var items = new List<DriveItem>();

                items.AddRange(files.Value);
                while (files.OdataNextLink != null)
                {
                    files = new Microsoft.Graph.Drives.Item.Items.Item.Children.ChildrenRequestBuilder(files.OdataNextLink, graphClient.RequestAdapter).GetAsync().Result;
                    items.AddRange(files.Value);
                }

                foreach (var driveItem in items.Where(item => item.Name != null && !string.IsNullOrEmpty(item.Name)))
                {
                    var name = driveItem.Name;
                    // A file counts as owned when its name contains this destination's UniqueID.
                    if (fileMode)
                    {
                        // skip folders, and filter out unowned files if necessary
                        if (driveItem.Folder != null || (!includeUnowned && !name.Contains(BackupDestination.UniqueID)))
                            continue;
                    }
                    else
                    {
                        if (driveItem.Folder == null) continue;
                    }

                    // The last argument is true for folders, which are only added when fileMode is
                    // false.
                    remoteObjects.Add(new RemoteFileMetadata(name, driveItem.LastModifiedDateTime?.DateTime, driveItem.Size ?? 0, !fileMode));
                }
            }
            catch (ODataError apiEx)
            {
                TranslateGraphException(apiEx);
            }
            catch (AggregateException apiEx)
            {
                TranslateGraphException(apiEx);
            }
        }

		/// <summary>
		/// Only the first inner exception of the flattened aggregate is used. An ODataError is
		/// translated, and translation throws; any other inner exception is rethrown as is, so this
		/// method never returns normally.
		/// </summary>
		private static void TranslateGraphException(AggregateException apiEx)
        {
            if (apiEx.Flatten().InnerExceptions.First() is ODataError oDataError) TranslateGraphException(oDataError);

            throw apiEx.Flatten().InnerExceptions.First();
        }

        /// <summary>
        /// Always throws, with a three-line message holding the HTTP status, the Graph error code
        /// and the Graph error message.
        /// </summary>
        private static void TranslateGraphException(ODataError apiEx)
        {
            throw new Exception(
                $"OData Error. Return status from OneDrive: {apiEx.ResponseStatusCode}.\r\n" +
                $"Error Code: {apiEx.Error.Code}.\r\n" +
                $"Error Message: {apiEx.Error.Message}.\r\n");
		}
		
        public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
        {
            ListFilesOrFolders(remoteFiles, includeUnowned, true);
		}

        public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
        {
            ListFilesOrFolders(remoteFolders, true, false);
        }

        /// <summary>
        /// Finds the item by path, takes its download URL from the item's additional data, and
        /// streams that URL to targetPath through DownloadHelper.
        /// </summary>
        public override void DownloadFile(string fileName, string targetPath)
        {
            using var client = GetGraphServiceClient();

            var drive = client.Me.Drive.GetAsync().Result;
            var filePath = GetFullRemotePath(fileName);

            var item = client.Drives[drive.Id].Root.ItemWithPath(filePath).GetAsync().Result;
            if (!item.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out var downloadUrl))
                throw new Exception("Could not find remote file.  You may need to Reconnect the Destination from within OneDrive properties.");

            var progress = new Progress<(long, long)>();
			// Each (size, read) pair from the download loop is forwarded as a transfer event for
			// this file.
			progress.ProgressChanged += (_, values) =>
			{
				var (size, read) = values;
				ExecContext.FireTransferEvent(size, read, fileName);
			};

            try
            {
				DownloadHelper.DownloadFileWithProgress(downloadUrl.ToString(), targetPath, progress, GetAccessToken(), ExecContext.CancellationToken, ExecContext.GlobalSettings);
            }
            catch (ODataError ex)
            {
                TranslateGraphException(ex);
            }
            catch (AggregateException ex)
            {
                TranslateGraphException(ex);
            }
        }
	}
}
