/*
 * Shows the Dropbox destination settings dialog, bound to a ViewModelDestSettingsAuth built over
 * the destination. Authorizing opens the Dropbox OAuth page in the browser, reads the pasted code
 * from AuthCodeWindow, exchanges it for an access token saved encrypted in the destination's
 * settings, then shows the account's display name. Testing runs the test provider on a deep copy
 * carrying the unsaved view-model values. Closing through OK commits the view model only when it
 * reports authorization, and otherwise keeps the window open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Dropbox.Api;
using Dropbox.Api.Users;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.DropBoxDestination
{
	/// <summary>
	/// Interaction logic for ConfigurationWindow.xaml
	/// </summary>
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

			DataContext = new ViewModelDestSettingsAuth(_dest);
		}

		public ViewModelDestSettingsAuth ViewModelDestSettingsCommon => (ViewModelDestSettingsAuth) DataContext;

		private async void AuthorizeButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The URI asks for the code flow, so the user copies a code by hand instead of the
				// app receiving a redirect.
				Process.Start(DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Code, DropboxSession.DropBoxProviderKey,
					new Uri(DropboxSession.DropboxRedirectUri)).ToString());

				AuthCodeWindow codeWindow = new AuthCodeWindow { Owner = this };

				if (codeWindow.ShowDialog() == true)
				{
					using (new WaitCursor())
					{
                        // This await keeps the UI context, so ProfileName is set on the UI thread
                        // even though ProcessCode resumes off it.
                        var userProfile = await ProcessCode(codeWindow.AuthCode);
						ViewModelDestSettingsCommon.ProfileName = userProfile.Name.DisplayName;
					}
				}
			}
			catch (Exception ex)
			{
				ViewModelDestSettingsCommon.ShowAuthorizationErrorMessageBox(this, ex);
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Only OK sets DialogResult to true; Cancel or the title bar close skip both the check
			// and the commit.
			if (DialogResult == true)
			{
				if (!ViewModelDestSettingsCommon.IsAuthorized)
				{
					ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
					// Cancelling here keeps the dialog open, and the check below then skips
					// CommitChanges.
					e.Cancel = true;
				}

				if (!e.Cancel)
				{
					ViewModelDestSettingsCommon.CommitChanges();
				}
			}
		}

		private async Task<FullAccount> ProcessCode(string code)
		{
			var response = await DropboxOAuth2Helper.ProcessCodeFlowAsync(code, DropboxSession.DropBoxProviderKey,
                    DropboxSession.DropBoxProviderSecret, DropboxSession.DropboxRedirectUri).ConfigureAwait(false);
			
			// The token is written straight into the destination, ahead of CommitChanges, and any
			// old "authToken" entry is removed.
			_dest.Settings["accessToken"] = CryptoHelper.EncryptString(response.AccessToken);
			_dest.Settings.Remove("authToken");

			DropboxClientConfig config = new DropboxClientConfig(GlobalStrings.ApplicationName);
			DropboxClient client = new DropboxClient(response.AccessToken, config);
            // The account lookup also checks that the new token works; a failure reaches the
            // caller's catch.
            return await client.Users.GetCurrentAccountAsync();
		}

		private void UserControlAuthorize_AuthButtonClick(object sender, RoutedEventArgs e)
		{
			if (!ViewModelDestSettingsCommon.IsAuthorized)
			{
				ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
				return;
			}

			try
			{
				// The test works on a copy, so unsaved view-model values never touch the real
				// destination unless OK commits them.
				BackupDestination tempDest = _dest.DeepCopy();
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

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes the window, which runs Window_Closing.
			LanguageUtils.IgnoreErrors(() => { DialogResult = true; });
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			LanguageUtils.IgnoreErrors(() => { DialogResult = false; });
		}
	}
}
