/*
 * Backs the Box settings dialog, whose DataContext is a ViewModelDestSettingsAuth built from the
 * destination. The authorize button runs the OAuth flow, stores the session and connects a
 * temporary BoxSession to show the account's name. Test checks a deep copy that holds the current
 * edits. OK and Cancel close the dialog, and the closing handler commits the view model only on
 * OK, and only when authorized.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Box.V2.Models;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.BoxDestination.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.UI;
using SQLBackupMaster.Data.Utility;
using Window = System.Windows.Window;

namespace SQLBackupMaster.Plugin.BoxDestination;

public partial class ConfigurationWindow : Window
{
    private readonly BackupDestination _dest;
    private readonly BackupJob _job;
    private readonly GlobalSettings _globalSettings;
    private readonly IDestinationTestProvider _testProvider;

    public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings,
        IDestinationTestProvider testProvider)
    {
        _job = job;
        _dest = dest;
        _globalSettings = globalSettings;
        _testProvider = testProvider;
        InitializeComponent();
        DataContext = new ViewModelDestSettingsAuth(_dest);
    }

    public ViewModelDestSettingsAuth ViewModelDestSettingsCommon => (ViewModelDestSettingsAuth) DataContext;

    /// <summary>
    /// On OK without authorization, the close is cancelled and the dialog stays open, so
    /// unauthorized settings are never committed; Cancel or the close box skip the commit entirely.
    /// </summary>
    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        if (DialogResult == true)
        {
            if (!ViewModelDestSettingsCommon.IsAuthorized)
            {
                ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
                e.Cancel = true;
            }

            if (!e.Cancel)
            {
                ViewModelDestSettingsCommon.CommitChanges();
            }
        }
    }

    /// <summary>
    /// The handler is async void, so every failure is caught here and shown in a message box
    /// instead of escaping the UI event.
    /// </summary>
    private async void UserControlAuthorize_AuthButtonClick(object sender, RoutedEventArgs ev)
    {
        try
        {
            var session = await AuthHelper.RequestUserAuthorization(this);

            // A null session means the authorization did not complete, and the dialog is left
            // unchanged.
            if (session is null)
            {
                return;
            }

            // The session is written straight onto _dest, so the stored tokens change immediately
            // instead of waiting for CommitChanges on OK.
            AuthHelper.StoreOAuthSession(session, _dest);

            using (new WaitCursor())
            {
                // The placeholder job and context exist only so BoxSession can connect with the
                // current global settings, such as the proxy.
                var executionContext = new BackupJobExecutionContext(new BackupJob { Name = string.Empty },
                    DatabaseBackupType.Full, _globalSettings, false);
                var boxSession = new BoxSession(_dest, executionContext, true);
                boxSession.Connect(out _);
                var currentUserInfo = await boxSession.GetUserInfoAsync(new[] {"name"});
                ViewModelDestSettingsCommon.ProfileName = currentUserInfo.Name;
            }
        }
        catch (Exception ex)
        {
            ViewModelDestSettingsCommon.ShowAuthorizationErrorMessageBox(this, ex);
        }
    }

    private void Button_TestClick(object sender, RoutedEventArgs e)
    {
        if (!ViewModelDestSettingsCommon.IsAuthorized)
        {
            ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
            return;
        }

        try
        {
            // Only the copy receives the unsaved edits, so testing never changes _dest.
            var tempDest = _dest.DeepCopy();
            ViewModelDestSettingsCommon.SyncSettingsToDestination(tempDest);

            using (new WaitCursor())
            {
                _testProvider.TestDestination(tempDest, _job);
            }

            ViewModelDestSettingsCommon.ShowTestSucceededMessageBox(this);
        }
        catch (Exception ex)
        {
            ViewModelDestSettingsCommon.ShowTestFailedMessageBox(this, ex);
        }
    }

    private void Button_OkClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and raises OnWindowClosing; any error from
        // setting it is ignored.
        LanguageUtils.IgnoreErrors(() => DialogResult = true);
    }

    private void Button_CancelClick(object sender, RoutedEventArgs e)
    {
        LanguageUtils.IgnoreErrors(() => DialogResult = false);
    }
}
