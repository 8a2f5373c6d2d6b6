/*
 * Code-behind for a dialog that edits one backup job held in a BackupJobViewModel, validating it
 * before it is accepted and opening child dialogs for settings, schedule, destinations and
 * excluded patterns. The constructor subscribes to ViewCommandMessage broadcasts and can start an
 * asynchronous database refresh, while OnClosed removes that subscription, so the two bracket the
 * window's life. Saving runs a license check, then checks destinations and database selection,
 * then warns about Simple recovery model databases, and only then sets DialogResult. Child editors
 * get deep copies of the job's parts, which are copied back and followed by Rebind only when they
 * return true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using SQLBackupMaster;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Input;
using LicenseManager = SQLBackupMaster.Common.Licensing.LicenseManager;

namespace Dialogs
{
	[Guid("23820E87-97C2-4AC6-826A-B68B298B908B")]
	public sealed partial class BackupJobEditWindow
	{
		/// <summary>
		/// Assigned in the constructor but only made the DataContext in WindowLoaded, so bindings
		/// stay empty until the window has loaded.
		/// </summary>
		private readonly BackupJobViewModel _model;

		public BackupJobEditWindow(BackupJobViewModel model, bool refreshDatabases)
		{
			InitializeComponent();

			// The handler runs for every ViewCommandMessage sent while this window is registered;
			// unknown command names are ignored.
			Messenger.Default.Register<ViewCommandMessage>(this, message =>
			                                                     {
				                                                     if (message.CommandName == ViewCommands.ShowGeneralSettings)
				                                                     {
					                                                     ShowBackupJobSettingsWindow(BackupJobSettingsWindow.SettingsTab.General);
				                                                     }
				                                                     else if (message.CommandName == ViewCommands.LicenseLimitReached)
				                                                     {
					                                                     var licenseException = message.Tag as LicenseException;
					                                                     // The upgrade window opens only when the Tag really
					                                                     // is a LicenseException and the license-limit prompt
					                                                     // returns true.
					                                                     if (licenseException != null && MessageBoxHelper.ShowLicenseLimit(this, licenseException.Message, true))
						                                                     new LicenseUpgradeWindow { Owner = this }.ShowDialog();
				                                                     }
			                                                     }, false);

			_model = model;
			// The refresh runs asynchronously; ClosingBackupJobWindow cancels it if databases are
			// still being enumerated when the window closes.
			if (refreshDatabases)
				_model.StartRefreshAvailableDatabasesAsync();
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			DataContext = _model;
		}
		
		/// <summary>
		/// Blocks saving only for an enabled job with full backups scheduled under a license ranked
		/// below Paid. Example: if the limit is 1 and one other enabled job already has full
		/// backups, 1 &gt;= 1, so the limit message is shown and false is returned. Disabled jobs,
		/// or jobs without full backups, always pass.
		/// </summary>
		private bool CanCreateNewBackupJob()
		{
			if (_model.BackupSchedule.FullBackupsEnabled && _model.Enabled)
			{
				// The comparison uses the enum's integer values, so it depends on license types
				// being ordered with lower values for lesser licenses.
				if ((int)AppContext.Instance.LicenseType < (int)LicenseTypes.Paid)
				{
					int enabledScheduledBackupJobs = ServiceManager.Instance.GetBackupJobs().Count(x => ((x.Enabled) && (x.BackupSchedule.FullBackupsEnabled)) && (x.ID != _model.ID));	// the job can be saved multiple times in this UI so we have to exclude the current job if it has already been saved
					int maxJobs = LicenseManager.GetMaxScheduledBackupCount(AppContext.Instance.LicenseType);
					if (enabledScheduledBackupJobs >= maxJobs)
					{
						string msg = LicenseManager.GetScheduledJobLimitString(AppContext.Instance.LicenseType, maxJobs);
						MessageBoxHelper.ShowLicenseLimit(this, msg, false);
						
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// A disabled job passes the license check and skips every check inside the Enabled branch,
		/// so it is saved directly.
		/// </summary>
		private void SaveBackupJobClicked(object sender, RoutedEventArgs e)
		{
			if (!CanCreateNewBackupJob())
				return;

			if (_model.Enabled)
			{
				if (!_model.BackupDestinations.Any(x => x.IsEnabled))
				{
					MessageBoxHelper.ShowGenericError(Strings.NoEnabledBackupDestination, false);
					return;
				}

				// && binds tighter than ||, so this fails when no source is defined, or when no
				// database is selected and BackupAllNonSystemDBs is off. Example: source defined,
				// 0 selected, BackupAllNonSystemDBs on, so the check passes.
				if (!_model.IsBackupSourceDefined || (_model.SelectedAvailableDatabaseCount == 0) && (!_model.BackupAllNonSystemDBs))
				{
					MessageBoxHelper.ShowGenericError(Strings.NoDatabaseSelected, false);
					return;
				}

				if (_model.BackupSchedule.TransLogBackupsEnabled)
				{
					// Any exception from the recovery-model queries or the dialog is swallowed by
					// the empty catch below, and control falls through to saving the job.
					try
					{
						// check if there is a selected database which has "Simple" recovery model because transaction log backups are enabled

						var databasesWithSimpleRecoveryModel =
							_model.AvailableDatabases.Where(x => x.Selected && !SQLServerHelper.IsSystemDatabase(x.Name) &&
							                                     SQLServerHelper.GetDatabaseRecoveryModel(_model.ConnectionString,
							                                                                              x.Name).Equals(NoEmojiStrings.SimpleRecoveryModel, StringComparison.OrdinalIgnoreCase)).ToList();

						if (databasesWithSimpleRecoveryModel.AnyItems())
						{
							TaskDialogButton result;
							string instructionText;

							// Up to 10 names are listed in the dialog text. From 11 on, only the
							// count is inserted through the format string, which keeps the dialog
							// short.
							if (databasesWithSimpleRecoveryModel.Count <= 10)
							{
								string databaseStr = string.Join(", ", databasesWithSimpleRecoveryModel.Select(x => x.Name));
								instructionText = Strings.ThereAreDatabasesWithSimpleRecoveryModel + "\n\n" +
								                  databaseStr + "\n\n" +
								                  Strings.BackupTransLogsMeansYouShouldChangeModel;
							}
							else
							{
								instructionText = string.Format(Strings.ThereAreDBsWithSimpleRecoveryModel2, databasesWithSimpleRecoveryModel.Count) + "\n\n" +
								                  Strings.BackupTransLogsMeansYouShouldChangeModel;
							}

							using (TaskDialog dialog = new TaskDialog())
							{
								dialog.Width = 250;
								dialog.CenterParent = true;
								dialog.WindowTitle = Strings.ProgramName;
								dialog.MainInstruction = Strings.ProposedAction;
								dialog.Footer = Strings.BackupTransLogsDialogFooter;
								dialog.Content = instructionText;
								dialog.EnableHyperlinks = true;
								dialog.FooterIcon = TaskDialogIcon.Information;
								dialog.MainIcon = TaskDialogIcon.Warning;
								dialog.ButtonStyle = TaskDialogButtonStyle.CommandLinks;
								TaskDialogButton createBackupButton = new TaskDialogButton(ButtonType.Ok);
								TaskDialogButton changeRecoveryModelButton = new TaskDialogButton(Strings.ChangeDatabaseRecoveryModelStr);
								TaskDialogButton backupWithoutTransLogButton = new TaskDialogButton(Strings.BackupWithoutTransLogsStr);
								TaskDialogButton cancelButton = new TaskDialogButton(ButtonType.Cancel);
								dialog.Buttons.Add(changeRecoveryModelButton);
								dialog.Buttons.Add(backupWithoutTransLogButton);
								dialog.Buttons.Add(createBackupButton);
								dialog.Buttons.Add(cancelButton);
								// Only the "what_is_priority" link is handled; any other href
								// makes the handler throw.
								dialog.HyperlinkClicked += (o, args) =>
								                           {
									                           if (args.Href == "what_is_priority")
										                           HelpHelper.ShowTopic(HelpTopics.ManageTransactionLogs);
									                           else
										                           throw new ArgumentOutOfRangeException();
								                           };
								// Choosing "back up without transaction logs" opens the settings
								// without saving. "Change recovery model" runs UseFullRecoveryModel
								// and then saves. OK saves as is. Cancel or closing the dialog returns
								// without saving.
								result = dialog.ShowDialog(this);
								if (result == backupWithoutTransLogButton)
								{
									ShowBackupJobSettingsWindow(BackupJobSettingsWindow.SettingsTab.General);
									return;
								}
								else if (result == changeRecoveryModelButton)
								{
									// Execution then falls through to saving, even when
									// UseFullRecoveryModel reported an error for some database.
									UseFullRecoveryModel(databasesWithSimpleRecoveryModel);
								}
								else if (result != createBackupButton)
								{
									return;
								}
							}
						}
					}
					catch (Exception) { }	// don't care
				}
			}

			// Setting DialogResult closes the window and reports acceptance to the caller. WPF
			// throws if the window was not opened with ShowDialog, and IgnoreErrors absorbs that.
			LanguageUtils.IgnoreErrors(() =>
			                           {
				                           DialogResult = true;
				                           return DialogResult;
			                           });
		}

		/// <summary>
		/// Switches databases to Full one at a time and stops at the first failure, whose message
		/// is shown. In finally, LastCriticalJobChange is stamped whenever at least one database
		/// changed, even on partial failure. The success notice appears only if the loop completed.
		/// Example: of three databases, the second fails, so the first stays Full, the stamp is
		/// set, an error is shown and no success notice follows.
		/// </summary>
		private void UseFullRecoveryModel(IEnumerable<AvailableDatabaseViewModel> databasesWithSimpleRecoveryModel)
		{
			bool changedSomething = false;
			bool finishedSuccessfully = false;

			try
			{
				foreach (var database in databasesWithSimpleRecoveryModel)
				{
					// System databases are skipped here as well, so a caller that passes them does
					// not change their model.
					if (!SQLServerHelper.IsSystemDatabase(database.Name))
					{
						SQLServerHelper.SetDatabaseRecoveryModel(_model.ConnectionString, database.Name, NoEmojiStrings.FullRecoveryModel);
						changedSomething = true;
					}
				}

				finishedSuccessfully = true;
			}
			catch (Exception ex)
			{
				MessageBoxHelper.ShowGenericError(Strings.AnErrorOccurred + ex.Message, false);
			}
			finally
			{
				if (changedSomething)
				{
					_model.BackupJob.LastCriticalJobChange = DateTime.Now;
					if (finishedSuccessfully)
						MessageBoxHelper.ShowGenericInfo(Strings.DatabaseRecoveryModelChanged, false);
				}
			}
		}

		private void AddBackupDestinationClick(object sender, RoutedEventArgs e)
		{
			// The view model adds the destination, with this window passed as the owner of any
			// dialog it shows.
			_model.AddBackupDestination(this);
			
			if (destinationsListBox.Items.Count > 0)
				destinationsListBox.ScrollIntoView(0);	
		}

		private void RemoveBackupDestinationClick(object sender, RoutedEventArgs e)
		{
			// Nothing happens without a selected destination, and the destination is removed only
			// when the user confirms with Yes.
			var backupDestination = destinationsListBox.SelectedItem as BackupDestinationViewModel;
			if (backupDestination != null)
			{
				using (TaskDialog dialog = new TaskDialog())
				{
					dialog.Width = 250;
					dialog.CenterParent = true;
					dialog.WindowTitle = Strings.ProgramName;
					dialog.MainInstruction = Strings.RemoveBackupDestinationStr;
					dialog.Content = Strings.RemoveBackupDestiantionContentStr;
					dialog.Footer = Strings.RemoveBackupDestiantionFooterStr;
					dialog.EnableHyperlinks = true;
					dialog.FooterIcon = TaskDialogIcon.Information;
					dialog.MainIcon = TaskDialogIcon.Warning;
					TaskDialogButton removeButton = new TaskDialogButton(ButtonType.Yes);
					dialog.Buttons.Add(removeButton);
					dialog.Buttons.Add(new TaskDialogButton(ButtonType.No));
					dialog.HyperlinkClicked += (o, args) =>
					                           {
						                           if (args.Href == "what_is_priority")
							                           HelpHelper.ShowTopic(HelpTopics.DestinationPriority);
						                           else
							                           throw new ArgumentOutOfRangeException();
					                           };
					var result = dialog.ShowDialog(this);
					if (result == removeButton)
						_model.RemoveBackupDestination(backupDestination);
				}
			}
		}

		private void EnableAllBackupDestinationsClick(object sender, RoutedEventArgs e)
		{
			// Every item is cast directly, so each item in the list must be a
			// BackupDestinationViewModel or the cast throws.
			foreach (var backupDestination in destinationsListBox.Items)
			{
				var backupDestinationViewModel = (BackupDestinationViewModel) backupDestination;
				BackupJobViewModel.EnableBackupDestination(backupDestinationViewModel, true);
			}
		}

		private void DisableAllBackupDestinationsClick(object sender, RoutedEventArgs e)
		{
			foreach (var backupDestination in destinationsListBox.Items)
			{
				var backupDestinationViewModel = (BackupDestinationViewModel) backupDestination;
				BackupJobViewModel.EnableBackupDestination(backupDestinationViewModel, false);
			}
		}

		private void DisableBackupDestinationClick(object sender, RoutedEventArgs e)
		{
			var backupDestination = destinationsListBox.SelectedItem as BackupDestinationViewModel;
			if (backupDestination != null)
			{
				BackupJobViewModel.EnableBackupDestination(backupDestination, false);
			}
		}

		private void EnableBackupDestinationClick(object sender, RoutedEventArgs e)
		{
			var backupDestination = destinationsListBox.SelectedItem as BackupDestinationViewModel;
			if (backupDestination != null)
			{
				BackupJobViewModel.EnableBackupDestination(backupDestination, true);
			}
		}

		private void IncreaseBackupDestinationPriorityClick(object sender, RoutedEventArgs e)
		{
			var backupDestination = destinationsListBox.SelectedItem as BackupDestinationViewModel;
			if (backupDestination != null)
			{
				_model.IncreaseDestinationPriority(backupDestination);
				// Reordering moves the selected item, so the list scrolls to the selection's new
				// index to keep it visible.
				destinationsListBox.ScrollIntoView(destinationsListBox.SelectedIndex);
			}
		}

		private void DecreaseBackupDestinationPriorityClick(object sender, RoutedEventArgs e)
		{
			var backupDestination = destinationsListBox.SelectedItem as BackupDestinationViewModel;
			if (backupDestination != null)
			{
				_model.DecreaseDestinationPriority(backupDestination);
				destinationsListBox.ScrollIntoView(destinationsListBox.SelectedIndex);
			}
		}

		private void BackupDestinationListItemDoubleClick(object sender, RoutedEventArgs e)
		{
			// Acts only when the double-clicked item belongs to destinationsListBox; double-clicks
			// on items of any other selector are ignored.
			if (!Equals(((RadListBoxItem)sender).ParentSelector, destinationsListBox))
				return;

			var backupDestination = destinationsListBox.SelectedItem as BackupDestinationViewModel;
			if (backupDestination != null)
				BackupJobViewModel.EditBackupDestination(_model.BackupJob, backupDestination, this);
		}

		private void EditBackupDestinationClick(object sender, RoutedEventArgs e)
		{
			// The row is found from the clicked button's container, so the destination edited is
			// the one on that row, not necessarily the selected one.
			var radListBoxItem = destinationsListBox.ContainerFromElement((RadButton)sender) as RadListBoxItem;
			if (radListBoxItem != null)
			{
				var backupDestination = radListBoxItem.Content as BackupDestinationViewModel;
				if (backupDestination != null)
				{
					BackupJobViewModel.EditBackupDestination(_model.BackupJob, backupDestination, this);
				}
			}
		}

		/// <summary>
		/// Returns early if no server was chosen. The sysadmin check below applies only to Windows
		/// authentication without impersonation, where the service identity is the account that
		/// connects.
		/// </summary>
		private void UpdateServerClick(object sender, RoutedEventArgs e)
		{
			if (!_model.ChooseSQLServer(this))
				return;

			// let's also check that the user has the sysadmin fixed server role...
			if (_model.BackupJob.Source.UseWindowsAuth && !_model.BackupJobSettings.UseImpersonation)
			{
				try
				{
					bool? isSysAdmin;
					using (var wc = new WaitCursor())
					{
						string userName = _model.ServiceIdentity;
						// An unknown service identity gives null, which skips the warning. Only a
						// definite false from the server leads to the dialog.
						isSysAdmin = (userName != GlobalStrings.Unknown) ? SQLServerHelper.IsUserSysAdmin(_model.ConnectionString, userName) : (bool?) null;
					}

					if ((isSysAdmin.HasValue) && !isSysAdmin.Value)
					{
						using (TaskDialog dialog = new TaskDialog())
						{
							dialog.Width = 250;
							dialog.CenterParent = true;
							dialog.WindowTitle = Strings.ProgramName;
							dialog.MainInstruction = Strings.InsufficientPermissionsStr;
							dialog.Content = Strings.AddServiceAccountToSysAdminContentStr;
							dialog.Footer = Strings.AddServiceAccountToSysAdminFooterStr;
							dialog.EnableHyperlinks = true;
							dialog.FooterIcon = TaskDialogIcon.Information;
							dialog.MainIcon = TaskDialogIcon.Warning;
							TaskDialogButton configureWindowsAccButton = new TaskDialogButton(ButtonType.Yes);
							dialog.Buttons.Add(configureWindowsAccButton);
							dialog.Buttons.Add(new TaskDialogButton(ButtonType.No));
							dialog.HyperlinkClicked += (o, args) =>
							                           {
								                           if (args.Href == "what_is_priority")
									                           HelpHelper.ShowTopic(HelpTopics.ServiceAccountInsufficientPermissions);
								                           else
									                           throw new ArgumentOutOfRangeException();
							                           };
							var result = dialog.ShowDialog(this);
							if (result == configureWindowsAccButton)
								ShowBackupJobSettingsWindow(BackupJobSettingsWindow.SettingsTab.WindowsAccount);
						}
					}
				}
				catch (SqlException ex)
				{
					MessageBoxHelper.ShowGenericError(ex.Message, false);
				}
				catch (Exception) { }	// don't care
			}
		}

		private void ShowBackupJobSettingsWindow(BackupJobSettingsWindow.SettingsTab selectedTab)
		{
			// The settings window edits a deep copy, so Cancel leaves both the job and the
			// defaults unchanged.
			BackupJobSettings tempBackupJobSettings = _model.BackupJobSettings.DeepCopy();
			BackupJobSettingsWindow w = new BackupJobSettingsWindow(tempBackupJobSettings, selectedTab, true);
			w.Owner = this;
			WindowHelper.SetThemeFromCurrentSettings(w);

			bool? dialogResult = w.ShowDialog();
			if ((dialogResult.HasValue) && (dialogResult.Value == true))
			{
				if (w.IsEnabledCheckBoxChecked())
				{
					// When the window's checkbox is checked, the copy also becomes the
					// application-wide default job settings and is saved at once.
					AppContext.Instance.Settings.DefaultBackupJobSettings = tempBackupJobSettings.DeepCopy();
					AppContext.Instance.SaveSettings();
				}
				
				// The job receives its own deep copy, so the job and the saved defaults never
				// share one settings instance; Rebind refreshes the bindings afterward.
				_model.BackupJobSettings = tempBackupJobSettings.DeepCopy();
				_model.Rebind();
			}
		}

		private void EditBackupScheduleClick(object sender, RoutedEventArgs e)
		{
			// Same copy-then-commit pattern: the schedule dialog edits a copy, which replaces the
			// model's schedule only on OK.
			BackupSchedule tempSchedule = _model.BackupSchedule.DeepCopy();
			BackupScheduleWindow2 w = new BackupScheduleWindow2(tempSchedule) { Owner = this };
			bool? dialogResult = w.ShowDialog();
			if ((dialogResult.HasValue) && (dialogResult.Value == true))
			{
				_model.BackupSchedule = tempSchedule.DeepCopy();
				_model.Rebind();
			}
		}

		private void NotificationSettingsClick(object sender, RoutedEventArgs e)
		{
			ShowBackupJobSettingsWindow(BackupJobSettingsWindow.SettingsTab.Notifications);
		}

		private void ClosingBackupJobWindow(object sender, CancelEventArgs e)
		{
			// Stops an in-flight database enumeration when the window closes; the close itself is
			// never cancelled here.
			if (_model.EnumeratingDatabases)
				_model.CancelDatabaseOperations();
		}

		private void HelpRequestedEvent(object sender, ExecutedRoutedEventArgs e)
		{
			HelpHelper.ShowTopic(HelpTopics.CreateBackupJob);
		}

		private void MenuItem_Click(object sender, RoutedEventArgs e)
		{
			HelpHelper.ShowTopic(HelpTopics.CreateBackupJob);
		}

		private void BackupWindowsAccountHyperlinkClick(object sender, RoutedEventArgs e)
		{
			ShowBackupJobSettingsWindow(BackupJobSettingsWindow.SettingsTab.WindowsAccount);
		}

		private void WindowsAccountHelpClick(object sender, RoutedEventArgs e)
		{
			HelpHelper.ShowTopic(HelpTopics.ServiceAccountInsufficientPermissions);
		}

		private void DestinationsHelpClick(object sender, RoutedEventArgs e)
		{
			HelpHelper.ShowTopic(HelpTopics.BackupDestinations);
		}

		private void EnableDisableBackupJob(object sender, RoutedEventArgs e)
		{
			// Flipping Enabled changes what SaveBackupJobClicked validates: a disabled job skips
			// the destination, database and recovery-model checks.
			_model.Enabled = !_model.Enabled;
		}

		private void EditExcludedDatabasePatterns(object sender, RoutedEventArgs e)
		{
			// The editor receives a copy of the patterns; on OK its items are copied again into
			// the job's source, so the editor and the job share no list.
			StringListEditorWindow w = new StringListEditorWindow(_model.BackupJob.Source.ExcludedDbPatterns.DeepCopy()) { Owner = this };
			bool? dialogResult = w.ShowDialog();

			if ((dialogResult.HasValue) && (dialogResult.Value == true))
			{
				_model.BackupJob.Source.ExcludedDbPatterns = w.Items.ToList().DeepCopy();
				_model.Rebind();
			}
		}

		private void MouseDoubleClickHandler(object sender, MouseButtonEventArgs e)
		{
			// Marks the double-click as handled, which stops further routing of this event.
			e.Handled = true;
		}

		private void OnClosed(object sender, EventArgs e)
		{
			// Removes every Messenger registration for this window, pairing with the registration
			// made in the constructor.
			Messenger.Default.Unregister(this);
		}
	}
}
