/*
 * Code-behind for the modal dialog that edits a OneDrive for Business destination. The constructor
 * keeps the job, destination, global settings and test provider, and binds a view model built over
 * the destination. The authorize button signs the user in, stores the result on the destination,
 * connects a session and shows the account name. The test button runs the provider against a copy
 * of the destination. OK and Cancel only set DialogResult, and the closing handler decides whether
 * the close goes through and commits the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.OneDriveBase;
using SQLBackupMaster.Plugin.UI;
using LanguageUtils = SQLBackupMaster.Common.Utility.LanguageUtils;

namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination
{
    public partial class ConfigurationWindow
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

            // The view model is the DataContext, and ViewModelDestSettingsCommon casts it back, so
            // DataContext must not be replaced with another type.
            var viewModel = new ViewModelDestSettingsAuth(_dest);
		    DataContext = viewModel;
	    }

        public ViewModelDestSettingsAuth ViewModelDestSettingsCommon => (ViewModelDestSettingsAuth)DataContext;

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Only an OK close is checked; Cancel or a title-bar close skips both the
            // authorization check and the commit.
            if (DialogResult == true)
            {
                if (!ViewModelDestSettingsCommon.IsAuthorized)
                {
                    ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
                    // Cancelling keeps the dialog open, and the check below then skips
                    // CommitChanges.
                    e.Cancel = true;
                }

                if (!e.Cancel)
                {
                    ViewModelDestSettingsCommon.CommitChanges();
                }
            }
        }

        private void OnAuthBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var authHelper = new AuthHelper();
                AuthInfo authInfo = authHelper.RequestUserAuthorization(this, _globalSettings);
                if (authInfo != null)
                {
                    // Auth data is written onto _dest itself, which is where the session and
                    // GetUserAccountName below read it from.
                    authHelper.StoreAuthInfo(authInfo, _dest);

                    using (new Common.Utility.WaitCursor())
                    {
                        // This job exists only to build an execution context for the session;
                        // nothing is backed up.
                        var fakeJob = new BackupJob { Name = string.Empty };
                        var execContext = new BackupJobExecutionContext(fakeJob, DatabaseBackupType.Full, _globalSettings, false, null);
                        var session = new OneDriveBusinessSession(_dest, execContext, true);

                        // Connect's out value is discarded; any exception here or in
                        // GetUserAccountName lands in the catch and is shown as an authorization
                        // error.
                        session.Connect(out var _);
                        string profileName = authHelper.GetUserAccountName(_dest, _globalSettings);
                        ViewModelDestSettingsCommon.ProfileName = profileName;
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModelDestSettingsCommon.ShowAuthorizationErrorMessageBox(this, ex);
            }
        }

        private void OnTestBtnClick(object sender, RoutedEventArgs e)
        {
            if (!ViewModelDestSettingsCommon.IsAuthorized)
            {
                ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
                return;
            }

            try
            {
                // The view model's settings are written to the DeepCopy result rather than to
                // _dest, and only that copy is tested.
                var dest = _dest.DeepCopy();
                ViewModelDestSettingsCommon.SyncSettingsToDestination(dest);

                using (new Common.Utility.WaitCursor())
                {
                    _testProvider.TestDestination(dest, _job);
                }

                // Reached only when TestDestination returns without throwing.
                ViewModelDestSettingsCommon.ShowTestSucceededMessageBox(this);
            }
            catch (Exception ex)
            {
                ViewModelDestSettingsCommon.ShowTestFailedMessageBox(this, ex);
            }
        }

        private void OnOKBtnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and runs OnWindowClosing; WPF throws if the
            // window was not opened with ShowDialog, and the call is wrapped in IgnoreErrors.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        private void OnCancelBtnClick(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => DialogResult = false);
        }
    }
}
