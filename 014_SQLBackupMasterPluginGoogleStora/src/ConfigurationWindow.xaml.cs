/*
 * Hosts the settings dialog for this destination: the constructor wraps the destination in a
 * settings view model that becomes the data context. Test validates the input and tries it on a
 * throwaway copy of the destination, and Save or Cancel set DialogResult, which closes the window.
 * Validation and CommitChanges run in the Closing handler, so settings reach the real destination
 * only when the dialog closes with a true result and the input passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.UI;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.Plugin.GoogleStorageS3Destination {
    public partial class ConfigurationWindow : Window {
        private readonly BackupDestination _dest;
        private readonly BackupJob _job;
        private readonly GlobalSettings _globalSettings;
        private readonly IDestinationTestProvider _testProvider;

        public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider) {
            _job = job;
            _dest = dest;
            _globalSettings = globalSettings;
            _testProvider = testProvider;
            this.InitializeComponent();

            this.DataContext = new ViewModelGoogleStorageS3Settings(_dest);
        }

        public ViewModelGoogleStorageS3Settings ViewModelGoogleStorageS3Settings => (ViewModelGoogleStorageS3Settings)this.DataContext;

        private void OnWindowClosing(object sender, CancelEventArgs e) {
            if (this.DialogResult == true) {
                // Invalid input cancels the close, so the window stays open with the errors shown
                // for the user to fix. A false or unset result closes without committing anything.
                if (!IsInputValid()) {
                    e.Cancel = true;
                    return;
                }

                this.ViewModelGoogleStorageS3Settings.CommitChanges();
            }
        }

        private void BtnTest_Click(object sender, RoutedEventArgs e) {
            // Copies the secret key from the settings control into the view model first, so
            // validation and the test both use the value currently in the control.
            this.ViewModelGoogleStorageS3Settings.SecretKey = this.SettingsControl.GetSecretKey();

            if (!IsInputValid()) {
                return;
            }

            try {
                // The test runs on a deep copy, so the real destination is left untouched if the
                // user cancels afterwards.
                var tmpDest = _dest.DeepCopy();
                this.ViewModelGoogleStorageS3Settings.SyncSettingsToDestination(tmpDest);

                // Test the destination
                using (new Common.Utility.WaitCursor()) {
                    _testProvider.TestDestination(tmpDest, _job);
                }

                this.ViewModelGoogleStorageS3Settings.ShowTestSucceededMessageBox(this);
            }
            catch (Exception ex) {
                this.ViewModelGoogleStorageS3Settings.ShowTestFailedMessageBox(this, ex);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e) {
            // This is the same secret-key copy as in the test handler. It must happen before
            // DialogResult is set, because setting it starts the close and the validation in
            // OnWindowClosing.
            this.ViewModelGoogleStorageS3Settings.SecretKey = this.SettingsControl.GetSecretKey();
            LanguageUtils.IgnoreErrors(() => {
                this.DialogResult = true;
            });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) {
            LanguageUtils.IgnoreErrors(() => {
                this.DialogResult = false;
            });
        }

        private bool IsInputValid() {
            var sbErrMsg = new List<string>();
            // ValidateInput fills the list with every failure message, and all of them are shown
            // together in one dialog.
            if (!this.ViewModelGoogleStorageS3Settings.ValidateInput(sbErrMsg)) {
                MessageBoxHelper.ShowValidationErrors(this, sbErrMsg);
                return false;
            }

            return true;
        }
    }
}
