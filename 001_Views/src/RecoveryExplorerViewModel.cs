/*
 * Drives a recovery explorer that lists, filters, sorts, deletes and downloads backup files at a
 * backup job's destinations. Picking a job rebuilds the destination list, and picking a
 * destination resets CurrentRemoteDir to that destination's root. Changes to the job, destination,
 * date range or IncludeUnowned call RefreshListing, which runs the listing on one
 * BackgroundWorker; its completion handler filters the results by date, wraps them in
 * RemoteFileViewModel and re-sorts them. Deletes run on a second worker and end by refreshing the
 * listing. Downloads run as a Task that reports progress. Deletes and downloads share one
 * cancellation source, which CancelOperation targets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.ViewModels;
using Views;

// ReSharper disable InconsistentNaming

#nullable enable
public sealed class RecoveryExplorerViewModel : ViewModelBase
{
    #region Constructor / Destructor
    /// <summary>
    /// Both workers get their handlers before the loading calls below, because those calls can
    /// start the listing worker straight away. A null backupJob leaves nothing selected.
    /// </summary>
    public RecoveryExplorerViewModel(BackupJob? backupJob)
    {
        _backgroundWorker            = new BackgroundWorker();
        _recoveryExplorerBGWorker    = new BackgroundWorker();


        // Runs on a worker thread and reads the view-model properties as they are at that moment.
        // Any exception thrown here reaches RunWorkerCompleted as b.Error rather than the caller.
        _recoveryExplorerBGWorker.DoWork += (x, b) =>
        {
            if (SelectedBackupDestinationViewModel == null)
            {
                throw new ArgumentNullException(nameof(SelectedBackupDestinationViewModel));
            }

            if (CurrentRemoteDir == null)
            {
                throw new ArgumentNullException(nameof(CurrentRemoteDir));
            }

            if (SelectedBackupJob == null)
            {
                throw new ArgumentNullException(nameof(CurrentRemoteDir));
            }

            List<RemoteFileMetadata> remoteFileMetadatas = new List<RemoteFileMetadata>();
            // The listing context has no cancellation source, so CancelOperation cannot stop a
            // listing.
            BackupJobExecutionContext context    = new BackupJobExecutionContext(SelectedBackupJob, DatabaseBackupType.Full,
                                                         AppHost.GetInstance().GetGlobalSettings(), false, null);
            var dest = SelectedBackupDestinationViewModel.BackupDestination;
            // Points the destination at the folder being browsed so the plugin lists that folder
            // rather than the root.
            dest.RemoteDir = CurrentRemoteDir;

            var tmp = new[] { @"\", @"/" };
            
            // if the dirs are not the same depth then we need a nav up option!
            if (CurrentRemoteDir.Split(tmp, StringSplitOptions.RemoveEmptyEntries).Length != dest.RemoteDirRoot.Split(tmp, StringSplitOptions.RemoveEmptyEntries).Length)
            {
                // NavigateToFolder recognises this entry only by its ".." name.
                remoteFileMetadatas.Add(new RemoteFileMetadata("..", null, 0L, true, true));
            }
            
            // The plugin fills the same list after the ".." entry.
            DestinationPluginController.Instance.GetDestinationFolderFileListing(dest, context, remoteFileMetadatas, IncludeUnowned);
            b.Result = remoteFileMetadatas;
        };
        // Busy and delete flags are cleared before any early return, so they are reset whatever
        // the outcome.
        _recoveryExplorerBGWorker.RunWorkerCompleted += (x, b) =>
        {
            IsWorking = false;
            DeleteOperationsEnabled = false;

            if (b.Cancelled)
            {
                return;
            }

            if (b.Error != null)
            {
                var ex = b.Error;
                string message = GlobalStrings.ApplicationName + AppLang.UnexpectedError + ". Details:\n\n" +
                                 ex.GetFullMessage() + ".";
                ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(message);
                return;
            }

            // The job may have been cleared while the listing ran.
            if (SelectedBackupJob == null)
            {
                return;
            }

            List<RemoteFileViewModel> toAdd = new List<RemoteFileViewModel>();
            List<RemoteFileMetadata> remoteFiles = (List<RemoteFileMetadata>)b.Result;
            
            foreach (RemoteFileMetadata remoteFileMetadata in remoteFiles)
            {
                // Folders bypass the date filter, so navigation stays possible whatever range is
                // set.
                if (!remoteFileMetadata.IsFolder)
                {
                    // Start is cut to midnight, so that whole day is included.
                    if (Start != null && (remoteFileMetadata.LastMod < Start.Value.Date))
                    {
                        continue;
                    }

                    // End is stretched to 23:59:59 of its day. An End of 14:00 on some day
                    // therefore admits files modified at 20:00 on that day.
                    if (End != null && (remoteFileMetadata.LastMod > End.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59)))
                    {
                        continue;
                    }    
                }

                // Each row receives its own DeepCopy of the job's source, which EditSource later
                // changes and restores.
                RemoteFileViewModel viewMod = new RemoteFileViewModel(remoteFileMetadata,
                    SelectedBackupJob.Source.DeepCopy());

                // Entries that RemoteFileViewModel could not parse never appear in the list.
                if (viewMod.ParsedSuccessfully)
                {
                    toAdd.Add(viewMod);
                }
            }

            RemoteFiles.AddRange(toAdd, true);
            // Restores the user's last column sort, which is otherwise lost when the list is
            // rebuilt.
            ReapplySort();
            // The count includes folders, the ".." row and files dropped by the date filter.
            DeleteOperationsEnabled = remoteFiles.Count > 0; // if 0 then root dir
        };


        _backgroundWorker.DoWork += DeleteWorkAsync;
        _backgroundWorker.RunWorkerCompleted += (_, b) =>
        {
            // Deleting is re-enabled after success and after failure. RefreshListing runs in both
            // cases, and IsWorking stays set until that listing completes.
            DeleteOperationsEnabled = true;
            if (b.Error != null)
            {
                ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(GlobalStrings.ApplicationName + AppLang.UnexpectedError + ". Details:\n\n" +
                                 b.Error.GetFullMessage() + ".");
            }
            else
            {
                // Result is the list passed in as the argument, so the count is the number of
                // files requested, not the number confirmed deleted.
                List<RemoteFileMetadata> remoteFiles = (List<RemoteFileMetadata>)b.Result;
                ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowMessage(String.Format(AppLang.BackupFilesRemovedSuccess, remoteFiles.Count));
            }

            RefreshListing();
        };

        RemoteFiles = new RangeObservableCollection<RemoteFileViewModel>();
        // The job list is read once here and is not reloaded later.
        _backupJobs = new ObservableCollection<BackupJob>(ServiceManager.Instance.GetBackupJobs());
        _backupDestinations = new ObservableCollection<BackupDestinationViewModel>();

        if (backupJob != null)
        {
            SelectedBackupJob = backupJob;
        }

        LoadBackupDestinations();

        RefreshListing();

        // load setting state
        IncludeUnowned = UserSettingsRegistry.RecoveryExplorerIncludeUnowned;
    }
    #endregion

    #region Private Fields
    /// <summary>
    /// Replaced by each delete and each download, so only the latest operation can be cancelled.
    /// </summary>
    CancellationTokenSource? _backupCancellationTokenSource;
    private int progressValue;
    private DateTime? _end;
    private bool _IncludeUnowned;
    private bool _deleteOperationsEnabled;
    /// <summary>
    /// Holds the last sort key and direction so that ReapplySort can repeat the sort after each
    /// refresh.
    /// </summary>
    private Tuple<Func<RemoteFileViewModel, object>, bool>? _orderFilter;
    private bool _isDownloading;
    private bool _isWorking;
    private readonly BackgroundWorker _recoveryExplorerBGWorker;
    private readonly BackgroundWorker _backgroundWorker;
    private RangeObservableCollection<RemoteFileViewModel> _remoteFiles;
    private readonly ObservableCollection<BackupJob> _backupJobs;
    private readonly ObservableCollection<BackupDestinationViewModel> _backupDestinations;
    #endregion

    #region Public Properties
    public RangeObservableCollection<RemoteFileViewModel> RemoteFiles
    {
        get => _remoteFiles;
        set => _remoteFiles = value;
    }
    public ObservableCollection<BackupJob> BackupJobs
    {
        get => _backupJobs;
    }
    public ObservableCollection<BackupDestinationViewModel> BackupDestinations
    {
        get => _backupDestinations;
    }

    /// <summary>
    /// Raises no change notification. SelectedBackupDestinationViewModel and NavigateToFolder
    /// change it, and the listing worker reads it.
    /// </summary>
    public string? CurrentRemoteDir { get; set; }


    public bool IsCancellationRequested => _backupCancellationTokenSource?.IsCancellationRequested == true;


    public bool IsRecoveryTargetSelected =>
        SelectedBackupJob != null && SelectedBackupDestinationViewModel != null;
    public bool IsBackupJobSelected => SelectedBackupJob != null;

    private BackupJob? _selectedBackupJob;
    /// <summary>
    /// LoadBackupDestinations rebuilds the destination list but leaves
    /// SelectedBackupDestinationViewModel unchanged.
    /// </summary>
    public BackupJob? SelectedBackupJob
    {
        get => _selectedBackupJob;
        set
        {
            if (_selectedBackupJob != value)
            {
                _selectedBackupJob = value;
                OnPropertyChanged(nameof(SelectedBackupJob));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(IsBackupJobSelected));

                //reload backup destination, hence overriding the selection
                LoadBackupDestinations();
                RefreshListing();
            }
        }
    }

    private BackupDestinationViewModel? _selectedBackupDestinationViewModel;
    public BackupDestinationViewModel? SelectedBackupDestinationViewModel
    {
        get => _selectedBackupDestinationViewModel;
        // Setting null stores it without a notification or a refresh. Only a non-null value resets
        // the folder and lists again.
        set
        {
            if (_selectedBackupDestinationViewModel != value)
            {
                _selectedBackupDestinationViewModel = value;
                if (_selectedBackupDestinationViewModel != null)
                {
                    CurrentRemoteDir = _selectedBackupDestinationViewModel!.BackupDestination.RemoteDirRoot; // sets to root of storage location
                    OnPropertyChanged(nameof(SelectedBackupDestinationViewModel));
                    OnPropertyChanged(nameof(IsWorking));
                    RefreshListing();
                }
            }
        }
    }

    private bool _searchVisible;
    public bool SearchVisible
    {
        get => _searchVisible;
        set
        {
            if (_searchVisible != value)
            {
                _searchVisible = value;
                OnPropertyChanged(nameof(SearchVisible));
            }
        }
    }


    private DateTime? _start;
    public DateTime? Start
    {
        get => _start;
        set
        {
            if (_start != value)
            {
                _start = value;
                OnPropertyChanged(nameof(Start));
                RefreshListing();
            }
        }
    }

    public DateTime? End
    {
        get => _end;
        set
        {
            if (_end != value)
            {
                _end = value;
                OnPropertyChanged(nameof(End));
                RefreshListing();
            }
        }
    }

    /// <summary>
    /// True while a listing or delete flag is set or while a download runs; the setter changes only
    /// the first of these.
    /// </summary>
    public bool IsWorking
    {
        get => _isWorking || _isDownloading;
        set
        {
            _isWorking = value;
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(IsBackupJobSelected));
        }
    }
    public bool NotIsWorking => !IsWorking;

    /// <summary>
    /// Every assignment, including one with an unchanged value, saves the setting and refreshes the
    /// listing.
    /// </summary>
    public bool IncludeUnowned
    {
        get => _IncludeUnowned;
        set
        {
            _IncludeUnowned = value;
            OnPropertyChanged(nameof(IncludeUnowned));
            LanguageUtils.IgnoreErrors(SaveIncludeUnownedSetting);
            RefreshListing();
        }
    }

    public bool DeleteOperationsEnabled
    {
        get => _deleteOperationsEnabled;
        set
        {
            _deleteOperationsEnabled = value;
            OnPropertyChanged(nameof(DeleteOperationsEnabled));
        }
    }

    /// <summary>
    /// Only downloads report progress, so the bar is indeterminate at all other times.
    /// </summary>
    public bool IsIndeterminate => !_isDownloading;
    public int ProgressValue
    {
        get => progressValue;
        set
        {
            if (progressValue != value)
            {
                progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        set
        {
            if (_isDownloading != value)
            {
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(IsIndeterminate));
            }
        }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Cancels only the token source that was created last.
    /// </summary>
    public void CancelOperation()
    {
        if (!IsCancellationRequested && _backupCancellationTokenSource != null)
        {
            _backupCancellationTokenSource.Cancel();
        }
    }

    public void ReapplySort()
    {
        if (_orderFilter != null)
        {
            ApplySortOrder(_orderFilter.Item1, _orderFilter.Item2);
        }
    }

    /// <summary>
    /// In both directions the ".." row comes first and folders come before files; only the user's
    /// key is reversed. The descending branch orders by !IsNavUpName ascending, which puts false
    /// first, while the ascending branch orders by IsNavUpName descending, which puts true first;
    /// both place ".." at the top.
    /// </summary>
    public void ApplySortOrder(Func<RemoteFileViewModel, object> filter, bool descending)
    {
        _orderFilter = new Tuple<Func<RemoteFileViewModel, object>, bool>(filter, descending);

        var toAdd = descending ? // order directories according to user order filter.
                RemoteFiles.OrderBy(x => !x.IsNavUpName) // nav up
                .ThenBy(x => !x.IsFolder) // folders
                .ThenByDescending(filter)
                .ToList() : RemoteFiles.OrderByDescending(x => x.IsNavUpName)
                .ThenByDescending(x => x.IsFolder)
                .ThenBy(filter).ToList();

        RemoteFiles.AddRange(toAdd.ToList(), true);
    }

    /// <summary>
    /// Takes a folder name relative to CurrentRemoteDir, or ".." to go up one level.
    /// </summary>
    public void NavigateToFolder(string dir)
    {
        // check if nav up
        if (dir.Equals("..") && SelectedBackupDestinationViewModel != null && CurrentRemoteDir != null)
        {
            var rootDir = SelectedBackupDestinationViewModel.BackupDestination.RemoteDirRoot;
            // Assumes CurrentRemoteDir begins with the root. For example, root "\Backups" and
            // current "\Backups\Db1\Full" leave tokens [Db1, Full], giving "\Backups\Db1". With a
            // single token, the join is empty and gives "\Backups\", which the depth check in the
            // listing worker treats as the root.
            var tokens = CurrentRemoteDir.Remove(0, rootDir.Length).Split(new[]{@"\", @"/"}, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length != 0)
            {
                CurrentRemoteDir = rootDir + @"\" + String.Join(@"\", tokens, 0, tokens.Length - 1);//navigate up one order
            }

        }
        else  // just navigate down directory
        {
            // A null CurrentRemoteDir concatenates as empty, giving "\" followed by dir.
            CurrentRemoteDir += @"\" + dir;
        }
        RefreshListing();
    }

    /// <summary>
    /// Builds one BackupDestinationViewModel per destination of the selected job. With no job
    /// selected, the existing list is kept unchanged.
    /// </summary>
    private void LoadBackupDestinations()
    {
        // attach client side vm
        if (SelectedBackupJob == null)
            return;

        BackupDestinations.Clear();
        foreach (var destination in SelectedBackupJob.Destinations)
        {
            BackupDestinations.Add(new BackupDestinationViewModel(destination.DeepCopy()));
        }
    }

    public void EditSource(Window owner, RemoteFileViewModel remoteFile)
    {
        if (SelectedBackupDestinationViewModel == null || SelectedBackupJob == null)
        {
            return;
        }

        // The row's source is copied before the dialog opens and put back afterwards, so changes
        // made in the restore window do not stay on the row.
        var backupSourceStore = remoteFile.BackupSource.DeepCopy();
        var destinationStore = SelectedBackupDestinationViewModel.BackupDestination;

        var window = new RemoteRestoreWindow(SelectedBackupJob, destinationStore, remoteFile)
        {
            Owner = owner
        };
        
        window.ShowDialog();

        remoteFile.BackupSource = backupSourceStore.DeepCopy();
    }

    /// <summary>
    /// A call made while a listing is running is dropped entirely, and RemoteFiles is not cleared.
    /// </summary>
    public void RefreshListing()
    {
        if (_recoveryExplorerBGWorker.IsBusy)
        {
            return;
        }

        // The list is cleared even when no job or destination is selected, so the view empties.
        RemoteFiles.Clear();
        if (SelectedBackupJob == null || SelectedBackupDestinationViewModel == null)
        {
            return;
        }

        IsWorking = true;

        // do work in background
        _recoveryExplorerBGWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Unlike DeleteFiles, this leaves DeleteOperationsEnabled unchanged. RunWorkerAsync throws
    /// InvalidOperationException if a delete is already running.
    /// </summary>
    public void DeleteFile(RemoteFileViewModel remoteFileViewModel)
    {
        IsWorking = true;
        _backgroundWorker.RunWorkerAsync(new List<RemoteFileMetadata>()
        {
            remoteFileViewModel.RemoteFileMetaData
        });
    }

    public void DeleteFiles(List<RemoteFileViewModel> remoteFileViewModel)
    {
        IsWorking = true;
        DeleteOperationsEnabled = false;
        _backgroundWorker.RunWorkerAsync(remoteFileViewModel.Select(x=> x.RemoteFileMetaData).ToList());
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Runs on the delete worker's thread with a fresh token source that CancelOperation can reach.
    /// </summary>
    private void DeleteWorkAsync(object? sender, DoWorkEventArgs e)
    {
        if (SelectedBackupDestinationViewModel == null)
        {
            throw new ArgumentNullException(nameof(SelectedBackupDestinationViewModel));
        }
        if (SelectedBackupJob == null)
        {
            throw new ArgumentNullException(nameof(SelectedBackupDestinationViewModel));
        }
        _backupCancellationTokenSource = new CancellationTokenSource();

        BackupJobExecutionContext context = new BackupJobExecutionContext(SelectedBackupJob, DatabaseBackupType.Full,
            AppHost.GetInstance().GetGlobalSettings(), false,
            _backupCancellationTokenSource);

        // The argument is the metadata list built by DeleteFile or DeleteFiles.
        var remoteFileList = (List<RemoteFileMetadata>)e.Argument!;
        DestinationPluginController.Instance.DeleteDestinationFiles(
            SelectedBackupDestinationViewModel.BackupDestination, context, remoteFileList);

        e.Result = remoteFileList;
    }

    /// <summary>
    /// Runs on the thread pool, so IsDownloading and ProgressValue raise their notifications from
    /// that thread. Returns null when no job or destination is selected.
    /// </summary>
    public Task<FileInfo?> DownloadFileAsync(RemoteFileViewModel remote, string tempDest)
    {
        return Task<FileInfo?>.Factory.StartNew(() =>
        {
            if (SelectedBackupJob == null || SelectedBackupDestinationViewModel == null)
            {
                return null;
            }

            try
            {
                IsDownloading = true;
                var backupJob = SelectedBackupJob.DeepCopy();
                // TempFolder is set on the DeepCopy result rather than on SelectedBackupJob.
                backupJob.Settings.TempFolder = tempDest; // override temp location

                _backupCancellationTokenSource = new CancellationTokenSource();

                BackupJobExecutionContext context = new BackupJobExecutionContext(backupJob, remote.BackupType,
                    AppHost.GetInstance().GetGlobalSettings(), false,
                    _backupCancellationTokenSource);

                context.TransferProgress += (sender, args) =>
                {
                    // Math.Max avoids division by zero when the total is unknown. For example, 512
                    // of 2048 bytes gives 25.
                    var percentDone = (((double) args.BytesTransferred) / Math.Max(args.BytesTotal, 1L)) * 100.00;
                    ProgressValue = (int) percentDone;
                };

                var remoteFiles = new List<RemoteFileMetadata> {remote.RemoteFileMetaData};
                DestinationPluginController.Instance.DownloadDestinationFiles(
                    SelectedBackupDestinationViewModel.BackupDestination, context, remoteFiles);

                // A cancelled download faults the task with OperationCanceledException even if a
                // file arrived.
                context.CancellationToken.ThrowIfCancellationRequested();
                if (context.TempBackupFiles.Count == 0)
                {
                    throw new Exception("Failed to download backup file from " + GlobalStrings.ApplicationName +
                                        ". Destination file may not exist anymore.");
                }

                // Only the first temporary file is returned.
                return context.TempBackupFiles.First();
            }
            finally
            {
                // Runs on every path, including exceptions, so the progress bar always returns to
                // indeterminate.
                IsDownloading = false;
            }
        });
    }

    private void SaveIncludeUnownedSetting()
    {
        UserSettingsRegistry.RecoveryExplorerIncludeUnowned = IncludeUnowned;
    }

    #endregion
}
