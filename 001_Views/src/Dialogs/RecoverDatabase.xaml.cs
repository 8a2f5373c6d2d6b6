/*
 * Hosts the database recovery flow, with the RecoverDatabaseViewModel as its DataContext doing the
 * preparation and restore. The window listens on the default Messenger for transfer progress,
 * which drives the progress indicator, and for string notification messages that ask for a
 * password or report an aborted or completed recovery. Those handlers marshal onto the window's
 * Dispatcher before showing dialogs or setting DialogResult. Buttons move the view model from
 * preparation to a confirmed restore or cancel its running work, and OnClosed removes all
 * Messenger registrations for this window.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using GalaSoft.MvvmLight.Messaging;
using JetBrains.Annotations;
using Microsoft.Win32;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;

namespace Dialogs;

/// <summary>
///     Interaction logic for RecoverDatabase.xaml
/// </summary>
public sealed partial class RecoverDatabaseWindow : Window, IComponentConnector, IStyleConnector
{
    public RecoverDatabaseWindow([NotNull] BackupJob backupJob, [NotNull] BackupDestination backupDestination, [NotNull] RemoteFileViewModel backupFileBrowserModel)
    {
        InitializeComponent();
        // Registered with this window as recipient so OnClosed can remove it with one Unregister
        // call.
        Messenger.Default.Register<BackupJobExecutionContext.TransferProgressEventArgs>(this, OnTransferProgress);
        Messenger.Default.Register<NotificationMessageAction<string>>(this, msg =>

        {
            switch (msg.Notification)
            {
                case Constants.GET_BACKUP_DESTINATION_FOLDER:
                    // Stays empty if the user cancels the password dialog, and that empty value is
                    // what Execute receives.
                    var password = string.Empty;
                    // Invoke is synchronous, so the dialog has closed and password is set before
                    // Execute runs.
                    Dispatcher?.Invoke(() =>
                    {
                        var dlg = new PasswordDialog { Owner = this };
                        var result = dlg.ShowDialog();
                        if (result == true) password = dlg.GetPassword();
                    });
                    msg.Execute(password);
                    break;

                // Both outcomes close the window, with false for an abort and true for completion.
                case Constants.RECOVER_DATABASE_ABORTED:
                    Dispatcher?.Invoke(() =>
                    {
                        MessageBoxHelper.ShowGenericInfo("The database recovery process was interrupted.", false);
                        LanguageUtils.IgnoreErrors(() => DialogResult = false);
                    });
                    break;

                case Constants.RECOVER_DATABASE_COMPLETED:
                    Dispatcher?.Invoke(() =>
                    {
                        MessageBoxHelper.ShowGenericInfo("Database Recovery Completed Successfully.", false);
                        LanguageUtils.IgnoreErrors(() => DialogResult = true);
                    });
                    break;
            } 
        });

        DataContext = new RecoverDatabaseViewModel(backupJob, backupDestination, backupFileBrowserModel);
    }

    private RecoverDatabaseViewModel ViewModel ()
    {
        // Throws if DataContext is ever set to another type.
        return (RecoverDatabaseViewModel) DataContext;
    }

    private void OnTransferProgress (BackupJobExecutionContext.TransferProgressEventArgs eventArgs)
    {
        // Percentage of bytes sent; Max(…, 1) avoids dividing by zero. For example, 512 of 2048
        // gives 25.0.
        var transferProgress = eventArgs.BytesTransferred / (double) Math.Max(eventArgs.BytesTotal, 1L) * 100.0;
        ProgressIndicator.ProgressValue = transferProgress;
    }

    private void OnConfigureSQLServer (object sender, RoutedEventArgs e)
    {
        try
        {
            ViewModel().ChangeSQLServer(this);
        }
        catch (Exception ex)
        {
            MessageBoxHelper.ShowGenericError(ex.Message, false);
        }
    }

    private void OnStart (object sender, RoutedEventArgs e)
    {
        // Pressing Start during a recovery is ignored.
        if (ViewModel().IsRecoveryInProgress)
            return;
        if (ViewModel().IsPreparedToRestore)
        {
            // Confirm does not block, so the recovery starts in Closed once the user confirms.
            RadWindow.Confirm(new DialogParameters
            {
                Owner = this,
                Header = Constants.CONFIRM_SUPERSEDE_TITLE,
                Content = new TextBlock
                {
                    Text = Constants.CONFIRM_SUPERSEDE_MESSAGE, TextWrapping = TextWrapping.Wrap,
                    Width = 350
                },
                DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                OkButtonContent = Constants.CONFIRM_OK,
                CancelButtonContent = Constants.CONFIRM_CANCEL,
                DefaultFocusedButton = ResponseButton.Cancel,
                Opened = delegate { SystemSounds.Exclamation.Play(); },
                Closed = (_, windowClosedEventArgs) =>
                {
                    // Any close other than OK, including closing the window, stops the recovery
                    // from starting.
                    if (windowClosedEventArgs.DialogResult == true) ViewModel().RecoverDatabase();
                }
            });
            return;
        }

        // The first press runs PrepareAsync; once IsPreparedToRestore holds, a later press goes
        // through the confirmation above.
        if (DataContext is RecoverDatabaseViewModel viewModel)
        {
            if (ViewModel().IsPreparedToRestore)
                viewModel.RecoverDatabase();
            else
                viewModel.PrepareAsync();
        }
    }

    private void OnCancel (object sender, RoutedEventArgs e)
    {
        // While work is running, Cancel stops it but keeps the window open; a second press when
        // idle closes it.
        if (ViewModel().IsBusy)
        {
            ViewModel().CancelCurrentBackupJobExecutionContext();
            return;
        }

        // Routed through IgnoreErrors because DialogResult throws unless the window was shown with
        // ShowDialog.
        LanguageUtils.IgnoreErrors(() => DialogResult = false);
    }

    private void OnHelp (object sender, RoutedEventArgs e)
    {
        HelpHelper.ShowTopic(Constants.PELDAREN_SQLBACKUP_HELP_USER_GUIDE_DATABASE_RECOVERY);
    }

    private void OnHelpExecuted (object sender, ExecutedRoutedEventArgs e)
    {
        HelpHelper.ShowTopic(Constants.PELDAREN_SQLBACKUP_HELP_USER_GUIDE_DATABASE_RECOVERY);
    }

    private void OnClosed (object sender, EventArgs e)
    {
        Messenger.Default.Unregister(this);
    }

    private void OnDestinationBrowse (object sender, RoutedEventArgs e)
    {
        // The row's DatabaseFile comes from the clicked button's DataContext; clicks from anything
        // else are ignored.
        var radButton = e.OriginalSource as RadButton;
        var databaseFile = radButton?.DataContext as DatabaseFile;
        if (databaseFile == null)
            return;

        try
        {
            // The dialog is pre-filled with only the current file name, not its folder.
            var dlg = new SaveFileDialog { FileName = Path.GetFileName(databaseFile.Path) };
            var result = dlg.ShowDialog();
            if (result == true)
            {
                databaseFile.Path = dlg.FileName;
                // Rebinding makes the grid show the changed path.
                FileGrid.Rebind();
            }
        }
        catch (Exception ex)
        {
            MessageBoxHelper.ShowGenericError(ex.Message, false);
        }
    }
}
