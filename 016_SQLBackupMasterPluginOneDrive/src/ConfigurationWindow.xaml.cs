/*
 * Hosts the settings dialog for a OneDrive destination. The constructor keeps the job,
 * destination, global settings and test provider, and binds a ViewModelDestSettingsAuth built from
 * the destination. Authorize stores credentials on the destination and fills in the profile name.
 * Test checks a copy of the destination that carries the view model's edits. OK and Cancel only
 * set DialogResult, and Window_Closing commits the view model's changes only when the result is
 * true and the view model reports authorization.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.OneDriveBase;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.OneDrive
{
    /// <summary>
    /// Interaction logic for ConfigurationWindow.xaml.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Referenced SQL-BackupMaster projects are a part of the same solution.")]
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

            // The view model is built from the live destination, and Window_Closing calls
            // CommitChanges on it only after an authorized OK.
            DataContext = new ViewModelDestSettingsAuth(_dest);
        }

        /// <summary>
        /// Casts DataContext back to the view model set in the constructor; the cast throws
        /// InvalidCastException if DataContext is ever replaced with another type.
        /// </summary>
        public ViewModelDestSettingsAuth ViewModelDestSettingsCommon => (ViewModelDestSettingsAuth)DataContext;

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() =>
            {
                // In a window shown with ShowDialog, setting DialogResult closes it, which raises
                // Window_Closing, where the commit actually happens.
                DialogResult = true;
            });
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(CancelDialog);
        }

        private void buttonTest_Click(object sender, RoutedEventArgs e)
        {
            // Testing without authorization stops here with a message, before any copy is made or
            // any test is run.
            if (!ViewModelDestSettingsCommon.IsAuthorized)
            {
                ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
                return;
            }

            try
            {
                // The test runs against a deep copy so that pushing the unsaved view-model values
                // into it does not alter the destination held by the dialog.
                BackupDestination destCheck = _dest.DeepCopy();
                ViewModelDestSettingsCommon.SyncSettingsToDestination(destCheck);

                // The using block disposes the wait cursor even when TestDestination throws.
                using (new WaitCursor())
                {
                    _testProvider.TestDestination(destCheck, _job);
                }

                ViewModelDestSettingsCommon.ShowTestSucceededMessageBox(this);
            }
            catch (Exception ex)
            {
                // Any exception from copying, syncing or testing is shown as a failed test instead
                // of escaping the click handler.
                ViewModelDestSettingsCommon.ShowTestFailedMessageBox(this, ex);
            }
        }

        /// <summary>
        /// Closing from the title bar leaves DialogResult null, and Cancel sets it false, so only
        /// OK reaches the commit below.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Let's commit changes only when OK button is pressed.
            if (DialogResult == true)
            {
                if (!ViewModelDestSettingsCommon.IsAuthorized)
                {
                    ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
                    // Cancelling the close keeps the dialog open so the user can authorize first,
                    // and it also skips the commit below.
                    e.Cancel = true;
                }

                if (!e.Cancel)
                {
                    ViewModelDestSettingsCommon.CommitChanges();
                }
            }
        }

        private void authorizeBtn_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AuthHelper authHelper = new AuthHelper();
                AuthInfo authInfo = authHelper.RequestUserAuthorization(this, _globalSettings);

                // A null AuthInfo leaves the destination and the profile name unchanged.
                if (authInfo != null)
                {
                    // The auth info is written to the live destination right away, not to a copy,
                    // and before OK is pressed.
                    authHelper.StoreAuthInfo(authInfo, _dest);

                    using (new WaitCursor())
                    {
                        // A throwaway context with an empty-named job and Full backup type is
                        // built only so a session can connect with the new credentials.
                        BackupJobExecutionContext execContext = new BackupJobExecutionContext(new BackupJob { Name = string.Empty }, DatabaseBackupType.Full, _globalSettings, false, null);

                        OneDriveSession session = new OneDriveSession(_dest, execContext, true);
                        // The out flag from Connect is discarded, so only an exception from
                        // Connect or GetUserAccountName reaches the error message below.
                        session.Connect(out bool _);

                        string profileName = authHelper.GetUserAccountName(_dest, _globalSettings);
                        ViewModelDestSettingsCommon.ProfileName = profileName;
                    }
                }
            }
            catch (Exception ex)
            {
                // This covers failures in requesting, storing, connecting or reading the account
                // name.
                ViewModelDestSettingsCommon.ShowAuthorizationErrorMessageBox(this, ex);
            }
        }

        private void CancelDialog()
        {
            DialogResult = false;
        }
    }
}
