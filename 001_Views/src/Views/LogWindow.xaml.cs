/*
 * Shows the backup log for one file and timestamp as an expandable tree, with export to HTML. The
 * constructor subscribes to ViewCommandMessage before it creates the LogViewModel, so expand and
 * collapse commands sent through the messenger reach the tree control from then on. Tree selection
 * puts the selected item's text into the view model for display. Closing the window clears the
 * shared StringCache singleton.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.TreeListView;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;

namespace Views
{
    /// <summary>
    /// Interaction logic for LogWindow.xaml
    /// </summary>
    [Guid("4B67EECD-12C2-4FF3-891C-3ABA896B5BA7")]
    public sealed partial class LogWindow
    {
        public LogWindow(string backupFileName, DateTime? backupTimestamp)
        {
            InitializeComponent();

            // The window registers itself as recipient. Only the expand-all and collapse-all
            // commands are handled, and any other command name is ignored.
            Messenger.Default.Register<ViewCommandMessage>(this, delegate(ViewCommandMessage x)
                {
                    switch (x.CommandName)
                    {
                        case ViewCommandMessage.ExpandAllTreeControlRows:
                            ExpandTreelist();
                            break;
                        case ViewCommandMessage.CollapseAllTreeControlRows:
                            CollapseTreelist();
                            break;
                    }
                });

            // The view model is created after the subscription, so commands it sends while loading
            // are not missed.
            DataContext = new LogViewModel(backupFileName, backupTimestamp);
        }

        private LogViewModel ViewModel => (LogViewModel)DataContext;

        private void OpenTreelistLineOnClick(object sender, RowEventArgs e)
        {
            var rowClicked = e.Row as TreeListViewRow;
            // Clicking a row toggles it open or closed, but only when it has children. Leaf rows
            // and clicks that are not on a tree row do nothing.
            if (rowClicked != null && rowClicked.IsExpandable)
            {
                rowClicked.IsExpanded = !rowClicked.IsExpanded;
            }
        }

        private void TreelistSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            // Show the text of the selected event
            if (DataContext is LogViewModel vm)
            {
                // An empty AddedItems list means the selection was cleared, so the detail text is
                // blanked.
                if (e.AddedItems.Count == 0)
                {
                    vm.SelectedLogEventText = string.Empty;
                }
                else
                {
                    // Only the first added item is shown. A group shows its message with its child
                    // count, e.g. "Backup failed   (Events count: 3)".
                    if (e.AddedItems[0] is LogEntryGroup logEntryGroup)
                    {
                        vm.SelectedLogEventText = $"{logEntryGroup.Message}   (Events count: {logEntryGroup.LogEntries.Count})";
                    }
                    else
                    {
                        // If the item is neither a group nor a LogEntry, or the entry's message is
                        // null, the text becomes empty.
                        vm.SelectedLogEventText = (e.AddedItems[0] as LogEntry)?.Message ?? string.Empty;
                    }
                }
            }
        }

        private void ExpandTreelist()
        {
            // Expanding a whole hierarchy can take a while, so a busy cursor is held for the
            // length of the using block.
            using (new WaitCursor())
            {
                LogTreeListView.ExpandAllHierarchyItems();
            }
        }

        private void CollapseTreelist()
        {
            using (new WaitCursor())
            {
                LogTreeListView.CollapseAllHierarchyItems();
            }
        }

        private void ShowHelp(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic(GlobalStrings.LogViewHelpTopic);
        }

        private void OnShowFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opening the logs folder can fail in the shell, so the full message of the
                // exception chain is shown with a prefix.
                PathHelper.OpenFolder(GlobalStrings.BackupLogsFolder);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(LanguageResources.CanNotOpenFolderWindowsError + ex.GetFullMessage());
            }
        }

        private void Export()
        {
            const string format = "html";
            var dlg = new Telerik.Windows.Controls.RadSaveFileDialog
            {
                DefaultExt = format,
                Filter = LanguageResources.BackupLogsSaveDialogFilter(format, Consts.AllFilesWildcardForDialogFilters),
                FilterIndex = 1,
                FileName = LanguageResources.BackupLogsSaveDialogFileName,
                LoadDrivesInBackground = true,
                Owner = this
            };
            const bool ok = true;
            // ShowDialog returns a nullable bool, and only an explicit true goes on to export;
            // false or null skips it.
            bool? result = dlg.ShowDialog();
            if (result == ok)
            {
                try
                {
                    using (new WaitCursor())
                    {
                        // The stream comes from the dialog's chosen file and is disposed before
                        // the success message, so the file is closed by the time the user is told.
                        using (Stream fileStream = dlg.OpenFile())
                        {
                            ViewModel.ExportAsHtml(fileStream);
                        }
                    }

                    // The success message appears only when opening the file and exporting both
                    // finished without an exception.
                    MessageBoxHelper.ShowGenericInfo(LanguageResources.BackupLogsSuccessfulExportMessage);
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowGenericError(ex.Message);
                }
            }
        }

        private void ExportClick(object sender, RoutedEventArgs e)
        {
            Export();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The shared StringCache is emptied when the window closes, before the base close
            // logic runs.
            StringCache.Instance.Clear();
            base.OnClosed(e);
        }

        private void OnLogFolderStatsClick(object sender, RoutedEventArgs e)
        {
            var win = new LogSettingsDialog { Owner = this };
            win.ShowDialog();
        }
    }
}
