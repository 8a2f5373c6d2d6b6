/*
 * Edits one backup destination's S3 settings in a modal window through a view model built from
 * that destination. The destination changes only when the window closes with a true dialog result
 * and validation passes, which triggers CommitChanges; tests run on a deep copy.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.WasabiS3Destination;

public partial class ConfigurationWindow : Window
{
    private readonly BackupDestination destination;
    private readonly BackupJob job;
    private readonly GlobalSettings globalSettings;
    private readonly IDestinationTestProvider testProvider;
    public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider)
    {
        this.job = job;
        destination = dest;
        this.globalSettings = globalSettings;
        this.testProvider = testProvider;
        InitializeComponent();
        // Every handler reaches the view model through the cast on DataContext below, so
        // DataContext must stay this object.
        DataContext = new ViewModelWasabiS3Settings(destination);
    }

    public ViewModelWasabiS3Settings ViewModelWasabiS3Settings => (ViewModelWasabiS3Settings)DataContext;
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        var expected = true;
        var result = DialogResult;
        // Only a true result is validated and committed; false or no result discards edits, and
        // cancelling the event keeps the window open for corrections.
        if (result.GetValueOrDefault() == expected & result.HasValue)
        {
            if (!ValidateSettings())
            {
                e.Cancel = true;
                return;
            }

            ViewModelWasabiS3Settings.CommitChanges();
        }
    }

    private void TestButton_Click(object sender, RoutedEventArgs e)
    {
        // Copy the secret key from the control first, so validation and the test both see the
        // value currently typed.
        ViewModelWasabiS3Settings.SecretKey = SettingsControl.GetSecretKey();
        if (!ValidateSettings())
        {
            return;
        }

        try
        {
            // Test a deep copy carrying the unsaved settings; any exception thrown is shown as a
            // failed test.
            var testDestination = destination.DeepCopy();
            ViewModelWasabiS3Settings.SyncSettingsToDestination(testDestination);
            using (new WaitCursor())
            {
                testProvider.TestDestination(testDestination, job);
            }

            ViewModelWasabiS3Settings.ShowTestSucceededMessageBox(this);
        }
        catch (Exception ex)
        {
            ViewModelWasabiS3Settings.ShowTestFailedMessageBox(this, ex);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModelWasabiS3Settings.SecretKey = SettingsControl.GetSecretKey();
        // Setting DialogResult to true raises Window_Closing, where validation and commit happen,
        // so the key must be copied first.
        LanguageUtils.IgnoreErrors(SetDialogResultOk);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        LanguageUtils.IgnoreErrors(SetDialogResultCancel);
    }

    private bool ValidateSettings()
    {
        var errors = new System.Collections.Generic.List<string>();
        if (!ViewModelWasabiS3Settings.ValidateInput(errors))
        {
            MessageBoxHelper.ShowValidationErrors(this, errors);
            return false;
        }

        return true;
    }

    private void RegionMenuItem_Click(object sender, RadRoutedEventArgs e)
    {
        if (sender is RadMenuItem menuItem)
        {
            ViewModelWasabiS3Settings.SpecifyServiceURL = true;
            // The item's Tag holds the service URL; choosing one enables a custom URL, and a
            // non-string Tag leaves it empty.
            ViewModelWasabiS3Settings.ServiceURL = menuItem.Tag as string ?? string.Empty;
        }
    }

    private void SetDialogResultOk()
    {
        DialogResult = true;
    }

    private void SetDialogResultCancel()
    {
        DialogResult = false;
    }
}
