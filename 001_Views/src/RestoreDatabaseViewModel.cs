/*
 * Downloads one remote backup file, prepares it and restores it into a SQL Server database,
 * backing a WPF restore window. StartDownload runs DownloadRestoreFile on a long-running task.
 * That task fetches the file through the destination plugin into the shared execution context,
 * extracts it if its extension marks it as zipped or encrypted, and fills RestoreFiles with the
 * logical-to-physical file mapping. StartRestore then runs RecoverDatabase on another task, which
 * reads _restoreFilePath and RestoreFiles, so it depends on a finished download. Both tasks share
 * _context, whose token CancelRestore trips, and they report progress and results to the UI thread
 * through the dispatcher and WeakReferenceMessenger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using nsoftware.IPWorksZip;
using Rebex.IO;
using Rebex.IO.Compression;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.ViewModels;
using Views;

[UsedImplicitly]
public sealed class RestoreDatabaseViewModel : ViewModelBase
{
    readonly BackupDestination _backupDestination;
    readonly BackupJob _backupJob;
    /// <summary>
    /// Created once in the constructor and reused by every download and restore. It holds the
    /// downloaded temp files, the cancellation source, the transfer-progress event and the global
    /// settings that supply the restore command timeout.
    /// </summary>
    readonly BackupJobExecutionContext _context;

    bool _progressIsIndeterminate;
    bool _restoreWithNoRecovery;
    /// <summary>
    /// The two recovery flags are independent fields. Only RestoreWithRecovery is passed to the
    /// restore call; RestoreWithNoRecovery is only stored and raised for binding.
    /// </summary>
    bool _restoreWithRecovery = true;
    string _targetDatabase;
    bool _cancelable = true;
    string _statusMsg = GlobalStrings.Ready;
    bool _isDownloadInProgress;
    bool _isRecoveryInProgress;
    /// <summary>
    /// Local path of the prepared backup file; it stays empty until a download succeeds.
    /// IsPreparedToRestore, GetDatabaseFiles, the TargetDatabase setter and DeleteDownloadedFile
    /// all read it.
    /// </summary>
    string _restoreFilePath = string.Empty;
    bool _killDatabaseConnections = true;

    public RestoreDatabaseViewModel([NotNull] BackupJob backupJob, [NotNull] BackupDestination backupDestination, [NotNull] RemoteFileViewModel remoteFileViewModel)
    {
        _backupJob = backupJob;
        _backupDestination = backupDestination;
        RemoteFileViewModel = remoteFileViewModel;
        
        _context = new BackupJobExecutionContext(_backupJob, remoteFileViewModel.BackupType, AppHost.GetInstance().GetGlobalSettings(), false);

        AvailDatabases = new RangeObservableCollection<string>();
        RestoreFiles = new RangeObservableCollection<DatabaseFile>();

        // Errors are ignored so an unreachable server still lets the window open, with an empty
        // database list. LoadDatabaseNames resets TargetDatabase to empty, so the next line must
        // follow it to preselect the remote file's database.
        LanguageUtils.IgnoreErrors(LoadDatabaseNames);

        _targetDatabase = remoteFileViewModel.Database;
    }

    public RemoteFileViewModel RemoteFileViewModel { get; set; }
    public RangeObservableCollection<string> AvailDatabases { get; set; }
    public RangeObservableCollection<DatabaseFile> RestoreFiles { get; set; }

    /// <summary>
    /// The hint is shown only for a full backup whose mapping is still empty, such as before any
    /// download has run.
    /// </summary>
    [UsedImplicitly]
    public Visibility EmptyHintVisibility => RestoreFiles.Count is 0 && FileLocationsEnabled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The complementary hint covers non-full backups with no mapping, where file locations cannot
    /// be edited.
    /// </summary>
    [UsedImplicitly]
    public Visibility FileLocationsHintVisibilty => RestoreFiles.Count is 0 && !FileLocationsEnabled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This is re-evaluated on every read and checks the file system each time, so a deleted file
    /// flips it back to false.
    /// </summary>
    [UsedImplicitly]
    public bool IsPreparedToRestore => !string.IsNullOrEmpty(_restoreFilePath) && File.Exists(_restoreFilePath);

    [UsedImplicitly]
    public bool IsNotPreparedToRestore => !IsPreparedToRestore;

    [UsedImplicitly]
    public bool IsBusy => IsDownloadInProgress || IsRecoveryInProgress;

    /// <summary>
    /// Only full backups get relocatable file paths; for other backup types GetDatabaseFiles reuses
    /// the target database's existing files.
    /// </summary>
    [UsedImplicitly]
    public bool FileLocationsEnabled => RemoteFileViewModel.BackupType is DatabaseBackupType.Full;

    [UsedImplicitly]
    public string RestoreIdentity
    {
        get
        {
            try
            {
                // Shows the Windows identity when Windows authentication is on or no user name is
                // set, and the SQL login name otherwise. Any exception while reading the source
                // yields GlobalStrings.Unknown, so binding never fails.
                return _backupJob.Source.UseWindowsAuth || string.IsNullOrEmpty(_backupJob.Source.UserName) ? GlobalStrings.SafeCurrentWindowsIdentity : _backupJob.Source.UserName;
            }
            catch (Exception)
            {
                return GlobalStrings.Unknown;
            }
        }
    }

    [UsedImplicitly]
    public bool RestoreWithRecovery
    {
        get { return _restoreWithRecovery; }
        set
        {
            _restoreWithRecovery = value;
            OnPropertyChanged(nameof(RestoreWithRecovery));
        }
    }

    [UsedImplicitly]
    public bool RestoreWithNoRecovery
    {
        get { return _restoreWithNoRecovery; }
        set
        {
            _restoreWithNoRecovery = value;
            OnPropertyChanged(nameof(RestoreWithNoRecovery));
        }
    }

    [UsedImplicitly]
    public string TargetDatabase
    {
        get { return _targetDatabase; }
        set
        {
            // The comparison uses the untrimmed value: with "Sales" stored, setting "Sales "
            // passes this check, is trimmed back to "Sales" and still rebuilds the mapping. A null
            // value is ignored and raises no notification.
            if (_targetDatabase == value)
            {
                return;
            }

            if (value != null)
            {
                _targetDatabase = value.Trim();
                OnPropertyChanged(nameof(TargetDatabase));
                OnPropertyChanged(nameof(EnableRecoverButton));
            }
            else
            {
                return;
            }

            // New file names are derived from the target name, so once a file is prepared every
            // accepted change rebuilds RestoreFiles. Each rebuild queries the server.
            if (string.IsNullOrEmpty(_restoreFilePath))
            {
                return;
            }

            RestoreFiles.Clear();
            RestoreFiles.AddRange(GetDatabaseFiles(_restoreFilePath), false);
        }
    }

    /// <summary>
    /// Requires a non-empty target and neither a download nor a recovery running. The setters of
    /// TargetDatabase, IsDownloadInProgress and IsRecoveryInProgress raise its change notification.
    /// </summary>
    [UsedImplicitly]
    public bool EnableRecoverButton => !string.IsNullOrEmpty(TargetDatabase) && IsRecoveryNotInProgress && !IsDownloadInProgress;

    [UsedImplicitly]
    public bool ProgressIsIndeterminate
    {
        get { return _progressIsIndeterminate; }
        set
        {
            _progressIsIndeterminate = value;
            OnPropertyChanged(nameof(ProgressIsIndeterminate));
        }
    }

    [UsedImplicitly]
    public string StatusMessage
    {
        get { return _statusMsg; }
        set
        {
            _statusMsg = value;
            OnPropertyChanged(nameof(StatusMessage));
        }
    }

    [UsedImplicitly]
    public bool KillDatabaseConnections
    {
        get { return _killDatabaseConnections; }
        set
        {
            _killDatabaseConnections = value;
            OnPropertyChanged(nameof(KillDatabaseConnections));
        }
    }

    [UsedImplicitly]
    public bool IsDownloadInProgress
    {
        get { return _isDownloadInProgress; }
        set
        {
            _isDownloadInProgress = value;
            OnPropertyChanged(nameof(IsDownloadInProgress));
            // The two busy flags raise dependent notifications by hand, because
            // EnableRecoverButton and IsBusy are computed properties with no backing field.
            OnPropertyChanged(nameof(EnableRecoverButton));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged("ShowFileSelection");
        }
    }

    [UsedImplicitly]
    public bool IsRecoveryInProgress
    {
        get { return _isRecoveryInProgress; }
        set
        {
            _isRecoveryInProgress = value;
            OnPropertyChanged(nameof(IsRecoveryInProgress));
            OnPropertyChanged(nameof(IsRecoveryNotInProgress));
            OnPropertyChanged(nameof(EnableRecoverButton));
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    [UsedImplicitly]
    public bool IsRecoveryNotInProgress => !IsRecoveryInProgress;

    [UsedImplicitly]
    public bool IsCancelable
    {
        get { return _cancelable; }
        set
        {
            _cancelable = value;
            OnPropertyChanged(nameof(IsCancelable));
        }
    }

    /// <summary>
    /// Every server call in this class goes through this builder. It connects to master with the
    /// remote file's source credentials and a 15-second connect timeout, so edits made in
    /// ShowRemoteFileDialog take effect on the next call.
    /// </summary>
    string GetMasterConnectionString()
    {
        return SQLServerHelper.BuildMasterAdminConnString(RemoteFileViewModel.BackupSource.ServerInstance,
                                                          RemoteFileViewModel.BackupSource.UseWindowsAuth,
                                                          RemoteFileViewModel.BackupSource.UserName,
                                                          RemoteFileViewModel.BackupSource.Password,
                                                          connectionTimeout: 15,
                                                          trustServerCertificate: RemoteFileViewModel.BackupSource.TrustServerCertificate,
                                                          encryptionConnection: RemoteFileViewModel.BackupSource.EncryptionConnection);
    }

    [UsedImplicitly]
    public void LoadDatabaseNames()
    {
        // The list is cleared before connecting, so a failed enumeration leaves it empty and not
        // stale.
        AvailDatabases.Clear();

        using (new WaitCursor())
        {
            var dbNames = SQLServerHelper.EnumerateDatabases(GetMasterConnectionString(), true, CancellationToken.None);
            // Only the first tuple element of each enumerated entry, the database name, is listed.
            AvailDatabases.AddRange(dbNames.Select(p => p.Item1), true);
        }

        // Clearing the target forces the user to pick again after a reload. The setter still
        // rebuilds the mapping if a file is already prepared.
        TargetDatabase = string.Empty;
    }

    [UsedImplicitly]
    public void CancelRestore()
    {
        // The shared token is observed by the download plugin, the ThrowIfCancellationRequested
        // checkpoints, both extraction progress handlers and RestoreDatabase.
        _context.CancellationTokenSource.Cancel();
    }

    [UsedImplicitly]
    public void ShowRemoteFileDialog(Window owner)
    {
        // The dialog edits the same BackupSource object that GetMasterConnectionString reads. On
        // OK, the bindings are refreshed and the database list is reloaded, and connection
        // failures are shown as an error dialog.
        var connectionDialog = new SqlConnectionDialog(RemoteFileViewModel.BackupSource) { Owner = owner };
        var result = connectionDialog.ShowDialog();
        if (result == true)
        {
            RemoteFileViewModel.Rebind();
            OnPropertyChanged(nameof(RestoreIdentity));

            try
            {
                LoadDatabaseNames();
            }
            catch (Exception ex)
            {
                ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError("Cannot connect to specified server\n" + ex.GetFullMessage());
            }
        }
    }

    [UsedImplicitly]
    public void StartRestore()
    {
        // LongRunning asks for a dedicated thread, because a restore can block for many minutes.
        // If the token is already cancelled, the task never runs.
        Task.Factory.StartNew(RecoverDatabase, _context.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    [UsedImplicitly]
    public void StartDownload()
    {
        // The previous prepared file and mapping are removed first, so a failed new download
        // cannot leave a stale file that RecoverDatabase would restore.
        DeleteDownloadedFile();
        RestoreFiles.Clear();

        Task.Factory.StartNew(DownloadRestoreFile, _context.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public void DeleteDownloadedFile()
    {
        // _restoreFilePath is not cleared here; IsPreparedToRestore turns false only because the
        // file no longer exists.
        if (!string.IsNullOrEmpty(_restoreFilePath) && File.Exists(_restoreFilePath))
        {
            File.Delete(_restoreFilePath);
        }
    }

    FileInfo DownloadFile()
    {
        // The plugin appends the fetched file to TempBackupFiles. Clearing the list first makes
        // First() below return this download's file, and an empty list after the call is reported
        // as an unreachable file.
        _context.TempBackupFiles.Clear();

        try
        {
            StatusMessage = "Downloading Source Backup File";

            var files = new List<RemoteFileMetadata> { RemoteFileViewModel.RemoteFileMetaData };
            DestinationPluginController.Instance.DownloadDestinationFiles(_backupDestination, _context, files);
            _context.CancellationToken.ThrowIfCancellationRequested();
            if (_context.TempBackupFiles.Count == 0)
            {
                throw new Exception("Sorry, " + GlobalStrings.ApplicationName + " could not restore the specified file. Make sure we can reach the file.");
            }
        }
        finally
        {
            // OnDownloadProgress may have switched the bar to indeterminate, so it is reset here
            // whether the download succeeds or throws.
            if (ProgressIsIndeterminate)
            {
                ProgressIsIndeterminate = false;
            }
        }

        return _context.TempBackupFiles.First();
    }

    /// <summary>
    /// Builds the logical-to-physical mapping passed to the restore. If the target database exists
    /// and the backup is not full, its current files are returned as they are. Otherwise each
    /// existing file is paired with a backup file, and if pairing fails new paths are generated in
    /// master's directory.
    /// </summary>
    IEnumerable<DatabaseFile> GetDatabaseFiles(string backupFile)
    {
        var restoresFiles = new List<DatabaseFile>();

        var files = SQLServerHelper.GetDatabaseFiles(GetMasterConnectionString(), TargetDatabase);

        if (files.Count > 0
         && RemoteFileViewModel.BackupType != DatabaseBackupType.Full)
        {
            return files;
        }

        var backupFiles = SQLServerHelper.GetDatabaseBackupFiles(GetMasterConnectionString(), backupFile);
        // Pairing is attempted only when the target has exactly as many files as the backup. A
        // target database that does not exist has zero files, so it skips straight to generated
        // paths unless the backup is also empty.
        if (files.Count == backupFiles.Count)
        {
            foreach (var file in files)
            {
                var fileExt = Path.GetExtension(file.Path);
                if (string.IsNullOrEmpty(fileExt))
                {
                    continue;
                }

                // Backup entries already paired are skipped, and the break stops at the first
                // match. Example: existing Sales (Sales.mdf) and Sales_log (Sales_log.ldf) against
                // backup entries Sales/.mdf and Sales_log/.ldf keep both current paths, comparing
                // names and extensions case-insensitively.
                foreach (var f2Delete in backupFiles.Where(p => !restoresFiles.Any(q => q.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    var nameMatch = f2Delete.Name.Equals(file.Name, StringComparison.OrdinalIgnoreCase);
                    var extMatch = fileExt.Equals(Path.GetExtension(f2Delete.Path), StringComparison.OrdinalIgnoreCase);
                    if (nameMatch && extMatch)
                    {
                        restoresFiles.Add(new DatabaseFile(file.Name, file.Path, file.DbFileType));
                        break;
                    }
                }
            }
        }

        // Any unpaired backup file discards the whole pairing, so existing and generated paths are
        // never mixed. When both lists are empty the counts match and an empty mapping is
        // returned.
        if (restoresFiles.Count != backupFiles.Count)
        {
            restoresFiles.Clear();

            files = SQLServerHelper.GetDatabaseFiles(GetMasterConnectionString(), "master");
            if (files.Count == 0 || string.IsNullOrEmpty(files.First().Path))
            {
                throw new Exception("Sorry, could not determine our new database's files.");
            }

            // The directory of master's first file is used as the default data location for the
            // new files.
            var restoreDir = Path.GetDirectoryName(files.First().Path);
            if (restoreDir == null || string.IsNullOrEmpty(restoreDir))
            {
                throw new Exception("Sorry, could not determine our new database's location.");
            }

            foreach (var backFile in backupFiles)
            {
                // Example with target Sales: a data file with extension .mdf becomes dir\Sales.mdf
                // and a log file with extension .ldf becomes dir\Sales_Log.ldf. If that path
                // exists or is already planned, the counter produces Sales_Log_Copy_0.ldf, then
                // _Copy_1 and so on.
                var restoreFilePath = Path.Combine(restoreDir, TargetDatabase);

                if (backFile.DbFileType is DatabaseFileType.Log)
                {
                    restoreFilePath += "_Log";
                }

                var restoreFilePathExt = restoreFilePath + Path.GetExtension(backFile.Path);

                var fileNameExt = 0;
                while (File.Exists(restoreFilePathExt) || restoresFiles.Any(p => p.Path.Equals(restoreFilePathExt, StringComparison.OrdinalIgnoreCase)))
                {
                    restoreFilePathExt = $"{restoreFilePath}_Copy_{fileNameExt++}{Path.GetExtension(backFile.Path)}";
                }

                restoresFiles.Add(new DatabaseFile(backFile.Name, restoreFilePathExt, backFile.DbFileType));
            }
        }

        return restoresFiles;
    }

    string PrepareForRestore(FileInfo srcFile)
    {
        if (_context is null)
        {
            throw new InvalidOperationException("Unexpected. Backup context not configured");
        }

        StatusMessage = "Preparing Restore File";

        // The encrypted extension goes to Decrypt and every other extension to Decompress.
        // DownloadRestoreFile calls this only for the zip or encrypted extension.
        var destFilePath = Path.GetExtension(srcFile.Name).Equals(SbmFileUtil.EncryptedBackupFileFilterExtDot, StringComparison.OrdinalIgnoreCase) ? Decrypt(srcFile) : Decompress(srcFile);

        _context.CancellationToken.ThrowIfCancellationRequested();

        // Both extractors return a path even when they extracted nothing, for example when the
        // item lacks the backup extension or the password prompt returned empty. This existence
        // check turns those cases into an error.
        if (string.IsNullOrEmpty(destFilePath) || !File.Exists(destFilePath))
        {
            throw new Exception("There was an issue preparing the database BAK file for restore");
        }

        return destFilePath;
    }

    string Decompress(FileInfo srcFile)
    {
        if (srcFile.Directory == null)
        {
            throw new InvalidOperationException("Could not determine backup file source directory");
        }

        // Only the archive's first item is used. It is extracted beside the archive under its own
        // name, and any older file at that path is deleted first.
        using var zip = new ZipArchive(srcFile.FullName, ArchiveOpenMode.Open);
        if (_backupJob.Settings.ZipCompressionSingleCore)
        {
            zip.Options.CompressorCount = 1;
        }

        var items = zip.GetItems();
        if (items.Count == 0)
        {
            ThrowEmptyBackupFileException();
        }

        var itemInfo = items[0];
        var decompBackFile = Path.Combine(srcFile.Directory.FullName, itemInfo.Name);
        if (File.Exists(decompBackFile))
        {
            File.Delete(decompBackFile);
        }

        var itemInfoExt = Path.GetExtension(itemInfo.Name);
        // Extraction happens only when the item has the backup extension; otherwise the method
        // returns a path that does not exist.
        if (!string.IsNullOrWhiteSpace(itemInfoExt) && itemInfoExt.Equals(SbmFileUtil.BackupFileExtension, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // With no password retries allowed, a wrong stored password ends extraction with a
                // ZipException. The catch below turns that into a single prompt to the user.
                zip.Options.MaxPasswordRetryCount = 0;
                // The job's stored password is decrypted only when the archive asks for one.
                zip.PasswordRequired += (sender, args) => zip.Password = CryptoHelper.DecryptString(_backupJob.Settings.ZipPassword);
                zip.ProgressChanged += (sender, args) =>
                                       {
                                           // Only the decompress step reports progress.
                                           // Cancellation is checked on each event and stops the
                                           // archive. Progress is sent synchronously on the UI
                                           // thread, so a busy UI slows extraction.
                                           if (args.OperationStep is ArchiveOperationStep.ItemDecompressStep)
                                           {
                                               if (_context.CancellationToken.IsCancellationRequested)
                                               {
                                                   ((ZipArchive)sender).Cancel();
                                                   return;
                                               }

                                               Application.Current.Dispatcher?.Invoke(() => WeakReferenceMessenger.Default.Send(new BackupJobExecutionContext.TransferProgressEventArgs(args.BytesTotal, args.BytesProcessed, string.Empty)));
                                           }
                                       };

                itemInfo.ExtractToFile(decompBackFile, ActionOnExistingFiles.OverwriteAll);
            }
            catch (ZipException ex)
            {
                // A password problem prompts the user once and retries; an empty reply skips the
                // retry and PrepareForRestore then fails. Any other problem type is rethrown,
                // while ArchiveProblemType.None is swallowed.
                if (ex.ProblemType is ArchiveProblemType.PasswordRequired)
                {
                    var pw = GetZipPassword();
                    if (!string.IsNullOrEmpty(pw))
                    {
                        zip.Password = pw;
                        itemInfo.ExtractToFile(decompBackFile, ActionOnExistingFiles.OverwriteAll);
                    }
                }
                else if (ex.ProblemType is not ArchiveProblemType.None)
                {
                    throw;
                }
            }
        }

        return decompBackFile;
    }

    string Decrypt(FileInfo srcFile)
    {
        if (srcFile.Directory == null)
        {
            throw new InvalidOperationException("Could not determine backup file source directory");
        }

        // Encrypted backups are 7-Zip archives read with the IPWorks Zip component. Scan reads the
        // entry list before anything is extracted.
        using var sevenZip = new Sevenzip { RuntimeLicense = GlobalStrings.SevenZipRuntimeLicense };
        sevenZip.ArchiveFile = srcFile.FullName;

        sevenZip.Config("AppClient=");
        sevenZip.Config("OpenSharedFile=true");
        sevenZip.Config($"TempFilePath={Path.GetTempPath()}");
        sevenZip.Scan();

        if (sevenZip.Files.Count == 0)
        {
            ThrowEmptyBackupFileException();
        }

        // As in Decompress, only the first entry is used, it is written beside the archive, and
        // any existing file of that name is deleted first.
        var itemInfo = sevenZip.Files.First();
        var decompBackFile = Path.Combine(srcFile.Directory.FullName, itemInfo.CompressedName);
        if (File.Exists(decompBackFile))
        {
            File.Delete(decompBackFile);
        }

        var itemInfoExt = Path.GetExtension(itemInfo.CompressedName);
        if (!string.IsNullOrWhiteSpace(itemInfoExt) && itemInfoExt.Equals(SbmFileUtil.BackupFileExtension, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                sevenZip.ExtractToPath = srcFile.Directory.FullName;
                // The stored job password is used only when the archive reports AES encryption;
                // otherwise no password is set.
                sevenZip.Password = sevenZip.Config("AESEncryption").Equals("1", StringComparison.OrdinalIgnoreCase) ? CryptoHelper.DecryptString(_backupJob.Settings.ZipPassword) : string.Empty;
                sevenZip.OnProgress += (sender, args) =>
                                       {
                                           if (_context.CancellationToken.IsCancellationRequested)
                                           {
                                               ((Sevenzip)sender).Abort();
                                               return;
                                           }

                                           // The event gives only bytes processed, so the entry's
                                           // decompressed size from Scan serves as the total.
                                           Application.Current.Dispatcher?.Invoke(() => WeakReferenceMessenger.Default.Send(new BackupJobExecutionContext.TransferProgressEventArgs(itemInfo.DecompressedSize, args.BytesProcessed, string.Empty)));
                                       };
                sevenZip.Extract(itemInfo.CompressedName);
            }
            catch (IPWorksZipException ex)
            {
                // Any other component error is rethrown.
                if (ex.Code != 105 /* Incorrect password */)
                {
                    throw;
                }

                // On an incorrect password the user is asked once and extraction is retried; an
                // empty reply leaves nothing extracted.
                var pw = GetZipPassword();
                if (!string.IsNullOrEmpty(pw))
                {
                    sevenZip.Password = pw;
                    sevenZip.Extract(itemInfo.CompressedName);
                }
            }
        }

        return decompBackFile;
    }

    /// <summary>
    /// Shared by both extractors when an archive has no entries. The method never returns.
    /// </summary>
    static void ThrowEmptyBackupFileException()
    {
        throw new Exception("Sorry, " + GlobalStrings.ApplicationName + " could not restore the selected backup file. Backup file name may be different, the file may be empty or the backup file be corrupt.");
    }

    static string GetZipPassword()
    {
        var zipPassword = string.Empty;

        // The message carries a callback that writes into zipPassword. Invoke blocks until Send
        // returns, so a reply given synchronously by the recipient is read below. If no reply
        // arrives, or there is no dispatcher, the empty string is returned.
        Application.Current.Dispatcher?.Invoke(() => WeakReferenceMessenger.Default.Send(new NotificationMessageAction("Recovery.LocateFile", new Func<string, string>(p => zipPassword = p))));

        return zipPassword;
    }

    void RecoverDatabase()
    {
        try
        {
            // IsCancelable is turned off for the whole recovery and restored in finally, even on
            // failure.
            ProgressIsIndeterminate = true;
            IsRecoveryInProgress = true;
            IsCancelable = false;
            StatusMessage = "Starting Recovery";

            if (KillDatabaseConnections)
            {
                // Dropping other sessions lets the restore take the database. Failures are
                // ignored, so the restore is still attempted.
                LanguageUtils.IgnoreErrors(KillTargetDatabaseConnections);
            }

            // The timeout setting is in minutes and is converted to seconds: 30 minutes gives
            // 1800. RestoreFiles is copied with ToList, so UI edits during the restore do not
            // change the mapping passed in.
            SQLServerHelper.RestoreDatabase(GetMasterConnectionString(),
                                            TargetDatabase,
                                            _restoreFilePath,
                                            RestoreWithRecovery,
                                            RemoteFileViewModel.BackupType,
                                            RestoreFiles.ToList(),
                                            _context.GlobalSettings.DbCommandTimeoutMins * 60,
                                            _context.CancellationToken);

            // The prepared file is deleted only after a successful restore; after a failure it
            // remains, so the restore can be retried without downloading again.
            DeleteDownloadedFile();

            // The completion message is sent on the UI thread with a no-op callback.
            Application.Current.Dispatcher?.Invoke(() => WeakReferenceMessenger.Default.Send(new NotificationMessageAction("Recovery.Completed", new Action<string>(_ => { }))));
        }
        catch (Exception ex)
        {
            Exception exOuter = ex;
            // Errors are shown through the dialog service on the UI thread and are not rethrown,
            // so the task never faults.
            Application.Current.Dispatcher?.Invoke(() =>
                                                    {
                                                        var msg = "Sorry, an error occurred during the database recovery operation:\n" + exOuter.GetFullMessage();
                                                        ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(msg);
                                                    });
        }
        finally
        {
            IsRecoveryInProgress = false;
            ProgressIsIndeterminate = false;
            IsCancelable = true;
        }
    }

    void KillTargetDatabaseConnections()
    {
        SQLServerHelper.KillDatabaseConnections(GetMasterConnectionString(), TargetDatabase);
    }

    void DownloadRestoreFile()
    {
        // An optional alternate working folder; when set, the restore path is taken from it and
        // not from where extraction wrote the file.
        var workDir = _backupJob.Settings.TempFolderAlt;
        // Set only for zip or encrypted downloads, so finally deletes the downloaded archive after
        // extraction. A plain backup is itself the restore file and is kept.
        string? lastSrcFile = string.Empty;

        try
        {
            IsDownloadInProgress = true;
            // Handlers are attached for this run only and detached in finally, so repeated
            // downloads do not stack handlers on the shared context.
            _context.TransferProgress += OnDownloadProgress;

            var srcBackFile = DownloadFile();

            var ext = Path.GetExtension(srcBackFile.Name);
            if (ext.Equals(SbmFileUtil.ZipBackupFileExtension, StringComparison.OrdinalIgnoreCase) ||    // compressed
                ext.Equals(SbmFileUtil.EncryptedBackupFileFilterExtDot, StringComparison.OrdinalIgnoreCase))            // encrypted
            {
                lastSrcFile = srcBackFile.FullName;
                var tempDestFile = PrepareForRestore(srcBackFile);

                //check for custom temp destination path
                _restoreFilePath = string.IsNullOrWhiteSpace(workDir) ? tempDestFile : Path.Combine(workDir, (Path.GetFileName(tempDestFile) ?? throw new Exception("Unexpected. Could not determine file path name")));
            }
            else
            {
                _restoreFilePath = string.IsNullOrWhiteSpace(workDir) ? srcBackFile.FullName : Path.Combine(workDir, srcBackFile.Name);
            }

            _context.CancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(_restoreFilePath))
            {
                throw new FileNotFoundException("Could not locate backup file", _restoreFilePath);
            }

            // Makes the prepared file readable by every account; errors are ignored and the
            // restore is still attempted.
            LanguageUtils.IgnoreErrors(SetRestoreFileSecurity);

            // The mapping is built on the UI thread because RestoreFiles is a bound collection.
            // This means the server queries in GetDatabaseFiles also run on that thread.
            Application.Current.Dispatcher?.Invoke(() =>
                                                    {
                                                        RestoreFiles.AddRange(GetDatabaseFiles(_restoreFilePath), false);
                                                        OnPropertyChanged(nameof(RestoreFiles));
                                                        OnPropertyChanged(nameof(EmptyHintVisibility));
                                                        OnPropertyChanged("ShowFileSelection");
                                                    });
        }
        catch (Exception ex)
        {
            Exception exOuter = ex;
            // Any failure removes a partly prepared file, so IsPreparedToRestore stays false.
            DeleteDownloadedFile();

            Application.Current.Dispatcher?.Invoke(() =>
                                                    {
                                                        // Cancellation shows no error dialog; it only sends
                                                        // a message with an empty key and a no-op callback.
                                                        if (exOuter is OperationCanceledException)
                                                        {
                                                            WeakReferenceMessenger.Default.Send(new NotificationMessageAction("", new Action<string>(_ => { })));
                                                            return;
                                                        }

                                                        var msg = "Sorry, an error processing the backup file:\n" + exOuter.GetFullMessage();
                                                        ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(msg);
                                                    });
        }
        finally
        {
            _context.TransferProgress -= OnDownloadProgress;
            IsDownloadInProgress = false;

            if (!string.IsNullOrEmpty(lastSrcFile))
            {
                // The archive is deleted with up to 8 delayed attempts, and errors are ignored, so
                // a locked file cannot fault the task.
                LanguageUtils.IgnoreErrors(() => FileUtils.TryDeleteWithDelayedRepeat(lastSrcFile, out _, 8));
            }
        }
    }

    void OnDownloadProgress(object sender, BackupJobExecutionContext.TransferProgressEventArgs e)
    {
        // A total of -1 switches the bar to indeterminate instead of forwarding the event.
        // DownloadFile resets the bar when it finishes.
        if (e.BytesTotal is -1)
        {
            ProgressIsIndeterminate = true;
            return;
        }

        // Other progress events are forwarded unchanged to UI recipients through the messenger, on
        // the dispatcher thread.
        Application.Current.Dispatcher?.Invoke(() => WeakReferenceMessenger.Default.Send(e));
    }

    void SetRestoreFileSecurity()
    {
        SecurityHelper.SetFileReadableByEveryone(_restoreFilePath);
    }
}
