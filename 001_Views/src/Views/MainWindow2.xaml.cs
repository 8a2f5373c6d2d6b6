/*
 * Code-behind for the main window that lists backup jobs and turns toolbar, menu, hyperlink and
 * messenger commands into calls on the MainViewModel held in DataContext and on
 * ServiceManager.Instance. The constructor wires up the view model and the messenger routes. The
 * Loaded handler then applies the saved sort order, clears the job filter and, in interactive
 * sessions, schedules a one-shot license check that is marshalled back onto the UI thread. Per-job
 * actions find their BackupJobViewModel through the list item container that holds the clicked
 * element. Most edits end in RefreshSorting, so the list order and the view model state are
 * recomputed. Modal dialogs handle editing, logs, import and export, update checks and licensing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
using TaskDialogInterop;

namespace Views
{
	[System.Runtime.InteropServices.Guid("3538AD3C-BB6E-4713-9DA8-E8857F0A897D")]
	public sealed partial class MainWindow2 : Window
	{
		/// <summary>
		/// The dialog service is registered before the view model is created, and DataContext is
		/// set before InitializeComponent, so the XAML bindings resolve against the view model as
		/// soon as they are built.
		/// </summary>
		public MainWindow2()
		{
			// The lambda is a factory, so the MainDialogService is built when IDialogService is
			// first resolved, not at this point.
			SimpleIoc.Default.Register<IDialogService>(() => new MainDialogService());

			DataContext = new MainViewModel();
			InitializeComponent();

			// Any Exception sent through the default messenger is shown as a generic error box,
			// using only its message.
			Messenger.Default.Register<Exception>(this, exc => MessageBoxHelper.ShowGenericError(exc.Message, false));
			// Command messages are routed by exact CommandName match; names not listed here are
			// ignored, so senders must use these "@MainView" strings verbatim.
			Messenger.Default.Register<ViewCommandMessage>(this, msg =>
			{
				switch (msg.CommandName)
				{
					case "RunAll@MainView":
						ExecuteAllJobs();
						break;
					case "CancelAll@MainView":
						CancelAllJobs();
						break;
					case "EditJob@MainView":
						EditJob(null);
						break;
					case "NewJob@MainView":
						CreateNewJob();
						break;
					case "ViewHistory@MainView":
						ViewLogFiles(GlobalStrings.StartupBackupHistoryViewModeString, null);
						break;
					case "RefreshJobs@MainView":
						RefreshSorting();
						break;
					case "ScrollIntoView@MainView":
						// Only a Tag that is a BackupJobViewModel leads to scrolling; a null or
						// other tag leaves the list where it is.
						BackupJobViewModel bvm = msg.Tag as BackupJobViewModel;
						if (bvm != null)
						{
							BackupJobList.ScrollIntoView(BackupJobList.Items.IndexOf(bvm));
						}
						break;
				}
			});

			// Taskbar setup runs last, so MainVM already returns the view model when
			// TaskBarInitialized is set.
			InitTaskBar();
		}

		/// <summary>
		/// This might throw an exception, but the main view is non-essential. Therefore wrap this in an exception handler
		/// </summary>
		private void InitTaskBar()
		{
			// Skipped for non-interactive sessions. Any failure while building the taskbar info is
			// swallowed, so the window still opens without taskbar progress and TaskBarInitialized
			// is not set.
			try
			{
				if (Environment.UserInteractive)
				{
					var taskbarItemInfo = new TaskbarItemInfo();
					// Progress state and description follow the TaskBarState and
					// TaskBarDescription paths one-way, so nothing flows back to the view model.
					BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.ProgressStateProperty, new Binding("TaskBarState") { Mode = BindingMode.OneWay });
					BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.DescriptionProperty, new Binding("TaskBarDescription") { Mode = BindingMode.OneWay });
					TaskbarItemInfo = taskbarItemInfo;
					// Reached only after the assignment above succeeded, so the flag is true only
					// when the taskbar info is attached.
					MainVM.TaskBarInitialized = true;
				}
			}
			catch { /* do not care */ }
		}

		/// <summary>
		/// The notice only appears for interactive, non command-line sessions while the
		/// close-notice setting is on. Any exception from the dialog or the settings store is
		/// caught, so it does not propagate out of the closing handler.
		/// </summary>
		private void OnMyWindowClosing(object sender, EventArgs e)
		{
			// always run on UI thread
			bool updateSetting = true;

			try
			{
				if (!CmdLineParser.Instance.IsCmdLineMode() && Environment.UserInteractive)
				{
					if (UserSettingsRegistry.MainViewShowCloseNotice)
					{
						bool? verificationChecked = TaskDialog.Show(new TaskDialogOptions
																	{
																		Owner = null,	// causes this to act independently
																		CommonButtons = TaskDialogCommonButtons.Close,
																		Title = Strings.MainTitle,
																		MainInstruction = GlobalStrings.ApplicationName +
																							" is now running in the system tray.",
																		Content = GlobalStrings.ApplicationName +
																					Strings.MainClosingContent,
																		MainIcon = VistaTaskDialogIcon.Information,
																		FooterIcon = VistaTaskDialogIcon.Shield,
																		FooterText = Strings.MainClosingFooter,
																		VerificationText = Strings.MainClosingVerification,
																		VerificationByDefault = updateSetting
																	}).VerificationChecked;

						// VerificationChecked is a nullable bool. Only an explicit true from the
						// checkbox, which starts ticked, turns the notice off; false or null keep
						// it on.
						if (verificationChecked == updateSetting)
						{
							UserSettingsRegistry.MainViewShowCloseNotice = false;
						}
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Sorting runs first. The empty-string filter then shows all jobs and updates the filter
		/// menu ticks. The license check is scheduled only when a user session can show dialogs.
		/// </summary>
		private void OnMyWindowLoaded(object sender, RoutedEventArgs e)
		{
			RefreshSorting();
			RefreshBackupJobs(string.Empty);

			if (Environment.UserInteractive)
			{
				StartThreadToCheckLicensing();
			}
		}

		/// <summary>
		/// Public and static so other windows can show the same notice; licenseType and daysLeft
		/// are only formatted into the text. The callback reacts only to a hyperlink click whose id
		/// is upgradeNow, which opens the buy page; every other notification returns false.
		/// </summary>
		public static void ShowTrialNotice(Window owner, LicenseType licenseType, int daysLeft)
		{
			// Show license recommendation box
			var trialDialog = TaskDialog.Show(
				new TaskDialogOptions
				{
					Owner = owner,
					CommonButtons = TaskDialogCommonButtons.Close,
					Title = "SQL Backup Trial",
					MainInstruction = string.Format("You have {0} days remaining in your trial.", daysLeft),
					Content = string.Format("Your {0} includes all features and you will be able to use the full product suite during this period. Once your trial expires, the product editions will convert to a Free Lite edition with limited functionality.", licenseType),
					MainIcon = VistaTaskDialogIcon.Warning,
					FooterIcon = VistaTaskDialogIcon.Information,
					FooterText = "<a href=\"upgradeNow\">Upgrade to SQL Backup Pro Professional</a> to keep your trial features!",
					CustomButtons = new[] { "Upgrade to Professional", "Close" },
					Callback = (x, y, z) =>
					{
						if (y.Notification == VistaTaskDialogNotification.HyperlinkClicked && y.Hyperlink.Equals("upgradeNow"))
						{
							Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
							return true;
						}

						return false;
					}
				});

			if (trialDialog.CustomButtonResult == 1)
			{
				Messenger.Default.Send(new NotificationMessage(GlobalStrings.EnterLicenseKeyMessageId));
			}
		}

		/// <summary>
		/// One-shot timer: with AutoReset false, Elapsed fires once, about one second after load,
		/// on a thread pool thread rather than the UI thread.
		/// </summary>
		private void StartThreadToCheckLicensing()
		{
			var timer = new System.Timers.Timer { Interval = 1000d, AutoReset = false };
			timer.Elapsed += OnLicenseCheckTimerElapsed;
			timer.Start();
		}

		private void OnLicenseCheckTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Invoke blocks the timer thread until MajorVersionLicenseCheck has run on the UI
			// dispatcher at Background priority, after pending input and render work. When there
			// is no dispatcher, the call is skipped.
			Application.Current.Dispatcher?.Invoke(DispatcherPriority.Background, new Action(MajorVersionLicenseCheck));
		}

		private void OnAutoCheckForUpdatesClicked(object sender, RoutedEventArgs e)
		{
			// Clicking the update notice only clears the view model's new-version flag.
			MainVM.IsNewVersionAvailable = false;
		}

		private void OnUpgradeLicenseClicked(object sender, RoutedEventArgs e)
		{
			// When the new version is a free upgrade, the download page opens. Otherwise the
			// upgrade page opens with the current license key appended as the k query parameter.
			if (MainVM.IsNewVersionUpgradeFree)
			{
				Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
			}
			else
			{
				string upgradeUrl = GlobalStrings.ProductWebsiteUpgradeLicense + "?k=" + AppContext.GetCurrent().GetCurrentLicense().License.LicenseKey;
				Utils.OpenWebLinkOrErrMsg(upgradeUrl);
			}
		}

		private void OnHelpContentsKeyDown(object sender, ExecutedRoutedEventArgs e)
		{
			HelpHelper.ShowContents();
		}

		private void BackupNow(object sender, RoutedEventArgs e)
		{
			CreateNewJob();
		}

		/// <summary>
		/// New jobs start with the current license's default settings. Existing names are matched
		/// case-insensitively: if two jobs already carry the default name, id is 2 and " 3" is
		/// appended; with no match, the name stays as it is.
		/// </summary>
		private void CreateNewJob()
		{
			var newBackupJob = new BackupJob { Settings = AppContext.GetCurrent().GetCurrentLicense().DefaultBackupJobSettings };
			int id = MainVM.BackupJobViewModels.Count(bvm => bvm.Name.Equals(newBackupJob.Name, StringComparison.OrdinalIgnoreCase));

			if (id > 0)
			{
				newBackupJob.Name += string.Format(" {0}", id + 1);
			}

			BackupJobViewModel bjvm = new BackupJobViewModel(newBackupJob);

			// Opens the editor for the unsaved job with the same true flag the clone path uses;
			// RefreshSorting then places any saved job and updates the state.
			MainVM.EditBackupJob(this, bjvm, true);
			RefreshSorting();
		}

		private void CancelAllJobsClicked(object sender, RoutedEventArgs e)
		{
			CancelAllJobs();
		}

		/// <summary>
		/// Cancellation is delegated to the service manager; the window changes no view model state
		/// itself.
		/// </summary>
		private void CancelAllJobs()
		{
			ServiceManager.Instance.CancelAllRunningBackupJobs();
		}

		private void OnAllJobsClicked(object sender, RoutedEventArgs e)
		{
			RefreshBackupJobs(string.Empty);
		}

		/// <summary>
		/// The drop-down is closed before filtering. The filter value is the clicked item's Tag
		/// converted to text.
		/// </summary>
		private void MenuItemFilter_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);

			RadMenuItem menuItem = sender as RadMenuItem;
			if (menuItem != null)
			{
				RefreshBackupJobs(menuItem.Tag.ToString());
			}
		}

		/// <summary>
		/// The view model filters the list first. Then each filter menu item is ticked only when
		/// its Tag exactly equals the filter, so for the empty all-jobs filter only an item tagged
		/// with an empty string is ticked.
		/// </summary>
		private void RefreshBackupJobs(string filter)
		{
			MainVM.FilterBackupJobs(filter);

			foreach (RadMenuItem jobTypeMenuItem in ((RadContextMenu)FilterDropDown.DropDownContent).Items)
			{
				jobTypeMenuItem.IsChecked = ((string)jobTypeMenuItem.Tag == filter);
			}
		}

		private void MenuItemSortBy_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);

			RadMenuItem menuItem = sender as RadMenuItem;
			if (menuItem != null)
			{
				// The Tag is saved as the sort setting, in the field:direction form that
				// RefreshSorting parses, before the sort is reapplied.
				UserSettingsRegistry.MainViewJobSortString = menuItem.Tag.ToString();
				RefreshSorting();
			}
		}

		private void BackupNowClicked(object sender, RoutedEventArgs e)
		{
			ExecuteAllJobs();
		}

		private void ExecuteAllJobs()
		{
			ServiceManager.Instance.ExecuteAllBackupJobs();
		}

		private void OnBackupHistoryClicked(object sender, RoutedEventArgs e)
		{
			ViewLogFiles(GlobalStrings.StartupBackupHistoryViewModeString, null);
		}

		private void OpenJobEditorClicked(object sender, RoutedEventArgs e)
		{
			EditJob(null);
		}

		private void OnJobExpanderPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Handling the preview double-click stops the event from routing on, so handlers
			// further along, such as an item-level double-click handler, do not see a double-click
			// on the expander.
			e.Handled = true;
		}

		private void OnSqlBackupJobs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Mirrors the list selection into each view model's IsSelected flag. Every added and
			// removed item is cast, so the list must hold only BackupJobViewModel instances.
			foreach (object obj in e.AddedItems)
			{
				((BackupJobViewModel)obj).IsSelected = true;
			}
			foreach (object obj in e.RemovedItems)
			{
				((BackupJobViewModel)obj).IsSelected = false;
			}
		}

		private void OnJobItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Right and middle double-clicks are ignored.
			if (e.ChangedButton != MouseButton.Left)
			{
				return;
			}

			// The job comes from the view model's selection, not from the clicked element. A
			// running or cancelling job cannot be opened for editing.
			BackupJobViewModel bjvm = MainVM.GetSelectedBackupJobViewModel();
			if (bjvm != null && !bjvm.IsJobRunningOrCancelling)
			{
				MainVM.EditBackupJob(this, bjvm, false);
				RefreshSorting();
			}
		}

		private void MenuItemBackupNow_Full_Click(object sender, RadRoutedEventArgs e)
		{
			BackupNow(sender, DatabaseBackupType.Full);
			// Marking the click handled keeps it from reaching parent menu items; the other two
			// backup-type handlers do the same.
			e.Handled = true;
		}

		private void MenuItemBackupNow_Diff_Click(object sender, RadRoutedEventArgs e)
		{
			BackupNow(sender, DatabaseBackupType.Differential);
			e.Handled = true;
		}

		private void MenuItemBackupNow_Log_Click(object sender, RadRoutedEventArgs e)
		{
			BackupNow(sender, DatabaseBackupType.TransactionLog);
			e.Handled = true;
		}

		/// <summary>
		/// Resolves the job from the list row that contains the clicked menu item; when the item
		/// sits outside a job row, nothing runs.
		/// </summary>
		private void BackupNow(object sender, DatabaseBackupType typeToUse)
		{
			CloseFilterPopupControl(sender);
			RadMenuItem menuItem = sender as RadMenuItem;
			RadListBoxItem lbItem = BackupJobList.ContainerFromElement(menuItem) as RadListBoxItem;
			BackupJobViewModel bjvm = lbItem?.Content as BackupJobViewModel;

			if (bjvm != null)
			{
				BackupNow(bjvm, typeToUse);
			}
		}

		/// <summary>
		/// Checks run before the service is called. A disabled job shows an error. Differential and
		/// log backups also need LastFullBackupSuccess to have a value, so a job with no recorded
		/// successful full backup can only run a full one.
		/// </summary>
		private static void BackupNow(BackupJobViewModel bjvm, DatabaseBackupType typeToUse)
		{
			if (!bjvm.Enabled)
			{
				MessageBoxHelper.ShowGenericError(Strings.BackupJobNotEnabledMessage, false);
				return;
			}

			if (typeToUse != DatabaseBackupType.Full)
			{
				if (!(bjvm.BackupJob.LastFullBackupSuccess.HasValue))
				{
					MessageBoxHelper.ShowGenericError(Strings.BackupJobDiffNotProcessedYetMessage, false);
					return;
				}
			}
			ServiceManager.Instance.ExecuteBackupJob(bjvm.ID, typeToUse);
		}

		private void OnRunJobNowClicked(object sender, RoutedEventArgs e)
		{
			// The run button on a row always requests a full backup.
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadButton);
			if (bjvm != null)
			{
				BackupNow(bjvm, DatabaseBackupType.Full);
			}
			e.Handled = true;
		}

		private void EditJobClicked(object sender, RoutedEventArgs e)
		{
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadButton);
			if (bjvm != null)
			{
				EditJob(bjvm.BackupJob);
			}
		}

		private void OnCancelJobClicked(object sender, RoutedEventArgs e)
		{
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadButton);
			if (bjvm != null)
			{
				ServiceManager.Instance.CancelBackupJob(bjvm.ID);
			}
		}

		private void OnRetryJobCancelRequestClicked(object sender, RoutedEventArgs e)
		{
			Hyperlink link = e.OriginalSource as Hyperlink;
			// The hyperlink's DataContext is the row's job. After the service cancels the retry,
			// the view model reloads the job and recomputes its state.
			BackupJobViewModel bjvm = link?.DataContext as BackupJobViewModel;
			if (bjvm != null)
			{
				ServiceManager.Instance.CancelJobRetry(bjvm.ID);
				bjvm.ReloadJob();
				bjvm.UpdateState();	// show changes now!
			}
		}

		private void OnJobNextRunTimeClicked(object sender, RoutedEventArgs e)
		{
			Hyperlink link = e.OriginalSource as Hyperlink;
			BackupJobViewModel bjvm = link?.DataContext as BackupJobViewModel;
			if (bjvm != null)
			{
				// Opens the log window for this job, limited to its LastRun date.
				ViewLogFiles(bjvm.ID, bjvm.LastRun);
			}
		}

		private void MenuItemEditSchedule_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadMenuItem);
			if (bjvm != null)
			{
				// Opens the log window for this job with no date limit.
				ViewLogFiles(bjvm.ID, null);
			}
		}

		private void MenuItemEditJob_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadMenuItem);
			// Only idle jobs can be opened from the context menu.
			if (bjvm != null && bjvm.IsJobIdle)
			{
				MainVM.EditBackupJob(this, bjvm, false);
				RefreshSorting();
			}
		}

		private void MenuItemCloneBackupJob_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadMenuItem);

			if (bjvm != null)
			{
				// Cloning is offered only for idle jobs and only after a yes answer.
				if (bjvm.IsJobIdle)
				{
					if (MessageBox.Show(Strings.BackupJobConfirmCloneMessage, Strings.ConfirmationBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						BackupJob bj = BackupJob.CloneBackupJob(bjvm.BackupJob);
						// RegenerateBackupIds gives the clone its own backup ids instead of the
						// ones copied from the source job.
						bj.RegenerateBackupIds();

						MainVM.EditBackupJob(this, new BackupJobViewModel(bj), true);
						RefreshSorting();
					}
				}
			}
		}

		private void MenuItemEnableJob_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadMenuItem);
			if (bjvm != null)
			{
				// Enabling applies only to a disabled, idle job, and it must pass two gates in
				// order: the scheduled-job license limit first, then job validity.
				if (!bjvm.Enabled)
				{
					if (bjvm.IsJobIdle)
					{
						bool limitOK = true;
						// The limit applies only when this job schedules full backups and the
						// license type is ordered below SmallAndMedium. Other enabled jobs with
						// full backups are counted, excluding this one. For example, with a
						// maximum of 1 and one such job already enabled, 1 >= 1 shows the
						// license-limit box and the job stays disabled.
						if (bjvm.BackupSchedule.FullBackupsEnabled && AppContext.GetCurrent().LicenseType < LicenseType.SmallAndMedium)
						{
							int scheduledJobsCount = ServiceManager.Instance.GetBackupJobs().Count(x => x.Enabled && x.BackupSchedule.FullBackupsEnabled && x.ID != bjvm.ID);
							int maxScheduledJobCount = LicenseManager.GetMaxScheduledBackupCount(AppContext.GetCurrent().LicenseType);
							if (scheduledJobsCount >= maxScheduledJobCount)
							{
								string licenseType = LicenseManager.GetScheduledJobLimitString(AppContext.GetCurrent().LicenseType, maxScheduledJobCount);
								MessageBoxHelper.ShowLicenseLimit(this, licenseType);
								limitOK = false;
							}
						}
						if (limitOK)
						{
							// ensure that the job is valid - could have have dbs removed
							bool hasdbs = bjvm.BackupDestinations.Any(x => x.IsEnabled);
							// A valid job needs at least one enabled destination and a defined
							// source with either selected databases or the
							// all-non-system-databases option. Otherwise the user may open the
							// editor instead, and the job is not enabled either way.
							bool dbsok = (bjvm.IsBackupSourceDefined && (bjvm.SelectedAvailableDatabaseCount > 0 || bjvm.BackupAllNonSystemDBs));
							if (!hasdbs || !dbsok)
							{
								if (MessageBox.Show(Strings.BackupJobIdleToExecuteMessage, GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
								{
									MainVM.EditBackupJob(this, bjvm, false);
								}
								return;
							}

							// The enable, save and state refresh run under a wait cursor.
							// RefreshSorting then repositions the job once its state has changed.
							using (var wc = new WaitCursor())
							{
								bjvm.Enabled = true;
								bjvm.SaveJob();
								bjvm.UpdateState();
								RefreshSorting();
							}
						}
					}
				}
			}
		}

		private void MenuItemDisableJob_Click(object sender, RadRoutedEventArgs e)
		{
			// Unlike enabling, this has no license or validity checks: only an idle, enabled job
			// is switched off and saved.
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadMenuItem);
			if (bjvm != null)
			{
				if (bjvm.IsJobIdle)
				{
					if (bjvm.Enabled)
					{
						using (WaitCursor wc = new WaitCursor())
						{
							bjvm.Enabled = false;
							bjvm.SaveJob();
							bjvm.UpdateState();
							RefreshSorting();
						}
					}
				}
			}
		}

		private void MenuItemDeleteJob_Click(object sender, RadRoutedEventArgs e)
		{
			CloseFilterPopupControl(sender);
			BackupJobViewModel bjvm = GetBackupJobViewModel(sender as RadMenuItem);
			// Deleting needs an idle job and a yes answer. The state is updated afterwards without
			// re-sorting.
			if (bjvm != null && bjvm.IsJobIdle)
			{
				if (MessageBox.Show("Are you sure you want to delete this backup job?", Strings.ConfirmationBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
				{
					MainVM.DeleteJob(bjvm.ID);
					MainVM.UpdateState();
				}
			}
		}

		private void EditJob(BackupJob bj)
		{
			// Opens a modal RecoveryExplorerWindow owned by this window for the given job, which
			// is null when called from the toolbar or a messenger command.
			new RecoveryExplorerWindow(bj) { Owner = this }.ShowDialog();
		}

		private void OnUpdateClicked(object sender, RoutedEventArgs e)
		{
			// The wait cursor stays until the continuation clears it. The continuation is
			// scheduled on the captured UI synchronization context, so
			// OnCheckForUpdateVersionFinish can show dialogs and reset Cursor on the UI thread.
			Cursor = Cursors.Wait;
			VersionHelper.GetLatestVersion(CancellationToken.None, AppContext.GetCurrent().GetCurrentLicense()).ContinueWith(OnCheckForUpdateVersionFinish
			, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void HelpHyperlink_OnClick(object sender, RoutedEventArgs e)
		{
			HelpHelper.ShowContents();
		}

		private void ExportJobs(object sender, RoutedEventArgs e)
		{
			var backupJobFile = GlobalStrings.BackupJobFile;

			// Export copies the job file unchanged, so the file must already exist.
			if (!File.Exists(backupJobFile))
			{
				MessageBoxHelper.ShowGenericError(
					"Cannot export backup jobs because no backup jobs exist on this computer", false);
				return;
			}

			// launch a chooser
			var dlg = new RadSaveFileDialog
			{
				Filter = "SQL Backup Master Job Files (*.sbj)|*.sbj",
				FileName = "backupjobs.sbj",
				LoadDrivesInBackground = true,
				Owner = this
			};

			var dlgResult = dlg.ShowDialog();
			if (dlgResult == true)
			{
				// copy current backupjobs file to target
				var exportFileName = dlg.FileName;

				// Picking the job file itself as the target returns without copying, since copying
				// a file onto itself would fail.
				if (exportFileName.Equals(backupJobFile, StringComparison.OrdinalIgnoreCase))
				{
					return;
				}

				try
				{
					// Overwrite is true, so an existing target file chosen in the save dialog is
					// replaced.
					File.Copy(backupJobFile, exportFileName, true);

					MessageBoxHelper.ShowGenericInfo(
						"Backup jobs have been successfully exported to the specified file location", false);
				}
				catch (Exception ex)
				{
					MessageBoxHelper.ShowGenericError(ex.Message, false);
				}
				return;
			}
		}

		private void ImportJobs(object sender, RoutedEventArgs e)
		{
			// launch a chooser
			var dlg = new RadOpenFileDialog
			{
				Filter = "SQL Backup Master Job Files (*.sbj)|*.sbj",
				FileName = "backupjobs.sbj",
				LoadDrivesInBackground = true,
				Owner = this
			};

			var dlgResult = dlg.ShowDialog();
			if (dlgResult == true)
			{
				var importFileName = dlg.FileName;

				// Empty, whitespace or missing paths are ignored without a message.
				if (!string.IsNullOrWhiteSpace(importFileName) && File.Exists(importFileName))
				{
					var mergeResult = TaskDialog.Show(new TaskDialogOptions
					{
						Owner = this,
						CommandButtons = new[] { "Merge", "Overwrite", "Cancel" },
						Title = "Import Backup Jobs",
						MainInstruction = "Confirm Import Method",
						MainIcon = VistaTaskDialogIcon.None,
						Content = "Do you want to merge the job(s) into the existing list, or overwrite the existing list?",
						FooterIcon = VistaTaskDialogIcon.Warning,
						FooterText = "<A HREF=\"help\">Tell me about merging or overwriting job lists</A>"
					});

					bool mergeJobs = false;
					// When the dialog returns no command button result, mergeJobs stays false and
					// the import still goes ahead.
					if (mergeResult.CommandButtonResult.HasValue)
					{
						switch (mergeResult.CommandButtonResult.Value)
						{
							case 0:
								break;
							case 1:
								mergeJobs = true;
								break;
							default:
								return;
						}
					}

					var success = false;

					try
					{
						// copy the import file to a new file and then let the service handle it
						var importJobFileName = Path.Combine(GlobalStrings.AppFolderCommon, string.Format("JobImport_{0}_{1}.sbj", Path.GetFileName(importFileName), DateTime.Now.Ticks));

						// The copy goes to the common app folder under a name built from the
						// source file name and the current tick count, so repeated imports of one
						// file get distinct names. The service then imports that copy.
						File.Copy(importFileName, importJobFileName);

						ServiceManager.Instance.ImportJobs(importJobFileName, mergeJobs);
						success = true;
					}
					catch (Exception ex)
					{
						MessageBoxHelper.ShowGenericError(ex.Message, false);
					}
					finally
					{
						// reload the UI
						MainVM.ReloadJobs();
						// The job list is reloaded in finally, even if the copy or the import
						// failed; the success box appears only when both completed.
						if (success)
						{
							MessageBoxHelper.ShowGenericInfo(
								"Import completed successfully", false);
						}
					}
				}
			}
		}

		private void OpenLicenseManagerClicked(object sender, RoutedEventArgs e)
		{
			MainVM.ShowLicenseManager(this, false);
		}

		private void switchToBuyTab(object sender, RoutedEventArgs e)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
		}

		private void switchToFeatureMatrixTab(object sender, RoutedEventArgs e)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
		}

		private void switchToTrialKeysTab(object sender, RoutedEventArgs e)
		{
			MainViewModel.ShowTrialLicenseView(this);
		}

		private void OnUnzipClicked(object sender, RoutedEventArgs e)
		{
			UnzipWindow win = new UnzipWindow();
			win.Owner = this;
			// The using block disposes the unzip window after its modal dialog closes.
			using (win)
			{
				win.ShowDialog();
			}
		}

		private void OnInfoClicked(object sender, RoutedEventArgs e)
		{
			new InfoWindow { Owner = this }.ShowDialog();
		}

		private void switchToSupportTab(object sender, RoutedEventArgs e)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsite);
		}

		private void switchToHelpTab(object sender, RoutedEventArgs e)
		{
			HelpHelper.ShowSearch();
		}

		private void OnWebsiteClicked(object sender, RoutedEventArgs e)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteSupport);
		}

		private void OnBugReportClicked(object sender, RoutedEventArgs e)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteReportBug);
		}

		private void OnFeedbackClicked(object sender, RoutedEventArgs e)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteSendFeedback);
		}

		#region Utilities

		/// <summary>
		/// The sender must be a RadMenuItem, or the cast throws. The nearest RadDropDownButton
		/// ancestor is closed; menus outside a drop-down are left alone.
		/// </summary>
		private static void CloseFilterPopupControl(object sender)
		{
			RadDropDownButton filterMenu = ((RadMenuItem)sender).ParentOfType<RadDropDownButton>();
			if (filterMenu != null)
			{
				filterMenu.IsOpen = false;
			}
		}

		/// <summary>
		/// Walks from the clicked element to the RadListBoxItem in BackupJobList that contains it.
		/// Returns null when there is no such item or its content is not a BackupJobViewModel.
		/// </summary>
		private BackupJobViewModel GetBackupJobViewModel(DependencyObject element)
		{
			RadListBoxItem lbItem = BackupJobList.ContainerFromElement(element) as RadListBoxItem;
			return lbItem?.Content as BackupJobViewModel;
		}

		/// <summary>
		/// Reads the saved sort string as field:direction. For example, "Name:Descending" splits
		/// into two terms, the direction parses, and SortBackupJobs receives "Name" and false. A
		/// string without a colon, an empty term or an unknown direction skips sorting, but the
		/// menu ticks and state are still updated.
		/// </summary>
		private void RefreshSorting()
		{
			var defJobSortString = UserSettingsRegistry.MainViewJobSortString;
			var sortTerms = defJobSortString.Split(':');
			System.ComponentModel.ListSortDirection dir;
			if (sortTerms.Length > 1 && !string.IsNullOrEmpty(sortTerms[0]) && !string.IsNullOrEmpty(sortTerms[1]) && 
				Enum.TryParse(sortTerms[1], out dir))
			{
				MainVM.SortBackupJobs(sortTerms[0], (dir == System.ComponentModel.ListSortDirection.Ascending));
			}

			foreach (RadMenuItem jobSortMenuItem in ((RadContextMenu)SortDropDown.DropDownContent).Items)
			{
				// A sort menu item is ticked when the whole saved string equals its Tag, ignoring
				// case.
				jobSortMenuItem.IsChecked = defJobSortString.Equals((string)jobSortMenuItem.Tag, StringComparison.InvariantCultureIgnoreCase);
			}

			// UpdateState runs at the end of every refresh, which is why callers use
			// RefreshSorting after edits.
			MainVM.UpdateState();
		}

		/// <summary>
		/// The wait cursor is set before the log window is built and reset in finally, including on
		/// failure. After the modal dialog closes, the working set is trimmed.
		/// </summary>
		private void ViewLogFiles(string jobId, DateTime? limitDate)
		{
			try
			{
				Cursor = Cursors.Wait;
				LogWindow dlg = new LogWindow(jobId, limitDate);
				dlg.Owner = this;
				dlg.ShowDialog();
				Utils.TrimWorkingSet();
			}
			catch (Exception ex)
			{
				MessageBoxHelper.ShowGenericError(ex.Message, false);
			}
			finally
			{
				Cursor = null;
			}
		}

		/// <summary>
		/// DataContext is cast on every access, so this throws if DataContext is ever replaced with
		/// another type.
		/// </summary>
		private MainViewModel MainVM => (MainViewModel)DataContext;

		#endregion

		#region License Checking

		/// <summary>
		/// Runs on the UI thread via the timer. A trial of the current major version with days left
		/// shows the trial notice. A free, non-trial license for an older major version shows a
		/// notice while its setting is on. A LicenseException is swallowed, so startup continues
		/// without any notice.
		/// </summary>
		private void MajorVersionLicenseCheck()
		{
			bool veriChecked = true;
			try
			{
				int currentMajorVersion = VersionHelper.GetMajorProductVersion();
				LicenseInfo licInfo = new LicenseInfo(AppContext.GetCurrent().GetCurrentLicense().License, false, false);

				if (licInfo.IsTrialLicense && licInfo.TrialDaysLeft > 0 && licInfo.MajorVersionLicensed == currentMajorVersion)
				{
					ShowTrialNotice(this, licInfo.LicenseType, licInfo.TrialDaysLeft);
				}
				else if (licInfo.IsFreeLicense && !licInfo.IsTrialLicense && licInfo.MajorVersionLicensed < currentMajorVersion && UserSettingsRegistry.MainViewShowMajorVersionLicense)
				{
					var verificationChecked = TaskDialog.Show(new TaskDialogOptions
					{
						Owner = this,
						CommonButtons = TaskDialogCommonButtons.Close,
						Title = Strings.LicenseManagerMajorVerLicTitle,
						MainInstruction = Strings.LicenseManagerMajorVerLicInstruction,
						Content = Strings.LicenseManagerMajorVerLicContentPart1 + GlobalStrings.ApplicationName + Strings.LicenseManagerMajorVerLicContentPart2 + GlobalStrings.ApplicationName + Strings.LicenseManagerMajorVerLicContentPart3,
						MainIcon = VistaTaskDialogIcon.Warning,
						FooterIcon = VistaTaskDialogIcon.Information,
						FooterText = Strings.LicenseManagerMajorVerLicFooter,
						VerificationText = Strings.MainClosingVerification,
						Callback = (x, y, z) =>
						{
							// A hyperlink with id showLicense opens the license manager; every
							// other notification returns false.
							if (y.Notification == VistaTaskDialogNotification.HyperlinkClicked && y.Hyperlink == "showLicense")
							{
								MainVM.ShowLicenseManager(this, true);
								return true;
							}

							return false;
						}
					}).VerificationChecked;

					// As on closing, only a ticked verification box (true) turns this notice off;
					// false or null keep it.
					if (verificationChecked == veriChecked)
					{
						UserSettingsRegistry.MainViewShowMajorVersionLicense = false;
					}
				}
			}
			catch (LicenseException)
			{
			}
		}

		#endregion

		/// <summary>
		/// Runs on the UI thread as the continuation of the version query. Reading Result rethrows
		/// a failed query as an AggregateException, which is handled below.
		/// </summary>
		private void OnCheckForUpdateVersionFinish(Task<Version> latestVersionTask)
		{
			try
			{
				var latestVersion = latestVersionTask.Result;
				var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

				// Versions compare component by component, so for example 10.2 counts as newer
				// than 10.1.5.
				if (currentVersion < latestVersion)
				{
					// licMajor selects the free or paid wording. It is true for a free license, or
					// when the latest major does not exceed the licensed major. With licensed
					// major 9 and latest 10.0 it ends false, so the paid text is shown. Any error
					// while reading the license falls back to the free wording.
					var licMajor = true;

					try
					{
						LicenseInfo licInfo = new LicenseInfo(AppContext.GetCurrent().GetCurrentLicense().License, false, true);
						if (!licInfo.IsFreeLicense)
						{
							licMajor = false;
							if (latestVersion.Major <= licInfo.MajorVersionLicensed)
							{
								licMajor = true;
							}
						}
					}
					catch (Exception) { licMajor = true; }

					if (MessageBox.Show(string.Format(Strings.MainViewNewUpdateAvailable, GlobalStrings.ApplicationName, latestVersion, (licMajor ? Strings.MainViewNewUpdateAvailableFree : Strings.MainViewNewUpdateAvailablePaid)),
						GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
					}
				}
				else
				{
					MessageBoxHelper.ShowGenericInfo(Strings.MainViewNoUpdateAvailablePart1 + GlobalStrings.ApplicationName + Strings.MainViewNoUpdateAvailablePart2, false);
				}
			}
			catch (AggregateException ae)
			{
				// Flatten unwraps nested aggregates, so the message shown comes from the first
				// inner exception.
				var firstEx = ae.Flatten().InnerExceptions.First();
				MessageBoxHelper.ShowGenericError(Strings.MainViewFailedToObtainVersionInfo + firstEx.Message, false);
			}
			finally
			{
				// Clears the wait cursor set in OnUpdateClicked on every path.
				Cursor = null;
			}
		}
	}
}
