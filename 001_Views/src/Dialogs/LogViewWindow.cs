/*
 * Shows a log file as an expandable tree and lets the user export it. The window builds a
 * LogViewModel from the file name and optional date and uses it as its DataContext. Collapse-all
 * and expand-all requests arrive as messenger commands, and the registration is removed when the
 * window closes. Picking a row puts that row's text into the view model. Exporting writes the view
 * model's entries as HTML to a file the user chooses. Closing the window also clears the shared
 * StringCache.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.CSharp;
using Microsoft.Win32;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.TreeListView;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for LogViewWindow.xaml
    /// </summary>
    [Guid("4B67EECD-12C2-4FF3-891C-3ABA896B5BA7")]
    public sealed partial class LogViewWindow : Window
    {
        public LogViewWindow(string logFilename, DateTime? date)
        {
            InitializeComponent();

            // The handler is registered against this window and ignores any other command name.
            // OnClosed unregisters it, so a closed window no longer acts on these messages.
            Messenger.Default.Register<ViewCommandMessage>(this, x => {
                switch (x.CommandName) {
                    case "LogView_CollapseAll":
                        CollapseAll();
                        break;

                    case "LogView_ExpandAll":
                        ExpandAll();
                        break;

                    default:
                        break;
                }
            });

            // The view model is set after InitializeComponent. Both the selection handler and
            // GetViewModel read it back from DataContext.
            DataContext = new LogViewModel(logFilename, date);
        }


        private void LogTreeListView_RowActivated(object sender, RowEventArgs e)
        {
            TreeListViewRow row = e.Row as TreeListViewRow;
            // Activating a row only toggles it when the row can expand. For example, activating an
            // expanded group collapses it, and activating a leaf row does nothing.
            if (row != null && row.IsExpandable)
            {
                row.IsExpanded = !row.IsExpanded;
            }
        }

        private void LogTreeListView_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            LogViewModel vm = DataContext as LogViewModel;
            if (vm == null)
            {
                return;
            }

            // When nothing was added to the selection, for example after a deselect, the detail
            // text is cleared.
            if (e.AddedItems.Count == 0)
            {
                vm.SelectedLogEventText = string.Empty;
                return;
            }

            LogEntryGroup logEventGroup = e.AddedItems[0] as LogEntryGroup;
            if (logEventGroup != null)
            {
                // For example, a group with message X and three entries shows 'X', then a blank
                // line, then "Entry Count: 3".
                vm.SelectedLogEventText = string.Format("'{0}'\r\n\r\nEntry Count: {1}", logEventGroup.Message, logEventGroup.LogEntries.Count);
            }
            else
            {
                LogEntry logEvent = e.AddedItems[0] as LogEntry;
                // An item that is neither a group nor an entry leaves the detail text empty.
                vm.SelectedLogEventText = logEvent != null ? logEvent.Message : string.Empty;
            }
        }



        private void CollapseAll()
        {
            // The wait cursor is disposed when the block exits, even if the collapse throws.
            using (new WaitCursor())
            {
                LogTreeListView.CollapseAllHierarchyItems();
            }
        }


        private void ExpandAll()
        {
            using (new WaitCursor())
            {
                LogTreeListView.ExpandAllHierarchyItems();
            }
        }



        private void QueueCommands_HelpCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Screen_logs");
        }


        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PathHelper.OpenFolder(GlobalStrings.BackupLogsFolder);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError("Could not open logs folder. " + ex.GetFullMessage(), false);
            }
        }



        private void ExportLogEntries()
        {
            // ShowDialog returns a nullable bool, so comparing it with true treats both null and
            // false as a cancel.
            bool dialogResult = true;

            try
            {
                SaveFileDialog dialog = new SaveFileDialog {
                    DefaultExt = ".html",
                    // The export writes HTML only, so no other file type is offered.
                    Filter = string.Format("Html File ({0})|{0}", GlobalStrings.FILE_FILTER_HTML),
                    FilterIndex = 1,
                    FileName = "log.html"
                };

                if (dialog.ShowDialog() == dialogResult)
                {
                    using (new WaitCursor())
                    {
                        // The stream is disposed once the export finishes. The success message
                        // appears only if opening the file and exporting both complete without an
                        // exception. Otherwise the catch shows the exception message.
                        using (Stream stream = dialog.OpenFile())
                        {
                            LogViewModel vm = GetViewModel();
                            vm.ExportAsHtml(stream);
                        }
                    }

                    MessageBoxHelper.ShowGenericInfo("Export completed successfully", false);
                }

            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }

        private void ExportLogEntries_Click(object sender, RoutedEventArgs e)
        {
            ExportLogEntries();
        }


        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <returns></returns>
        private LogViewModel GetViewModel()
        {
            // This is a direct cast, so it throws if DataContext is not a LogViewModel. The
            // selection handler instead uses "as" and returns early.
            return (LogViewModel)DataContext;
        }



        protected override void OnClosed(EventArgs e)
        {
            Messenger.Default.Unregister(this);
            // StringCache.Instance is a single shared instance, and closing this window empties
            // it.
            StringCache.Instance.Clear();
            base.OnClosed(e);
        }


        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            GlobalSettingsWindow dialog = new GlobalSettingsWindow {
                Owner = this
            };

            // The settings window is modal and owned by this window, so the log view stays blocked
            // until it closes.
            dialog.ShowDialog();
        }
    }
}
