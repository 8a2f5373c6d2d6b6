using log4net.Core;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Convert = System.Convert;

namespace SQLBackupMaster.Plugin.Core {
    public abstract class RemoteSessionBase : IRemoteSession {

        #region Variables

        protected readonly BackupDestination BackupDestination;

        protected readonly BackupJobExecutionContext ExecContext;

        protected readonly bool LoggingEnabled;

        public static TimeSpan HttpClientTimeout = HttpHelper.HttpClientTimeout;

        private string mRemoteDir;

        private string mBaseRemoteDir = string.Empty;

        #endregion

        #region Properties

        public virtual char PathDelimiter => '/';

        public string RemoteDir {
            get { return mRemoteDir; }
            set { mRemoteDir = value; }
        }

        public string BaseRemoteDir {
            get { return mBaseRemoteDir; }
            set { mBaseRemoteDir = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Protected constructor used by derived classes
        /// </summary>
        protected RemoteSessionBase(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) {

            BackupDestination = dest ?? throw new ArgumentNullException(nameof(dest));
            ExecContext = execContext ?? throw new ArgumentNullException(nameof(execContext));
            LoggingEnabled = loggingEnabled;

            if (!FileUtils.IsPathUnc(BackupDestination.RemoteDir))
            {
                RemoteDir = BackupDestination.RemoteDir
                    .Replace("\\", "/")
                    .Replace("//", "/");
            }
            else
            {
                RemoteDir = PathHelper.UncPrefix + BackupDestination.RemoteDir
                    .Substring(PathHelper.UncPrefix.Length, BackupDestination.RemoteDir.Length - PathHelper.UncPrefix.Length)
                    .Replace("\\", "/")
                    .Replace("//", "/");
            }

            //old default ServicePointManager.DefaultConnectionLimit was 2, new default is uint max 0xfffffff, but we are using 50 to be safe
            //this value will apply to all HttpClient instances because they use prebuilt httpClientHandler
            ServicePointManager.DefaultConnectionLimit = 50;
            ServicePointManager.MaxServicePointIdleTime = 100000;
            ServicePointManager.Expect100Continue = execContext.GlobalSettings.Expect100ContinueServiceBehavior;
        }

        #endregion

        #region IRemoteSession abstract methods

        public abstract void Connect(out bool allowRetry);

        public abstract void Login(out bool allowRetry);

        public abstract void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry);

        public abstract void Disconnect();

        public abstract void DeletePath(string fileName);

        public abstract bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false);

        public abstract void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned);

