/*
 * Shows backup log entries in a tree list that is bound to a LogViewModel built from the
 * constructor's event source id and optional date. Expand-all and collapse-all requests arrive as
 * ViewCommandMessage broadcasts over the weak-reference messenger. The window registers for these
 * on construction and unregisters in OnClosed, where it also clears the shared StringCache. Each
 * selection change pushes the chosen entry's or group's text into the view model. Export writes
 * the view model's data to a stream taken from a save dialog.
 */
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.TreeListView;
using MessageBox=System.Windows.MessageBox;

namespace Views
{
    /// <summary>
    /// Interaction logic for LogViewerWindow.xaml
    /// </summary>
    [Guid("4B67EECD-12C2-4FF3-891C-3ABA896B5BA7")]
    public sealed partial class LogViewerWindow
    {
        public LogViewerWindow(string initialEventSourceId, DateTime? logDate)
        {
            InitializeComponent();

            this.DataContext = new LogViewModel(initialEventSourceId, logDate);

            // The weak messenger lets any sender broadcast Expand or Collapse commands without
            // holding a reference to this window; OnClosed removes the registration again.
            WeakReferenceMessenger.Default.Register<ViewCommandMessage>(this, viewCommandHandler);
        }

        private void viewCommandHandler(object recipient, ViewCommandMessage msg)
        {
            // Command names other than CollapseAll and ExpandAll fall through the switch, so
            // nothing else sent on this message type has an effect here.
            switch (msg.CommandName)
            {
                case MenuCommands.CollapseAll:
                    this.CollapseAllGroups();
                    break;
                case MenuCommands.ExpandAll:
                    this.ExpandAllGroups();
                    break;
            }
        }

        /// <summary>
        /// The hard cast relies on the DataContext set in the constructor still being there; any
        /// other type throws InvalidCastException.
        /// </summary>
        private LogViewModel getViewModel()
        {
            return ((LogViewModel)this.DataContext);
        }

        /// <summary>
        /// To fix the issue when group row with count=2 is exanded, and you cannot see/expand first child
        /// because of the IsHighlighted effect (bold) on the group row
        /// </summary>
        private void RadTreeListView_RowActivated(object sender, RowEventArgs e)
        {
            // Activating a row only toggles a row that can expand; leaf rows and rows that are not
            // tree rows are left as they are.
            var row = e.Row as TreeListViewRow;
            if (row != null && row.IsExpandable)
            {
                row.IsExpanded = !row.IsExpanded;
            }
        }

        private void RadTreeListView_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            var vm = this.DataContext as LogViewModel;
            if (vm == null) return;

            // When the added set is empty, for example when the selection is cleared, the detail
            // text is blanked rather than keeping the previous entry.
            if (e.AddedItems.Count == 0)
            {
                vm.SelectedLogEventText = string.Empty;
                return;
            }
            
            // Only the first added item is used. For a group with message "X" and three entries,
            // the text becomes "X", a blank line, then "3 subevents in this group".
            if (e.AddedItems[0] is LogEntryGroup logEntryGroup)
            {
                vm.SelectedLogEventText = string.Format("{0}" + Environment.NewLine + Environment.NewLine + "{1} subevents in this group", logEntryGroup.Message, logEntryGroup.LogEntries.Count);
            }
            else
            {
                // Items that are neither a group nor an entry produce empty text.
                vm.SelectedLogEventText = e.AddedItems[0] is LogEntry logEntry ? logEntry.Message : string.Empty;
            }
        }

        private void ExpandAllGroups()
        {
            // The WaitCursor is scoped to the using block, so it is disposed when expansion ends
            // or throws.
            using (var wc = new WaitCursor())
            {
                this.LogTreeListView.ExpandAllHierarchyItems();
            }
        }

        private void CollapseAllGroups()
        {
            using (var wc = new WaitCursor())
            {
                this.LogTreeListView.CollapseAllHierarchyItems();
            }
        }

        private void CommandBinding_Executed_Help(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Backup_Logs.htm");
        }

        private void openFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure while opening the logs folder is shown to the user with the full
                // exception message and is not propagated.
                PathHelper.OpenFolder(GlobalStrings.BackupLogsFolder);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError($"Failed to open folder. {ex.GetFullMessage()}", false);
            }
        }

        private void ExportLog()
        {
            var useForTest = true;

            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = ".txt",
                    Filter = $"{".txt"} files (*{".txt"})|*{".txt"}|All files (*.*)|*.*",
                    FileName = "DriveInfoLog"
                };

                bool? result = dialog.ShowDialog();

                // ShowDialog returns a nullable bool, so comparing it with useForTest (true)
                // continues only when the user confirmed the save; null and false skip the export.
                if (result == useForTest)
                {
                    // The stream from OpenFile is disposed by the using block after ExportXml
                    // writes to it, and before the "Save Done" message appears.
                    using (var wc = new WaitCursor())
                    using (var stream = dialog.OpenFile())
                    {
                        this.getViewModel().ExportXml(stream);
                    }

                    MessageBoxHelper.ShowGenericInfo("Save Done", false);
                }
            }
            catch (Exception ex)
            {
                // Failures from the dialog, from opening the file or from the export are all
                // reported here with only the top-level exception message.
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }

        private void ExportLog_Click(object sender, RoutedEventArgs e)
        {
            ExportLog();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removing every messenger registration stops a closed window from handling further
            // command broadcasts.
            WeakReferenceMessenger.Default.UnregisterAll(this);

            // clear the cache to avoid memory leak
            StringCache.Instance.Clear();

            base.OnClosed(e);
        }

        private void openSettingsLink_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner ties the settings dialog to this window, and ShowDialog blocks until
            // the settings dialog closes.
            var settingsWindow = new SettingsWindow(SettingsWindow.SettingsTab.General) { Owner = this };
            settingsWindow.ShowDialog();
        }
    }
}
