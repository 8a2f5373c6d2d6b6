/*
 * Code-behind for the main window of a backup job manager. It connects the window to a
 * MainViewModel and turns menu, button and hyperlink events into calls on that view model or on
 * the ServiceManager singleton. It also opens modal dialogs for logs, recovery, import, export,
 * licensing and update notices. Most per-row handlers find their job by going from the sender to
 * its RadListBoxItem container in JobListBox and reading the container's Content as a
 * BackupJobViewModel. The chosen sort order is stored in UserSettingsRegistry and applied again by
 * RebindJobs after edits, enables and disables. Commands sent on the default Messenger reach
 * ExecuteViewCommand until the window closes, and a one-shot timer started on load runs the
 * license version check.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    [System.Runtime.InteropServices.Guid("3538AD3C-BB6E-4713-9DA8-E8857F0A897D")]
    public sealed partial class MainView : Window
    {
        /// <summary>
        /// Constructor order matters: the dialog service is registered first, the view model
        /// becomes the DataContext before the markup loads, and the messenger subscriptions and
        /// taskbar setup follow.
        /// </summary>
        public MainView()
        {
            // Registers the dialog service in the default IoC container before the view model or
            // any window content is created.
            Register();

            // The view model is assigned before InitializeComponent, so bindings created by the
            // markup already have it as their source; GetMainViewModel and SetupTaskbarItem cast
            // DataContext back to this type.
            DataContext = new MainViewModel();

            InitializeComponent();

            // Any Exception sent on the default messenger is shown as a generic error box by
            // ShowException.
            Messenger.Default.Register<Exception>(this, ShowException);
            // View commands arrive by name and are routed in ExecuteViewCommand; MainViewClosed
            // removes both subscriptions.
            Messenger.Default.Register<ViewCommandMessage>(this, ExecuteViewCommand);

            // Runs last, after the DataContext is set, so the taskbar bindings have the view model
            // as their source.
            SetupTaskbarItem();
        }

        /// <summary>
        /// Returns the window itself and is used as the owner for every modal dialog and editor
        /// opened from here.
        /// </summary>
        public Window AsWindow()
        {
            return this;
        }

        /// <summary>
        /// Dispatches named commands from the messenger to the same private methods the toolbar and
        /// menu handlers use; a name not listed here is ignored.
        /// </summary>
        private void ExecuteViewCommand(ViewCommandMessage message)
        {
            switch (message.CommandName)
            {
                case "CancelAllJobs":
                    CancelAllBackupJobs();
                    break;
                case "RunAllJobs":
                    ExecuteAllBackupJobs();
                    break;
                case "ViewLog":
                    // The job id "AllJobs" with no run date opens the log for every job rather
                    // than one job.
                    ShowLogView("AllJobs", null);
                    break;
                case "NewJob":
                    NewJob();
                    break;
                case "RecoveryExplorer":
                    // A null job opens the recovery explorer without a preselected job.
                    ShowRecoveryExplorer(null);
                    break;
                case "RefreshJobs":
                    RebindJobs();
                    break;
                case "ScrollIntoView":
                    // The Tag carries the job to scroll to; any other object type, or null, is
                    // ignored.
                    var backupJobViewModel = message.Tag as BackupJobViewModel;
                    if (backupJobViewModel != null)
                    {
                        // Scrolls by position: IndexOf returns -1 for a view model that is not
                        // currently among the list box items.
                        JobListBox.ScrollIntoView(JobListBox.Items.IndexOf(backupJobViewModel));
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a Windows taskbar progress indicator whose state and description follow the view
        /// model.
        /// </summary>
        private void SetupTaskbarItem()
        {
            try
            {
                // Only done for an interactive session; in other sessions no taskbar item is
                // created and TaskBarInitialized is not set here.
                if (Environment.UserInteractive)
                {
                    TaskbarItemInfo taskbarItemInfo = new TaskbarItemInfo();
                    // Both bindings name only a path and are one-way, so the taskbar shows the
                    // view model's TaskBarProgressState and TaskBarProgressMessage and never
                    // writes back to them.
                    BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.ProgressStateProperty, new Binding("TaskBarProgressState") { Mode = BindingMode.OneWay });
                    BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.DescriptionProperty, new Binding("TaskBarProgressMessage") { Mode = BindingMode.OneWay });
                    // TaskBarInitialized is set only after the taskbar item is attached, so an
                    // exception before this point leaves it unset and is swallowed by the catch
                    // below.
                    TaskbarItemInfo = taskbarItemInfo;

                    ((MainViewModel)DataContext).TaskBarInitialized = true;
                }
            }
            catch
            {
                // ignore errors here
            }
        }

        /// <summary>
        /// Shows an open-file dialog for job files and returns the chosen path; it returns null
        /// when the user cancels, or when the dialog throws, after showing the error message.
        /// </summary>
        private string SelectBackupJobFile()
        {
            // ShowDialog returns a nullable bool, and this constant is compared with its value so
            // that only an explicit OK returns a path.
            const bool accepted = true;
            const string filter = "ObsaTra Backup Job files (*.sqb)|*.sqb";
            const string backupJobBackupFilename = "ObsaTra.Backup";

            try
            {
                OpenFileDialog ofd = new OpenFileDialog
                {
                    Filter = filter,
                    FileName = backupJobBackupFilename
                };

                // A null or false dialog result both lead to a null return from the check below.
                var dialogResult = ofd.ShowDialog();
                return dialogResult != null && dialogResult.Value == accepted ? ofd.FileName : null;
            }
            catch (Exception exc)
            {
                MessageBoxHelper.ShowGenericError(exc.Message);
            }

            return null;
        }

        /// <summary>
        /// Shaped as an event handler; it tells the user that the background service keeps running
        /// after the window closes, unless the user has switched the notice off.
        /// </summary>
        private void ShowUpgradeModeNotice(object sender, EventArgs e)
        {
            try
            {
                // All three conditions must hold: the app was not started in command-line mode,
                // the session is interactive, and the stored setting still asks for the notice.
                if (!CmdLineParser.Instance.IsCmdLineMode() && Environment.UserInteractive && UserSettingsRegistry.MainViewShowCloseNotice)
                {
                    // show notice that the service remains running after the UI is closed
                    using (var td = new TaskDialog
                    {
                        Width = 250,
                        CenterParent = true,
                        WindowTitle = "Closing Notice - Service Remains Running",
                        MainInstruction = GlobalStrings.ApplicationName + " Service Remains Running",
                        Content = GlobalStrings.ApplicationName + " Service is installed on this machine and will continue running" +
                            " in the background, processing any schedules jobs without need for" +
                            " the user interface to be visible or running. Just close the user" +
                            " interface Windows to hide it, without closing the application." +
                            Environment.NewLine + Environment.NewLine + "Use the \"Exit\" menu item in the" +
                            " Service System Tray Tool to close the user interface or to stop" +
                            " the service.",
                        MainIcon = TaskDialogIcon.Information,
                        FooterIcon = TaskDialogIcon.Shield,
                        Footer = "To prevent this notice from being displayed next time you close the application, clear the check box.",
                        Buttons = { new TaskDialogButton(ButtonType.Close) },
                        VerificationText = "Don't show it again",
                        IsVerificationChecked = true
                    })
                    {
                        // The verification box starts checked, so closing the dialog without
                        // unchecking it switches the notice off for later runs.
                        td.ShowDialog();

                        if (td.IsVerificationChecked)
                        {
                            UserSettingsRegistry.MainViewShowCloseNotice = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears the job filter through the same path as choosing a filter from the menu, which
        /// also updates the menu check marks.
        /// </summary>
        private void ClearFilterClick(object sender, RoutedEventArgs e)
        {
            FilterBackupJobs(string.Empty);
        }

        private void JobListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marks the double click handled so it goes no further up the element tree.
            e.Handled = true;
        }

        private void MainViewClosed(object sender, EventArgs e)
        {
            // Drops every messenger subscription this window holds, so the closed window no longer
            // receives exceptions or view commands.
            Messenger.Default.Unregister(this);
        }

        /// <summary>
        /// On first load, applies the saved sort, resets the filter, and, in an interactive session
        /// only, schedules the delayed license check.
        /// </summary>
        private void MainViewLoaded(object sender, RoutedEventArgs e)
        {  
            // restore filtering and sorting options
            RebindJobs();

            FilterBackupJobs(string.Empty);

            if (Environment.UserInteractive)
            {
                StartMajorVersionCheckTimer();
            }
        }

        /// <summary>
        /// Static so it can be called with any owner window; shows the trial dialog, and if the
        /// user presses the buy button, sends a notification that asks for the license management
        /// dialog.
        /// </summary>
        public static void ShowTrialNotice(Window owner, LicenseType licenseType, int trialDaysLeft)
        {
            const string title = "Trial Notice";
            // The dialog is disposed when the block ends, after the result has been compared.
            using (var td = new TaskDialog())
            {
                td.Width = 250;
                td.CenterParent = true;
                td.WindowTitle = title;
                td.MainInstruction = $"Trial Mode: {trialDaysLeft} days left";
                td.Footer = "Trial balance resets to 30 days after each full install on this machine";
                td.Content = $"Create compressed and encrypted SQL Server backup files, store them locally or upload them to a remote location like Amazon Cloud, FTP server or shared folder. You can also schedule the process to run every day or even every hour...and more!" +
                      Environment.NewLine + Environment.NewLine + $"This is a fully functional {licenseType} version. To buy a license, select the link";
                td.EnableHyperlinks = true;
                td.FooterIcon = TaskDialogIcon.Information;
                td.MainIcon = TaskDialogIcon.Warning;

                var buy = new TaskDialogButton("Buy Online!");
                td.Buttons.Add(buy);
                td.Buttons.Add(new TaskDialogButton(ButtonType.Close));

                // Only the one expected order link opens the buy page; any other link href throws
                // ArgumentOutOfRangeException from inside this handler.
                td.HyperlinkClicked += (devnull, args) =>
                {
                    if (args.Href == "http://www.backupvendor.example/order")
                    {
                        Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                };

                // TaskDialog returns the pressed button instance, so a reference comparison with
                // the buy button is used; Close or dismissing the dialog sends nothing.
                if (ReferenceEquals(td.ShowDialog(owner), buy))
                {
                    // tell the UI 
                    Messenger.Default.Send(new NotificationMessage("NoticeMessage_OpenManageLicenseDialog"));
                }
            }
        }

        /// <summary>
        /// Starts a one-shot timer: AutoReset is false, so the check fires once, about a second
        /// after the window loads.
        /// </summary>
        private void StartMajorVersionCheckTimer()
        {
            System.Timers.Timer timer = new System.Timers.Timer { Interval = 1000d, AutoReset = false };
            // Elapsed is raised on a thread-pool thread, which is why TimerCheckMajorVersion hands
            // the work to the UI dispatcher.
            timer.Elapsed += TimerCheckMajorVersion;
            timer.Start();
        }

        /// <summary>
        /// Opens the download page when the view model reports that the new version is a free
        /// upgrade; otherwise it opens the license upgrade page with the current license key.
        /// </summary>
        private void UpgradeClicked(object sender, RoutedEventArgs e)
        {
            if (GetMainViewModel().IsNewVersionUpgradeFree)
            {
                Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
                return;
            }

            string licenseKey = AppContext.GetInstance().GetApplicationSettings().License.LicenseKey;
            // The key is appended as plain text; for example, a key ABC gives the upgrade page
            // address followed by "?key=ABC".
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteUpgradeLicense + "?key=" + licenseKey);
        }

        private void HelpCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowContents();
        }

        private void NewJobClick(object sender, RoutedEventArgs e)
        {
            NewJob();
        }

        /// <summary>
        /// Creates a job from the default settings, gives it a name no other job uses (ignoring
        /// case), opens the editor in new-job mode, then rebinds the list.
        /// </summary>
        private void NewJob()
        {
            // The new job's Settings are taken from the application's DefaultBackupJobSettings.
            var backupJob = new BackupJob { Settings = AppContext.GetInstance().GetApplicationSettings().DefaultBackupJobSettings };

            // make the default name unique
            int sameNameCount = GetMainViewModel().BackupJobViewModels.Count(a => a.Name.Equals(backupJob.Name, StringComparison.OrdinalIgnoreCase));
            // The count covers only exact, case-insensitive matches of the default name; with one
            // job already named "Backup", the new job becomes "Backup (2)".
            if (sameNameCount > 0)
            {
                backupJob.Name += string.Format(" ({0})", sameNameCount + 1);
            }

            var backupJobViewModel = new BackupJobViewModel(backupJob);
            // The third argument is true for new and duplicated jobs, and false when an existing
            // job is edited.
            GetMainViewModel().EditBackupJob(AsWindow(), backupJobViewModel, true);
            // Rebinds after the modal editor closes so the saved sort applies to the added job.
            RebindJobs();
        }

        private void MenuCancelAllBackupJobsClick(object sender, RoutedEventArgs e)
        {
            CancelAllBackupJobs();
        }

        /// <summary>
        /// Asks the service to cancel every running job; the list updates through the view model,
        /// not here.
        /// </summary>
        private void CancelAllBackupJobs()
        {
            ServiceManager.Instance.CancelAllRunningBackupJobs();
        }

        /// <summary>
        /// Despite the handler's name, the clicked item's Tag is used as a filter name, not as a
        /// sort key.
        /// </summary>
        private void MenuSortByJobClicked(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var menuItem = sender as RadMenuItem;
            if (menuItem != null)
            {
                // Tag must be set on every item in this menu, or ToString throws on null.
                FilterBackupJobs(menuItem.Tag.ToString());
            }
        }

        /// <summary>
        /// Applies a filter in the view model and then makes the filter drop-down check exactly the
        /// item whose Tag equals the filter name.
        /// </summary>
        private void FilterBackupJobs(string filterName)
        {
            // update view model
            GetMainViewModel().FilterBackupJobs(filterName);

            // update drop down to show which item is selected
            foreach (RadMenuItem item in ((RadContextMenu)FilterDropDown.DropDownContent).Items)
            {
                // Compares strings by value with case; for example, filter "Failed" checks only
                // the item tagged "Failed" and unchecks all others. Every item in the menu must be
                // a RadMenuItem with a string Tag, or the cast throws.
                item.IsChecked = (string)item.Tag == filterName;
            }
        }

        /// <summary>
        /// Stores the clicked item's Tag as the sort string, in "property:direction" form, and lets
        /// RebindJobs read it back and apply it.
        /// </summary>
        private void MenuSortByJobNameClicked(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var menuItem = sender as RadMenuItem;
            if (menuItem != null)
            {
                // Written to the registry first, so the sort survives a restart and is applied
                // again by MainViewLoaded.
                UserSettingsRegistry.MainViewJobSortString = menuItem.Tag.ToString();

                RebindJobs();
            }
        }

        private void ExecuteAllBackupJobsClick(object sender, RoutedEventArgs e)
        {
            ExecuteAllBackupJobs();
        }

        /// <summary>
        /// Asks the service to run every job; no check for enabled jobs or licensing is made here.
        /// </summary>
        private void ExecuteAllBackupJobs()
        {
            ServiceManager.Instance.ExecuteAllBackupJobs();
        }

        private void JobEditorClick(object sender, RoutedEventArgs e)
        {
            ShowRecoveryExplorer(null);
        }

        /// <summary>
        /// Stops the mouse event at this element so it does not reach the list or its parents.
        /// </summary>
        private void JobSelected(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ToggleButtonPreviewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Copies list box selection into each view model's IsSelected, so the view model can tell
        /// which job is selected; every item must be a BackupJobViewModel or the cast throws.
        /// </summary>
        private void JobSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            foreach (var item in e.AddedItems)
            {
                ((BackupJobViewModel)item).IsSelected = true;
            }
            foreach (var item in e.RemovedItems)
            {
                ((BackupJobViewModel)item).IsSelected = false;
            }
        }

        /// <summary>
        /// Opens the editor for the selected job on a left-button click.
        /// </summary>
        private void EditBackupJobClicked(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // get selected job from view model and call editor for it
            var backupJobViewModel = GetMainViewModel().GetSelectedBackupJobViewModel();
            // Nothing opens when no job is selected or the selected job is running or being
            // cancelled.
            if (backupJobViewModel != null && !backupJobViewModel.IsJobRunningOrCancelling)
            {
                GetMainViewModel().EditBackupJob(AsWindow(), backupJobViewModel, false);
                RebindJobs();
            }
        }

        private void MenuBackupFullClicked(object sender, RadRoutedEventArgs e)
        {
            ExecuteAdHocBackup(sender, DatabaseBackupType.FullBackup);
            e.Handled = true;
        }

        private void MenuBackupDifferentialClicked(object sender, RadRoutedEventArgs e)
        {
            ExecuteAdHocBackup(sender, DatabaseBackupType.DifferentialBackup);
            e.Handled = true;
        }

        private void MenuBackupTransactionLogClicked(object sender, RadRoutedEventArgs e)
        {
            ExecuteAdHocBackup(sender, DatabaseBackupType.TransactionLogBackup);
            e.Handled = true;
        }

        /// <summary>
        /// Shared path for the full, differential and log backup menu items: closes the drop-down,
        /// finds the job row that holds the menu item, and starts the backup.
        /// </summary>
        private void ExecuteAdHocBackup(object sender, DatabaseBackupType backupType)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            // get menu item backup job id from row container
            var menuItem = (RadMenuItem)sender;
            // ContainerFromElement walks up from the menu item to the list item that contains it;
            // the sender must be a RadMenuItem, or the cast above throws.
            var listBoxItem = JobListBox.ContainerFromElement(menuItem) as RadListBoxItem;
            // When the item is not inside a job row, the null chain ends here and no backup
            // starts.
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            if (backupJobViewModel != null)
            {
                ExecuteAdhocBackupImpl(backupJobViewModel, backupType);
            }
        }

        private void ExecuteFullBackupClick(object sender, RoutedEventArgs e)
        {
            var listBoxItem = JobListBox.ContainerFromElement((RadButton)sender) as RadListBoxItem;
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            if (backupJobViewModel != null)
            {
                ExecuteAdhocBackupImpl(backupJobViewModel, DatabaseBackupType.FullBackup);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Checks the job before asking the service to run it: disabled jobs are refused, and
        /// differential or log backups need a recorded full backup result.
        /// </summary>
        private static void ExecuteAdhocBackupImpl(BackupJobViewModel bjvm, DatabaseBackupType databaseBackupType)
        {
            if (!bjvm.Enabled)
            {
                MessageBoxHelper.ShowGenericError("Backup job is disabled. Enable job to run it.");
                return;
            }

            // Full backups skip the check below; only differential and transaction log backups
            // depend on an earlier full backup.
            if (databaseBackupType != DatabaseBackupType.FullBackup)
            {
                // if it's a differential or transaction log backup but there has been no 
                // successful full backup, then we can't do the difference or log backup
                if (!bjvm.BackupJob.LastFullBackupSuccess.HasValue)
                {
                    // The check only needs LastFullBackupSuccess to hold a value; which value it
                    // holds is not tested.
                    MessageBoxHelper.ShowGenericError("No previous full backup completed for this job. Execute a full backup before you try a differential or transaction log backup.");
                    return;
                }
            }

            // The service runs the job by its id; progress shows through the view model.
            ServiceManager.Instance.ExecuteBackupJob(bjvm.ID, databaseBackupType);
        }

        /// <summary>
        /// The sender must be a RadButton inside a job row; the service is asked to cancel that job
        /// by its id.
        /// </summary>
        private void MenuCancelJobClick(object sender, RoutedEventArgs e)
        {
            var listBoxItem = JobListBox.ContainerFromElement((RadButton)sender) as RadListBoxItem;
            var jobViewModel = listBoxItem?.Content as BackupJobViewModel;
            if (jobViewModel != null)
            {
                // Cancellation goes to the service, so the running state of the row changes only
                // when the view model is refreshed.
                ServiceManager.Instance.CancelBackupJob(jobViewModel.ID);
            }
            e.Handled = true;
        }

        private void MenuExtractShellClick(object sender, RoutedEventArgs e)
        {
            var listBoxItem = JobListBox.ContainerFromElement((RadButton)sender) as RadListBoxItem;
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            if (backupJobViewModel != null)
            {
                ShowRecoveryExplorer(backupJobViewModel.BackupJob);
            }
        }

        /// <summary>
        /// Handles a hyperlink inside a job row, whose DataContext is that row's job view model.
        /// </summary>
        private void CancelRetry_OnClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = e.OriginalSource as Hyperlink;

            if (hyperlink?.DataContext is BackupJobViewModel backupJobViewModel)
            {
                // Stops pending retries of this job in the service.
                ServiceManager.Instance.CancelJobRetry(backupJobViewModel.ID);

                // reload just that job
                backupJobViewModel.ReloadJob();
                // Only this job is reloaded and rebound; the rest of the list and the saved sort
                // are not touched.
                backupJobViewModel.Rebind();
            }
        }

        /// <summary>
        /// Opens the log for this job, limited to its last run, taken from LastRun.
        /// </summary>
        private void RetryNow_OnClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = e.OriginalSource as Hyperlink;

            if (hyperlink?.DataContext is BackupJobViewModel backupJobViewModel)
            {
                ShowLogView(backupJobViewModel.ID, backupJobViewModel.LastRun);
            }
        }

        private void MenuViewLogClick(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var listBoxItem = JobListBox.ContainerFromElement((RadMenuItem)sender) as RadListBoxItem;
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            if (backupJobViewModel != null)
            {
                ShowLogView(backupJobViewModel.ID, null);
            }
        }

        /// <summary>
        /// Opens the log for all jobs, in the same way as the "ViewLog" view command.
        /// </summary>
        private void ViewLogClick(object sender, RoutedEventArgs e)
        {
            ShowLogView("AllJobs", null);
        }

        /// <summary>
        /// Copies an idle job, gives the copy new ids for its sources and destinations, and opens
        /// it in the editor as a new job.
        /// </summary>
        private void MenuDuplicateClick(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var listBoxItem = JobListBox.ContainerFromElement((RadMenuItem)sender) as RadListBoxItem;
            var backupJobViewModel2 = listBoxItem?.Content as BackupJobViewModel;

            // Jobs that are running, cancelling or otherwise not idle are not duplicated, and no
            // prompt appears.
            if (backupJobViewModel2 != null && backupJobViewModel2.IsJobIdle)
            {
                // prompt that changes will not be saved yet
                var messageBoxResult = MessageBox.Show(this, "Duplicate and edit job? Changes you have made to this job will not be saved untill you click OK.", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    // The copy is made from the job data, not the view model; new ids are given so
                    // the copy's sources and destinations do not carry the original's ids.
                    var bj = BackupJob.CloneBackupJob(backupJobViewModel2.BackupJob);

                    // new ids for sources and destinations
                    bj.RegenerateBackupIds();

                    // load it into a viewmodel
                    var bjvm2 = new BackupJobViewModel(bj);

                    // edit
                    GetMainViewModel().EditBackupJob(AsWindow(), bjvm2, true);
                    // Rebinds after the editor closes so the saved sort applies to the copy.
                    RebindJobs();
                }
            }
        }

        /// <summary>
        /// Deletes an idle job after the user confirms; a failed delete shows its full message, and
        /// the list is rebound either way.
        /// </summary>
        private void MenuRemoveClick(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var listBoxItem = JobListBox.ContainerFromElement((RadMenuItem)sender) as RadListBoxItem;
            var viewModel = listBoxItem?.Content as BackupJobViewModel;
            // Only idle jobs can be removed, so a running job stays in the list.
            if (viewModel != null && viewModel.IsJobIdle)
            {
                if (MessageBox.Show(this, "Definitely remove this job? All history and logs will remain but the job will be gone forever", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The view model deletes by id; any exception is caught below and shown
                        // with ex.GetFullMessage().
                        GetMainViewModel().DeleteJob(viewModel.ID);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxHelper.ShowGenericError(ex.GetFullMessage());
                    }

                    // Runs after both success and failure; it calls the view model's Rebind
                    // directly, so the stored sort string is not read again here.
                    GetMainViewModel().Rebind();
                }
            }
        }

        /// <summary>
        /// Opens the editor for the clicked row's job when it is idle, then rebinds to apply the
        /// saved sort.
        /// </summary>
        private void MenuEditClick(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var listBoxItem = JobListBox.ContainerFromElement((RadMenuItem)sender) as RadListBoxItem;
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            if (backupJobViewModel != null && backupJobViewModel.IsJobIdle)
            {
                GetMainViewModel().EditBackupJob(AsWindow(), backupJobViewModel, false);
                RebindJobs();
            }
        }

        /// <summary>
        /// Enables a disabled, idle job once it passes a license limit on scheduled full backups
        /// and has at least one source and one enabled destination; the change is then saved and
        /// the list rebound.
        /// </summary>
        private void MenuEnableJobClick(object sender, RadRoutedEventArgs e)
        {
            // hide the menu as it's a two stage process where it's meant to get the user to select 
            // two different values first before they click OK to apply.
            HideMenu(sender);

            var listBoxItem = JobListBox.ContainerFromElement((RadMenuItem)sender) as RadListBoxItem;
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            // The license limit applies only when this job schedules full backups and the license
            // type ranks below Professional; otherwise it goes straight to the source and
            // destination checks.
            if (backupJobViewModel != null && backupJobViewModel.IsJobIdle && !backupJobViewModel.Enabled)
            {
                // check license 
                if (backupJobViewModel.BackupSchedule.FullBackupsEnabled && AppContext.GetInstance().LicenseType < LicenseType.Professional)
                {
                    // how many jobs already exist with HasFullBackupsEnabled and that are Enabled? Can't have more than X in this licence
                    int scheduledBackupJobCount = ServiceManager.Instance.GetBackupJobs().Count(a => a.Enabled && a.BackupSchedule.FullBackupsEnabled && a.ID != backupJobViewModel.ID);
                    // The count taken on the line before covers enabled jobs with scheduled full
                    // backups, excluding this job, so re-enabling it does not count it twice.
                    int maxCount = LicenseManager.GetMaxScheduledBackupCount(AppContext.GetInstance().LicenseType);

                    // For example, with a maximum of 1 and one other such job already enabled, 1
                    // >= 1 blocks the job and shows the limit message.
                    if (scheduledBackupJobCount >= maxCount)
                    {
                        string message = LicenseManager.GetScheduledJobLimitString(AppContext.GetInstance().LicenseType, maxCount);
                        MessageBoxHelper.ShowLicenseLimit(AsWindow(), message, false);

                        return;
                    }
                }

                // to enable the job, it has to have sources and destinations first!
                bool hasDestination = backupJobViewModel.BackupDestinations.Any(a => a.IsEnabled);
                // A source counts only if one is defined and either some databases are selected or
                // all non-system databases are chosen.
                bool hasDatabaseSource = backupJobViewModel.IsBackupSourceDefined && (backupJobViewModel.SelectedAvailableDatabaseCount > 0 || backupJobViewModel.BackupAllNonSystemDBs);

                // inform user that they can't do it
                if (!hasDestination || !hasDatabaseSource)
                {
                    // show the edit window if they say yes
                    if (MessageBox.Show(this, "Backup job must have at least one source selected and one destination added and enabled before it can be enabled. Would you like to edit the job?", GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                    {
                        GetMainViewModel().EditBackupJob(AsWindow(), backupJobViewModel, false);
                    }
                    return;
                }

                // Shows a wait cursor while saving; Dispose in the finally restores it even if the
                // save throws.
                var waitCursor = new WaitCursor();
                try
                {
                    // Set before SaveJob so the stored job is enabled, then the row is rebound and
                    // the whole list sorted again.
                    backupJobViewModel.Enabled = true;
                    backupJobViewModel.SaveJob();

                    backupJobViewModel.Rebind();

                    // restore filtering and sorting options
                    RebindJobs();
                }
                finally
                {
                    // The cursor is reset here whether or not SaveJob or the rebinds throw.
                    waitCursor.Dispose();
                }
            }
        }

        /// <summary>
        /// Disables an idle, enabled job, saves it, and rebinds the row and the list; the sender
        /// must be a RadMenuItem.
        /// </summary>
        private void MenuDisableJobClick(object sender, RadRoutedEventArgs e)
        {
            var listBoxItem = JobListBox.ContainerFromElement((RadMenuItem)sender) as RadListBoxItem;
            var backupJobViewModel = listBoxItem?.Content as BackupJobViewModel;
            // Running jobs and jobs that are already disabled are left unchanged.
            if (backupJobViewModel != null && backupJobViewModel.IsJobIdle && backupJobViewModel.Enabled)
            {
                var waitCursor = new WaitCursor();
                try
                {
                    backupJobViewModel.Enabled = false;
                    backupJobViewModel.SaveJob();

                    backupJobViewModel.Rebind();

                    // restore filtering and sorting options
                    RebindJobs();
                }
                finally
                {
                    waitCursor.Dispose();
                }
            }
        }

        private void ManageLicenseClicked(object sender, RoutedEventArgs e)
        {
            GetMainViewModel().ShowLicenseManager(AsWindow(), false);
        }

        private void BuyClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
        }

        private void CompareFeaturesClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
        }

        private void TrialClicked(object sender, RoutedEventArgs e)
        {
            MainViewModel.ShowTrialLicenseView(AsWindow());
        }

        /// <summary>
        /// Checks for a newer release in the background and shows the result on the UI thread.
        /// </summary>
        private void CheckForUpdatesClicked(object sender, RoutedEventArgs e)
        {
            // wait cursor while we look
            Cursor = Cursors.Wait;
            // No cancellation token is passed, so the check runs until the version lookup ends.
            Task<Version> task = VersionHelper.GetLatestVersion(CancellationToken.None, AppContext.GetInstance().GetApplicationSettings());
            // Taken while still on the UI thread, so the continuation can show message boxes and
            // reset the cursor.
            TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // ContinueWith runs whether the task succeeds or fails; a failure shows up in
            // ShowUpdateCheckMessage when it reads t.Result.
            task.ContinueWith(ShowUpdateCheckMessage, uiScheduler);
        }

        private void ShowHelpClick(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowContents();
        }

        private void ShowSearchClick(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowSearch();
        }

        private void ProductWebsiteClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsite);
        }

        private void SupportClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteSupport);
        }

        private void ReportBugClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteReportBug);
        }

        private void AboutClicked(object sender, RoutedEventArgs e)
        {
            var aboutView = new AboutWindow { Owner = AsWindow() };
            aboutView.ShowDialog();
        }

        private void SendFeedbackClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteSendFeedback);
        }

        private void DismissNewVersionClick(object sender, RoutedEventArgs e)
        {
            GetMainViewModel().IsNewVersionAvailable = false;
        }

        private void UnzipToolClicked(object sender, RoutedEventArgs e)
        {
            new UnzipWindow { Owner = AsWindow() }.ShowDialog();
        }

        /// <summary>
        /// Copies the current job file to a path the user picks; it errors when there is no job
        /// file yet.
        /// </summary>
        private void ExportJobsClicked(object sender, RoutedEventArgs e)
        {
            const bool accepted = true;

            // The job file is the source of the copy, so without it there is nothing to export.
            if (!File.Exists(GlobalStrings.BackupJobFile))
            {
                MessageBoxHelper.ShowGenericError("There are no backup jobs to export.");
                return;
            }

            try
            {
                SaveFileDialog sfd = new SaveFileDialog
                {
                    Filter = "ObsaTra Backup Job files (*.sqb)|*.sqb",
                    FileName = "ObsaTra.Backup"
                };

                var dialogResult = sfd.ShowDialog();
                if (dialogResult != null && dialogResult.Value == accepted)
                {
                    string fileName = sfd.FileName;

                    // exporting onto the job file itself does nothing
                    if (fileName.Equals(GlobalStrings.BackupJobFile, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Overwrite is true, so an existing target file is replaced; saving onto the
                    // job file itself was already turned away silently by the case-insensitive
                    // path check above.
                    File.Copy(GlobalStrings.BackupJobFile, fileName, true);
                    MessageBoxHelper.ShowGenericInfo("Backup jobs exported.");
                }
            }
            catch (Exception exc)
            {
                MessageBoxHelper.ShowGenericError(exc.Message);
            }
        }

        /// <summary>
        /// Imports jobs from a file the user picks, after asking whether to add them to the
        /// existing jobs or to replace them.
        /// </summary>
        private void ImportJobsClicked(object sender, RoutedEventArgs e)
        {
            string fileName = SelectBackupJobFile();
            // Returns quietly for a cancelled dialog, a blank path, or a file that no longer
            // exists.
            if (fileName == null || string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
            {
                return;
            }

            using (var td = new TaskDialog())
            {
                td.Width = 250;
                td.CenterParent = true;
                td.WindowTitle = "Import Backup Jobs";
                td.MainInstruction = "How should the backup jobs be imported?";
                td.Footer = "Imported jobs are loaded from the selected backup job file.";
                td.Content = "Choose whether to add the imported jobs to the existing jobs or to replace the existing jobs.";
                td.FooterIcon = TaskDialogIcon.Warning;
                // Command links show the three choices as large buttons; only the returned button
                // instance decides the path taken.
                td.ButtonStyle = TaskDialogButtonStyle.CommandLinks;

                var addButton = new TaskDialogButton("Add to existing jobs");
                var replaceButton = new TaskDialogButton("Replace existing jobs");
                var cancelButton = new TaskDialogButton(ButtonType.Cancel);
                td.Buttons.Add(addButton);
                td.Buttons.Add(replaceButton);
                td.Buttons.Add(cancelButton);

                var result = td.ShowDialog(AsWindow());
                // Cancel returns before any file is copied or any reload happens.
                if (ReferenceEquals(result, cancelButton))
                {
                    return;
                }

                // Any result other than the replace button, apart from Cancel, means adding to the
                // existing jobs.
                bool replaceExisting = ReferenceEquals(result, replaceButton);
                // Set only after the service call returns, so the success message cannot follow a
                // failed import.
                bool imported = false;
                try
                {
                    // copy the file where the service can read it
                    string importFile = Path.Combine(GlobalStrings.AppFolderCommon, string.Format("{0}.{1}.import", Path.GetFileName(fileName), DateTime.Now.Ticks));
                    // The copy goes to the common app folder under the picked file's name plus the
                    // current tick count, such as "jobs.sqb.<ticks>.import"; the ticks keep names
                    // from repeating, which matters because File.Copy here does not overwrite.
                    File.Copy(fileName, importFile);
                    // The service reads the copy, not the user's file, and adds or replaces jobs
                    // according to replaceExisting.
                    ServiceManager.Instance.ImportJobs(importFile, replaceExisting);
                    imported = true;
                }
                catch (Exception exc)
                {
                    MessageBoxHelper.ShowGenericError(exc.Message);
                }
                finally
                {
                    // Jobs are reloaded even after a failed import, so the list shows whatever the
                    // service now holds before any success message.
                    GetMainViewModel().ReloadJobs();
                    if (imported)
                    {
                        MessageBoxHelper.ShowGenericInfo("Backup jobs imported.");
                    }
                }
            }
        }

        /// <summary>
        /// Opens the recovery explorer as a modal child of this window; a null job opens it without
        /// a preselected job.
        /// </summary>
        private void ShowRecoveryExplorer(BackupJob backupJob)
        {
            RecoveryExplorerWindow recoveryExplorerWindow = new RecoveryExplorerWindow(backupJob) { Owner = AsWindow() };
            WindowHelper.PrepareWindow(recoveryExplorerWindow);
            recoveryExplorerWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the log window for one job id, or "AllJobs", optionally limited to one run date,
        /// and shows a wait cursor while it is open.
        /// </summary>
        private void ShowLogView(string jobId, DateTime? runDate)
        {
            try
            {
                Cursor = Cursors.Wait;

                LogViewWindow logViewWindow = new LogViewWindow(jobId, runDate) { Owner = AsWindow() };
                WindowHelper.PrepareWindow(logViewWindow);
                logViewWindow.ShowDialog();

                // Runs after the modal log window closes, to shrink the process working set.
                Utils.TrimWorkingSet();
            }
            catch (Exception exc)
            {
                MessageBoxHelper.ShowGenericError(exc.Message);
            }
            finally
            {
                // A null Cursor returns the window to its default cursor, whether or not the log
                // window failed.
                Cursor = null;
            }
        }

        private MainViewModel GetMainViewModel()
        {
            return (MainViewModel)DataContext;
        }

        /// <summary>
        /// Reads the saved sort string, applies it in the view model if it parses, checks the
        /// matching sort menu item, and always rebinds the list.
        /// </summary>
        private void RebindJobs()
        {
            string sortString = UserSettingsRegistry.MainViewJobSortString;
            if (!string.IsNullOrEmpty(sortString))
            {
                try
                {
                    // sort string is "property:direction"
                    string[] parts = sortString.Split(':');
                    System.ComponentModel.ListSortDirection direction;
                    // Both parts must be non-empty and the direction must parse as a
                    // ListSortDirection; "Name:Descending" sorts by Name with ascending false,
                    // while a string with no colon is skipped.
                    if (parts.Length > 1 && !string.IsNullOrEmpty(parts[0]) && !string.IsNullOrEmpty(parts[1]) && Enum.TryParse(parts[1], out direction))
                    {
                        // Any exception from splitting or sorting is swallowed below, and the list
                        // is still rebound.
                        GetMainViewModel().SortBackupJobs(parts[0], direction == System.ComponentModel.ListSortDirection.Ascending);
                    }
                }
                catch (Exception)
                {
                }

                // update drop down to show which item is selected
                foreach (RadMenuItem item in ((RadContextMenu)SortDropDown.DropDownContent).Items)
                {
                    // Unlike the filter menu, the sort menu matches tags without regard to case,
                    // so "name:ascending" still checks an item tagged "Name:Ascending".
                    item.IsChecked = sortString.Equals((string)item.Tag, StringComparison.InvariantCultureIgnoreCase);
                }
            }

            // Rebinds even when no sort string is stored, so the list always refreshes.
            GetMainViewModel().Rebind();
        }

        /// <summary>
        /// Walks up from the clicked menu item to the nearest RadDropDownButton and closes it; if
        /// there is none, nothing happens. The sender must be a RadMenuItem.
        /// </summary>
        private static void HideMenu(object sender)
        {
            var dropDownButton = ((RadMenuItem)sender).ParentOfType<RadDropDownButton>();
            if (dropDownButton != null)
            {
                dropDownButton.IsOpen = false;
            }
        }

        private void Register()
        {
            // Registers a factory, so the container builds the DialogService when it is first
            // resolved, not here.
            SimpleIoc.Default.Register<IDialogService>(() => new DialogService());
        }

        /// <summary>
        /// Runs on the timer's thread-pool thread and moves the license check to the UI thread.
        /// </summary>
        private void TimerCheckMajorVersion(object source, ElapsedEventArgs e)
        {
            // dispatch invocation to the main thread
            System.Windows.Application.Current.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(CheckMajorVersionLicense));
        }

        /// <summary>
        /// Handler for Exception messages from the messenger; only the top-level message is shown.
        /// </summary>
        private void ShowException(Exception ex)
        {
            MessageBoxHelper.ShowGenericError(ex.Message);
        }

        /// <summary>
        /// Shows one of two notices: a trial notice while trial days remain for the current major
        /// version, or an upgrade notice when a paid license covers an older major version.
        /// </summary>
        private void CheckMajorVersionLicense()
        {
            // nag if version upgrade!
            try
            {
                // The major version of the running product is compared with the major version the
                // license covers.
                int res = VersionHelper.GetMajorProductVersion();

                // The license is read from the application settings; a LicenseException raised
                // here or later ends the check silently.
                var ln = new LicenseInfo(AppContext.GetInstance().GetApplicationSettings().License, false, false);

                // The trial notice needs days left above zero and a license for this exact major
                // version; a trial for another major version gets neither notice.
                if (ln.IsTrialLicense && ln.TrialDaysLeft > 0 && ln.MajorVersionLicensed == res)
                {
                    ShowTrialNotice(AsWindow(), ln.LicenseType, ln.TrialDaysLeft);
                }
                // a paid license issued for an older major version
                else if (!ln.IsFreeLicense && !ln.IsTrialLicense && ln.MajorVersionLicensed < res && UserSettingsRegistry.MainViewShowMajorVersionLicense)
                {
                    // For example, a paid license for major version 7 running under major version
                    // 8 shows this dialog, unless the user ticked "Don't show it again" before.
                    using (var td = new TaskDialog
                    {
                        Width = 250,
                        CenterParent = true,
                        WindowTitle = "Notice - New Version",
                        MainInstruction = "Should you upgrade your license?",
                        Footer = "No need to upgrade if you already purchased a license after 20th Jan 2016",
                        Content = "Your license covers an earlier major version of " + GlobalStrings.ApplicationName + "." +
                        "<BR/>New features of " + GlobalStrings.ApplicationName + ":" +
                        "<BR/>- Create different backups for different databases" +
                        "<BR/>- Control over compression options" +
                        "<BR/>- Filter databases using wildcards" +
                        "<BR/>- New destination types: Dropbox, OneDrive, Google Drive" +
                        "<BR/>- More FTP settings: FTP proxy settings and Passive mode" +
                        "<BR/>- Silent installation" +
                        "<BR/>- More support email addresses" +
                        "<BR/><A HREF=\"http://ManageLicense\">Manage License</A>",
                        EnableHyperlinks = true,
                        FooterIcon = TaskDialogIcon.Information,
                        MainIcon = TaskDialogIcon.Warning,
                        Buttons = { new TaskDialogButton(ButtonType.Close) },
                        VerificationText = "Don't show it again"
                    })
                    {
                        // The dialog's only link is the manage-license link, handled by
                        // AlertHyperlinkClicked.
                        td.HyperlinkClicked += AlertHyperlinkClicked;

                        td.ShowDialog(AsWindow());

                        // Unlike the closing notice, the verification box starts unchecked here,
                        // so the notice is switched off only when the user ticks it.
                        if (td.IsVerificationChecked)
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
        /// Handles links in the upgrade notice: the manage-license href opens the license manager
        /// with true; any other href throws ArgumentOutOfRangeException.
        /// </summary>
        private void AlertHyperlinkClicked(object sender, HyperlinkClickedEventArgs e)
        {
            if (e.Href == "http://ManageLicense")
            {
                GetMainViewModel().ShowLicenseManager(AsWindow(), true);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Continuation of the update check on the UI thread: it compares the latest version with
        /// the running assembly's version, tells the user, and always resets the cursor.
        /// </summary>
        private void ShowUpdateCheckMessage(Task<Version> t)
        {
            try
            {
                // Reading Result rethrows a failed lookup as an AggregateException, which is
                // caught below.
                Version latestVersion = t.Result;

                // get from assembly, not other place
                Version current = Assembly.GetExecutingAssembly().GetName().Version;

                // compare
                if (current < latestVersion)
                {
                    // allow download if license not valid for new version (so don't remind them about new version being available all the time!).
                    bool allowFree = true;

                    // allowFree stays true unless a non-free license covers an older major version
                    // than the release; for example, a license for 8 with latest version 9.0 sets
                    // it to false.
                    try
                    {
                        // allow purchase of available if the license does not cover the major version of the build.
                        LicenseInfo license = new LicenseInfo(AppContext.GetInstance().GetApplicationSettings().License, false, true);

                        // the license cannot handle the upgraded build.
                        if (!license.IsFreeLicense && latestVersion.Major > license.MajorVersionLicensed)
                        {
                            allowFree = false;
                        }
                    }
                    catch (Exception)
                    {
                        // If the license cannot be read, the message takes the free-upgrade
                        // wording.
                        allowFree = true;
                    }

                    // The second line of the text depends on allowFree: it says either that the
                    // paid version stays usable or that the upgrade needs a license.
                    if (MessageBox.Show(
                            $@"A new version of {GlobalStrings.ApplicationName} is available ({latestVersion}).
  Download now?
  
  {(allowFree ? "You can continue to use the full version you paid for" : "This upgrade requires a license")} after you have installed the upgrade",

                            GlobalStrings.ApplicationName, MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteDownload);
                    }
                }
                else
                {
                    MessageBoxHelper.ShowGenericInfo("You have the latest version of " + GlobalStrings.ApplicationName + ".");
                }
            }
            catch (AggregateException ae)
            {
                // Only the first inner exception of the flattened set is shown.
                Exception e = ae.Flatten().InnerExceptions.First();
                MessageBoxHelper.ShowGenericError("Problem retrieving updates. Check the server is available. " + e.Message);
            }
            finally
            {
                // Resets the wait cursor set in CheckForUpdatesClicked, whichever branch ran.
                this.Cursor = null;
            }
        }

    }
}
