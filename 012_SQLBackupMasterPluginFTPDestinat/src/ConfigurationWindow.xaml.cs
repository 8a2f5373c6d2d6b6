/*
 * Edits an FTP backup destination in a modal WPF dialog bound to a ViewModelFtpSettings built from
 * that destination. Password box contents are copied by hand between the controls and the view
 * model: into the boxes on load, and back out before Test or OK. Closing with a true dialog result
 * runs validation and commits the view model only if validation passes. A failed validation
 * cancels the close. Test validates, then applies the settings to a deep copy of the destination
 * and hands that copy to the test provider, so the real destination stays unchanged until OK.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using Telerik.Windows.Controls;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    public partial class ConfigurationWindow : Window
    {
        private readonly BackupDestination _destination;
        private readonly BackupJob _job;
        private readonly GlobalSettings _globalSettings;
        private readonly IDestinationTestProvider _testProvider;

        public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider)
        {
            _job = job;
            _destination = dest;
            _globalSettings = globalSettings;
            _testProvider = testProvider;

            InitializeComponent();

            // The ViewModelFtpSettings property casts DataContext back to this type, so
            // DataContext must keep holding this view model.
            DataContext = new ViewModelFtpSettings(_destination);
        }

        public ViewModelFtpSettings ViewModelFtpSettings => (ViewModelFtpSettings) DataContext;

        #region UI Event Handlers

        /// <summary>
        /// Only a true DialogResult, set by OK, leads to validation and commit. Cancel and any
        /// other close discard the edits.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            bool? dialogResult = DialogResult;
            if (dialogResult == true)
            {
                if (!ValidateInput())
                {
                    // Cancelling the close keeps the window open so the user can correct the
                    // reported fields, and CommitChanges is skipped.
                    e.Cancel = true;
                    return ;
                }

                ViewModelFtpSettings.CommitChanges();
            }
        }

        /// <summary>
        /// Gathers every message from the view model and shows them together, then returns false;
        /// returns true when the view model reports no errors.
        /// </summary>
        private bool ValidateInput()
        {
            var errors = new System.Collections.Generic.List<string> ();
            if (!ViewModelFtpSettings.ValidateInput(errors))
            {
                MessageBoxHelper.ShowValidationErrors(this, errors);
                return false;
            }

            return true;
        }

        private void OnTestClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copies the password boxes first so that validation and the test use what the user
            // typed.
            ViewModelFtpSettings.Password = PasswordBox.Password;
            ViewModelFtpSettings.ProxyPwd = ProxyPasswordBox.Password;

            if (!ValidateInput())
            {
                return ;
            }

            try
            {
                // Testing against a deep copy keeps unsaved edits out of the real destination if
                // the user later cancels.
                var testDestination = _destination.DeepCopy();
                ViewModelFtpSettings.SyncSettingsToDestination(testDestination);

                using (new WaitCursor())
                {
                    _testProvider.TestDestination(testDestination, _job);
                }

                ViewModelFtpSettings.ShowTestSucceededMessageBox(this);
            }
            catch (Exception ex)
            {
                // Any exception from syncing or testing is reported as a failed test and does not
                // propagate.
                ViewModelFtpSettings.ShowTestFailedMessageBox(this, ex);
            }
        }

        private void OnOkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModelFtpSettings.Password = PasswordBox.Password;
            ViewModelFtpSettings.ProxyPwd = ProxyPasswordBox.Password;

            // Setting DialogResult starts the close, and OnWindowClosing then validates and
            // commits; errors from the assignment are swallowed.
            LanguageUtils.IgnoreErrors(() => {
                DialogResult = true;
                return ;
            });
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => {
                DialogResult = false;
                return ;
            });
        }

        private void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Fills the password boxes from the view model once the window has loaded.
            PasswordBox.Password = ViewModelFtpSettings.Password;
            ProxyPasswordBox.Password = ViewModelFtpSettings.ProxyPwd;
        }



        private void OnBrowsePrivateKeyClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = ResourceStrings.ch(-2008171876)
                };

                bool? dialogResult = openFileDialog.ShowDialog();
                if (dialogResult == true)
                {
                    // Only a confirmed selection replaces the path; cancelling the file dialog
                    // leaves it unchanged.
                    ViewModelFtpSettings.PrivateKeyPath = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }

        #endregion
    }
}
