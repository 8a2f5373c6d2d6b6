/*
 * A dialog that edits an Azure storage destination through a ViewModelAzureStorageSettings set as
 * its DataContext. The account key sits in a password box outside binding, so the Test and OK
 * handlers first copy it into the view model. Test validates, applies the settings to a deep copy
 * of the destination and runs the test provider on that copy. OK sets DialogResult;
 * OnWindowClosing then validates and commits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.AzureStorageDestination;

/// <summary>
/// Interaction logic for ConfigurationWindow.xaml
/// </summary>
public partial class ConfigurationWindow : Window
{
    private readonly BackupDestination _backupDestination;
    private readonly BackupJob _backupJob;
    private readonly GlobalSettings _gSettings;
    private readonly IDestinationTestProvider _testProvider;

    public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings,
        IDestinationTestProvider testProvider)
    {
        _backupJob = job;
        _backupDestination = dest;
        _gSettings = globalSettings;
        _testProvider = testProvider;

        InitializeComponent();

        DataContext = new ViewModelAzureStorageSettings(_backupDestination);
    }

    public ViewModelAzureStorageSettings ViewModelAzureStorageSettings => (ViewModelAzureStorageSettings)DataContext;

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The key is pushed into the password box by hand because the box has no binding in the
        // XAML, so it must be read back into the view model before any test or commit.
        passwordBox.Password = ViewModelAzureStorageSettings.AccountKey;
    }

    private void TestButton_Click(object sender, RoutedEventArgs e)
    {
        // bind first
        ViewModelAzureStorageSettings.AccountKey = passwordBox.Password;

        if (!ValidateInput())
        {
            return;
        }

        try
        {
            // The test works on a copy so it never changes the destination being edited, even if
            // the dialog is later cancelled.
            var fakeDest = _backupDestination.DeepCopy();

            ViewModelAzureStorageSettings.SyncSettingsToDestination(fakeDest);

            using (new WaitCursor())
            {
                // Any exception from the test lands in the catch below and is shown as a failed
                // test.
                _testProvider.TestDestination(fakeDest, _backupJob);
            }

            ViewModelAzureStorageSettings.ShowTestSucceededMessageBox(this);
        }
        catch (Exception exc)
        {
            ViewModelAzureStorageSettings.ShowTestFailedMessageBox(this, exc);
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // bind first
        ViewModelAzureStorageSettings.AccountKey = passwordBox.Password;

        // Setting DialogResult closes a dialog shown with ShowDialog, which runs OnWindowClosing.
        LanguageUtils.IgnoreErrors(() => DialogResult = true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        LanguageUtils.IgnoreErrors(() => DialogResult = false);
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        // Cancel leaves DialogResult false and the title bar's close button leaves it null, so in
        // both cases nothing is validated or committed.
        if (DialogResult == true)
        {
            // validate only when OK button clicked
            if (!ValidateInput())
            {
                // Cancelling the close keeps the window open so the user can correct the errors
                // shown.
                e.Cancel = true;
                return;
            }

            // CommitChanges runs only after validation succeeds on OK.
            ViewModelAzureStorageSettings.CommitChanges();
        }
    }

    private bool ValidateInput()
    {
        var errors = new List<string>();

        if (!ViewModelAzureStorageSettings.ValidateInput(errors))
        {
            // All errors are collected first, so the user sees them together in one message.
            MessageBoxHelper.ShowValidationErrors(this, errors);
            return false;
        }

        return true;
    }
}
