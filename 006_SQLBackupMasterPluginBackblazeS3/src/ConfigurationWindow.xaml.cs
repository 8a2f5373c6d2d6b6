/*
 * Modal dialog for editing a Backblaze destination, bound to a ViewModelBackblazeS3Settings built
 * from that destination. OK sets DialogResult, which closes the window and raises Window_Closing.
 * That handler validates the input and, only if it is valid, commits the view model to the
 * destination; invalid input cancels the close. Test works on a deep copy, so a failed or
 * abandoned test never changes the real destination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.BackblazeS3Destination
{
    public partial class ConfigurationWindow : Window
    {
        private readonly BackupDestination _dest;
        private readonly BackupJob _job;
        private readonly GlobalSettings _globalSettings;
        private readonly IDestinationTestProvider _testProvider;

        public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider)
        {
            _job = job;
            _dest = dest;
            _globalSettings = globalSettings;
            _testProvider = testProvider;
            InitializeComponent();
            // The view model is created after InitializeComponent so the XAML bindings resolve
            // against it as soon as it is set.
            DataContext = new ViewModelBackblazeS3Settings(_dest);
        }

        public ViewModelBackblazeS3Settings ViewModelBackblazeS3Settings => (ViewModelBackblazeS3Settings)DataContext;

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Validation and commit run only for an OK close; Cancel or the title-bar close button
            // leave the destination as it was.
            if (DialogResult == true)
            {
                if (!ValidateInput())
                {
                    // Cancelling the close keeps the dialog open so the user can fix the reported
                    // errors.
                    e.Cancel = true;
                    return;
                }
                ViewModelBackblazeS3Settings.CommitChanges();
            }
        }

        private void ButtonTest_Click(object sender, RoutedEventArgs e)
        {
            // The secret key is reloaded before validation so the checks and the test see its
            // current value.
            ViewModelBackblazeS3Settings.SecretKey = S3Common.GetSecretKey();
            if (!ValidateInput())
            {
                return;
            }

            try
            {
                // The test gets a copy with the edited settings applied; _dest changes only when
                // the dialog is committed on close.
                var destCopy = _dest.DeepCopy();
                ViewModelBackblazeS3Settings.SyncSettingsToDestination(destCopy);
                using (new WaitCursor())
                {
                    // Any failure from the test provider is caught below and shown as a
                    // test-failed message, not passed on to the caller.
                    _testProvider.TestDestination(destCopy, _job);
                }
                ViewModelBackblazeS3Settings.ShowTestSucceededMessageBox(this);
            }
            catch (Exception ex)
            {
                ViewModelBackblazeS3Settings.ShowTestFailedMessageBox(this, ex);
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            ViewModelBackblazeS3Settings.SecretKey = S3Common.GetSecretKey();
            // Setting DialogResult closes the dialog and runs Window_Closing; any exception from
            // the assignment is ignored.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => DialogResult = false);
        }

        private bool ValidateInput()
        {
            var errors = new List<string>();
            // Every validation error is collected first and shown together in one message.
            if (!ViewModelBackblazeS3Settings.ValidateInput(errors))
            {
                MessageBoxHelper.ShowValidationErrors(this, errors);
                return false;
            }
            return true;
        }
    }
}
