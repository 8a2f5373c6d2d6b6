using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Microsoft.Win32;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using TaskDialogInterop;
using Telerik.Windows;
using Telerik.Windows.Controls;
using LicenseException = SQLBackupMaster.Common.Licensing.LicenseException;
using LicenseManager = SQLBackupMaster.Common.Licensing.LicenseManager;

namespace App.Desktop
{
	[Guid("3538AD3C-BB6E-4713-9DA8-E8857F0A897D")]
	public sealed class MainWindow : Window, IComponentConnector, IStyleConnector
	{
		internal RadButton AddJobButton;

		internal RadButton NewJobEditorButton;

		internal RadButton LogButton;

		internal RadButton ExecuteAllButton;

		internal RadButton CancelAllButton;

		internal RadDropDownButton SortDropDownButton;

		internal RadContextMenu SortContextMenu;

		internal RadDropDownButton FilterDropDownButton;

		internal RadContextMenu FilterContextMenu;

		internal RadButton ToolbarButtonOne;

		internal RadButton ToolbarButtonTwo;

		internal RadListBox JobList;

		internal Hyperlink LicenseManagerLink;

		internal Hyperlink SettingsLink;

		internal Hyperlink WebsiteLink;

		internal Hyperlink HelpLink;

		internal Hyperlink SearchLink;

		internal Hyperlink SupportLink;

		private bool _contentLoaded;

		public MainWindow()
		{
			SimpleIoc.Default.Register<IDialogService>(() => new DialogService());
			base.DataContext = new MainViewModel();
			InitializeComponent();
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Exception>(this, delegate(Exception a)
			{
				MessageBoxHelper.ShowGenericError(a.Message, false);
			});
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ViewCommandMessage>(this, BackupMasterViewCommandMessageHandler);
			InitializeTaskbarInfo();
		}

		public Window AsWindow()
		{
			return this;
		}

		private void BackupMasterViewCommandMessageHandler(ViewCommandMessage a)
		{
			string x = a.CommandName;
			if (x == ResourceStrings.gv(1070375789))
			{
				CancelAllBackupJobs();
			}
			else if (x == ResourceStrings.gv(1070375829))
			{
				ExecuteAllBackupJobs();
			}
			else if (x == ResourceStrings.gv(1070375810))
			{
				ShowJobLog(ResourceStrings.gv(1070375927), default(DateTime?));
			}
			else if (x == ResourceStrings.gv(1070375854))
			{
				AddNewBackupJob();
			}
			else if (x == ResourceStrings.gv(1070375859))
			{
				ShowJobEditWindow(null);
			}
			else if (x == ResourceStrings.gv(1070377656))
			{
				ApplyJobSort();
			}
			else if (x == ResourceStrings.gv(1070377609))
			{
				BackupJobViewModel backupJobViewModel = a.Tag as BackupJobViewModel;
				if (backupJobViewModel != null)
				{
					JobList.ScrollIntoView(JobList.Items.IndexOf(backupJobViewModel));
				}
			}
		}

		private void InitializeTaskbarInfo()
		{
			try
			{
				if (System.Environment.UserInteractive)
				{
					TaskbarItemInfo bindingSource = new TaskbarItemInfo();
					BindingOperations.SetBinding(bindingSource, TaskbarItemInfo.ProgressStateProperty, new Binding(ResourceStrings.gv(1070366751))
					{
						Mode = BindingMode.OneWay
					});
					BindingOperations.SetBinding(bindingSource, TaskbarItemInfo.DescriptionProperty, new Binding(ResourceStrings.gv(1070367219))
					{
						Mode = BindingMode.OneWay
					});
					TaskbarItemInfo = bindingSource;
					GetViewModel().TaskBarInitialized = true;
				}
			}
			catch
			{
			}
		}

