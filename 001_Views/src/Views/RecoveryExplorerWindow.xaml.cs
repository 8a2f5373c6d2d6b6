/*
 * Lists the remote backup files of one backup job and passes user actions to a
 * RecoveryExplorerViewModel built from that job. The menu item handlers take the clicked
 * RemoteFileViewModel from the menu item's DataContext and close the drop-down that holds it. They
 * then call download, recover or purge on the view model. A download runs as a task whose
 * continuation, CompleteDownload, runs on the UI context. Closing the window during a download
 * requests cancellation and keeps the window open, and the cancellationRequested flag lets that
 * continuation close it later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.GridView.SearchPanel;

namespace Views
{

    /// <summary>
    /// Interaction logic for RecoveryExplorerWindow.xaml
    /// </summary>
    public sealed partial class RecoveryExplorerWindow : Window

    {

        /// <summary>
        /// Set only when a close was held back to cancel a download, so CompleteDownload knows to
        /// close the window once the cancelled download has finished.
        /// </summary>
        bool cancellationRequested;

        /// <summary>
        /// Column whose sort direction is set from _currentSortingState after a folder is opened;
        /// OnActivationRow skips that step while this is null.
        /// </summary>
        GridViewColumn _dateColumn;

        SortingState _currentSortingState = SortingState.Descending;

        #region Constructor

        public RecoveryExplorerWindow(BackupJob job)
        {

            InitializeComponent();

            this.DataContext = new RecoveryExplorerViewModel(job);

        }

        #endregion


        #region Private Methods

        /// <summary>
        /// A direct cast, so it throws InvalidCastException if DataContext is replaced by an object
        /// of another type.
        /// </summary>
        RecoveryExplorerViewModel ViewModel => (RecoveryExplorerViewModel)this.DataContext;

        #endregion


        #region Events

        private void RefreshClick(object sender, RoutedEventArgs e)
        {

            ViewModel.RefreshBackupFileHistory();

        }

        private void DownloadClick(object sender, RoutedEventArgs e)
        {

            // The file comes from the menu item's DataContext, so clicks that did not start on a
            // RadMenuItem are ignored.
            var item = e.OriginalSource as RadMenuItem;
            if (item == null) return;
            ClosePopup(item);

            var model = item.DataContext as RemoteFileViewModel;
            if (model == null) return;

            var dlg = new RadOpenFolderDialog { Multiselect = false, LoadDrivesInBackground = true, Owner = this };

            var result = dlg.ShowDialog();

            // ShowDialog returns a nullable bool; Cancel and null both skip the download.
            if (result == true)
            {

                // The continuation is scheduled on the UI synchronization context, so
                // CompleteDownload can show message boxes and set DialogResult.
                ViewModel.DownloadBackupFile(model, dlg.FileName).ContinueWith(CompleteDownload, TaskScheduler.FromCurrentSynchronizationContext());

            }

        }

        private void RecoverClick(object sender, RoutedEventArgs e)
        {

            var item = e.OriginalSource as RadMenuItem;
            if (item == null) return;
            ClosePopup(item);

            var model = item.DataContext as RemoteFileViewModel;
            if (model == null) return;

            var ext = Path.GetExtension(model.Name);
            // Files with the developer, SQLite or MongoDB extension, and names whose extension is
            // null, skip the prompt. Any other extension asks first, and No ends the handler.
            if (ext != null &&
                !Constants.DeveloperBackupExtension.Equals(ext, StringComparison.OrdinalIgnoreCase) &&
                !Constants.SqLiteExtension.Equals(ext, StringComparison.OrdinalIgnoreCase) &&
                !Constants.MongoDbExtension.Equals(ext, StringComparison.OrdinalIgnoreCase) &&
                MessageBox.Show(@"Are you sure you want to recover this backup as a database?", @"SQL Backup Master", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {

                return;

            }

            // With no selected job, nothing is recovered.
            if (ViewModel.SelectedBackupJob != null)
            {

                // If pausing fails, the handler stops before recovery, so there is no schedule to
                // resume.
                if (!ServiceManager.Instance.SetJobSchedulePaused(ViewModel.SelectedBackupJob.ID, true))
                {
                    MessageBoxHelper.ShowGenericError(@"This backup's schedule could not be paused. The backup is already running. Please contact Fendarel Support.", false);
                    return;
                }
                
                try
                {

                    ViewModel.RecoverDatabaseFile(this, model);

                }
                catch (Exception ex)
                {

                    MessageBoxHelper.ShowGenericError(ex.Message, false);

                }
                finally
                {

                    // Runs in finally, so the schedule is resumed even when recovery throws. The
                    // inner try reports a failed resume instead of letting it escape the click
                    // handler.
                    try
                    {

                        ServiceManager.Instance.SetJobSchedulePaused(ViewModel.SelectedBackupJob.ID, false);

                    }
                    catch (Exception ex)
                    {

                        MessageBoxHelper.ShowGenericError(ex.Message, false);

                    }

                }

            }

        }

        private void ViewReportClick(object sender, RoutedEventArgs e)
        {

        }

        static void ClosePopup(object model)
        {

            // ParentOfType walks up the visual tree; the null-conditional operator lets a
            // non-menu-item argument fall through without effect.
            var parent = (model as RadMenuItem)?.ParentOfType<RadDropDownButton>();
            if (parent != null)
            {

                parent.IsOpen = false;

            }

        }

        void DeleteAllClick(object sender, RoutedEventArgs e)
        {

            // Ignored while the view model is busy, so a purge never overlaps another operation.
            if (ViewModel.IsWorking) return;

            var files = new List<RemoteFileViewModel>();

            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var obj in FilesGrid.Items)
            {

                var item = obj as RemoteFileViewModel;
                // Only file rows are collected, never folders. For example, a listing of three
                // files and two folders asks to purge 3 file(s).
                if (item != null && !item.IsFolder)
                {

                    files.Add(item);

                }

            }

            if (files.Count > 0)
            {

                // Confirm does not block, so the delete happens in the Closed callback using the
                // captured files list. Cancel has focus by default, so pressing Enter does not
                // purge.
                RadWindow.Confirm(new DialogParameters
                {
                    Owner = this,
                    Header = @"Purge files",
                    Content = $@"Are you sure you want to purge {files.Count} file(s)?",
                    DialogStartupLocation = WindowStartupLocation.CenterOwner,
                    OkButtonContent = @"Yes",
                    CancelButtonContent = @"No",
                    DefaultFocusedButton = ResponseButton.Cancel,
                    Opened = PlayExclamationSound,
                    Closed = (s, a) =>
                    {

                        if (a.DialogResult == true)
                        {

                            try
                            {

                                // The wait cursor is disposed when the block exits, even if the
                                // delete throws.
                                using (new WaitCursor())
                                {


                                    ViewModel.DeleteAllRemoteFiles(files);

                                }

                            }
                            catch (Exception ex)
                            {

                                MessageBoxHelper.ShowGenericError($@"Error deleting files. {ex.GetFullMessage()}. The task was aborted.", false);

                            }

                        }
                    }
                });

            }
            else
            {
                MessageBoxHelper.ShowGenericError(@"There are no files to delete.", false);
            }

        }

        void HelpClick(object sender, ExecutedRoutedEventArgs e)
        {

            HelpHelper.ShowTopic(HelpHelper.GetKeyForPageTopic(HelpPage.RecoveryExplorerWindow));
        }

        private void OnShowHelp(object sender, RoutedEventArgs e)
        {

            HelpHelper.ShowTopic(HelpHelper.GetKeyForPageTopic(HelpPage.RecoveryExplorerWindow));

        }

        private void OnActivationRow(object sender, RowEventArgs e)
        {

            // Only folder rows react: activating one opens it, and then the stored sort direction
            // is applied again to the date column.
            var row = e.Row?.DataContext as RemoteFileViewModel;
            if (row != null && row.IsFolder)
            {
                ViewModel.SelectFolder(row.Name);

                if (_dateColumn != null)
                {
                    _dateColumn.SortingState = _currentSortingState;
                }

            }

        }

        void SearchBoxVisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            // Hiding the search panel clears its search value, so a search the user can no longer
            // see stops filtering the rows. The command target is the grid's search panel, or null
            // if none is found.
            if (e.NewVisibility == Visibility.Collapsed)
            {
                var result = GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand;
                result?.Execute(
                    null,
                    FilesGrid.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault()
                    );
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While a download runs, closing requests cancellation and keeps the window open.
            // CompleteDownload closes it afterwards through DialogResult.
            if (ViewModel.IsDownloading)
            {

                ViewModel.CancelCurrentBackupJobExecutionContext();

                this.cancellationRequested = true;

                e.Cancel = true;

            }
            else if (ViewModel.IsWorking)
            {

                // Other work cannot be cancelled from here, so the close is refused with a
                // message.
                MessageBoxHelper.ShowGenericError(@"Download is in progress, please wait to finish or cancel download first", false);

                e.Cancel = true;

            }
        }
        #endregion


        #region Private Methods

        private static void PlayExclamationSound(object s, EventArgs a)
        {

            SystemSounds.Exclamation.Play();

        }

        /// <summary>
        /// Runs on the UI context when the download task ends. After a cancellation it deletes the
        /// returned file without showing any message, errors from the delete are ignored, and the
        /// window closes only if the close was held back. Otherwise it reports either the task's
        /// full error message or a success notice.
        /// </summary>
        private void CompleteDownload(Task<FileInfo> task)
        {

            if (ViewModel.IsCancellationRequested)
            {

                if (task.Result != null)
                {

                    LanguageUtils.IgnoreErrors(() => FileUtils.DeleteFileLong(task.Result.FullName));

                    if (cancellationRequested)
                    {

                        // Setting DialogResult on a window that was not shown as a dialog throws
                        // in WPF, so any error is ignored here.
                        LanguageUtils.IgnoreErrors(() => DialogResult = true);

                    }

                }

            }
            else if (task.Exception != null)
            {

                MessageBoxHelper.ShowGenericError(task.Exception.GetFullMessage(), false);

                return;

            }
            else
            {
                MessageBoxHelper.ShowGenericInfo(@"The file was downloaded", false);

            }

        }

        #endregion

    }

}
