/*
 * Drives a remote database restore through a RestoreDatabaseViewModel that serves as DataContext
 * and relays messenger traffic to the UI. The constructor subscribes to transfer-progress and
 * notification messages on the default WeakReferenceMessenger, and OnClosed removes those
 * subscriptions. Notifications either ask for a password or end the window with a success or
 * failure result, while progress messages update the busy indicator. The buttons download, confirm
 * and start the restore, cancel busy work, or repoint database file paths.
 */
using Microsoft.Win32;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Telerik.Windows.Controls;

namespace Views
{
public sealed partial class RemoteRestoreWindow : System.Windows.Window
{
    public RemoteRestoreWindow(SQLBackupMaster.Data.BackupJob backupJob, SQLBackupMaster.Data.BackupDestination backupDestination, SQLBackupMaster.ViewModels.RemoteFileViewModel remoteFile)
    {
        InitializeComponent();
        // Registered with this window as the recipient so OnClosed can remove both subscriptions
        // with one UnregisterAll call.
        CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Register<SQLBackupMaster.Data.BackupJobExecutionContext.TransferProgressEventArgs>(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, this, OnTransferProgressChanged);
        CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Register<SQLBackupMaster.Common.UI.Messages.NotificationMessageAction>(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, this, OnNotificationActionRequested);
        DataContext = new RestoreDatabaseViewModel(backupJob, backupDestination, remoteFile);
    }

    private RestoreDatabaseViewModel ViewModel()
    {
        return (RestoreDatabaseViewModel)DataContext;
    }

    private void OnNotificationActionRequested(object recipient, SQLBackupMaster.Common.UI.Messages.NotificationMessageAction message)
    {
        var notification = message.Notification;

        if (notification == "Recovery.LocateFile")
        {
            // Stays empty if the dialog is cancelled, so the callback then receives an empty
            // string.
            string password = string.Empty;
            // Dispatcher.Invoke runs the modal dialog on the UI thread and blocks until it closes,
            // so password is set before the callback below runs.
            Dispatcher?.Invoke((System.Action)(() =>
            {
                PasswordDialog passwordDialog = new PasswordDialog()
                {
                    Owner = this
                };
                bool? result = passwordDialog.ShowDialog();
                if (result == true)
                {
                    password = passwordDialog.GetPassword();
                }
            }));
            // The answer goes back through the message's own callback rather than through a reply
            // message.
            message.ExecuteCallback(password);
            return;
        }

        if (notification == "Recovery.Completed")
        {
            Dispatcher?.Invoke((System.Action)(() =>
            {
                // Tells the user first, then closes the window with a success result.
                MessageBoxHelper.ShowGenericInfo("BackupRecoveryWindow.RecoveryCompleted", false);
                LanguageUtils.IgnoreErrors((System.Action)(() =>
                {
                    DialogResult = true;
                }));
            }));
            return;
        }

        if (notification == "Recovery.Failed")
        {
            Dispatcher?.Invoke((System.Action)(() =>
            {
                MessageBoxHelper.ShowGenericInfo("BackupRecoveryWindow.RecoveryFailed", false);
                LanguageUtils.IgnoreErrors((System.Action)(() =>
                {
                    // Failure closes the window with a false result; notifications other than
                    // these three are ignored.
                    DialogResult = false;
                }));
            }));
        }
    }

    private void OnTransferProgressChanged(object recipient, SQLBackupMaster.Data.BackupJobExecutionContext.TransferProgressEventArgs message)
    {
        // Math.Max keeps the divisor at least 1, so a total of 0 cannot divide by zero; for
        // example, 512 of 2048 bytes gives 0.25 × 100 = 25.
        double percent = ((double)message.BytesTransferred / (double)Math.Max(message.BytesTotal, 1)) * 100.0;
        BusyIndicator.ProgressValue = percent;
    }

    private void OnClickWhatToKnowHyperlink(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Errors from the view model's remote file dialog are shown to the user instead of
            // propagating out of the click handler.
            ViewModel().ShowRemoteFileDialog(this);
        }
        catch (Exception exception)
        {
            MessageBoxHelper.ShowGenericError(exception.Message, false);
        }
    }

    private void OnClickNextButton(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignores clicks while a recovery runs, so a second restore or download cannot be started.
        if (ViewModel().IsRecoveryInProgress)
        {
            return;
        }

        if (ViewModel().IsPreparedToRestore)
        {
            // Confirm does not block, so the restore starts in Closed once the user confirms.
            RadWindow.Confirm(new DialogParameters()
            {
                Owner = this,
                Header = "BackupRecoveryWindow",
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = "BackupRecoveryWindow.ConfirmRestore",
                    TextWrapping = TextWrapping.Wrap,
                    Width = 350,
                    Foreground = ThemeHelper.Instance.MarkerBrush
                },
                DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                OkButtonContent = "Dialog.Yes",
                CancelButtonContent = "Dialog.No",
                DefaultFocusedButton = ResponseButton.Cancel,
                Opened = (o, a) => System.Media.SystemSounds.Exclamation.Play(),
                Closed = (o, a) =>
                {
                    if (a.DialogResult == true)
                    {
                        // Runs only for the Yes button; choosing No or closing the confirmation
                        // leaves the window idle.
                        ViewModel().StartRestore();
                    }
                }
            });

            return;
        }

        if (DataContext is RestoreDatabaseViewModel backupRecoveryWindowViewModel)
        {
            if (ViewModel().IsPreparedToRestore)
            {
                backupRecoveryWindowViewModel.StartRestore();
            }
            else
            {
                // Without a prepared restore, Next calls StartDownload instead.
                backupRecoveryWindowViewModel.StartDownload();
            }
        }
    }

    private void OnClickCloseButton(object sender, System.Windows.RoutedEventArgs e)
    {
        // Close acts as Cancel while busy: the window stays open and CancelRestore is asked to
        // stop the running operation.
        if (!ViewModel().IsBusy)
        {
            LanguageUtils.IgnoreErrors((System.Action)(() =>
            {
                DialogResult = false;
            }));
        }
        else
        {
            ViewModel().CancelRestore();
        }
    }

    private void OnClickHelpButton(object sender, System.Windows.RoutedEventArgs e)
    {
        HelpHelper.ShowTopic("8.Automate_clients/14-Remote_recovery.htm");
    }

    private void OnHelp(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
        HelpHelper.ShowTopic("8.Automate_clients/14-Remote_recovery.htm");
    }

    private void OnClosed(object sender, System.EventArgs e)
    {
        // Removes both messenger subscriptions so that no further progress or notification
        // messages reach the closed window.
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private void OnLocateFile(object sender, RoutedEventArgs e)
    {
        bool isOK = true;

        // The clicked RadButton's DataContext must be a DatabaseFile; clicks from any other source
        // are ignored.
        if ((e.OriginalSource as RadButton)?.DataContext is DatabaseFile databaseFile)
        {
            try
            {
                // Pre-fills the dialog with only the current file name, dropping its folder, so
                // the user picks the new location.
                SaveFileDialog saveFileDialog = new SaveFileDialog()
                {
                    FileName = System.IO.Path.GetFileName(databaseFile.Path)
                };

                bool? result = saveFileDialog.ShowDialog();
                if (result == isOK)
                {
                    // FileName holds the full chosen path, and Rebind refreshes the grid so it
                    // shows the new path.
                    databaseFile.Path = saveFileDialog.FileName;
                    RemoteFilesGrid.Rebind();
                }
            }
            catch (Exception exception)
            {
                MessageBoxHelper.ShowGenericError(exception.Message, false);
            }
        }
    }
}
}
