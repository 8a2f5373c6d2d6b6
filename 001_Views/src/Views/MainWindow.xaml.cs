/*
 * Code-behind for the main window that turns menu, toolbar, list and hyperlink events into calls
 * on the service manager, the license service and the main view model. Other parts of the program
 * reach it through the weak-reference messenger, sending exceptions, view commands and
 * notification actions that the constructor registers and OnMainViewClosed unregisters. Command
 * and notification names are compared with looked-up strings, so each branch runs only when the
 * sender used the same lookup. Most methods read the view model through GetViewModel, which needs
 * the DataContext set in the constructor. After a change that can move jobs, the list is usually
 * re-sorted with SetMainListSortOrdering, which ends with a rebind.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Ookii.Dialogs.Wpf;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Reports;
using SQLBackupMaster.ServiceClient;
using Telerik.Windows;
using Telerik.Windows.Controls;
using LicenseException = SQLBackupMaster.Common.Licensing.LicenseException;
using LicenseManager = SQLBackupMaster.Common.Licensing.LicenseManager;

namespace Views
{
    [Guid("3538AD3C-BB6E-4713-9DA8-E8857F0A897D")]
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            // The component tree must exist before anything touches named controls or bindings.
            InitializeComponent();

            // Set before the messenger registrations and CreateTaskbarItemInfo, because
            // GetViewModel casts DataContext and the taskbar step calls it straight away.
            this.DataContext = new MainViewModel();

            // Register the handler for receiving messages
            WeakReferenceMessenger.Default.Register<Exception>(this, (recipient, exception) => MessageBoxHelper.ShowGenericError(exception.Message, false));
            // Registered with this window as recipient, so UnregisterAll in OnMainViewClosed
            // removes all three handlers together.
            WeakReferenceMessenger.Default.Register<ViewCommandMessage>(this, ReceiveViewCommand);
            WeakReferenceMessenger.Default.Register<NotificationMessageAction>(this, ReceiveViewNotification);

            // Runs last, once the view model exists, so the taskbar bindings and the
            // TaskBarInitialized flag have a target.
            CreateTaskbarItemInfo();
        }

        /// <summary>
        /// Owner used for the dialogs and task dialogs this window opens; it is always this window.
        /// </summary>
        public Window GetOwnerWindow()
        {
            return this;
        }

        /// <summary>
        /// Handles notification actions that carry a completion callback; each branch runs the
        /// callback only when its step succeeds, so the sender sees no completion after a cancelled
        /// dialog or a failed license check.
        /// </summary>
        private void ReceiveViewNotification(object recipient, NotificationMessageAction message)
        {
            string notification = message.Notification;
            if (notification == TextTable.Lookup(-1222827832))
            {
                // Opens the scheduled-report editor for the requested report type; a cancelled
                // dialog or a failed license demand stops here without the command or the
                // callback.
                if (!CheckReportLicense(message))
                    return;

                // Sent through the messenger, so ReceiveViewCommand and any other registered
                // recipient get it before the callback runs.
                WeakReferenceMessenger.Default.Send(new ViewCommandMessage(TextTable.Lookup(-1222834164), null));
                message.ExecuteCallback();
            }
            else if (notification == TextTable.Lookup(-1222827784))
            {
                if (!CreateScheduledReport())
                    return;

                message.ExecuteCallback();
            }
            else if (notification == TextTable.Lookup(-1222827649))
            {
                // Tag must hold a ScheduledReport; any other value, or null, ends the branch
                // without a callback.
                var scheduledReport = message.Tag as ScheduledReport;
                if (scheduledReport == null || !LicenseReportCreateEdit(scheduledReport))
                    return;

                message.ExecuteCallback();
            }
            else if (notification == TextTable.Lookup(-1222827693))
            {
                // Tag contains the id of the report
                var scheduledReportId = message.Tag as string;
                // A null or empty id skips both the prompt and the callback.
                if (scheduledReportId != null && !string.IsNullOrEmpty(scheduledReportId))
                {
                    var result = MessageBox.Show(this, @"Are you sure you want to delete the selected scheduled report?",
                        TextTable.Lookup(-1222832805), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // A failed delete is shown as an error, but the callback below still
                            // runs because it sits outside the try.
                            ServiceManager.Instance.DeleteScheduledReport(scheduledReportId);
                        }
                        catch (Exception ex)
                        {
                            MessageBoxHelper.ShowGenericError(ex.Message, false);
                        }
                        message.ExecuteCallback();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the settings dialog modally on the given tab and either commits or throws away the
        /// settings staged in the license service.
        /// </summary>
        private void OpenSettings(SettingsWindow.SettingsTab tab)
        {
            bool? result = new SettingsWindow(tab) {Owner = Application.Current.MainWindow}.ShowDialog();
            // ShowDialog returns null or false on cancel or close; both fall to DiscardSettings,
            // so staged changes never outlive a cancelled dialog.
            if (result == true)
            {
                try
                {
                    // Settings are applied first, so the rebind that follows shows the new values;
                    // an error in either call is shown with the full message chain.
                    LicenseService.GetInstance().ApplySettings();
                    GetViewModel().Rebind();
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowGenericError(TextTable.Lookup(-1222811794) + ex.GetFullMessage(), false);
                }
            }
            else
            {
                LicenseService.GetInstance().DiscardSettings();
            }
        }

        /// <summary>
        /// Dispatches a view command by name; names that match no branch are ignored.
        /// </summary>
        private void ReceiveViewCommand(object recipient, ViewCommandMessage message)
        {
            string command = message.CommandName;
            if (command == TextTable.Lookup(-1222833754))
            {
                // Tag is cast to SettingsTab when present, so a sender must put a SettingsTab
                // there; null opens the General tab.
                OpenSettings(message.Tag == null ? SettingsWindow.SettingsTab.General : (SettingsWindow.SettingsTab) message.Tag);
            }
            else if (command == TextTable.Lookup(-1222824717))
            {
                CancelAllRunningJobs();
            }
            else if (command == TextTable.Lookup(-1222824734))
            {
                StartBackupAllJobs();
            }
            else if (command == TextTable.Lookup(-1222824749))
            {
                ShowJobLog(TextTable.Lookup(-1222824167), null);
            }
            else if (command == TextTable.Lookup(-1222824905))
            {
                CreateBackupJob();
            }
            else if (command == TextTable.Lookup(-1222824764))
            {
                ShowRemoteFiles(null);
            }
            else if (command == TextTable.Lookup(-1222829277))
            {
                SetMainListSortOrdering();
            }
            else if (command == TextTable.Lookup(-1222827993))
            {
                OpenReport(message);
            }
            else if (command == TextTable.Lookup(-1222829147))
            {
                // Only a job view model in Tag is scrolled to; any other Tag is ignored.
                if (message.Tag is BackupJobViewModel job)
                {
                    ScrollItemIntoView(job);
                }
            }
        }

        /// <summary>
        /// Uses the edit path of a new scheduled report as the license gate; a missing Tag falls
        /// back to BackupJobStatus, and a non-null Tag must be a ReportType or the cast throws.
        /// </summary>
        private bool CheckReportLicense(NotificationMessageAction message)
        {
            var reportType = (ReportType) (message.Tag ?? ReportType.BackupJobStatus);
            return LicenseReportCreateEdit(new ScheduledReport(reportType, new ReportParameters()));
        }

        /// <summary>
        /// A Reports menu item asks for the report of its Tag, a ReportType.
        /// </summary>
        private void ReportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag travels as the command tag; OpenReport treats null as
            // BackupJobStatus.
            WeakReferenceMessenger.Default.Send(new ViewCommandMessage(TextTable.Lookup(-1222827993), ((FrameworkElement) sender).Tag));
        }

        /// <summary>
        /// Maps each report type to its report class and the service call that fills it; data is
        /// fetched only when the report asks for it, not here.
        /// </summary>
        private void OpenReport(ViewCommandMessage message)
        {
            // A null Tag falls back to BackupJobStatus; a type with no case throws
            // ArgumentOutOfRangeException.
            switch ((ReportType) (message.Tag ?? ReportType.BackupJobStatus))
            {
                case ReportType.BackupJobStatus:
                    CreateReport(new BackupJobStatus(), ServiceManager.Instance.GetJobStatusReportData);
                    break;

                case ReportType.BackupDestinations:
                    // The destinations report is filled from the same job status data as the
                    // status report.
                    CreateReport(new BackupDestinations(), ServiceManager.Instance.GetJobStatusReportData);
                    break;

                case ReportType.FreeDiskSpace:
                    CreateReport(new FreeDiskSpace(), ServiceManager.Instance.GetFixedDriveReportData);
                    break;

                case ReportType.DatabaseFileSizes:
                    CreateReport(new DatabaseFileSizes(), ServiceManager.Instance.GetDatabaseFileSizeReportData);
                    break;

                case ReportType.BackupSchedule:
                    CreateReport(new SQLBackupMaster.Reports.BackupSchedule(), ServiceManager.Instance.GetBackupScheduleReportData);
                    break;

                case ReportType.RecoveryModels:
                    CreateReport(new RecoveryModels(), ServiceManager.Instance.GetRecoveryModelData);
                    break;

                case ReportType.BackupHistory:
                    // A lambda is needed here because the service call takes a fixed argument of
                    // 30 and so does not fit Func<object> directly.
                    CreateReport(new SQLBackupMaster.Reports.BackupHistory(), () => ServiceManager.Instance.GetBackupHistoryReportData(30));
                    break;

                case ReportType.MostRecentFullBackups:
                    CreateReport(new MostRecentFullBackups(), ServiceManager.Instance.GetMostRecentFullData);
                    break;

                case ReportType.SqlServerVersions:
                    CreateReport(new SqlServerVersions(), ServiceManager.Instance.GetSqlServerVersionData);
                    break;

                case ReportType.MemoryUsage:
                    CreateReport(new MemoryUsage(), ServiceManager.Instance.GetMemoryData);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Opens a non-modal viewer for the report, whose data comes from dataFunc when the report
        /// processes.
        /// </summary>
        private void CreateReport(Telerik.Reporting.Report report, Func<object> dataFunc)
        {
            // The handler sets the data source on the processing report passed as sender, so
            // dataFunc runs at render time on each request rather than now.
            EventHandler reportNeedDataSourse = (s, e) => ((Telerik.Reporting.Processing.Report) s).DataSource = dataFunc();

            // The report is passed in, create an instance report source
            try
            {
                // The design-time data source is cleared so the report has to ask for data through
                // NeedDataSource.
                report.DataSource = null;
                report.NeedDataSource += reportNeedDataSourse;

                // The viewer is shown modelessly with this window as owner, so several reports can
                // be open together.
                ReportViewerWindow frmView = new ReportViewerWindow(new Telerik.Reporting.InstanceReportSource() {ReportDocument = report});
                frmView.Owner = this;
                frmView.Show();
            }
            catch (Exception ex)
            {
                // Errors while building or showing the viewer are reported and the report is not
                // shown.
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }

        private bool CreateScheduledReport()
        {
            return LicenseReportCreateEdit(new ScheduledReport(ReportType.BackupJobStatus, new ReportParameters()));
        }

        /// <summary>
        /// Returns true only when the license allows reports, the report is not running, and the
        /// user confirmed the dialog and the save to the service succeeded; every other path shows
        /// an error or returns false quietly on cancel.
        /// </summary>
        private bool LicenseReportCreateEdit(ScheduledReport scheduledReport)
        {
            const bool RES_OK = true;

            try
            {
                // Throws LicenseException when the current license is below Standard; only that
                // exception is caught here.
                LicenseManager.DemandMinimumLicenseType(TextTable.Lookup(-1222811890), LicenseService.GetInstance().GetLicenseType(), LicenseType.Standard);
            }
            catch (LicenseException ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
                return false;
            }

            // A report in Running status cannot be edited; the dialog is never opened for it.
            if (scheduledReport.ReportStatus == ScheduledReportStatus.Running)
            {
                MessageBoxHelper.ShowGenericError(@"Unable to edit a report while the report is executing.", false);
                return false;
            }

            try
            {
                // The dialog edits a deep copy, so cancelling leaves the caller's report
                // untouched.
                ScheduledReport backup = scheduledReport.DeepCopy();
                ScheduledReportWindow frmEdit = new ScheduledReportWindow(backup) {Owner = this};
                bool? modalResult = frmEdit.ShowDialog();
                // modalResult is bool?, so null from a closed window counts as not OK.
                if (modalResult == RES_OK)
                {
                    // Only the local variable is replaced; the caller's object is not changed, and
                    // the saved copy is a fresh deep copy of the edited one.
                    scheduledReport = backup.DeepCopy();
                    ServiceManager.Instance.SaveScheduledReport(scheduledReport);
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }

            return false;
        }

        /// <summary>
        /// Creates the taskbar entry whose progress state and description follow the view model,
        /// and marks the view model as having a taskbar.
        /// </summary>
        private void CreateTaskbarItemInfo()
        {
            try
            {
                // Skipped when the process is not interactive, which leaves TaskBarInitialized
                // unset.
                if (Environment.UserInteractive)
                {
                    TaskbarItemInfo taskbarItemInfo = new TaskbarItemInfo();
                    // The bindings have no explicit source, so they resolve against the window's
                    // DataContext, the MainViewModel set in the constructor.
                    BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.ProgressStateProperty, new Binding(nameof(MainViewModel.ProgressState)) {Mode = BindingMode.OneWay});
                    BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.DescriptionProperty, new Binding(nameof(MainViewModel.ProgressText)) {Mode = BindingMode.OneWay});

                    TaskbarItemInfo = taskbarItemInfo;
                    // Reached only when the bindings and assignment succeeded; any exception above
                    // is swallowed and the flag stays unset.
                    GetViewModel().TaskBarInitialized = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows a one-time close notice and never cancels the close; every exception is swallowed
        /// so the window always goes on closing.
        /// </summary>
        private void OnMainViewClosing(object sender, CancelEventArgs args)
        {
            try
            {
                bool isCmdLineMode = CmdLineParser.Instance.IsCmdLineMode();
                // Command-line mode and non-interactive sessions never see the notice.
                if (!isCmdLineMode && Environment.UserInteractive)
                {
                    var showCloseNoticeVal = UserSettingsRegistry.MainViewShowCloseNotice;
                    if (showCloseNoticeVal)
                    {
                        using (TaskDialog dialog = new TaskDialog())
                        {
                            dialog.Width = 250;
                            dialog.CenterParent = true;
                            dialog.WindowTitle = "SQL Backup Master";
                            dialog.MainInstruction = GlobalStrings.ApplicationName + " is exiting...";
                            dialog.Content = GlobalStrings.ApplicationName + " is closing but the jobs will continue to run in the background. Restart the application to stop running jobs.";
                            dialog.MainIcon = TaskDialogIcon.Information;
                            dialog.FooterIcon = TaskDialogIcon.Shield;
                            dialog.Footer = "Because jobs continue to run when closed, it is important you have a backup strategy in place.";
                            dialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));
                            dialog.VerificationText = "Do not show me this message again";
                            // The box starts checked, so unless the user unticks it the notice is
                            // switched off after the first showing.
                            dialog.IsVerificationChecked = true;
                            dialog.ShowDialog();

                            if (dialog.IsVerificationChecked)
                            {
                                UserSettingsRegistry.MainViewShowCloseNotice = false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Continue closing regardless of error
            }
        }

        private void OnMainViewClosed(object sender, EventArgs e)
        {
            // Drops every messenger registration made in the constructor so no further messages
            // reach a closed window.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        /// <summary>
        /// Applies the saved sort, clears the job filter, and in interactive sessions starts the
        /// delayed license check.
        /// </summary>
        private void OnMainViewLoaded(object sender, RoutedEventArgs e)
        {
            SetMainListSortOrdering();
            SetJobFilter(string.Empty);
            if (Environment.UserInteractive)
            {
                CreateUpgradeTimer();
            }
        }

        private void hlink_ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clearing uses the empty string, which also unchecks every filter menu item whose Tag
            // is not empty.
            SetJobFilter(String.Empty);
        }

        private void SuppressDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from reaching handlers further along the
            // routed-event path.
            e.Handled = true;
        }

        #region Timer_Licensing

        /// <summary>
        /// Static so it can be called with any owner; the Purchase button broadcasts
        /// ShowLicenseDialogMessage, and the Close button does nothing more.
        /// </summary>
        public static void ShowTrialDialog(Window owner, LicenseType srvcType, int days)
        {
            using (TaskDialog dialog = new TaskDialog())
            {
                dialog.Width = 250;
                dialog.CenterParent = true;
                dialog.WindowTitle = GlobalStrings.ApplicationName + " Trial";
                // The looked-up format gets the application name as argument 0 and the days left
                // as argument 1.
                dialog.MainInstruction = string.Format(TextTable.Lookup(-1222812350), GlobalStrings.ApplicationName, days);
                dialog.Footer = "All jobs will be disabled once the trial period expires.";
                dialog.Content = string.Format(TextTable.Lookup(-1222812359), srvcType);
                dialog.EnableHyperlinks = true;
                dialog.FooterIcon = TaskDialogIcon.Information;
                dialog.MainIcon = TaskDialogIcon.Warning;
                TaskDialogButton purchase = new TaskDialogButton("Purchase...");
                dialog.Buttons.Add(purchase);
                dialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));

                dialog.HyperlinkClicked += (sender, e) =>
                {
                    // Only the hyperlink with href "1" is handled; any other href throws from
                    // inside the dialog's event.
                    if (e.Href == @"1")
                    {
                        Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                };

                // The return value is compared by reference with the Purchase button created
                // above.
                if (dialog.ShowDialog(owner) == purchase)
                {
                    WeakReferenceMessenger.Default.Send(new ShowLicenseDialogMessage());
                }
            }
        }

        /// <summary>
        /// One-shot timer: with AutoReset false it fires once, one second after load, so the
        /// license notice waits until the window is up.
        /// </summary>
        private void CreateUpgradeTimer()
        {
            // Timer here is System.Timers.Timer, so Elapsed runs on a thread-pool thread, not the
            // UI thread.
            var tmr = new Timer {Interval = 1000, AutoReset = false};
            tmr.Elapsed += Timer_LicenseTimer;
            tmr.Start();
        }

        private void Timer_LicenseTimer(object sender, ElapsedEventArgs e)
        {
            // The check is marshalled onto the UI thread because it shows dialogs; if there is no
            // dispatcher the check is skipped.
            Application.Current.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(CheckLicenseNotices));
        }

        /// <summary>
        /// Shows at most one notice: the trial dialog, or an upgrade notice for a paid license
        /// issued for an older major version. Only LicenseException is caught.
        /// </summary>
        private void CheckLicenseNotices()
        {
            try
            {
                int majorVersion = VersionHelper.GetMajorProductVersion();
                LicenseInfo licenseInfo = new LicenseInfo(LicenseService.GetInstance().GetConfiguration().License, false, false);
                // The trial dialog needs days still left and a license for the running major
                // version; an expired trial or one for another version shows nothing here.
                if (licenseInfo.IsTrialLicense && licenseInfo.TrialDaysLeft > 0 && licenseInfo.MajorVersionLicensed == majorVersion)
                {
                    ShowTrialDialog(GetOwnerWindow(), licenseInfo.LicenseType, licenseInfo.TrialDaysLeft);
                }
                else if (!licenseInfo.IsFreeLicense && !licenseInfo.IsTrialLicense && licenseInfo.MajorVersionLicensed < majorVersion && UserSettingsRegistry.MainViewShowMajorVersionLicense)
                {
                    using (TaskDialog dialog = new TaskDialog())
                    {
                        dialog.Width = 250;
                        dialog.CenterParent = true;
                        dialog.WindowTitle = GlobalStrings.ApplicationName + TextTable.Lookup(-1222814835);
                        dialog.MainInstruction = TextTable.Lookup(-1222814828);
                        dialog.Footer = TextTable.Lookup(-1222815649);
                        dialog.Content = TextTable.Lookup(-1222815718) + GlobalStrings.ApplicationName + TextTable.Lookup(-1222815512) + GlobalStrings.ApplicationName + TextTable.Lookup(-1222815607);
                        dialog.EnableHyperlinks = true;
                        dialog.FooterIcon = TaskDialogIcon.Information;
                        dialog.MainIcon = TaskDialogIcon.Warning;
                        dialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));
                        // Unlike the close notice, the box starts unchecked, so the notice keeps
                        // appearing until the user ticks it.
                        dialog.VerificationText = "Do not show me this message again";
                        dialog.HyperlinkClicked += OnUpgradeLinkClicked;
                        dialog.ShowDialog(GetOwnerWindow());

                        if (dialog.IsVerificationChecked)
                        {
                            UserSettingsRegistry.MainViewShowMajorVersionLicense = false;
                        }
                    }
                }
            }
            catch (LicenseException)
            {
            }
        }

        /// <summary>
        /// Opens the license dialog only for the expected link; any other href throws from the
        /// dialog's event.
        /// </summary>
        private void OnUpgradeLinkClicked(object sender, HyperlinkClickedEventArgs e)
        {
            if (e.Href == TextTable.Lookup(-1222815568))
            {
                GetViewModel().ShowLicenseDialog(GetOwnerWindow(), true);
                return;
            }

            throw new ArgumentOutOfRangeException();
        }

        #endregion

        #region Topbar

        /// <summary>
        /// Sends the user to the download page when the new version is free for this license;
        /// otherwise to the upgrade page with the current license key appended as a query value.
        /// </summary>
        private void Item_DataManager_Click(object sender, RoutedEventArgs e)
        {
            if (GetViewModel().IsNewVersionUpgradeFree)
            {
                Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
            }
            else
            {
                var licKey = LicenseService.GetInstance().GetConfiguration().License.LicenseKey;
                Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteUpgradeLicense + @"&existing_key=" + licKey);
            }
        }

        private void hlink_DismissNewVersion_Click(object sender, RoutedEventArgs e)
        {
            // Hides the new-version banner through the view model for this session only; nothing
            // here stores the choice.
            GetViewModel().IsNewVersionAvailable = false;
        }

        // Handle F1 key for help
        private void QMainFrm_HelpRequested(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowContents();
        }

        #endregion

        #region Toolbar

        private void btnCreateJob_Click(object sender, RoutedEventArgs e)
        {
            CreateBackupJob();
        }

        private void btnNewJobEditor_Click(object sender, RoutedEventArgs e)
        {
            ShowRemoteFiles(null);
        }

        private void btnHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowJobLog(TextTable.Lookup(-1222824167), null);
        }

        private void button_StopService_Click(object sender, RoutedEventArgs e)
        {
            CancelAllRunningJobs();
        }

        private void button_StartService_Click(object sender, RoutedEventArgs e)
        {
            StartBackupAllJobs();
        }

        private void menuItem_RunNeverRunJobs(object sender, RadRoutedEventArgs e)
        {
            // The service picks the jobs by status, so the client list does not have to be
            // current.
            ServiceManager.Instance.ExecuteBackupJobsInStatus(JobStatus.NeverRun);
        }

        private void menuItem_RunFailedJobs(object sender, RadRoutedEventArgs e)
        {
            ServiceManager.Instance.ExecuteBackupJobsInStatus(JobStatus.Failed);
        }

        /// <summary>
        /// Only enabled, pinned jobs are sent; if none match, an empty id list still goes to the
        /// service.
        /// </summary>
        private void menuItem_RunPinnedJobs(object sender, RadRoutedEventArgs e)
        {
            var jobIds = GetViewModel().BackupJobViewModels
                .Where(job => job.Enabled && job.IsPinned)
                .Select(job => job.BackupJob.ID)
                .ToList();
            ServiceManager.Instance.ExecuteMultipleBackupJobs(jobIds);
        }

        private void RunOnlyUnscheduledTaskSi(object sender, RadRoutedEventArgs e)
        {
            ServiceManager.Instance.ExecuteUnscheduledBackupJobs();
        }

        /// <summary>
        /// The clicked item's Tag is the filter string; a null Tag would throw on ToString.
        /// </summary>
        private void FilterMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            var mi = sender as RadMenuItem;
            if (mi != null)
            {
                SetJobFilter(mi.Tag.ToString());
            }
        }

        /// <summary>
        /// The Tag is stored as the new sort string before re-sorting, so the choice survives
        /// restarts and SetMainListSortOrdering reads it back.
        /// </summary>
        private void SortListBoxItems(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            var mi = sender as RadMenuItem;
            if (mi != null)
            {
                UserSettingsRegistry.MainViewJobSortString = mi.Tag.ToString();
                SetMainListSortOrdering();
            }
        }

        #endregion

        #region Buttons

        /// <summary>
        /// Runs a full backup for the job whose list item holds the button, and marks the click
        /// handled so the list item does not react to it.
        /// </summary>
        private void OperationRunNow_Click(object sender, RoutedEventArgs e)
        {
            BackupJobViewModel backup = GetJobViewModel((RadButton) sender);
            if (backup != null)
            {
                OperationRunNow(backup, DatabaseBackupType.Full);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Opens the remote file browser limited to this row's job; the toolbar passes null
        /// instead.
        /// </summary>
        private void btnBrowseRemoteFiles_Click(object sender, RoutedEventArgs e)
        {
            BackupJobViewModel backup = GetJobViewModel((RadButton) sender);
            if (backup != null)
            {
                ShowRemoteFiles(backup.BackupJob);
            }
        }

        private void btnJobListStopJob_Click(object sender, RoutedEventArgs e)
        {
            BackupJobViewModel backup = GetJobViewModel((RadButton) sender);
            if (backup != null)
            {
                // Cancellation is sent by id to the service; the row updates when the service
                // reports back, not here.
                ServiceManager.Instance.CancelBackupJob(backup.ID);
            }

            e.Handled = true;
        }

        /// <summary>
        /// The job comes from the hyperlink's DataContext, which inside a list item template is the
        /// row's job view model.
        /// </summary>
        private void hlink_CancelRetrying_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink link = e.OriginalSource as Hyperlink;
            BackupJobViewModel jobVm = link?.DataContext as BackupJobViewModel;
            if (jobVm != null)
            {
                // The service is told first, then the local view model is updated and rebound so
                // the row drops its retry state without waiting for the service.
                ServiceManager.Instance.CancelJobRetry(jobVm.ID);
                jobVm.RetryCanceled();
                jobVm.Rebind();
            }
        }

        private void hlink_ResumeRetrying_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink link = e.OriginalSource as Hyperlink;
            BackupJobViewModel jobVm = link?.DataContext as BackupJobViewModel;
            if (jobVm != null)
            {
                // Opens the log for this job at its last run time.
                ShowJobLog(jobVm.ID, jobVm.LastRun);
            }
        }

        #endregion

        #region Button_JobContextMenu

        private void ListBoxContext_ViewLog(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) sender);
            if (jobVm != null)
            {
                ShowJobLog(jobVm.ID, null);
            }
        }

        /// <summary>
        /// Copies an idle job after confirmation; the clone gets new ids so it does not share
        /// identity with the source, and it is saved as a new job through the view model's editor
        /// path.
        /// </summary>
        private void ListBoxContext_CopyJob(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) sender);
            if ((jobVm != null) && jobVm.IsJobIdle &&
                MessageBox.Show(this, TextTable.Lookup(-1222815089), TextTable.Lookup(-1222832805), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var newJob = BackupJob.CloneBackupJob(jobVm.BackupJob);
                newJob.RegenerateBackupIds();

                // Add job to db and notify listeners
                GetViewModel().ManageBackupJob(GetOwnerWindow(), new BackupJobViewModel(newJob), true);
                SetMainListSortOrdering();
            }
        }

        private void ListBoxContext_DeleteJob(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) sender);
            // Running jobs cannot be deleted; the prompt appears only for idle jobs.
            if ((jobVm != null) && jobVm.IsJobIdle &&
                MessageBox.Show(this, TextTable.Lookup(-1222814903), TextTable.Lookup(-1222832805), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                try
                {
                    GetViewModel().DeleteBackupJob(jobVm.ID);
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
                }

                // Rebinds even when the delete failed, so the list always matches the service
                // afterwards.
                GetViewModel().Rebind();
            }
        }

        /// <summary>
        /// Enables a disabled, idle job once it passes the license limit and has something to back
        /// up and somewhere to send it.
        /// </summary>
        private void ListBoxContext_ModifyBackupStatus(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) sender);
            if ((jobVm != null) && jobVm.IsJobIdle && jobVm.Enabled == false) // Only process if the item is idle
            {
                // The limit only applies below Standard and only when this job schedules full
                // backups.
                if (jobVm.BackupSchedule.FullBackupsEnabled && LicenseService.GetInstance().LicenseType < LicenseType.Standard)
                {
                    int scheduledCount = ServiceManager.Instance.GetBackupJobs()
                        .Count(job => job.Enabled && job.BackupSchedule.FullBackupsEnabled && job.ID != jobVm.ID);
                    int maxScheduled = LicenseManager.GetMaxScheduledBackupCount(LicenseService.GetInstance().LicenseType);
                    if (scheduledCount >= maxScheduled)
                    {
                        string limitText = LicenseManager.GetScheduledJobLimitString(LicenseService.GetInstance().LicenseType, maxScheduled);
                        MessageBoxHelper.ShowLicenseLimit(GetOwnerWindow(), limitText, false);
                        return;
                    }
                }

                bool hasEnabledDestination = jobVm.BackupDestinations.Any(destination => destination.IsEnabled);
                // A source counts only when one is defined and it either selects at least one
                // database or backs up all non-system databases.
                bool hasSource = jobVm.IsBackupSourceDefined && (jobVm.SelectedAvailableDatabaseCount > 0 || jobVm.BackupAllNonSystemDBs);
                if (!hasEnabledDestination || !hasSource)
                {
                    // An incomplete job is never enabled here; the user can open the editor
                    // instead, and the method returns either way.
                    if (MessageBox.Show(this, TextTable.Lookup(-1222814859), GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                    {
                        GetViewModel().ManageBackupJob(GetOwnerWindow(), jobVm, false);
                    }
                    return;
                }

                using (new WaitCursor())
                {
                    // Enable first, then refresh running status and rebind, and re-sort last since
                    // the enabled state can change the job's place in the list.
                    jobVm.Enabled = true;
                    jobVm.UpdateRunningStatus();
                    jobVm.Rebind();
                    SetMainListSortOrdering();
                }
            }
        }

        /// <summary>
        /// Mirror of the enable path for an idle, enabled job; no license or configuration check is
        /// needed to disable.
        /// </summary>
        private void ListBoxContext_StatusDisableP(object sender, RadRoutedEventArgs e)
        {
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) sender);
            if ((jobVm != null) && jobVm.IsJobIdle && jobVm.Enabled) // Only process if the item is idle
            {
                using (new WaitCursor())
                {
                    jobVm.Enabled = false;
                    jobVm.UpdateRunningStatus();
                    jobVm.Rebind();
                    SetMainListSortOrdering();
                }
            }
        }

        /// <summary>
        /// Opens the editor for an idle job; running jobs are not opened from the context menu.
        /// </summary>
        private void ListBoxContext_OpenSelectedTasks(object sender, RadRoutedEventArgs e)
        {
            EventHelper.GetMenuItemFromEventMenuItem(sender);
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) sender);
            if ((jobVm != null) && jobVm.IsJobIdle)
            {
                GetViewModel().ManageBackupJob(GetOwnerWindow(), jobVm, false);
                SetMainListSortOrdering();
            }
        }

        /// <summary>
        /// Shared body of the context-menu run items; the backup type decides full, differential or
        /// log.
        /// </summary>
        private void OperationExecute_Execute(object o, DatabaseBackupType execType)
        {
            EventHelper.GetMenuItemFromEventMenuItem(o);
            BackupJobViewModel jobVm = GetJobViewModel((RadMenuItem) o);
            if (jobVm != null)
            {
                OperationRunNow(jobVm, execType);
            }
        }

        /// <summary>
        /// Walks up from the clicked element to its list item container; returns null when the
        /// element is not inside an item or the item does not hold a job view model.
        /// </summary>
        private BackupJobViewModel GetJobViewModel(DependencyObject element)
        {
            return (JobListBox.ContainerFromElement(element) as RadListBoxItem)?.Content as BackupJobViewModel;
        }

        #endregion

        #region RadListBox

        /// <summary>
        /// Rejects disabled jobs, and differential or log runs of a job with no recorded successful
        /// full backup; otherwise asks the service to run the job with that type.
        /// </summary>
        private static void OperationRunNow(BackupJobViewModel backup, DatabaseBackupType backupType)
        {
            if (backup.Enabled == false)
            {
                MessageBoxHelper.ShowGenericError("Unable to execute a disabled job.", false);
            }
            else if (backupType != DatabaseBackupType.Full && backup.BackupJob.LastFullBackupSuccess == null)
            {
                MessageBoxHelper.ShowGenericError("Unable to execute a differential or log file backup without a full backup first", false);
            }
            else
            {
                ServiceManager.Instance.ExecuteBackupJob(backup.ID, backupType);
            }
        }

        private void ScrollItemIntoView(BackupJobViewModel job)
        {
            // Passes the item's index; a job not in the list gives -1.
            JobListBox.ScrollIntoView(JobListBox.Items.IndexOf(job));
        }

        /// <summary>
        /// Copies the list's selection changes onto each view model's IsSelected; every added and
        /// removed item must be a BackupJobViewModel or the foreach cast throws.
        /// </summary>
        private void listBoxJobs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            foreach (BackupJobViewModel currItem in e.AddedItems)
            {
                currItem.IsSelected = true;
            }

            foreach (BackupJobViewModel currItem in e.RemovedItems)
            {
                currItem.IsSelected = false;
            }
        }

        /// <summary>
        /// Uses the view model's selected job, not the row under the mouse, and ignores non-left
        /// buttons and jobs that are running or cancelling.
        /// </summary>
        private void ListItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            BackupJobViewModel job = GetViewModel().GetSelectedBackupJob();
            if (job != null && !job.IsJobRunningOrCancelling)
            {
                GetViewModel().ManageBackupJob(GetOwnerWindow(), job, false);
                SetMainListSortOrdering();
            }
        }

        private void menuItem_View_DifferentialOnly_Click(object sender, RadRoutedEventArgs e)
        {
            OperationExecute_Execute(sender, DatabaseBackupType.Diff);
            e.Handled = true;
        }

        private void menuItem_View_LogBackupOnly_Click(object sender, RadRoutedEventArgs e)
        {
            OperationExecute_Execute(sender, DatabaseBackupType.Log);
            e.Handled = true;
        }

        #endregion

        #region Misc Event Handlers

        private void operation_Execute_Database_Default(object sender, RadRoutedEventArgs e)
        {
            OperationExecute_Execute(sender, DatabaseBackupType.Full);
            e.Handled = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a new job from the configured default settings, or fresh settings when there are
        /// none, and gives it a numbered name if that name is already taken.
        /// </summary>
        private void CreateBackupJob()
        {
            BackupJob backupJob = new BackupJob {Settings = LicenseService.GetInstance().GetConfiguration().DefaultBackupJobSettings ?? new BackupJobSettings()};
            // Names are compared case-insensitively; example: two jobs already named like the
            // default give sameNameCount 2, so the suffix is formatted with 3.
            int sameNameCount = GetViewModel().BackupJobViewModels.Count(job => job.Name.Equals(backupJob.Name, StringComparison.OrdinalIgnoreCase));
            if (sameNameCount > 0)
            {
                backupJob.Name += string.Format(TextTable.Lookup(-1222826773), sameNameCount + 1);
            }

            BackupJobViewModel jobVm = new BackupJobViewModel(backupJob);
            // Sorting and scrolling happen only when the editor saved the job; a cancelled editor
            // leaves the list as it was.
            if (GetViewModel().ManageBackupJob(GetOwnerWindow(), jobVm, true))
            {
                SetMainListSortOrdering();
                ScrollItemIntoView(jobVm);
            }
        }

        private static void CancelAllRunningJobs()
        {
            ServiceManager.Instance.CancelAllRunningBackupJobs();
        }

        private static void StartBackupAllJobs()
        {
            ServiceManager.Instance.ExecuteAllBackupJobs();
        }

        private void ShowRemoteFiles(BackupJob job)
        {
            // A null job opens the browser without a job, as the toolbar and the view command do.
            RemoteFilesWindow remoteFilesWindow = new RemoteFilesWindow(job) {Owner = GetOwnerWindow()};
            DialogHelper.PrepareDialog(remoteFilesWindow);
            remoteFilesWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the log viewer modally for a job id and optional run date, showing a wait cursor
        /// while it loads.
        /// </summary>
        private void ShowJobLog(string jobId, DateTime? runDate)
        {
            try
            {
                this.Cursor = Cursors.Wait;
                LogViewerWindow logViewer = new LogViewerWindow(jobId, runDate) {Owner = GetOwnerWindow()};
                DialogHelper.PrepareDialog(logViewer);
                logViewer.ShowDialog();
                // Runs after the viewer closes, to give back memory the log display used.
                Utils.TrimWorkingSet();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
            finally
            {
                // The cursor is reset in finally so it is cleared even when the viewer failed to
                // open.
                this.Cursor = null;
            }
        }

        private MainViewModel GetViewModel()
        {
            // Cast without a check; DataContext must stay a MainViewModel for every caller here.
            return (MainViewModel) this.DataContext;
        }

        /// <summary>
        /// Applies the filter to the view model, then checks only the filter menu item whose Tag
        /// equals it; every item must be a RadMenuItem with a string or null Tag.
        /// </summary>
        private void SetJobFilter(string filter)
        {
            GetViewModel().SetBackupJobFilter(filter);
            foreach (RadMenuItem menuItem in ((RadContextMenu) FilterDropDownButton.DropDownContent).Items)
            {
                menuItem.IsChecked = (string) menuItem.Tag == filter;
            }
        }

        /// <summary>
        /// Reads the stored sort string, in the form field:direction, applies it when it parses,
        /// ticks the matching sort menu item, and always rebinds.
        /// </summary>
        private void SetMainListSortOrdering()
        {
            string sortString = UserSettingsRegistry.MainViewJobSortString;
            if (!String.IsNullOrEmpty(sortString))
            {
                try
                {
                    // Example: "X:Descending" splits into "X" and "Descending", which parses to
                    // ListSortDirection.Descending and calls SetBackupJobListView("X", false).
                    string[] strs = sortString.Split(':');
                    // A string with no colon, an empty part or an unknown direction is skipped,
                    // and the current list order stays.
                    if (strs.Length > 1 && !String.IsNullOrEmpty(strs[0]) && !String.IsNullOrEmpty(strs[1]) &&
                        Enum.TryParse(strs[1], out ListSortDirection sortDirection))
                    {
                        GetViewModel().SetBackupJobListView(strs[0], sortDirection == ListSortDirection.Ascending);
                    }
                }
                catch (Exception)
                {
                }

                foreach (RadMenuItem menuItem in ((RadContextMenu) SortDropDownButton.DropDownContent).Items)
                {
                    // Menu items are matched against the whole stored string ignoring case, so a
                    // Tag must hold the same field:direction text.
                    menuItem.IsChecked = sortString.Equals((string) menuItem.Tag, StringComparison.InvariantCultureIgnoreCase);
                }
            }

            // Runs even when no sort is stored, so callers can rely on this method to refresh the
            // list.
            GetViewModel().Rebind();
        }

        #endregion
    }
}