        public abstract void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders);

        public abstract void DownloadFile(string fileName, string targetPath);

        #endregion

        #region Execute Session Methods

        /// <summary>
        /// Executes a downloads session
        /// </summary>
        /// <param name="remoteFileList"></param>
        public void ExecuteFilesDownloadSession(List<RemoteFileMetadata> remoteFileList)
        {
            void DoWork()
            {
                DownloadFilesImpl(remoteFileList);
            }

            ExecuteSession(new Action[] { DoWork }, allowRetry: false);
        }

        /// <summary>
        /// Executes a delete session
        /// </summary>
        /// <param name="remoteFileList"></param>
        public void ExecuteFilesDeleteSession(List<RemoteFileMetadata> remoteFileList) {

            void DoWork() {
                DeleteFilesImpl(remoteFileList);
            }

            ExecuteSession(new Action[] { DoWork }, allowRetry: false);
        }

        /// <summary>
        /// Executes a folder/file listing session
        /// </summary>
        /// <param name="remoteFileList"></param>
        /// <param name="includeUnowned">Include files not owned by this backup</param>
        public void ExecuteFoldersFilesListSession(List<RemoteFileMetadata> remoteFileList, bool includeUnowned) {

            void DoWorkFolders()
            {
                ListFoldersImpl(remoteFileList);
            }
            void DoWorkFiles()
            {
                ListFilesImpl(remoteFileList, includeUnowned);
            }

            var actions = new Action[] { DoWorkFolders, DoWorkFiles };
            ExecuteSession(actions, allowRetry: false);
        }

        /// <summary>
        /// Executes a file listing session for a folder
        /// </summary>
        /// <param name="remoteFileList"></param>
        /// <param name="includeUnowned">Include files not owned by this backup</param>
        public void ExecuteFilesListSession(List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            void DoWorkFiles()
            {
                ListFilesImpl(remoteFileList, includeUnowned);
            }

            ExecuteSession(new Action[] { DoWorkFiles }, allowRetry: false);
        }

        /// <summary>
        /// Executes a folder listing session
        /// </summary>
        /// <param name="remoteFileList"></param>
        public void ExecuteFoldersListSession(List<RemoteFileMetadata> remoteFileList)
        {

            void DoWorkFolders()
            {
                ListFoldersImpl(remoteFileList);
            }

            ExecuteSession(new Action[] { DoWorkFolders }, allowRetry: false);
        }

        /// <summary>
        /// Executes a connect/login session and pings the target by uploading a temp file
        /// </summary>
        public void ExecuteTestSession() {

            void DoWork() {
                PerformTestImpl();
            }

            ExecuteSession(new Action[] { DoWork }, allowRetry: false);
        }

        /// <summary>
        /// Executes a connect/login session and retrieves file metadata for file name specified
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="remoteFileMetadata"></param>
        public void ExecuteGetFileMetadata(string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            void DoWork()
            {
                CheckFileExistsGetMetadata(fileName, remoteFileMetadata);
            }

            ExecuteSession(new Action[] { DoWork }, allowRetry: false);
        }

        /// <summary>
        /// Executes connect/login, upload and compress sessions for cloud destinations
        /// </summary>
        public void ExecuteBackupSession() {

            var zipFilesUploaded = new List<string>();

            void DoWorkConnect() {
                ConnectAndUploadImpl(zipFilesUploaded);
            }

            void DoWorkCompress() {
                CompressAndCleanupImpl(zipFilesUploaded, GetDatabaseSubfolders());
            }

            var actions = new Action[] { DoWorkConnect, DoWorkCompress };

            ExecuteSession(actions, ExecContext.BackupJob.Settings.EnableFailedUploadRetries);
        }

        /// <summary>
        /// Executes a connect/login/cleanup session
        /// </summary>
        public void ExecuteCleanupSession() {

            void DoWork() {
                CleanupImpl();
            }

            ExecuteSession(new Action[] { DoWork }, allowRetry: false);
        }

        #endregion

        #region Methods

        #region Connection Session Methods

        /// <summary>
        /// Executes a remote session and allows optional retries for certain failures
        /// </summary>
        /// <param name="workActions"></param>
        /// <param name="allowRetry">Whether to allow retries</param>
        private void ExecuteSession(IEnumerable<Action> workActions, bool allowRetry)
        {
            var jobSettings = ExecContext.BackupJob.Settings;

            //save to separate variable so does not overwrite main folder name
            BaseRemoteDir = string.Copy(RemoteDir);

            LogInfo($"Connection session started for {BackupDestination.ConfigPreview}");

            // Connect runs before the try block, so if it fails Disconnect is never called. Once
            // connected, Disconnect runs even when login or any work action throws.
            ServiceCommand(Connect, $"Remote session connect for {BackupDestination.ConfigPreview}", allowRetry, jobSettings.FailedUploadRetryMaxAttempts, jobSettings.FailedUploadRetryWaitSecs);

            try
            {
                LogInfo($"Remote session login for {BackupDestination.ConfigPreview}");
                ServiceCommand(Login, $"Remote session login for {BackupDestination.ConfigPreview}", allowRetry, jobSettings.FailedUploadRetryMaxAttempts, jobSettings.FailedUploadRetryWaitSecs);

                //do the actual work
                foreach (var work in workActions)
                {
                    work();
                }
            }
            finally
            {
                LogInfo($"Remote session disconnect for {BackupDestination.ConfigPreview}");

                Disconnect();
            }
        }

        /// <summary>
        /// Executes method with retry attempts for certain failures
        /// </summary>
        private void ServiceCommand(RetryCommandAction commandAction, string commandName, bool allowRetry, int retryMaxAttempts, int retryWaitIntervalSeconds)
        {
            //loop only if retries are enabled and more than 1 attempt specified, stop if attempts exceeded 
            int attemptCounter = 1;
            int attemptsMax = Math.Max(retryMaxAttempts, 1);
            // The loop runs at least once even when the configured maximum is zero or negative,
            // because attemptsMax is clamped to 1.
            while (attemptCounter <= attemptsMax)
            {
                try
                {
                    //log retry attempt
                    if (attemptCounter > 1)
                    {
                        LogInfo($"Performing {commandName} retry attempt {attemptCounter} of {attemptsMax}");
                    }

                    //perform call
                    commandAction(out bool commandAllowsRetry);
                    // A command that reports it cannot be retried turns off retries for the rest
                    // of this call, so a later exception on a further attempt is rethrown instead
                    // of retried.
                    if (!commandAllowsRetry)
                    {
                        //the command shown expired token, cannot retry or need to abort
                        allowRetry = false;
                    }

                    //log retry success
                    if (attemptCounter > 1)
                    {
                        LogInfo($"{commandName} retry {attemptCounter - 1} of {attemptsMax} succeeded");
                    }
                    break;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not LicenseException)
                {
                    //do not retry if backup has already aborted
                    if (ExecContext.CancellationToken.IsCancellationRequested || ex is OperationCanceledException)
                    {
                        // Breaking out on cancellation leaves attemptCounter at or below
                        // attemptsMax, so no "failed N out of N" exception is thrown; the caller
                        // sees the cancellation through its own token checks.
                        break;
                    }

                    //fail if retries not allowed or warn if more attempts to go
                    if (!allowRetry)
                    {
                        throw;
                    }

                    LogWarning((allowRetry ? "Failed" : "Failed, retry disabled:") + $" {commandName} error: {ex.GetFullMessage()}. Retrying...");

                    // The wait only happens when another attempt remains, so the last failure does
                    // not add a needless delay. With 3 attempts and 10 seconds, a command failing
                    // every time waits 10 s twice, about 20 s in all.
                    if (++attemptCounter <= attemptsMax)
                    {
                        // The delay is cancelled by the job token, but Wait uses
                        // CancellationToken.None so the wait itself does not throw a separate
                        // cancellation exception here.
                        Task.Delay(retryWaitIntervalSeconds * 1000, ExecContext.CancellationToken).Wait(CancellationToken.None);
                    }
                }
            }

            // failed - every attempt exception caught and logged above
            if (attemptCounter > attemptsMax)
            {
                throw new Exception($"{commandName} failed {attemptsMax} out of {attemptsMax} times.{Environment.NewLine}");
            }
        }

        #endregion

        #region Main Methods

        /// <summary>
        /// Uploads multiple file uploads and compresses them
        /// </summary>
        private void ConnectAndUploadImpl(ICollection<string> zipFilesUploaded)
        {
            var settings = ExecContext.BackupJob.Settings;
            var tempFiles = ExecContext.TempBackupFiles.Count;

            //attempt each upload until success or max attempts per file exceeded
            using (var enumerator = ExecContext.TempBackupFiles.ToList().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var tempFileInfo = enumerator.Current;
                    var uploadFileName = Path.GetFileName(tempFileInfo.FullName);
                    if (!string.IsNullOrEmpty(uploadFileName))
                    {
                        // The job ID in the file name is replaced by the destination's unique ID,
                        // so each destination gets its own names. Those names are recorded so
                        // cleanup in the same session does not delete them.
                        var destinationFileName = uploadFileName.Replace(ExecContext.BackupJob.ID, BackupDestination.UniqueID);
                        zipFilesUploaded.Add(destinationFileName);

                        //observe database and backup type folders settings to upload to the correct destination folder
                        if (settings.UseDatabaseFolders)
                        {
                            var parser = new BackupFilenameParser(destinationFileName);
                            if (!string.IsNullOrEmpty(parser.DatabaseName))
                            {
                                RemoteDir = settings.UseBackupTypeFolders
                                    ? CombinePath(CombinePath(BaseRemoteDir, parser.DatabaseName), parser.BackupType)
                                    : CombinePath(BaseRemoteDir, parser.DatabaseName);
                            }
                        }
                        else if (settings.UseBackupTypeFolders)
                        {
                            var parser = new BackupFilenameParser(destinationFileName);
                            if (!string.IsNullOrEmpty(parser.BackupType))
                            {
                                RemoteDir = CombinePath(BaseRemoteDir, parser.BackupType);
                            }
                        }

                        //log upload started
                        if (LoggingEnabled)
                        {
                            var message = BackupDestination.IsEmergencyDestination
                                ? $"Backup {destinationFileName} upload started to emergency destination {BackupDestination.ConfigPreview}"
                                : $"Backup {destinationFileName} upload started to {BackupDestination.ConfigPreview}";
                            if (!string.IsNullOrEmpty(RemoteDir))
                            {
                                message += $" (folder {RemoteDir})";
                            }
                            WriteLog(message, BackupDestination.IsEmergencyDestination ? Level.Warn : Level.Info);
                        }

                        //do the upload
                        ServiceCommand((out bool allowRetry) =>
                            {
                                UploadFile(tempFileInfo.FullName, destinationFileName, out bool wasMoved, out allowRetry);

                                // A moved file no longer exists locally, so it is dropped from the
                                // temp list and later temp-file cleanup does not touch it.
                                if (wasMoved) {
                                    ExecContext.TempBackupFiles.Remove(tempFileInfo);
                                }
                            },
                            $"Backup {destinationFileName} upload to {BackupDestination.ConfigPreview}", settings.EnableFailedUploadRetries,
                            settings.FailedUploadRetryMaxAttempts, settings.FailedUploadRetryWaitSecs);

                        //do not verify upload if cancelled because that will cause an infinite retry attempt and hang backup abort
                        if (!ExecContext.CancellationToken.IsCancellationRequested)
                        {
                            //it can take a few seconds for the file to appear on the server after it reports successful upload, ensure file exists with retry attempt
                            ServiceCommand((out bool allowRetry) =>
                                {
                                    // Setting allowRetry to true first means a missing file is
                                    // retried through the exception path. Setting it to false just
                                    // before the throw means that first exception is rethrown at
                                    // once, so only exceptions from the metadata call itself are
                                    // retried.
                                    allowRetry = true;
                                    //perform metadata get to verify the file is found on the destination service
                                    if (!CheckFileExistsGetMetadata(destinationFileName, new RemoteFileMetadata(), existsOnly: true))
                                    {
                                        allowRetry = false;
                                        throw new Exception($"File {destinationFileName} not found after upload to {BackupDestination.ConfigPreview}", new FileNotFoundException());
                                    }
                                },
                                $"Backup {destinationFileName} upload verify to {BackupDestination.ConfigPreview}", settings.EnableFailedUploadRetries,
                                settings.FailedUploadRetryMaxAttempts, settings.FailedUploadRetryWaitSecs);
                        }
                    }

                    //abort when cancelled to avoid delays due to retry attempts to other remote services
                    ExecContext.CancellationToken.ThrowIfCancellationRequested();
                }
            }

            // The count is taken before uploading, so it includes files that were later moved and
            // removed from the list.
            LogInfo($"Upload of {tempFiles} temp files to {BackupDestination.ConfigPreview} completed");
        }

        /// <summary>
        /// Deletes old files as per retention settings
        /// </summary>
        /// <param name="zipFilesUploaded"></param>
        /// <param name="remoteDirs">Collection of backup subfolders to iterate, empty string or single null element representing root parent folder </param>
        private void CompressAndCleanupImpl(ICollection<string> zipFilesUploaded, IEnumerable<string> remoteDirs) {

            var settings = ExecContext.BackupJob.Settings;
            var deleteOlderThan = BackupDestination.DeleteAfter;
            // Cleanup is skipped only when nothing at all could be deleted: no age limit, no
            // automatic Diff or TransLog deletion, and no retain-newest rule.
            if (deleteOlderThan == TimeSpan.Zero && settings is not null && !settings.AutoDeleteOldDiffBackups
                && !settings.AutoDeleteOldTransBackups && !settings.AutoDeleteRetainMostRecentFull)
            {
                LogWarning($"Auto cleanup not executed for {BackupDestination.ConfigPreview} because Delete After property specified to not delete anything.");
                return;
            }

            // DeleteAfter is treated as an age limit measured back from local time. With a limit
            // of 7 days at noon on the 10th, the threshold is noon on the 3rd.
            var deleteThreshold = DateTime.Now - deleteOlderThan;

            ExecContext.FireCleanupExecuting();
            LogInfo($"Auto cleanup task started for {BackupDestination.ConfigPreview} deleting archives older than {deleteThreshold.ToShortDateString()}");

            foreach (var folder in remoteDirs)
            {
                //subfolder name is empty if no subfolders and will directly map to remoteDir
                RemoteDir = folder;

                // Listing errors are swallowed here, so an unreadable folder behaves like an empty
                // one and is skipped.
                var remoteFiles = GetRemoteFileList(false);

                //skip folder if nothing there
                if (remoteFiles.Count == 0)
                {
                    continue;
                }
                ExecContext.CancellationToken.ThrowIfCancellationRequested();

                //build list of backups that must not be deleted
                var excludedFiles = new List<string>();
                // The newest Full, Diff and TransLog backup for each database is protected, so the
                // age rule can never remove the last backup of any kind.
                if (settings.AutoDeleteRetainMostRecentFull)
                {
                    excludedFiles.AddRange(GetLatestFulls(remoteFiles, DatabaseBackupType.Full));
                    excludedFiles.AddRange(GetLatestFulls(remoteFiles, DatabaseBackupType.Diff));
                    excludedFiles.AddRange(GetLatestFulls(remoteFiles, DatabaseBackupType.Log));
                }

                var folderLabel = string.IsNullOrEmpty(folder) ? "root" : folder;
                LogInfo("Reviewing " + folderLabel + " folder for outdated backups... ");

                foreach (var metadata in remoteFiles.Where(fileMetadata =>
                    !zipFilesUploaded.Contains(fileMetadata.Name) // do not act on backups uploaded this run
                    && !excludedFiles.Contains(fileMetadata.Name) // not in the list of do-not-delete files
                    )
                )
                {
                    try {

                        //get file metadata last modified date or parse from file name
                        var backupFilename = new BackupFilenameParser(metadata.Name);
                        //quickly filter backups from out of scope databases
                        if (!ExecContext.DatabasesEligibleForCleanup.Contains(backupFilename.DatabaseName, StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var deleted = false;
                        var backupType = (DatabaseBackupType) Enum.Parse(typeof(DatabaseBackupType), backupFilename.BackupType);

                        // Diff and TransLog deletion by type happens only while a Full or Diff
                        // backup is running. This cleanup step removes every older backup of that
                        // type, except those uploaded this run and the retained newest ones.
                        switch (ExecContext.BackupType)
                        {
                            
                            case DatabaseBackupType.Full: 
                            case DatabaseBackupType.Diff:
                                {
                                    var deleteDiff = backupType == DatabaseBackupType.Diff && settings.AutoDeleteOldDiffBackups;
                                    var deleteTransLog = backupType == DatabaseBackupType.Log && settings.AutoDeleteOldTransBackups;
                                    if (deleteDiff || deleteTransLog)
                                    {
                                        LogInfo($"Auto cleanup deleting remote {Enums.GetEnumDescription(backupType, true)} backup archive {BackupDestination.ConfigPreview} file {metadata.Name}");
                                        DeletePath(metadata.Name);
                                        deleted = true;
                                    }

                                    break;
                                }
                        }

                        ExecContext.CancellationToken.ThrowIfCancellationRequested();

                        //continue execution if not already deleted
                        if (!deleted && deleteOlderThan != TimeSpan.Zero)
                        {
                            var fileDate = GetLastModifiedDate(backupFilename, metadata);

                            //do not delete if no date available
                            if (fileDate.HasValue && fileDate.Value < deleteThreshold)
                            {
                                LogInfo($"Auto cleanup deleting remote archive {BackupDestination.ConfigPreview} file {metadata.Name}");
                                DeletePath(metadata.Name);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        LogWarning($"Failed to delete outdated file {metadata.Name} from {BackupDestination.ConfigPreview} {Environment.NewLine}{error.Message}");
                    }
                }
            }

            LogInfo($"Auto cleanup task completed for {BackupDestination.ConfigPreview}");
        }

        /// <summary>
        /// Folders to iterate for cleanup and upload
        /// </summary>
        private IEnumerable<string> GetDatabaseSubfolders()
        {
            var subfolders = new List<string>();

            // The folder list mirrors the upload layout: database, then backup type, then both
            // nested in that order, or just the base folder.
            if (ExecContext.BackupJob.Settings.UseDatabaseFolders || ExecContext.BackupJob.Settings.UseBackupTypeFolders)
            {
                if (ExecContext.BackupJob.Settings.UseDatabaseFolders)
                {
                    // Folders are built from the databases eligible for cleanup, so folders for
                    // other databases are never visited. If no database is eligible, the list is
                    // empty and cleanup does nothing.
                    var dbSubfolders = ExecContext.DatabasesEligibleForCleanup.Select(database => CombinePath(BaseRemoteDir, database));
                    foreach (var dbSubfolder in dbSubfolders)
                    {
                        if (ExecContext.BackupJob.Settings.UseBackupTypeFolders)
                        {
                            subfolders.Add(CombinePath(dbSubfolder, DatabaseBackupType.Full.ToString()));
                            subfolders.Add(CombinePath(dbSubfolder, DatabaseBackupType.Diff.ToString()));
                            subfolders.Add(CombinePath(dbSubfolder, DatabaseBackupType.Log.ToString()));
                        }
                        else
                        {
                            subfolders.Add(dbSubfolder);
                        }
                    }
                }
                else if (ExecContext.BackupJob.Settings.UseBackupTypeFolders)
                {
                    subfolders.Add(CombinePath(BaseRemoteDir, DatabaseBackupType.Full.ToString()));
                    subfolders.Add(CombinePath(BaseRemoteDir, DatabaseBackupType.Diff.ToString()));
                    subfolders.Add(CombinePath(BaseRemoteDir, DatabaseBackupType.Log.ToString()));
                }
            }
            else
            {
                subfolders.Add(BaseRemoteDir);
            }

            return subfolders;
        }

        /// <summary>
        /// Get most recent backup file name for each database for backup type specified
        /// </summary>
        /// <param name="remoteFiles"></param>
        /// <param name="dbBackupType"></param>
        private static IEnumerable<string> GetLatestFulls(IEnumerable<RemoteFileMetadata> remoteFiles, DatabaseBackupType dbBackupType)
        {
            var result = new List<string>();

            //map last backup file per db name
            Dictionary<string, (string, DateTime)> latestBackupByDbName = [];
            foreach (var metadata in remoteFiles)
            {
                try
                {
                    var backupFilename = new BackupFilenameParser(metadata.Name);

                    if ((DatabaseBackupType) Enum.Parse(typeof(DatabaseBackupType), backupFilename.BackupType) != dbBackupType)
                    {
                        continue;
                    }

                    //get file metadata last modified date or parse from file name
                    DateTime? fileDate = GetLastModifiedDate(backupFilename, metadata);
                    if (!fileDate.HasValue)
                    {
                        continue;
                    }

                    if (!latestBackupByDbName.ContainsKey(backupFilename.DatabaseName))
                    {
                        latestBackupByDbName[backupFilename.DatabaseName] = (metadata.Name, fileDate.Value);
                    }
                    else if (latestBackupByDbName[backupFilename.DatabaseName].Item2 < fileDate)
                    {
                        latestBackupByDbName[backupFilename.DatabaseName] = (metadata.Name, fileDate.Value);
                    }
                }
                catch (Exception)
                {
                    //ignore any file/archive names that do not match app format or other issues
                }
            }

            result.AddRange(latestBackupByDbName.Values.Select(databaseBackupInfo => databaseBackupInfo.Item1));

            return result;
        }

        private static DateTime? GetLastModifiedDate(BackupFilenameParser backupFilename, RemoteFileMetadata metadata)
        {
            // The date taken from the file name comes first, and the listing's modification time
            // is used only when that date fails to parse exactly with the invariant culture.
            return DateTime.TryParseExact(backupFilename.DateTime, BackupFilenameParser.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var backupFileDate)
                ? backupFileDate
                : metadata.LastMod;
        }

        /// <summary>
        /// Gets file listing from remote service with option to ignore errors for cleanup purposes
        /// </summary>
        /// <param name="errorOnFail"></param>
        private List<RemoteFileMetadata> GetRemoteFileList(bool errorOnFail) {

            var remoteFiles = new List<RemoteFileMetadata>();
            try
            {
                ListRemoteFiles(remoteFiles, false);
                // Entries without a name are removed, because cleanup and retention compare by
                // name.
                remoteFiles.RemoveAll(f => string.IsNullOrEmpty(f.Name));
            }
            catch (Exception ex)
            {
                // errorOnFail only controls the warning; the method always returns a list and
                // never throws.
                if (errorOnFail)
                {
                    LogWarning($"Failed to retrieve remote file list for {RemoteDir} on {BackupDestination.ConfigPreview}{Environment.NewLine}{ex.Message}");
                }
            }

            return remoteFiles;
        }

        #endregion

        #region Session Work Methods

        /// <summary>
        /// Downloads the specified list of remote files
        /// </summary>
        /// <param name="remoteFileList"></param>
        private void DownloadFilesImpl(List<RemoteFileMetadata> remoteFileList) {

            var pendingDownloads = new List<string>();

            // Runs only on failure and removes every downloaded and partly downloaded file, so a
            // failed session leaves no partial set behind.
            void DeleteTempFiles() {
                foreach (var tempFile in ExecContext.TempBackupFiles.Where(file => PathHelper.GetFileExistsLong(file.FullName))) {
                    FileUtils.TryDeleteWithDelayedRepeat(tempFile.FullName, out string _, 3);
                }
                foreach (var path in pendingDownloads) {
                    FileUtils.TryDeleteWithDelayedRepeat(path, out string _, 3);
                }
                ExecContext.TempBackupFiles.Clear();
            }

            try {
                foreach (var file in remoteFileList) {
                    var downloadTarget = CombinePath(ExecContext.BackupJob.Settings.TempFolderResolved, file.Name);
                    // The target is recorded before the download starts, so a download that throws
                    // partway through still has its partial file deleted.
                    pendingDownloads.Add(downloadTarget);
                    DownloadFile(file.Name, downloadTarget);
                    pendingDownloads.Remove(downloadTarget);
                    ExecContext.TempBackupFiles.Add(new FileInfo(downloadTarget));

                    ExecContext.CancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (Exception) {
                // Cleanup errors are ignored so that the original download exception is what gets
                // rethrown.
                LanguageUtils.IgnoreErrors(DeleteTempFiles);
                throw;
            }
        }

        /// <summary>
        /// Deletes the files in the specified file list
        /// </summary>
        /// <param name="remoteFileList"></param>
        private void DeleteFilesImpl(IEnumerable<RemoteFileMetadata> remoteFileList) {

            // Folder entries are skipped; only files are deleted.
            foreach (var metadata in remoteFileList.Where(file => !file.IsFolder)) {
                DeletePath(metadata.Name);
                ExecContext.CancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Lists all folders in remote directory
        /// </summary>
        /// <param name="remoteFileList"></param>
        private void ListFoldersImpl(List<RemoteFileMetadata> remoteFileList) {
            ListRemoteFolders(remoteFileList);
        }

        /// <summary>
        /// Lists all files in remote directory
        /// </summary>
        /// <param name="remoteFileList"></param>
        /// <param name="includeUnowned"></param>
        private void ListFilesImpl(List<RemoteFileMetadata> remoteFileList, bool includeUnowned) {
            ListRemoteFiles(remoteFileList, includeUnowned);
        }

        /// <summary>
        /// Performs a test upload to check connectivity and settings
        /// </summary>
        private void PerformTestImpl() {

            FileInfo tempFileInfo = null;
            try {
                try
                {
                    // The test file name is based on the destination ID, so a test run overwrites
                    // its own leftover rather than creating a new file each time.
                    tempFileInfo = CreateTempTestFile(ExecContext.BackupJob.Settings.TempFolderResolved, BackupDestination.UniqueID);
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to create temporary test file", ex);
                }

                var metadata = new RemoteFileMetadata();

                //clean up any existing files with the temp file name
                try
                {
                    if (CheckFileExistsGetMetadata(tempFileInfo.Name, metadata))
                    {
                        try
                        {
                            DeletePath(tempFileInfo.Name);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Failed to cleanup existing remote temporary test file", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to query remote temporary test file metadata", ex);
                }

                try
                {
                    UploadFile(tempFileInfo.FullName, tempFileInfo.Name, out var uploadWasMove, out var allowRetry);
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to upload temporary test file", ex);
                }

                try
                {
                    //clean up the temp upload
                    if (CheckFileExistsGetMetadata(tempFileInfo.Name, metadata))
                    {
                        try
                        {
                            DeletePath(tempFileInfo.Name);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(
                                "Test upload succeeded, but unable to remove uploaded temporary test file",
                                ex);
                        }
                    }
                    else
                    {
                        // If the file is missing after upload, the test fails even though the
                        // upload did not throw.
                        throw new FileNotFoundException();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to query remote temporary test file the metadata after upload", ex);
                }
            }
            finally {
                // The local test file is always removed, whether or not the test succeeded.
                if (tempFileInfo is not null && tempFileInfo.Exists) {
                    FileUtils.TryDeleteWithDelayedRepeat(tempFileInfo.FullName, out string _, 8);
                }
            }
        }

        /// <summary>
        /// Contains all remote cleanup operations
        /// </summary>
        private void CleanupImpl() {
            CompressAndCleanupImpl(new List<string>(), GetDatabaseSubfolders());
        }

        #endregion

        #region Support Methods

        private void LogInfo(string message)
        {
            WriteLog(message, Level.Info);
        }

        private void LogWarning(string message)
        {
            WriteLog(message, Level.Warn);
        }

        private void WriteLog(string message, Level level) {
            if (!LoggingEnabled) {
                return;
            }

            Log.Instance.LogEvent(GetType(), level, ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, message, ExecContext.ContextID, null);
        }

        private FileInfo CreateTempTestFile(string tempFolder, string uniqueId) {
            string fileName = "Test-" + uniqueId + ".tmp";
            string testFile = CombinePath(tempFolder, fileName);
            File.WriteAllText(testFile, DateTime.Now.ToString(CultureInfo.InvariantCulture));
            return new FileInfo(testFile);
        }

        /// <summary>
        /// Builds the path to a remote file if it the remote folder is specified; otherwise, the filename is used.
        /// </summary>
        /// <param name="fileName">Name of the file</param>
        /// <param name="remoteDir">Name of the remote folder</param>
        /// <param name="pathDelim">Character to use as path delimiter</param>
        /// <returns>Full path to the file</returns>
        public static string GetRemoteFilePath(string fileName, string remoteDir, string pathDelim = "/")
        {
            // With an empty or null folder the bare file name is returned, with no leading
            // delimiter.
            return string.IsNullOrEmpty(remoteDir)
                ? fileName
                : remoteDir + pathDelim + fileName;
        }

        /// <summary>
        /// Combines path using correct path delimiter
        /// </summary>
        public string CombinePath(string folder, string fileName)
        {
            return PathHelper.CombinePath(folder, fileName, PathDelimiter);
        }

        /// <summary>
        /// Builds a web proxy object from current settings
        /// </summary>
        /// <param name="globalSettings"></param>
        /// <returns></returns>
        public static WebProxy GetWebProxy(GlobalSettings globalSettings)
        {
            return HttpHelper.GetWebProxy(globalSettings);
        }

        /// <summary>
        /// Builds an HttpClient with web proxy from given settings 
        /// </summary>
        /// <param name="globalSettings"></param>
        /// <returns></returns>
        public static HttpClient GetHttpClient(GlobalSettings globalSettings)
        {
            return HttpHelper.GetHttpClient(globalSettings);
        }

        #endregion

        #endregion

        /// <summary>
        /// The out flag lets a command tell ServiceCommand whether retrying is still allowed, for
        /// example to stop further attempts after a non-recoverable failure.
        /// </summary>
        protected delegate void RetryCommandAction(out bool allowRetry);

    } // class

} // namespace
