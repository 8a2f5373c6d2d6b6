/*
 * Edits a scheduled report through a ScheduleInfo built from it. A named view command from the
 * weak-reference messenger sets DialogResult to true, and the registration is dropped when the
 * window closes. A close with a true result is validated: at least one output (email addresses or
 * export folder) is required, email output needs configured email settings, and every recipient
 * address must be valid. Any failure shows an error and cancels the close. A folder browser fills
 * the export path.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data.Reporting;
using Telerik.Windows.Controls;

namespace Views;

public sealed partial class ScheduledReportWindow
{
    public ScheduledReportWindow(ScheduledReport report)
    {
        InitializeComponent();

        // The registration is removed in Window_Closed, so a closed window no longer receives
        // messages.
        WeakReferenceMessenger.Default.Register<ViewCommandMessage>
        (this, OnViewCommandMessage);

        DataContext = new ScheduleInfo(report);
    }

    private void OnViewCommandMessage(object recipient, ViewCommandMessage message)
    {
        if (message.CommandName ==
            TextTable.Lookup(-1222823393))
        {
            // Setting DialogResult starts closing the window, which runs the validation in
            // Window_Closing.
            DialogResult = true;
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private void TabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            (sender as RadTabControl)?.Focus();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Validation runs only for a true result; closing any other way skips all checks.
        if (DialogResult == true)
        {
            var info = (ScheduleInfo)DataContext;

            if (string.IsNullOrEmpty(info.EmailAddresses) && string.IsNullOrEmpty(info.SaveExportFilePath))
            {
                var message = TextTable.Lookup(-1222807860);
                MessageBoxHelper.ShowGenericError(message, false);
                // Cancelling keeps the dialog open so the user can correct the input.
                e.Cancel = true;
                return;
            }

            if (!string.IsNullOrEmpty(info.EmailAddresses))
            {
                if (!AppHost.pl().pj().EmailSettings.IsConfigured)
                {
                    var message = TextTable.Lookup(-1222807820);

                    MessageBoxHelper.ShowGenericError(message, false);

                    e.Cancel = true;
                    return;
                }

                // Addresses are checked from the report's RecipientEmailAddresses, not the
                // EmailAddresses text; the first invalid one stops the loop.
                foreach (var address in info.ScheduledReport.RecipientEmailAddresses)
                {
                    if (!ValidationHelper.IsValidEmail(address))
                    {
                        var message = TextTable.Lookup(-1222807692);
                        MessageBoxHelper.ShowGenericError(message, false);
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The WinForms dialog is disposed by the using declaration when the method ends.
            using var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            
            folderBrowserDialog.Description =
                TextTable.Lookup(-1222807607);

            if (folderBrowserDialog.ShowDialog() ==
                System.Windows.Forms.DialogResult.OK)
            {
                var info = (ScheduleInfo)DataContext;
                info.SaveExportFilePath = folderBrowserDialog.SelectedPath;
            }
        }
        catch (Exception ex)
        {
            // Any failure while browsing is shown as an error instead of propagating.
            MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
        }
    }
}
