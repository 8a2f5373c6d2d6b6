/*
 * Shows the files at a backup job's remote destination and lets the user open folders, download,
 * restore, delete and clean up files from the grid's context menu. A RecoveryExplorerViewModel
 * built from the job becomes the DataContext, and every handler reaches it through GetViewModel.
 * The grid layout is restored on load and saved on close under a key that includes the major
 * product version. Downloads run asynchronously and report back on the UI thread through
 * OnDownloadCompleted. Closing during a download cancels it and sets closeAfterCancel, so that
 * callback can close the window later. The last sort is kept in fields and applied again after
 * each folder navigation.
 */
namespace Views
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Windows.Input;
    using SQLBackupMaster.Data;
    using SQLBackupMaster.ServiceClient;
    using Telerik.Windows;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Controls.GridView.SearchPanel;
    using SQLBackupMaster.Common.Backup;
    using SQLBackupMaster.Common.Extensions;
    using SQLBackupMaster.Common.UI;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Utility;
    using SQLBackupMaster.ViewModels;

    /// <summary>
    /// Interaction logic for RemoteFilesWindow.xaml
    /// </summary>
    [Guid("67E57531-1D0E-4720-92EE-A9C5479CEB86")]
    public sealed partial class RemoteFilesWindow
    {
        /// <summary>
        /// Set by Window_Closing when a close request arrives during a download.
        /// OnDownloadCompleted reads it after the cancelled download has ended and its file has
        /// been deleted, and only then closes the window.
        /// </summary>
        private bool closeAfterCancel;

        /// <summary>
        /// The last column the user sorted. FilesGrid_Sorting writes it and FilesGrid_RowActivated
        /// reads it, so the listing of a newly opened folder gets the same ordering. It stays null
        /// until the first sort.
        /// </summary>
        private Telerik.Windows.Controls.GridViewColumn sortedColumn;

        /// <summary>
        /// The direction paired with sortedColumn. It is applied only when sortedColumn is
        /// non-null, so the None set in the constructor is never applied on its own.
        /// </summary>
        private Telerik.Windows.Controls.SortingState sortingState;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFilesWindow"/> class.
        /// </summary>
        /// <param name="backupJob">
        /// The backup Job.
        /// </param>
        public RemoteFilesWindow(BackupJob backupJob)
        {
            this.sortingState = Telerik.Windows.Controls.SortingState.None;
            this.InitializeComponent();
            // Every handler casts DataContext back to this type. Assigning a different object to
            // DataContext would make GetViewModel throw an InvalidCastException.
            this.DataContext = new RecoveryExplorerViewModel(backupJob);
        }

        /// <summary>
        /// Returns the view model for this window.
        /// </summary>
        /// <returns>The view model.</returns>
        private RecoveryExplorerViewModel GetViewModel()
        {
            // This is a direct cast rather than 'as', so a wrong DataContext fails here and not
            // later as a null reference.
            return (RecoveryExplorerViewModel)this.DataContext;
        }

        /// <summary>
        /// Occurs when this window is loaded.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">The event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() =>
            {
                GridViewPersistenceHelper persistenceHelper = new GridViewPersistenceHelper();
                // The key has the major product version appended, so version 9 gives
                // DownloadRemoteBackupsViewGridLayout9. Window_Closing must build exactly the same
                // key, or saved layouts will never be found again.
                persistenceHelper.RestoreObjectState(this.filesGrid, "DownloadRemoteBackupsViewGridLayout" + VersionHelper.GetMajorProductVersion());
            });
        }

        /// <summary>
        /// Closing event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="CancelEventArgs"/> instance containing the event data.</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Three outcomes: an active download is cancelled and the close vetoed, other busy
            // work is reported and the close vetoed, and otherwise the close proceeds.
            // IsDownloading is checked first, so a download is cancelled instead of being reported
            // as busy.
            if (this.GetViewModel().IsDownloading)
            {
                this.GetViewModel().CancelOperation();
                this.closeAfterCancel = true;
                // The veto keeps the window open. It closes later only if OnDownloadCompleted sees
                // the cancellation, gets a non-null file and finds closeAfterCancel set.
                e.Cancel = true;
            }
            else if (this.GetViewModel().IsWorking)
            {
                MessageBoxHelper.ShowGenericError(@"Unable to close at the moment - Busy", false);
                e.Cancel = true;
            }

            // The layout is saved only when the close really goes ahead, so a vetoed close stores
            // nothing.
            if (!e.Cancel)
            {
                LanguageUtils.IgnoreErrors(() =>
                    {
                        int majorProductVersion = VersionHelper.GetMajorProductVersion();
                        GridViewPersistenceHelper persistenceHelper = new GridViewPersistenceHelper();
                        persistenceHelper.PersistObjectState(
                            this.filesGrid,
                            "DownloadRemoteBackupsViewGridLayout" + majorProductVersion.ToString());
                    });
            }
        }

        /// <summary>
        /// Refresh button click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            this.GetViewModel().RefreshListing();
        }

        /// <summary>
        /// Shows a folder dialog to get the output folder for the download of a file.
        /// </summary>
        /// <returns>The path of the folder selected.</returns>
        private static string ShowFolderDialog()
        {
            // Any exception from creating or showing the dialog is shown to the user and turned
            // into a null result. Callers therefore only need to check for null or empty.
            try
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog
                                                 {
                                                     Description = "Select the output folder for the downloaded backup"
                                                 };

                // Cancelling the dialog gives null rather than an empty path.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }

            return null;
        }

        /// <summary>
        /// Clicked download as menu item.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void DownloadAsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The handler works from the clicked RadMenuItem, taken from OriginalSource rather
            // than from sender. Its DataContext is expected to be the row's RemoteFileViewModel,
            // and any other source ends the handler without a message.
            RadMenuItem menuItem = e.OriginalSource as RadMenuItem;

            if (menuItem == null)
            {
                return;
            }

            KeepMenuOpen(menuItem);

            RemoteFileViewModel remoteFileViewModel = menuItem.DataContext as RemoteFileViewModel;

            if (remoteFileViewModel != null)
            {
                string outputPath = ShowFolderDialog();

                // A null or empty path means no folder was chosen or the dialog failed, and
                // nothing is downloaded.
                if (outputPath != null && !string.IsNullOrEmpty(outputPath))
                {
                    // The continuation is scheduled on the UI synchronization context captured
                    // here, so OnDownloadCompleted can touch the window and show message boxes.
                    // Because no continuation options are given, it runs whether the task
                    // succeeds, faults or is cancelled.
                    this.GetViewModel().DownloadFileAsync(
                        remoteFileViewModel,
                        outputPath)
                        .ContinueWith(this.OnDownloadCompleted, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
        }

        /// <summary>
        /// Clicked restore menu item.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RadMenuItem menuItem = e.OriginalSource as RadMenuItem;

            if (menuItem == null)
            {
                return;
            }

            KeepMenuOpen(menuItem);

            RemoteFileViewModel remoteFileViewModel = menuItem.DataContext as RemoteFileViewModel;

            if (remoteFileViewModel != null)
            {
                // Path.GetExtension returns an empty string for a name without an extension. An
                // empty string matches no backup extension, so such files also get the
                // confirmation prompt.
                string extension = Path.GetExtension(remoteFileViewModel.Name);

                // Check if file is a backup file
                if (extension != null && !BackupFilenameParser.BackupExtensions.Any(a => a.Equals(extension, StringComparison.OrdinalIgnoreCase)))
                {
                    // Check if user really wants to restore
                    MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(
                        this,
                        "The selected file is not a recognized backup file. Do you still want to restore it?",
                        "Confirm Restore",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Only No ends the restore; Yes falls through to the pause-and-restore steps.
                    if (messageBoxResult == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                // Without a selected job nothing happens, and no message is shown.
                if (this.GetViewModel().SelectedBackupJob != null)
                {
                    // The job's schedule is paused for the whole restore. If the service does not
                    // confirm the pause, the restore is not started.
                    if (!ServiceManager.Instance.SetJobSchedulePaused(this.GetViewModel().SelectedBackupJob.ID, true))
                    {
                        MessageBoxHelper.ShowGenericError(
                            "This job could not be paused. Please refresh the jobs list and try again.",
                            false);
                        return;
                    }

                    try
                    {
                        // EditSource is given this window and the chosen file. Its exceptions are
                        // shown as messages and are not rethrown.
                        this.GetViewModel().EditSource(this, remoteFileViewModel);
                    }
                    catch (Exception exp)
                    {
                        MessageBoxHelper.ShowGenericError(exp.Message, false);
                    }
                    finally
                    {
                        // The schedule is resumed in finally, so it is resumed whether the restore
                        // succeeded or threw. The nested catch reports a failed resume instead of
                        // letting it escape the click handler.
                        try
                        {
                            ServiceManager.Instance.SetJobSchedulePaused(this.GetViewModel().SelectedBackupJob.ID, false);
                        }
                        catch (Exception exp)
                        {
                            MessageBoxHelper.ShowGenericError(exp.Message, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clicked delete menu item.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RadMenuItem menuItem = e.OriginalSource as RadMenuItem;

            if (menuItem == null)
            {
                return;
            }

            KeepMenuOpen(menuItem);

            RemoteFileViewModel remoteFileViewModel = menuItem.DataContext as RemoteFileViewModel;

            if (remoteFileViewModel != null)
            {
                var result = System.Windows.MessageBox.Show(
                    "Are you sure you want to delete this remote file?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The wait cursor covers the synchronous DeleteFile call. Setting Cursor
                        // back to null in finally resets it even when the delete throws.
                        this.Cursor = System.Windows.Input.Cursors.Wait;

                        this.GetViewModel().DeleteFile(remoteFileViewModel);
                    }
                    catch (Exception exp)
                    {
                        MessageBoxHelper.ShowGenericError("Unknown error deleting file - " + exp.GetFullMessage() + ".", false);
                    }
                    finally
                    {
                        this.Cursor = null;
                    }
                }
            }
        }

        /// <summary>
        /// Hands the clicked menu item to the shared menu helper.
        /// </summary>
        /// <param name="item">The menu item.</param>
        private static void KeepMenuOpen(object item)
        {
            EventHelper.ps(item);
        }

        /// <summary>
        /// Clicked clean up menu item.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RadRoutedEventArgs"/> instance containing the event data.</param>
        private void CleanupMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            // Clean-up takes the grid's current rows as its input; the row the menu was opened on
            // plays no part.
            this.CleanupRemoteFiles();
        }

        /// <summary>
        /// Performs the clean up of the backup files at the current destination.
        /// </summary>
        private void CleanupRemoteFiles()
        {
            // When the view model is busy, the handler returns silently without any message.
            if (this.GetViewModel().IsWorking)
            {
                return;
            }

            List<RemoteFileViewModel> files = new List<RemoteFileViewModel>();

            // Only file rows are collected and folder rows are skipped. A destination holding
            // nothing but subfolders therefore ends in the "No files" message.
            foreach (object item in this.filesGrid.Items)
            {
                RemoteFileViewModel remoteFileViewModel = item as RemoteFileViewModel;

                if (remoteFileViewModel != null)
                {
                    if (!remoteFileViewModel.IsFolder)
                    {
                        files.Add(remoteFileViewModel);
                    }
                }
            }

            if (files.Count > 0)
            {
                // With 12 file rows, the message begins "12 files found at the selected
                // destination."
                string message = string.Format("{0} files found at the selected destination. Are you sure you want to clean up the extra backup files?", files.Count) +
                                 Environment.NewLine + Environment.NewLine +
                                 "Only the files which meet the job's cleanup policy will be deleted.";

                // Deletion happens in the Closed callback and only when DialogResult is exactly
                // true, so No or closing the dialog (false or null) deletes nothing. Focus starts
                // on No, so pressing Enter does not start a clean-up.
                RadWindow.Confirm(new DialogParameters
                                      {
                                          Owner = this,
                                          Header = "Confirm Clean Up",
                                          Content = new TextBlock
                                                        {
                                                            Text = message,
                                                            TextWrapping = TextWrapping.Wrap,
                                                            Width = 350d,
                                                            Foreground =
                                                                ThemeHelper
                                                                .Instance
                                                                .MarkerBrush
                                                        },
                                          DialogStartupLocation = WindowStartupLocation.CenterOwner,
                                          OkButtonContent = "Clean up",
                                          CancelButtonContent = "No",
                                          DefaultFocusedButton = ResponseButton.Cancel,
                                          Opened = (s, ex) => System.Media.SystemSounds.Exclamation.Play(),
                                          Closed = (s, ex) =>
                                                       {
                                                           if (ex.DialogResult == true)
                                                           {
                                                               // delete the files selected
                                                               try
                                                               {
                                                                   // The using block keeps the WaitCursor only around
                                                                   // DeleteFiles and disposes it even if DeleteFiles
                                                                   // throws.
                                                                   using (new WaitCursor())
                                                                   {
                                                                       this.GetViewModel().DeleteFiles(files);
                                                                   }
                                                               }
                                                               catch (Exception exp)
                                                               {
                                                                   MessageBoxHelper.ShowGenericError(
                                                                       "Unknown error deleting file - " + exp.GetFullMessage() + ".", false);
                                                               }
                                                           }
                                                       },
                                      });
            }
            else
            {
                // This message also appears when the current folder holds only subfolders.
                MessageBoxHelper.ShowGenericError(
                    "No files could be found in the destination. Did you select the correct destination?",
                    false);
            }
        }

        /// <summary>
        /// Shows the help topic.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // This opens the same topic as HelpButton_Click, so the command and the button behave
            // alike.
            HelpHelper.ShowTopic("Downloading_Backups_Off_Site");
        }

        /// <summary>
        /// Shows the help topic.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Downloading_Backups_Off_Site");
        }

        /// <summary>
        /// Row activated.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RowEventArgs"/> instance containing the event data.</param>
        private void FilesGrid_RowActivated(object sender, RowEventArgs e)
        {
            // When e.Row is null, the null-conditional yields null and nothing happens. File rows
            // are ignored here; only folder rows navigate.
            RemoteFileViewModel remoteFileViewModel = e.Row?.DataContext as RemoteFileViewModel;

            if (remoteFileViewModel != null)
            {
                if (remoteFileViewModel.IsFolder)
                {
                    this.GetViewModel().NavigateToFolder(remoteFileViewModel.Name);

                    // Restore sorting
                    if (this.sortedColumn != null)
                    {
                        // The remembered direction is written back onto the same column object
                        // after the new folder has been requested, reapplying the user's last
                        // sort.
                        this.sortedColumn.SortingState = this.sortingState;
                    }
                }
            }
        }

        /// <summary>
        /// Remembers the column sorted and its direction, which a folder's listing gets again.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="GridViewSortingEventArgs"/> instance containing the event data.</param>
        private void FilesGrid_Sorting(object sender, GridViewSortingEventArgs e)
        {
            // This is recorded on every Sorting event, including one that clears the sort. In that
            // case navigation later applies None.
            this.sortedColumn = e.Column;
            this.sortingState = e.NewSortingState;
        }

        /// <summary>
        /// Hides the search panel.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="VisibilityChangedEventArgs"/> instance containing the event data.</param>
        private void FilesGrid_SearchPanelVisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            // Only the collapse matters. Clearing the search value then stops text typed in the
            // now hidden panel from still filtering the grid.
            if (e.NewVisibility == Visibility.Collapsed)
            {
                // hide the search panel and clear the filter
                if (GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand != null)
                    ((RoutedUICommand)GridViewSearchPanelCommands.ClearSearchValue).Execute(null, this.filesGrid.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault());
            }
        }

        /// <summary>
        /// Callback when the file has been downloaded
        /// </summary>
        /// <param name="task">The task object</param>
        private void OnDownloadCompleted(Task<FileInfo> task)
        {
            // In the cancellation case, a file returned by the task is deleted so that no
            // downloaded file is left in the chosen folder. A null result causes neither a
            // deletion nor a close.
            if (this.GetViewModel().IsCancellationRequested)
            {
                if (task.Result != null)
                {
                    LanguageUtils.IgnoreErrors(() => FileUtils.DeleteFileLong(task.Result.FullName));

                    if (this.closeAfterCancel)
                    {
                        // Setting DialogResult closes a window shown with ShowDialog. The setter
                        // throws for a window shown another way, and that error is ignored here.
                        LanguageUtils.IgnoreErrors(() => this.DialogResult = true);
                    }
                }
            }
            else
            {
                // A download that was not cancelled shows the full exception text if it faulted,
                // and the success message otherwise.
                if (task.Exception != null)
                {
                    MessageBoxHelper.ShowGenericError(task.Exception.GetFullMessage(), false);
                }
                else
                {
                    MessageBoxHelper.ShowGenericInfo("Backup successfully restored", false);
                }
            }
        }
    }
}
