/*
 * Lets the user browse, filter, sort, download, recover from and delete backup files stored at one
 * destination of a backup job. Choosing a job fills BackupDestinations with copies of its
 * destinations. Choosing a destination resets the browsed directory to that destination's root and
 * reloads the listing. Each reload runs on a BackgroundWorker that asks
 * DestinationPluginController for the folder listing; on completion the entries are filtered by
 * the Start/End dates, wrapped in RemoteFileViewModel and given the last chosen sort order.
 * Deletes run on a second worker and then trigger a reload, while downloads run as a Task; both
 * create the CancellationTokenSource that CancelCurrentBackupJobExecutionContext cancels.
 */
namespace SQLBackupMaster.ViewModels
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Views;
    using JetBrains.Annotations;
    using SQLBackupMaster.Common.Extensions;
    using SQLBackupMaster.Common.UI.ViewModel;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Data;
    using SQLBackupMaster.Data.Utility;
    using SQLBackupMaster.Plugin.Manager;
    using SQLBackupMaster.ServiceClient;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;

    using CommonServiceLocator;

    using Dialogs;

    [UsedImplicitly]
    public class RecoveryExplorerViewModel : ViewModelBase
    {
        /// <summary>
        /// Name of the pseudo-entry that LoadRemoteFiles adds below the root folder; SelectFolder
        /// treats it as "go up one level", and SortRemoteFiles keeps it first in either direction.
        /// </summary>
        public const string NavigateUpFolderName = "..";

        /// <summary>
        /// Replaced by each download or delete, so cancelling only reaches the most recently
        /// started operation.
        /// </summary>
        private CancellationTokenSource cancellationToken;

        private bool deleteOperationsEnabled;

        private DateTime? end;

        private bool includeUnowned;

        private bool isDownloading;

        private bool isWorking;

        /// <summary>
        /// Key selector and direction from the last SortRemoteFiles call; reapplied after every
        /// reload so the chosen order survives a refresh.
        /// </summary>
        private Tuple<Func<RemoteFileViewModel, object>, bool> lastSort;

        private int progressValue;

        private bool searchVisible;

        private BackupDestinationViewModel selectedBackupDestinationViewModel;

        private BackupJob selectedBackupJob;

        private DateTime? start;

        private RangeObservableCollection<RemoteFileViewModel> remoteFiles;

        private readonly ObservableCollection<BackupJob> backupJobs;

        private readonly ObservableCollection<BackupDestinationViewModel> backupDestinations;

        /// <summary>
        /// Runs DeleteSelectedItems off the UI thread; its list of metadata goes in as the argument
        /// and comes back as the result.
        /// </summary>
        private readonly BackgroundWorker deleteWorker;

        /// <summary>
        /// Runs LoadRemoteFiles (the folder listing, not a file download); its IsBusy check in
        /// RefreshBackupFileHistory keeps listings from overlapping.
        /// </summary>
        private readonly BackgroundWorker downloadWorker;

        /// <summary>
        /// Path being browsed at the selected destination; set to the destination root on selection
        /// and lengthened or shortened one segment at a time by SelectFolder.
        /// </summary>
        [CanBeNull]
        private string currentRemoteDir;

        /// <summary>
        /// The workers are wired before any property setter runs, because setting
        /// SelectedBackupJob, IncludeUnowned and the other setters calls RefreshBackupFileHistory,
        /// which uses downloadWorker. No destination is selected yet, so the refreshes here only
        /// clear the list.
        /// </summary>
        public RecoveryExplorerViewModel([CanBeNull] BackupJob defaultJob)
        {
            this.downloadWorker = new BackgroundWorker();
            this.downloadWorker.DoWork += this.LoadRemoteFiles;
            this.downloadWorker.RunWorkerCompleted += this.OnDownloadFileListReceieved;

            this.deleteWorker = new BackgroundWorker();
            this.deleteWorker.DoWork += this.DeleteSelectedItems;
            this.deleteWorker.RunWorkerCompleted += this.OnDeleteFileListReceived;

            this.RemoteFiles = new RangeObservableCollection<RemoteFileViewModel>();
            // Jobs are read from the service once; this list is not reloaded later.
            this.backupJobs = new ObservableCollection<BackupJob>(ServiceManager.Instance.GetBackupJobs());
            this.backupDestinations = new ObservableCollection<BackupDestinationViewModel>();
            if (defaultJob != null)
            {
                this.SelectedBackupJob = defaultJob;
            }

            this.PropagateDestinations();
            this.RefreshBackupFileHistory();
            // Goes through the setter, so the saved value is written back to the registry and the
            // listing reloads with it.
            this.IncludeUnowned = UserSettingsRegistry.RecoveryExplorerIncludeUnowned;
        }

        public RangeObservableCollection<RemoteFileViewModel> RemoteFiles
        {
            get
            {
                return this.remoteFiles;
            }

            set
            {
                this.remoteFiles = value;
            }
        }

        public ObservableCollection<BackupJob> BackupJobs
        {
            get
            {
                return this.backupJobs;
            }
        }

        public ObservableCollection<BackupDestinationViewModel> BackupDestinations
        {
            get
            {
                return this.backupDestinations;
            }
        }

        [CanBeNull]
        public string CurrentRemoteDir
        {
            set
            {
                this.currentRemoteDir = value;
            }

            get
            {
                return this.currentRemoteDir;
            }
        }

        /// <summary>
        /// False until a download or delete has created a token source.
        /// </summary>
        public bool IsCancellationRequested
        {
            get
            {
                return this.cancellationToken != null && this.cancellationToken.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Both selections are needed before a listing, download or recovery can run.
        /// </summary>
        public bool IsRecoveryTargetSelected
        {
            get
            {
                return this.SelectedBackupJob != null && this.SelectedBackupDestinationViewModel != null;
            }
        }

        public bool IsBackupJobSelected
        {
            get
            {
                return this.SelectedBackupJob != null;
            }
        }

        [CanBeNull]
        public BackupJob SelectedBackupJob
        {
            [CanBeNull]
            get
            {
                return this.selectedBackupJob;
            }

            [CanBeNull]
            set
            {
                // On a real change, the dependent flags are raised, the destination list is
                // rebuilt from the new job and the listing reloads.
                if (this.selectedBackupJob != value)
                {
                    this.selectedBackupJob = value;
                    this.RaisePropertyChanged(() => this.SelectedBackupJob);
                    this.RaisePropertyChanged(() => this.IsBackupJobSelected);
                    this.RaisePropertyChanged(() => this.IsRecoveryTargetSelected);
                    this.PropagateDestinations();
                    this.RefreshBackupFileHistory();
                }
            }
        }

        [CanBeNull]
        public BackupDestinationViewModel SelectedBackupDestinationViewModel
        {
            [CanBeNull]
            get
            {
                return this.selectedBackupDestinationViewModel;
            }

            [CanBeNull]
            set
            {
                if (this.selectedBackupDestinationViewModel != value)
                {
                    this.selectedBackupDestinationViewModel = value;

                    // Only a non-null destination resets the browsed path to its root and triggers
                    // notifications and a reload; a null value is stored with none of these.
                    if (this.selectedBackupDestinationViewModel != null)
                    {
                        this.CurrentRemoteDir = this.selectedBackupDestinationViewModel.BackupDestination.RemoteDirRoot;
                        this.RaisePropertyChanged(() => this.SelectedBackupDestinationViewModel);
                        this.RaisePropertyChanged(() => this.IsRecoveryTargetSelected);
                        this.RefreshBackupFileHistory();
                    }
                }
            }
        }

        public bool SearchVisible
        {
            get
            {
                return this.searchVisible;
            }

            set
            {
                if (this.searchVisible != value)
                {
                    this.searchVisible = value;
                    this.RaisePropertyChanged(() => this.SearchVisible);
                }
            }
        }

        public DateTime? Start
        {
            get
            {
                return this.start;
            }

            set
            {
                if (this.start != value)
                {
                    this.start = value;
                    this.RaisePropertyChanged(() => this.Start);
                    // The date range is applied when a listing completes, so a new bound requires
                    // a full reload.
                    this.RefreshBackupFileHistory();
                }
            }
        }

        public DateTime? End
        {
            get
            {
                return this.end;
            }

            set
            {
                if (this.end != value)
                {
                    this.end = value;
                    this.RaisePropertyChanged(() => this.End);
                    this.RefreshBackupFileHistory();
                }
            }
        }

        public bool IsWorking
        {
            get
            {
                // Also true during a download, so the UI shows work for file transfers as well as
                // for listings and deletes.
                return this.isWorking || this.IsDownloading;
            }

            set
            {
                // The setter raises notifications on every assignment, even when the value is
                // unchanged.
                this.isWorking = value;
                this.RaisePropertyChanged(() => this.IsWorking);
                this.RaisePropertyChanged(() => this.NotIsWorking);
            }
        }

        public bool NotIsWorking
        {
            get
            {
                return !this.IsWorking;
            }
        }

        public bool IncludeUnowned
        {
            get
            {
                return this.includeUnowned;
            }

            set
            {
                this.includeUnowned = value;
                this.RaisePropertyChanged(() => this.IncludeUnowned);
                // The new value is stored through LanguageUtils.IgnoreErrors before the listing
                // reloads with it, so it is remembered by the constructor the next time the
                // explorer opens.
                LanguageUtils.IgnoreErrors(
                    () =>
                        {
                            var val = this.IncludeUnowned;
                            UserSettingsRegistry.RecoveryExplorerIncludeUnowned = val;
                            return val;
                        },
                    false);
                
                this.RefreshBackupFileHistory();
            }
        }

        public bool DeleteOperationsEnabled
        {
            get
            {
                return this.deleteOperationsEnabled;
            }

            set
            {
                this.deleteOperationsEnabled = value;
                this.RaisePropertyChanged(() => this.DeleteOperationsEnabled);
            }
        }

        public bool IsIndeterminate
        {
            get
            {
                // Only downloads report byte progress; listings and deletes show an indeterminate
                // indicator.
                return !this.isDownloading;
            }
        }

        public int ProgressValue
        {
            get
            {
                return this.progressValue;
            }

            set
            {
                if (this.progressValue != value)
                {
                    this.progressValue = value;
                    this.RaisePropertyChanged(() => this.ProgressValue);
                }
            }
        }

        public bool IsDownloading
        {
            get
            {
                return this.isDownloading;
            }

            set
            {
                if (this.isDownloading != value)
                {
                    this.isDownloading = value;
                    this.RaisePropertyChanged(() => this.IsDownloading);
                    this.RaisePropertyChanged(() => this.IsWorking);
                    this.RaisePropertyChanged(() => this.IsIndeterminate);
                }
            }
        }

        /// <summary>
        /// The previous source is replaced without being cancelled.
        /// </summary>
        private void InitalizeCancellationToken()
        {
            this.cancellationToken = new CancellationTokenSource();
        }

        public void CancelCurrentBackupJobExecutionContext()
        {
            // Does nothing when no operation has started yet or the current one has already been
            // cancelled.
            if (!this.IsCancellationRequested && this.cancellationToken != null)
            {
                this.cancellationToken.Cancel();
            }
        }

        public void RestoreLastSort()
        {
            if (this.lastSort != null)
            {
                this.SortRemoteFiles(this.lastSort.Item1, this.lastSort.Item2);
            }
        }

        public void SortRemoteFiles(Func<RemoteFileViewModel, object> keySelector, bool asc)
        {
            this.lastSort = new Tuple<Func<RemoteFileViewModel, object>, bool>(keySelector, asc);

            // Both branches keep ".." first and folders before files, and only the key order
            // flips. In ascending order, false sorts before true, so negating IsNavUpName and
            // IsFolder puts those entries first. In descending order, true sorts first, so no
            // negation is needed. Example: "..", folder "srv", files a.bak and b.bak give "..",
            // srv, a.bak, b.bak ascending and "..", srv, b.bak, a.bak descending.
            var sorted = asc ? this.RemoteFiles.OrderBy(a => !a.IsNavUpName).ThenBy(a => !a.IsFolder).ThenBy(keySelector)
                : this.RemoteFiles.OrderByDescending(a => a.IsNavUpName).ThenByDescending(a => a.IsFolder).ThenByDescending(keySelector);

            // ToList is needed because the query reads RemoteFiles itself, and AddRange then
            // writes to that same collection.
            this.RemoteFiles.AddRange(sorted.ToList(), true);
        }

        public void SelectFolder(string folderPath)
        {
            // Going up removes the root prefix, splits the rest into segments, drops the last one
            // and rejoins them under the root. This relies on CurrentRemoteDir starting with the
            // root, which holds because it begins at the root and only changes by whole segments.
            if (folderPath.Equals(NavigateUpFolderName) && this.SelectedBackupDestinationViewModel != null && this.CurrentRemoteDir != null)
            {
                var root = this.SelectedBackupDestinationViewModel.BackupDestination.RemoteDirRoot;
                var split = this.CurrentRemoteDir.Remove(0, root.Length).Split(
                    new[] { "/", @"\" }, StringSplitOptions.RemoveEmptyEntries);

                // Example: root "/backups" and current "/backups/srv/db" give segments srv and db,
                // so the new path is "/backups/srv". From "/backups/srv" the result is "/backups/"
                // with a trailing slash, which still counts as the root because empty segments are
                // ignored. At the root, no segments remain and the path is unchanged.
                if (split.Length > 0)
                {
                    this.CurrentRemoteDir = root + "/" + string.Join("/", split, 0, split.Length - 1);
                }
            }
            else
            {
                // Any other name is appended as a child segment; if the path is null, string
                // concatenation yields "/" plus the name.
                this.CurrentRemoteDir += "/" + folderPath;
            }

            this.RefreshBackupFileHistory();
        }

        private void PropagateDestinations()
        {
            // With no job, the previous destinations stay in the list.
            if (this.SelectedBackupJob == null)
            {
                return;
            }

            this.BackupDestinations.Clear();
            foreach (var destination in this.SelectedBackupJob.Destinations)
            {
                // Deep copies are used because LoadRemoteFiles writes RemoteDir on the selected
                // destination, and that write must not reach the job's own destinations.
                this.BackupDestinations.Add(new BackupDestinationViewModel(destination.DeepCopy()));
            }
        }

        [CanBeNull]
        public Task<FileInfo> DownloadBackupFile([NotNull] RemoteFileViewModel remoteFile, [NotNull] string targetFolder)
        {
            // Runs on the thread pool; the task's result is null when no job or destination is
            // selected, and the task faults on cancellation or when nothing was downloaded.
            return Task.Factory.StartNew(
                () =>
                    {
                        if (this.SelectedBackupJob == null || this.SelectedBackupDestinationViewModel == null)
                        {
                            return null;
                        }

                        try
                        {
                            this.IsDownloading = true;
                            // The job is copied so that pointing TempFolder at the caller's target
                            // folder leaves the selected job untouched.
                            var jobCopy = this.SelectedBackupJob.DeepCopy();

                            jobCopy.Settings.TempFolder = targetFolder;
                            this.InitalizeCancellationToken();
                            var executionContext = new BackupJobExecutionContext(
                                jobCopy, remoteFile.BackupType, Environment.MachineName, false, this.cancellationToken);

                            executionContext.TransferProgress += (s, bdtVM) =>
                            {
                                // Example: 512 of 2048 bytes gives 25; a total of 0 is raised to
                                // 1, which avoids a division by zero.
                                var progress = ((double)bdtVM.BytesTransferred
                                                / (double)Math.Max(bdtVM.BytesTotal, 1)) * 100;
                                this.ProgressValue = (int)progress;
                            };

                            var toDownload = new List<RemoteFileMetadata> { remoteFile.RemoteFileMetaData };

                            // The plugin fills executionContext.TempBackupFiles with the files it
                            // fetched into the target folder.
                            DestinationPluginController.Instance.DownloadDestinationFiles(
                                this.SelectedBackupDestinationViewModel.BackupDestination, executionContext, toDownload);

                            // If the token was cancelled, this throws OperationCanceledException
                            // instead of returning a partial result.
                            executionContext.CancellationToken.ThrowIfCancellationRequested();

                            if (executionContext.TempBackupFiles.Count == 0)
                            {
                                throw new Exception(
                                    "Backup File (" + GlobalStrings.ApplicationName + ") was not found on destination.");
                            }

                            return executionContext.TempBackupFiles.First();
                        }
                        finally
                        {
                            // Cleared on success, failure and cancellation, so IsWorking and
                            // IsIndeterminate return to their idle values.
                            this.IsDownloading = false;
                        }
                    });
        }

        public void RecoverDatabaseFile(Window owner, RemoteFileViewModel remoteFile)
        {
            if (this.SelectedBackupDestinationViewModel == null || this.SelectedBackupJob == null)
            {
                return;
            }

            // Shown as a modal dialog over the given owner window, using the current job,
            // destination and file.
            new RecoverDatabaseWindow(this.SelectedBackupJob,
                this.SelectedBackupDestinationViewModel.BackupDestination, remoteFile) { Owner = owner }.ShowDialog();
        }

        public void RefreshBackupFileHistory()
        {
            // A request that arrives while a listing is running is dropped, not queued.
            if (this.downloadWorker.IsBusy)
            {
                return;
            }

            // The list is cleared even when no target is selected, so an incomplete selection
            // shows an empty view.
            this.RemoteFiles.Clear();
            if (this.SelectedBackupJob == null || this.SelectedBackupDestinationViewModel == null)
            {
                return;
            }

            this.IsWorking = true;
            this.downloadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and reads the current selection directly. Any exception it
        /// throws reaches OnDownloadFileListReceieved as e.Error.
        /// </summary>
        private void LoadRemoteFiles(object sender, [NotNull] DoWorkEventArgs e)
        {
            if (this.SelectedBackupDestinationViewModel == null)
            {
                throw new ArgumentNullException("SelectedBackupDestinationViewModel");
            }

            if (this.CurrentRemoteDir == null)
            {
                throw new ArgumentNullException("currentRemoteDir");
            }

            if (this.SelectedBackupJob == null)
            {
                throw new ArgumentNullException("currentRemoteDir");
            }

            var files = new List<RemoteFileMetadata>();
            var jobcopy = new BackupJobExecutionContext(
                this.SelectedBackupJob, DatabaseBackupType.UnknownOrNotSpecified, Environment.MachineName, false);
            var backupDestination = this.SelectedBackupDestinationViewModel.BackupDestination;
            // This writes onto the deep copy made by PropagateDestinations, telling the plugin
            // which folder to list.
            backupDestination.RemoteDir = this.CurrentRemoteDir;
            var splitOn = new[] { "/", @"\" };
            // Segment counts are compared with empty segments removed, so "/backups" and
            // "/backups/" both count as the root. Example: root "/backups" has 1 segment and
            // "/backups/srv" has 2, so ".." is added.
            if (this.CurrentRemoteDir.Split(splitOn, StringSplitOptions.RemoveEmptyEntries).Length
                != backupDestination.RemoteDirRoot.Split(splitOn, StringSplitOptions.RemoveEmptyEntries).Length)
            {
                files.Add(new RemoteFileMetadata(NavigateUpFolderName, null, 0L, true, true));
            }

            // The plugin appends its entries to files after the optional "..". IncludeUnowned is
            // passed through to decide which files are listed.
            DestinationPluginController.Instance.GetDestinationFolderFileListing(
                backupDestination, jobcopy, files, this.IncludeUnowned);

            e.Result = files;
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, so the collections and
        /// dialogs here are updated on the UI thread.
        /// </summary>
        private void OnDownloadFileListReceieved(object sender, RunWorkerCompletedEventArgs e)
        {
            this.IsWorking = false;
            this.DeleteOperationsEnabled = false;
            if (e.Cancelled)
            {
                return;
            }

            if (e.Error != null)
            {
                var message = "Error downloading file list: " + e.Error.GetFullMessage() + ".";
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError(message, null, null, null);
                return;
            }

            if (this.SelectedBackupJob == null)
            {
                return;
            }

            var transformed = new List<RemoteFileViewModel>();

            var fileList = (List<RemoteFileMetadata>)e.Result;
            foreach (var f in fileList)
            {
                if (!f.IsFolder)
                {
                    // Folders skip the date filter. The Start bound is cut to midnight, so Start =
                    // 3 Mar 10:00 keeps files from 3 Mar 00:00 onward.
                    if (this.Start != null && f.LastMod < this.Start.Value.Date)
                    {
                        continue;
                    }

                    // The End bound is extended to the last second of its day, so End = 5 Mar
                    // 14:00 keeps files up to 5 Mar 23:59:59.
                    if (this.End != null && f.LastMod > this.End.Value.Date.AddHours(23)
                                                                    .AddMinutes(59).AddSeconds(59))
                    {
                        continue;
                    }
                }

                var viewModel = new RemoteFileViewModel(f, this.SelectedBackupJob.Source.DeepCopy());
                // Entries whose view model fails to parse are left out of the list.
                if (viewModel.ParsedSuccessfully)
                {
                    transformed.Add(viewModel);
                }
            }

            this.RemoteFiles.AddRange(transformed, true);
            this.RestoreLastSort();
            // Enabled when the raw listing returned any entry; the count is taken before filtering
            // and includes "..".
            this.DeleteOperationsEnabled = fileList.Count > 0;
        }

        public void DeleteRemoteFile([NotNull] RemoteFileViewModel rfvm)
        {
            this.IsWorking = true;
            // BackgroundWorker throws InvalidOperationException if a delete is still running when
            // this is called.
            this.deleteWorker.RunWorkerAsync(new List<RemoteFileMetadata> { rfvm.RemoteFileMetaData });
        }

        public void DeleteAllRemoteFiles([NotNull] List<RemoteFileViewModel> items)
        {
            this.IsWorking = true;
            this.DeleteOperationsEnabled = false;
            // Deletes are disabled until OnDeleteFileListReceived runs, which blocks starting a
            // second bulk delete through the UI.
            this.deleteWorker.RunWorkerAsync(items.Select(a => a.RemoteFileMetaData).ToList());
        }

        private void OnDeleteFileListReceived(object sender, [NotNull] RunWorkerCompletedEventArgs e)
        {
            // Deletes are re-enabled whether or not this run failed.
            this.DeleteOperationsEnabled = true;
            if (e.Error != null)
            {
                var message = "Error deleting file list: " + e.Error.GetFullMessage() + ".";
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError(message, null, null, null);
            }
            else
            {
                // The count is the number of files handed to the worker, which DeleteSelectedItems
                // returns unchanged.
                var filesDeleted = (List<RemoteFileMetadata>)e.Result;
                const string Message = "Operation successful on <{0}> files";
                ServiceLocator.Current.GetInstance<IDialogService>().ShowMessage(
                    string.Format(Message, filesDeleted.Count), null, null, null);
            }

            // Reloads the listing so that deleted files disappear from the view.
            this.RefreshBackupFileHistory();
        }

        private void DeleteSelectedItems(object sender, DoWorkEventArgs e)
        {
            if (this.SelectedBackupDestinationViewModel == null)
            {
                throw new ArgumentNullException("SelectedBackupDestinationViewModel");
            }

            if (this.SelectedBackupJob == null)
            {
                throw new ArgumentNullException("SelectedBackupDestinationViewModel");
            }

            // A fresh token source is created, so CancelCurrentBackupJobExecutionContext can stop
            // this delete.
            this.InitalizeCancellationToken();
            var executionContext = new BackupJobExecutionContext(
                this.SelectedBackupJob, DatabaseBackupType.UnknownOrNotSpecified, Environment.MachineName, false,
                this.cancellationToken);

            var remoteFiles = (List<RemoteFileMetadata>)e.Argument;
            DestinationPluginController.Instance.DeleteDestinationFiles(
                this.SelectedBackupDestinationViewModel.BackupDestination, executionContext, remoteFiles);

            // The requested list is passed back as the result for the completion message.
            e.Result = remoteFiles;
        }
    }
}
