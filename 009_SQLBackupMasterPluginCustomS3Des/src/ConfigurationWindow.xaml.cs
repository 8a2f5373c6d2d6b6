/*
 * Shows a modal dialog for editing a custom S3 destination, with a ViewModelCustomS3Settings as
 * its data context. The secret key is read from S3CommonControl into the view model before both
 * testing and OK. A Test click validates, copies the settings onto a deep copy of the destination
 * and runs the test provider against it. Changes reach the view model's commit only when the
 * window closes with DialogResult true and validation passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.CustomS3Destination;

/// <summary>
///     Interaction logic for ConfigurationWindow.xaml
/// </summary>
public partial class ConfigurationWindow : Window
{
    private readonly BackupDestination _destination;
    private readonly BackupJob _job;
    private readonly GlobalSettings _globalSettings;
    private readonly IDestinationTestProvider _testProvider;

    public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings,
        IDestinationTestProvider testProvider)
    {
        _job = job;
        _destination = dest;
        _globalSettings = globalSettings;
        _testProvider = testProvider;
        InitializeComponent();
        // The typed ViewModelCustomS3Settings property below casts this DataContext, so replacing
        // it with another type would break every handler.
        DataContext = new ViewModelCustomS3Settings(_destination);
    }

    public ViewModelCustomS3Settings ViewModelCustomS3Settings => (ViewModelCustomS3Settings)DataContext;

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        // Cancel, or a plain close, leaves DialogResult false or null, so nothing is committed and
        // the edits are dropped.
        if (DialogResult == true)
            if (!ValidateSettings())
            {
                // Keeps the dialog open after OK when validation fails; ValidateSettings has
                // already shown the errors.
                e.Cancel = true;
            }
            else
            {
                ViewModelCustomS3Settings.CommitChanges();
            }
    }

    private void OnTestClick(object sender, RoutedEventArgs e)
    {
        // Copied first so that validation and the test both see the key as currently entered.
        ViewModelCustomS3Settings.SecretKey = S3CommonControl.GetSecretKey();
        if (!ValidateSettings()) return;
        try
        {
            // The test runs on a copy, so syncing untested values never touches the real
            // destination.
            var ds = _destination.DeepCopy();
            ViewModelCustomS3Settings.SyncSettingsToDestination(ds);

            using (new WaitCursor())
            {
                // Runs synchronously on the UI thread; the wait cursor shows until it returns or
                // throws.
                _testProvider.TestDestination(ds, _job);
            }

            ViewModelCustomS3Settings.ShowTestSucceededMessageBox(this);
        }
        catch (Exception ex)
        {
            ViewModelCustomS3Settings.ShowTestFailedMessageBox(this, ex);
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        ViewModelCustomS3Settings.SecretKey = S3CommonControl.GetSecretKey();
        // Setting DialogResult closes the dialog, which raises Closing and so runs validation and
        // commit in OnWindowClosing.
        LanguageUtils.IgnoreErrors(() => DialogResult = true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        LanguageUtils.IgnoreErrors(CloseWithCancel);
    }

    /// <summary>
    /// Collects every validation message into one list and shows them together; returns true only
    /// when none were found.
    /// </summary>
    private bool ValidateSettings()
    {
        var list = new List<string>();
        if (!ViewModelCustomS3Settings.ValidateInput(list))
        {
            MessageBoxHelper.ShowValidationErrors(this, list);
            return false;
        }

        return true;
    }

    private void CloseWithCancel()
    {
        DialogResult = false;
    }
}