		private void BtnExportBackupJobs_Click(object a, RoutedEventArgs b)
		{
			if (!File.Exists(GlobalStrings.BackupJobFile))
			{
				MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070367168), false);
				return;
			}
			try
			{
				SaveFileDialog saveFileDialog = new SaveFileDialog
				{
					Filter = ResourceStrings.gv(1070367105),
					FileName = ResourceStrings.gv(1070367083)
				};
				bool? flag = saveFileDialog.ShowDialog();
				if (flag.GetValueOrDefault() && flag.HasValue)
				{
					string fileName = saveFileDialog.FileName;
					if (fileName.Equals(GlobalStrings.BackupJobFile, StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
					File.Copy(GlobalStrings.BackupJobFile, fileName, overwrite: true);
					MessageBoxHelper.ShowGenericInfo(ResourceStrings.gv(1070367051), false);
				}
			}
			catch (Exception ex)
			{
				MessageBoxHelper.ShowGenericError(ex.Message, false);
			}
		}

		private string GetImportFileName()
		{
			try
			{
				OpenFileDialog openFileDialog = new OpenFileDialog
				{
					Filter = ResourceStrings.gv(1070367105),
					FileName = ResourceStrings.gv(1070367083)
				};
				bool? flag = openFileDialog.ShowDialog();
				if (flag.GetValueOrDefault() && flag.HasValue)
				{
					return openFileDialog.FileName;
				}
				return null;
			}
			catch (Exception ex)
			{
				MessageBoxHelper.ShowGenericError(ex.Message, false);
			}
			return null;
		}

		private void BtnImportBackupJobs_Click(object a, RoutedEventArgs b)
		{
			string text = GetImportFileName();
			if (text == null || string.IsNullOrWhiteSpace(text) || !File.Exists(text))
			{
				return;
			}
			TaskDialogOptions options = new TaskDialogOptions
			{
				Owner = AsWindow(),
				CommandButtons = new string[3]
				{
					ResourceStrings.gv(1070367027),
					ResourceStrings.gv(1070366988),
					ResourceStrings.gv(1070382752)
				},
				Title = ResourceStrings.gv(1070367000),
				MainInstruction = ResourceStrings.gv(1070367472),
				MainIcon = VistaTaskDialogIcon.None,
				Content = ResourceStrings.gv(1070367335),
				FooterIcon = VistaTaskDialogIcon.Warning,
				FooterText = ResourceStrings.gv(1070367321)
			};
			TaskDialogResult taskDialogResult = TaskDialog.Show(options);
			bool flag = false;
			int? commandButtonResult = taskDialogResult.CommandButtonResult;
			if (commandButtonResult.HasValue)
			{
				switch (commandButtonResult.GetValueOrDefault())
				{
				case 0:
					break;
				case 1:
					flag = true;
					break;
				default:
					return;
				}
			}
			bool flag2 = false;
			try
			{
				string text2 = Path.Combine(GlobalStrings.AppFolderCommon, string.Format(ResourceStrings.gv(1070367682), Path.GetFileName(text), DateTime.Now.Ticks));
				File.Copy(text, text2);
				ServiceManager.Instance.ImportJobs(text2, flag);
				flag2 = true;
			}
			catch (Exception ex)
			{
				MessageBoxHelper.ShowGenericError(ex.Message, false);
			}
			finally
			{
				GetViewModel().ReloadJobs();
				if (flag2)
				{
					MessageBoxHelper.ShowGenericInfo(ResourceStrings.gv(1070367700), false);
				}
			}
		}

		private void BackupMasterWindow_Closing(object a, EventArgs b)
		{
			try
			{
				if (!CmdLineParser.Instance.IsCmdLineMode() && System.Environment.UserInteractive && UserSettingsRegistry.MainViewShowCloseNotice)
				{
					bool? verificationChecked = TaskDialog.Show(new TaskDialogOptions
					{
						Owner = null,
						CommonButtons = TaskDialogCommonButtons.Close,
						Title = ResourceStrings.gv(1070367630),
						MainInstruction = GlobalStrings.ApplicationName + ResourceStrings.gv(1070367645),
						Content = GlobalStrings.ApplicationName + ResourceStrings.gv(1070367603),
						MainIcon = VistaTaskDialogIcon.Information,
						FooterIcon = VistaTaskDialogIcon.Shield,
						FooterText = ResourceStrings.gv(1070374107),
						VerificationText = ResourceStrings.gv(1070373995),
						VerificationByDefault = true
					}).VerificationChecked;
					if (verificationChecked.GetValueOrDefault() && verificationChecked.HasValue)
					{
						UserSettingsRegistry.MainViewShowCloseNotice = false;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void HyperlinkRemoveLicense_Click(object a, RoutedEventArgs b)
		{
			FilterBackupJobs(string.Empty);
		}

		private void BackupMasterWindow_Loaded(object a, RoutedEventArgs b)
		{
			ApplyJobSort();
			FilterBackupJobs(string.Empty);
			if (System.Environment.UserInteractive)
			{
				StartLicenseCheckTimer();
			}
		}

		public static void ShowTrialExpiry(Window ownerWindow, LicenseType licenseType, int trialDaysLeft)
		{
			TaskDialogOptions options = new TaskDialogOptions
			{
				Owner = ownerWindow,
				CommonButtons = TaskDialogCommonButtons.Close,
				Title = ResourceStrings.gv(1070373975),
				MainInstruction = string.Format(ResourceStrings.gv(1070373940), trialDaysLeft),
				Content = string.Format(ResourceStrings.gv(1070374378), licenseType),
				MainIcon = VistaTaskDialogIcon.Warning,
				FooterIcon = VistaTaskDialogIcon.Information,
				FooterText = ResourceStrings.gv(1070374263),
				CustomButtons = new string[2]
				{
					ResourceStrings.gv(1070374179),
					ResourceStrings.gv(1070374185)
				},
				Callback = HandleBuyLink
			};
			int? customButtonResult = TaskDialog.Show(options).CustomButtonResult;
			if (customButtonResult == 1)
			{
				Messenger.Default.Send(new NotificationMessage(ResourceStrings.gv(1070382455)));
			}
		}

		private static bool HandleBuyLink(IActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args, object obj)
		{
			if (args.Notification == VistaTaskDialogNotification.HyperlinkClicked && args.Hyperlink == ResourceStrings.gv(1070366730))
			{
				Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
				return true;
			}
			return false;
		}

		private void StartLicenseCheckTimer()
		{
			System.Timers.Timer timer = new System.Timers.Timer();
			timer.Interval = 1000.0;
			timer.AutoReset = false;
			timer.Elapsed += LicenseCheckTimer_Elapsed;
			timer.Start();
		}

		private void HyperlinkQuickFixUpgradeOption_Click(object a, RoutedEventArgs b)
		{
			GetViewModel().IsNewVersionAvailable = false;
		}

		private void HyperlinkQuickFixLicenseOption_Click(object a, RoutedEventArgs b)
		{
			if (GetViewModel().IsNewVersionUpgradeFree)
			{
				Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
				return;
			}
			string licenseKey = AppContext.ii().ig().License.LicenseKey;
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteUpgradeLicense + ResourceStrings.gv(1070374160) + licenseKey);
		}

		private void ApplicationCommandHandlerHelp(object a, ExecutedRoutedEventArgs b)
		{
			HelpHelper.ShowContents();
		}

		private void btnAddNewBackupJob_Click(object Sender, RoutedEventArgs Args)
		{
			AddNewBackupJob();
		}

		private void AddNewBackupJob()
		{
			BackupJob newJob = new BackupJob
			{
				Settings = AppContext.ii().ig().DefaultBackupJobSettings
			};
			int jobCount = GetViewModel().BackupJobViewModels.Count((BackupJobViewModel a) => a.Name.Equals(newJob.Name, StringComparison.OrdinalIgnoreCase));
			if (jobCount > 0)
			{
				newJob.Name += string.Format(ResourceStrings.gv(1070382473), jobCount + 1);
			}
			BackupJobViewModel jobViewModel = new BackupJobViewModel(newJob);
			GetViewModel().EditBackupJob(AsWindow(), jobViewModel, true);
			ApplyJobSort();
		}

		private void btnNewJobEditor_Click(object a, RoutedEventArgs b)
		{
			ShowJobEditWindow(null);
		}

		private void BtnCancelAllBackupJobs_Click(object a, RoutedEventArgs b)
		{
			CancelAllBackupJobs();
		}

		private void CancelAllBackupJobs()
		{
			ServiceManager.Instance.CancelAllRunningBackupJobs();
		}

		private void MenuFilter_Click(object a, RadRoutedEventArgs b)
		{
			CloseParentDropDown(a);
			RadMenuItem radMenuItem = a as RadMenuItem;
			if (radMenuItem != null)
			{
				FilterBackupJobs(radMenuItem.Tag.ToString());
			}
		}

		private void FilterBackupJobs(string a)
		{
			GetViewModel().FilterBackupJobs(a);
			foreach (RadMenuItem item in ((RadContextMenu)FilterDropDownButton.DropDownContent).Items)
			{
				item.IsChecked = (string)item.Tag == a;
			}
		}

		private void MenuSort_Click(object a, RadRoutedEventArgs b)
		{
			CloseParentDropDown(a);
			RadMenuItem radMenuItem = a as RadMenuItem;
			if (radMenuItem != null)
			{
				UserSettingsRegistry.MainViewJobSortString = radMenuItem.Tag.ToString();
				ApplyJobSort();
			}
		}

		private void BtnExecuteAllBackupJobs_Click(object a, RoutedEventArgs b)
		{
			ExecuteAllBackupJobs();
		}

		private void ExecuteAllBackupJobs()
		{
			ServiceManager.Instance.ExecuteAllBackupJobs();
		}

		private void BtnShowLog_Click(object a, RoutedEventArgs b)
		{
			ShowJobLog(ResourceStrings.gv(1070375927), default(DateTime?));
		}

		private void Expander_PreviewMouseDoubleClick(object a, MouseButtonEventArgs b)
		{
			b.Handled = true;
		}

		private void BackupJobsSelectionChanged(object a, SelectionChangedEventArgs b)
		{
			foreach (object item in b.AddedItems)
			{
				((BackupJobViewModel)item).IsSelected = true;
			}
			foreach (object item2 in b.RemovedItems)
			{
				((BackupJobViewModel)item2).IsSelected = false;
			}
		}

		private void BackupJobs_MouseDoubleClick(object a, MouseButtonEventArgs b)
		{
			if (b.ChangedButton != MouseButton.Left)
			{
				return;
			}
			BackupJobViewModel backupJobViewModel = GetViewModel().GetSelectedBackupJobViewModel();
			if (backupJobViewModel != null && !backupJobViewModel.IsJobRunningOrCancelling)
			{
				GetViewModel().EditBackupJob(AsWindow(), backupJobViewModel, false);
				ApplyJobSort();
			}
		}

		private void MenuExecuteAlwaysFull_Click(object arg, RadRoutedEventArgs argi)
		{
			ExecuteBackupJobFromMenu(arg, DatabaseBackupType.Full);
			argi.Handled = true;
		}

		private void MenuExecuteLog_Click(object a, RadRoutedEventArgs b)
		{
			ExecuteBackupJobFromMenu(a, DatabaseBackupType.Log);
			b.Handled = true;
		}

		private void MenuExecuteFullFallDiff_Click(object a, RadRoutedEventArgs b)
		{
			ExecuteBackupJobFromMenu(a, DatabaseBackupType.Differential);
			b.Handled = true;
		}

		private void ExecuteBackupJobFromMenu(object a, DatabaseBackupType b)
		{
			CloseParentDropDown(a);
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadMenuItem)a) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ExecuteBackupJob(backupJobViewModel, b);
			}
		}

		private void BtnExecuteAlwaysFull_Click(object arg, RoutedEventArgs argi)
		{
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadButton)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ExecuteBackupJob(backupJobViewModel, DatabaseBackupType.Full);
			}
			argi.Handled = true;
		}

		private static void ExecuteBackupJob(BackupJobViewModel a, DatabaseBackupType b)
		{
			if (!a.Enabled)
			{
				MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070374628), false);
			}
			else if (b != DatabaseBackupType.Full && !a.BackupJob.LastFullBackupSuccess.HasValue)
			{
				MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070374538), false);
			}
			else
			{
				ServiceManager.Instance.ExecuteBackupJob(a.ID, b);
			}
		}

		private void BtnCancelBackupJob_Click(object arg, RoutedEventArgs argi)
		{
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadButton)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ServiceManager.Instance.CancelBackupJob(backupJobViewModel.ID);
			}
			argi.Handled = true;
		}

		private void BtnEditJob_Click(object a, RoutedEventArgs b)
		{
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadButton)a) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ShowJobEditWindow(backupJobViewModel.BackupJob);
			}
		}

		private void HyperlinkCancelRetry_Click(object a, RoutedEventArgs b)
		{
			BackupJobViewModel backupJobViewModel = (b.OriginalSource as Hyperlink)?.DataContext as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ServiceManager.Instance.CancelJobRetry(backupJobViewModel.ID);
				backupJobViewModel.ReloadJob();
				backupJobViewModel.iy();
			}
		}

		private void HyperplainMenuDetails_Click(object a, RoutedEventArgs b)
		{
			BackupJobViewModel backupJobViewModel = (b.OriginalSource as Hyperlink)?.DataContext as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ShowJobLog(backupJobViewModel.ID, backupJobViewModel.LastRun);
			}
		}

		private void MenuShowHistory_Click(object arg, RadRoutedEventArgs argi)
		{
			CloseParentDropDown(arg);
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadMenuItem)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null)
			{
				ShowJobLog(backupJobViewModel.ID, default(DateTime?));
			}
		}

		private void MenuCopyJob_Click(object arg, RadRoutedEventArgs argi)
		{
			CloseParentDropDown(arg);
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadMenuItem)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null && backupJobViewModel.IsJobIdle && System.Windows.MessageBox.Show(ResourceStrings.gv(1070374471), ResourceStrings.gv(1070380777), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				BackupJob allSettings = BackupJob.CloneBackupJob(backupJobViewModel.BackupJob);
				allSettings.RegenerateBackupIds();
				GetViewModel().EditBackupJob(AsWindow(), new BackupJobViewModel(allSettings), true);
				ApplyJobSort();
			}
		}

		private void miMenuDeleteJob_Click(object arg, RadRoutedEventArgs argi)
		{
			CloseParentDropDown(arg);
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadMenuItem)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null && backupJobViewModel.IsJobIdle && System.Windows.MessageBox.Show(ResourceStrings.gv(1070374461), ResourceStrings.gv(1070380777), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				try
				{
					GetViewModel().DeleteJob(backupJobViewModel.ID);
				}
				catch (Exception ex)
				{
					MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
				}
				GetViewModel().iy();
			}
		}

		private void MenuEditJob_Click(object arg, RadRoutedEventArgs argi)
		{
			CloseParentDropDown(arg);
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadMenuItem)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null && backupJobViewModel.IsJobIdle)
			{
				GetViewModel().EditBackupJob(AsWindow(), backupJobViewModel, false);
				ApplyJobSort();
			}
		}

		private void MenuEnableJob_Click(object arg, RadRoutedEventArgs argi)
		{
			CloseParentDropDown(arg);
			BackupJobViewModel targetJob = (JobList.ContainerFromElement((RadMenuItem)arg) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (targetJob == null || !targetJob.IsJobIdle || targetJob.Enabled)
			{
				return;
			}
			if (targetJob.BackupSchedule.FullBackupsEnabled && AppContext.ii().LicenseType < LicenseType.Professional)
			{
				int scheduledJobCount = ServiceManager.Instance.GetBackupJobs().Count((BackupJob job) => job.Enabled && job.BackupSchedule.FullBackupsEnabled && job.ID != targetJob.ID);
				int maxScheduledCount = LicenseManager.GetMaxScheduledBackupCount(AppContext.ii().LicenseType);
				if (scheduledJobCount >= maxScheduledCount)
				{
					string limitMessage = LicenseManager.GetScheduledJobLimitString(AppContext.ii().LicenseType, maxScheduledCount);
					MessageBoxHelper.ShowLicenseLimit(AsWindow(), limitMessage);
					return;
				}
			}
			bool hasEnabledDestination = targetJob.BackupDestinations.Any((BackupDestinationViewModel destination) => destination.IsEnabled);
			bool hasSource = targetJob.IsBackupSourceDefined && (targetJob.SelectedAvailableDatabaseCount > 0 || targetJob.BackupAllNonSystemDBs);
			if (!hasEnabledDestination || !hasSource)
			{
				if (System.Windows.MessageBox.Show(ResourceStrings.gv(1070374897), GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
				{
					GetViewModel().EditBackupJob(AsWindow(), targetJob, false);
				}
				return;
			}
			using (new WaitCursor())
			{
				targetJob.Enabled = true;
				targetJob.SaveJob();
				targetJob.iy();
				ApplyJobSort();
			}
		}

		private void MenuDisableJob_Click(object a, RadRoutedEventArgs b)
		{
			BackupJobViewModel backupJobViewModel = (JobList.ContainerFromElement((RadMenuItem)a) as RadListBoxItem)?.Content as BackupJobViewModel;
			if (backupJobViewModel != null && backupJobViewModel.IsJobIdle && backupJobViewModel.Enabled)
			{
				using (new WaitCursor())
				{
					backupJobViewModel.Enabled = false;
					backupJobViewModel.SaveJob();
					backupJobViewModel.iy();
					ApplyJobSort();
				}
			}
		}

		private void HyperlinkLicenseManager_Click(object a, RoutedEventArgs b)
		{
			GetViewModel().ShowLicenseManager(AsWindow(), false);
		}

		private void BtnBuy_Click(object a, RoutedEventArgs b)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
		}

		private void BtnLicenseFeaturesPricing_Click(object a, RoutedEventArgs b)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
		}

		private void BtnHaveLicense_Click(object a, RoutedEventArgs b)
		{
			MainViewModel.ShowTrialLicenseView(AsWindow());
		}

		private void hyperCheckLatestVersion_Click(object a, RoutedEventArgs b)
		{
			Cursor = Cursors.Wait;
			VersionHelper.GetLatestVersion(CancellationToken.None, AppContext.ii().ig()).ContinueWith(CheckLatestVersionCompleted, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void HyperlinkAbout_Click(object a, RoutedEventArgs b)
		{
			AboutWindow aboutWindow = new AboutWindow();
			aboutWindow.Owner = AsWindow();
			using (aboutWindow)
			{
				aboutWindow.ShowDialog();
			}
		}

		private void HyperlinkSettings_Click(object a, RoutedEventArgs b)
		{
			new SettingsWindow
			{
				Owner = AsWindow()
			}.ShowDialog();
		}

		private void hyperFreeSupport_Click(object a, RoutedEventArgs b)
		{
			HelpHelper.ShowContents();
		}

		private void hyperFreeSearch_Click(object a, RoutedEventArgs b)
		{
			HelpHelper.ShowSearch();
		}

		private void hyperFreePurchase_Click(object a, RoutedEventArgs b)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsite);
		}

		private void hyperSupport_Click(object a, RoutedEventArgs b)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteSupport);
		}

		private void hyperSendFeedback_Click(object a, RoutedEventArgs b)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteReportBug);
		}

		private void HyperlinkSendFeedback_Click(object a, RoutedEventArgs b)
		{
			Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteSendFeedback);
		}

		private void ShowJobEditWindow(BackupJob a)
		{
			new JobEditWindow(a)
			{
				Owner = AsWindow()
			}.ShowDialog();
		}

		private void ShowJobLog(string a, DateTime? b)
		{
			try
			{
				Cursor = Cursors.Wait;
				JobLogWindow jobLogWindow = new JobLogWindow(a, b);
				jobLogWindow.Owner = AsWindow();
				jobLogWindow.ShowDialog();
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

		private MainViewModel GetViewModel()
		{
			return (MainViewModel)base.DataContext;
		}

		private void ApplyJobSort()
		{
			string[] array = null;
			string text = UserSettingsRegistry.MainViewJobSortString;
			array = text.Split(':');
			ListSortDirection result;
			if (array.Length > 1 && !string.IsNullOrEmpty(array[0]) && !string.IsNullOrEmpty(array[1]) && Enum.TryParse<ListSortDirection>(array[1], out result))
			{
				GetViewModel().SortBackupJobs(array[0], result == ListSortDirection.Ascending);
			}
			foreach (RadMenuItem item in ((RadContextMenu)SortDropDownButton.DropDownContent).Items)
			{
				item.IsChecked = text.Equals((string)item.Tag, StringComparison.InvariantCultureIgnoreCase);
			}
			GetViewModel().iy();
		}

		private static void CloseParentDropDown(object object_0)
		{
			RadDropDownButton radDropDownButton = ((RadMenuItem)object_0).ParentOfType<RadDropDownButton>();
			if (radDropDownButton != null)
			{
				radDropDownButton.IsOpen = false;
			}
		}

		private void miShowHistory_MouseDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
		}

		private void miCopyJob_MouseDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (!_contentLoaded)
			{
				_contentLoaded = true;
				Uri resourceLocator = new Uri(ResourceStrings.gv(1070374796), UriKind.Relative);
				Application.LoadComponent(this, resourceLocator);
			}
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		internal Delegate CreateHandlerDelegate(Type type_0, string string_0)
		{
			return Delegate.CreateDelegate(type_0, this, string_0);
		}

		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		void IComponentConnector.Connect(int int_0, object object_0)
		{
			switch (int_0)
			{
			case 1:
				((MainWindow)object_0).Loaded += BackupMasterWindow_Loaded;
				((MainWindow)object_0).Closing += BackupMasterWindow_Closing;
				break;
			case 2:
				((CommandBinding)object_0).Executed += ApplicationCommandHandlerHelp;
				break;
			case 3:
				((RadMenuItem)object_0).Click += MenuShowHistory_Click;
				break;
			case 4:
				((RadMenuItem)object_0).Click += MenuEditJob_Click;
				break;
			case 5:
				((RadMenuItem)object_0).Click += MenuCopyJob_Click;
				break;
			case 6:
				((RadMenuItem)object_0).Click += MenuEnableJob_Click;
				break;
			case 7:
				((RadMenuItem)object_0).Click += MenuDisableJob_Click;
				break;
			case 8:
				((RadMenuItem)object_0).Click += miMenuDeleteJob_Click;
				break;
			case 9:
				((RadMenuItem)object_0).Click += MenuExecuteAlwaysFull_Click;
				break;
			case 10:
				((RadMenuItem)object_0).Click += MenuExecuteFullFallDiff_Click;
				break;
			case 11:
				((RadMenuItem)object_0).Click += MenuExecuteLog_Click;
				break;
			case 13:
				AddJobButton = (RadButton)object_0;
				AddJobButton.Click += btnAddNewBackupJob_Click;
				break;
			case 14:
				NewJobEditorButton = (RadButton)object_0;
				NewJobEditorButton.Click += btnNewJobEditor_Click;
				break;
			case 15:
				LogButton = (RadButton)object_0;
				LogButton.Click += BtnShowLog_Click;
				break;
			case 16:
				ExecuteAllButton = (RadButton)object_0;
				ExecuteAllButton.Click += BtnExecuteAllBackupJobs_Click;
				break;
			case 17:
				CancelAllButton = (RadButton)object_0;
				CancelAllButton.Click += BtnCancelAllBackupJobs_Click;
				break;
			case 18:
				SortDropDownButton = (RadDropDownButton)object_0;
				break;
			case 19:
				SortContextMenu = (RadContextMenu)object_0;
				break;
			case 20:
				((RadMenuItem)object_0).Click += MenuSort_Click;
				break;
			case 21:
				((RadMenuItem)object_0).Click += MenuSort_Click;
				break;
			case 22:
				((RadMenuItem)object_0).Click += MenuSort_Click;
				break;
			case 23:
				((RadMenuItem)object_0).Click += MenuSort_Click;
				break;
			case 24:
				((RadMenuItem)object_0).Click += MenuSort_Click;
				break;
			case 25:
				FilterDropDownButton = (RadDropDownButton)object_0;
				break;
			case 26:
				FilterContextMenu = (RadContextMenu)object_0;
				break;
			case 27:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 28:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 29:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 30:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 31:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 32:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 33:
				((RadMenuItem)object_0).Click += MenuFilter_Click;
				break;
			case 34:
				ToolbarButtonOne = (RadButton)object_0;
				break;
			case 35:
				ToolbarButtonTwo = (RadButton)object_0;
				break;
			case 36:
				((Hyperlink)object_0).Click += HyperlinkQuickFixUpgradeOption_Click;
				break;
			case 37:
				((Hyperlink)object_0).Click += HyperlinkQuickFixLicenseOption_Click;
				break;
			case 38:
				((Hyperlink)object_0).Click += HyperlinkRemoveLicense_Click;
				break;
			case 39:
				JobList = (RadListBox)object_0;
				JobList.SelectionChanged += BackupJobsSelectionChanged;
				break;
			case 47:
				((Hyperlink)object_0).Click += hyperCheckLatestVersion_Click;
				break;
			case 48:
				((Hyperlink)object_0).Click += HyperlinkAbout_Click;
				break;
			case 49:
				((Hyperlink)object_0).Click += BtnExportBackupJobs_Click;
				break;
			case 50:
				((Hyperlink)object_0).Click += BtnImportBackupJobs_Click;
				break;
			case 51:
				LicenseManagerLink = (Hyperlink)object_0;
				LicenseManagerLink.Click += HyperlinkLicenseManager_Click;
				break;
			case 52:
				((Hyperlink)object_0).Click += BtnBuy_Click;
				break;
			case 53:
				((Hyperlink)object_0).Click += BtnLicenseFeaturesPricing_Click;
				break;
			case 54:
				((Hyperlink)object_0).Click += BtnHaveLicense_Click;
				break;
			case 55:
				SettingsLink = (Hyperlink)object_0;
				SettingsLink.Click += HyperlinkSettings_Click;
				break;
			case 56:
				WebsiteLink = (Hyperlink)object_0;
				WebsiteLink.Click += hyperFreePurchase_Click;
				break;
			case 57:
				HelpLink = (Hyperlink)object_0;
				HelpLink.Click += hyperFreeSupport_Click;
				break;
			case 58:
				SearchLink = (Hyperlink)object_0;
				SearchLink.Click += hyperFreeSearch_Click;
				break;
			case 59:
				SupportLink = (Hyperlink)object_0;
				SupportLink.Click += hyperSupport_Click;
				break;
			case 60:
				((Hyperlink)object_0).Click += hyperSendFeedback_Click;
				break;
			case 61:
				((Hyperlink)object_0).Click += HyperlinkSendFeedback_Click;
				break;
			case 62:
				((Hyperlink)object_0).Click += BtnHaveLicense_Click;
				break;
			default:
				_contentLoaded = true;
				break;
			}
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IStyleConnector.Connect(int int_0, object object_0)
		{
			switch (int_0)
			{
			case 12:
			{
				EventSetter eventSetter = new EventSetter();
				eventSetter.Event = Control.MouseDoubleClickEvent;
				eventSetter.Handler = new MouseButtonEventHandler(BackupJobs_MouseDoubleClick);
				((Style)object_0).Setters.Add(eventSetter);
				break;
			}
			case 40:
				((RadExpander)object_0).PreviewMouseDoubleClick += Expander_PreviewMouseDoubleClick;
				break;
			case 41:
				((RadToggleButton)object_0).PreviewMouseDoubleClick += miCopyJob_MouseDown;
				break;
			case 42:
				((RadButton)object_0).Click += BtnExecuteAlwaysFull_Click;
				break;
			case 43:
				((RadButton)object_0).Click += BtnEditJob_Click;
				break;
			case 44:
				((RadButton)object_0).Click += BtnCancelBackupJob_Click;
				((RadButton)object_0).PreviewMouseDoubleClick += miShowHistory_MouseDown;
				break;
			case 45:
				((Hyperlink)object_0).Click += HyperlinkCancelRetry_Click;
				break;
			case 46:
				((Hyperlink)object_0).Click += HyperplainMenuDetails_Click;
				break;
			}
		}

		private void LicenseCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Application.Current.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(CheckLicenseAndVersion));
		}

		private void CheckLicenseAndVersion()
		{
			try
			{
				int major = VersionHelper.GetMajorProductVersion();
				LicenseInfo licenseInfo = new LicenseInfo(AppContext.ii().ig().License, false, false);
				if (licenseInfo.IsTrialLicense && licenseInfo.TrialDaysLeft > 0 && licenseInfo.MajorVersionLicensed == major)
				{
					ShowTrialExpiry(AsWindow(), licenseInfo.LicenseType, licenseInfo.TrialDaysLeft);
				}
				else if (!licenseInfo.IsFreeLicense && !licenseInfo.IsTrialLicense && licenseInfo.MajorVersionLicensed < major && UserSettingsRegistry.MainViewShowMajorVersionLicense)
				{
					TaskDialogOptions options = new TaskDialogOptions
					{
						Owner = AsWindow(),
						CommonButtons = TaskDialogCommonButtons.Close,
						Title = ResourceStrings.gv(1070374777),
						MainInstruction = ResourceStrings.gv(1070374739),
						Content = ResourceStrings.gv(1070374678) + GlobalStrings.ApplicationName + ResourceStrings.gv(1070373080) + GlobalStrings.ApplicationName + ResourceStrings.gv(1070373049),
						MainIcon = VistaTaskDialogIcon.Warning,
						FooterIcon = VistaTaskDialogIcon.Information,
						FooterText = ResourceStrings.gv(1070372976),
						VerificationText = ResourceStrings.gv(1070373995),
						Callback = MajorVersionDialogCallback
					};
					bool? verificationChecked = TaskDialog.Show(options).VerificationChecked;
					if (verificationChecked.GetValueOrDefault() && verificationChecked.HasValue)
					{
						UserSettingsRegistry.MainViewShowMajorVersionLicense = false;
					}
				}
			}
			catch (LicenseException)
			{
			}
		}

		private bool MajorVersionDialogCallback(IActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args, object obj)
		{
			if (args.Notification == VistaTaskDialogNotification.HyperlinkClicked && args.Hyperlink == ResourceStrings.gv(1070372919))
			{
				GetViewModel().ShowLicenseManager(AsWindow(), true);
				return true;
			}
			return false;
		}

		private void CheckLatestVersionCompleted(Task<Version> task)
		{
			try
			{
				Version version = task.Result;
				if (Assembly.GetExecutingAssembly().GetName().Version < version)
				{
					bool purchaseLink = true;
					try
					{
						LicenseInfo licenseInfo = new LicenseInfo(AppContext.ii().ig().License, false, true);
						if (!licenseInfo.IsFreeLicense && version.Major > licenseInfo.MajorVersionLicensed)
						{
							purchaseLink = false;
						}
					}
					catch (Exception)
					{
						purchaseLink = true;
					}
					if (System.Windows.MessageBox.Show(string.Format(ResourceStrings.gv(1070372921), GlobalStrings.ApplicationName, version, purchaseLink ? ResourceStrings.gv(1070373304) : ResourceStrings.gv(1070373301)), GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
					}
				}
				else
				{
					MessageBoxHelper.ShowGenericInfo(ResourceStrings.gv(1070373263) + GlobalStrings.ApplicationName + ResourceStrings.gv(1070377987), false);
				}
			}
			catch (AggregateException ex)
			{
				Exception ex2 = ex.Flatten().InnerExceptions.First();
				MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070373232) + ex2.Message, false);
			}
			finally
			{
				Cursor = null;
			}
		}
	}
}
