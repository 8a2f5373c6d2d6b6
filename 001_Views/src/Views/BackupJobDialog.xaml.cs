/*
 * Code-behind for a WPF window that edits one backup job through a BackupJobViewModel supplied by
 * the caller. Buttons and context-menu entries hand destination work to the view model: adding,
 * removing, enabling, reordering and editing. The schedule, job settings and excluded-database
 * patterns are edited in child dialogs on deep copies, which are written back and committed only
 * when the child dialog returns true. Finish runs a chain of gates before setting DialogResult:
 * the license job limit, an enabled destination, a database selection, and for transaction log
 * backups a recovery model check against SQL Server using the view model's connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ServiceClient = SQLBackupMaster.ServiceClient.ServiceClient;
using MessageBoxHelper = SQLBackupMaster.Common.Utility.MessageBoxHelper;
using MessageBox = System.Windows.MessageBox;
using WaitCursor = SQLBackupMaster.Common.Utility.WaitCursor;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.ViewModels;
using SQLBackupMaster.Data;
using SQLBackupMaster.Common.Utility;
using System.ComponentModel;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Data.Utility;
using System.Data.SqlClient;

namespace Views
{
    [System.Runtime.InteropServices.Guid("23820E87-97C2-4AC6-826A-B68B298B908B")]
    public sealed partial class BackupJobDialog : Window
    {
        /// <summary>
        /// The caller's view model, edited in place: every handler here changes it directly, and
        /// the dialog never works on its own copy of the job.
        /// </summary>
        private readonly BackupJobViewModel _viewModel;

        /// <summary>
        /// When the flag is true, loading of the server's database list starts here, before the
        /// window is shown. Otherwise the list is left as the view model already has it.
        /// </summary>
        public BackupJobDialog(BackupJobViewModel viewModel, bool startRefreshingAvailableDatabases)
        {
            InitializeComponent();
            _viewModel = viewModel;

            if (startRefreshingAvailableDatabases)
                _viewModel.RefreshAvailableDatabases();
        }

        /// <summary>
        /// DataContext is assigned on Loaded rather than in the constructor, so bindings attach
        /// only once the window's visual tree exists.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DataContext = _viewModel;
        }

        /// <summary>
        /// If the database list is still being enumerated when the window closes, that work is
        /// cancelled so it does not outlive the dialog.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_viewModel.EnumeratingDatabases)
                _viewModel.CancelDatabaseOperations();
        }

        /// <summary>
        /// Returns false and shows the license message only when this job would be an enabled,
        /// full-backup job under a license below Professional while the limit is already reached.
        /// In every other case it returns true without contacting the service.
        /// </summary>
        private bool CheckJobLimit()
        {
            if (_viewModel.BackupSchedule.FullBackupsEnabled && _viewModel.Enabled)
            {
                if (AppContext.GetInstance().LicenseType < LicenseType.Professional)
                {
                    // The current job is excluded by ID, so re-saving a job that already counts as
                    // active does not count it twice. Example: with max 2 and two other enabled
                    // full-backup jobs, activeJobs is 2, 2 >= 2, and the save is refused.
                    int activeJobs = ServiceManager.Instance.GetBackupJobs().Count(j => j.Enabled && j.BackupSchedule.FullBackupsEnabled && j.ID != _viewModel.ID);
                    int max = LicenseManager.GetMaxScheduledBackupCount(AppContext.GetInstance().LicenseType);
                    if (activeJobs >= max)
                    {
                        string maxMsg = LicenseManager.GetScheduledJobLimitString(AppContext.GetInstance().LicenseType, max);
                        MessageBoxHelper.ShowLicenseLimit(this, maxMsg);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each gate below either returns, which leaves the dialog open, or falls through to the
        /// final DialogResult assignment that closes it. A disabled job skips every check after the
        /// license limit.
        /// </summary>
        private void OnFinishButtonClick(object sender, RoutedEventArgs e)
        {
            if (!CheckJobLimit()) return;

            if (_viewModel.Enabled)
            {
                // An enabled job must have at least one enabled destination. Destinations that
                // exist but are all disabled also stop the save here.
                if (_viewModel.BackupDestinations.Any(b => b.IsEnabled) == false)
                {
                    MessageBoxHelper.ShowGenericError("The job does not have an enabled destination.\nYou need an enabled destination for the backups to be saved.", false);
                    return;
                }

                // Passes only when a source is defined and either some database is selected or the
                // job backs up all non-system databases. With zero selected and the flag off, the
                // user is asked to pick databases.
                if (_viewModel.IsBackupSourceDefined == false || (_viewModel.SelectedAvailableDatabaseCount == 0 && !_viewModel.BackupAllNonSystemDBs))
                {
                    MessageBoxHelper.ShowGenericError("Please specify databases that the job will back up.", false);
                    return;
                }

                if (_viewModel.BackupSchedule.TransLogBackupsEnabled)
                {
                    // If any recovery model query or the task dialog throws, the empty catch below
                    // drops the error and flow falls through to close the dialog as a normal save.
                    try
                    {
                        // Because && short-circuits, SQL Server is queried for a recovery model
                        // only for selected, non-system databases, one query per database. The
                        // result holds those whose model matches the simple model, compared
                        // case-insensitively.
                        List<AvailableDatabaseViewModel> availableDatabases = _viewModel.AvailableDatabases.Where(a => a.Selected
                                && (!SQLServerHelper.IsSystemDatabase(a.Name))
                                && SQLServerHelper.GetDatabaseRecoveryModel(_viewModel.ConnectionString, a.Name).Equals(GlobalStrings.RecoveryModelSimple, StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        if (CollectionHelper.AnyItemAtAll(availableDatabases))
                        {
                            string databaseDescription;
                            // Names are listed inline only for short lists. Example: three
                            // databases give ": <b>a, b, c</b>." while fifteen give " (15 of
                            // them).".
                            if (availableDatabases.Count <= 12)
                                databaseDescription = ": <b>" + string.Join(", ", availableDatabases.Select(x => x.Name)) + "</b>.";
                            else
                                databaseDescription = " (" + availableDatabases.Count + " of them).";

                            // The message uses the task dialog's inline markup (<i>, <b>, <BR>)
                            // for emphasis and line breaks.
                            string message = "You have selected <i>Transaction Log Backups</i> but your databases are using the simple recovery model"
                                             + databaseDescription
                                             + "<BR><br>Transaction log backups do not work properly with simple recovery model. Do you want to fix this now?";

                            // The dialog offers both common OK/Cancel buttons and two command
                            // buttons. The branches below read CommandButtonResult first and fall
                            // back to the simple result only when no command button was chosen.
                            var dialogResult = TaskDialogInterop.TaskDialog.Show(new TaskDialogInterop.TaskDialogOptions()
                                                                                 {
                                                                                         Owner = this,
                                                                                         CommonButtons = TaskDialogInterop.TaskDialogCommonButtons.OKCancel,
                                                                                         CommandButtons = new[] {"Yes", "No"},
                                                                                         Title = GlobalStrings.ApplicationName,
                                                                                         MainInstruction = "Incompatible options",
                                                                                         MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                                                                                         Content = message,
                                                                                         FooterIcon = TaskDialogInterop.VistaTaskDialogIcon.Information,
                                                                                         FooterText = "<a>Why does this happen?</a>",
                                                                                         Callback = (activeControl, notificationArgs, userObj) =>
                                                                                                    {
                                                                                                        // Only the footer's single hyperlink, with id "a",
                                                                                                        // is handled: it opens the help topic on recovery
                                                                                                        // models.
                                                                                                        if (notificationArgs.Notification == TaskDialogInterop.VistaTaskDialogNotification.HyperlinkClicked && notificationArgs.Hyperlink == "a")
                                                                                                        {
                                                                                                            HelpHelper.ShowTopic("views/backupjobs/job-options/database-recovery-model/");
                                                                                                            return true;
                                                                                                        }

                                                                                                        return false;
                                                                                                    }
                                                                                 });

                            // The two branches key on the index of the command button pressed, not
                            // on its label. Index 1 opens the General settings page and returns
                            // without saving. Index 0 switches the listed databases to Full and
                            // then saves. With no command button, OK carries on to save and
                            // anything else leaves the dialog open.
                            if (dialogResult.CommandButtonResult == 1)
                            {
                                // Uses the same copy-and-commit settings path as the job settings
                                // button, opened on the General page.
                                OpenSettingsForm(BackupJobSettingsWindow.SettingsSection.General);
                                return;
                            }
                            else if (dialogResult.CommandButtonResult == 0)
                            {
                                // After switching, execution falls through past the catch to close
                                // the dialog, so the job is saved with its transaction log
                                // schedule intact.
                                SetVitalDatabasesToFullRecoveryModel(availableDatabases);
                            }
                            else if (!dialogResult.CommandButtonResult.HasValue && dialogResult.Result != TaskDialogInterop.TaskDialogSimpleResult.Ok)
                                return;
                        }
                    }
                    catch (Exception )
                    {
                    }
                }
            }

            // Setting DialogResult to true closes the window and makes ShowDialog return true to
            // the caller. The assignment is run through LanguageUtils.IgnoreErrors.
            LanguageUtils.IgnoreErrors(() =>
                                       {
                                           DialogResult = true;
                                           return true;
                                       });
        }

        /// <summary>
        /// Switches each non-system database in the list to the Full recovery model, one SQL call
        /// per database. A failure stops the loop at that database and reports the error message.
        /// </summary>
        private void SetVitalDatabasesToFullRecoveryModel(IEnumerable<AvailableDatabaseViewModel> databases)
        {
            // anyChange records whether at least one database was altered before any failure.
            // success records whether the whole loop completed.
            bool anyChange = false;
            bool success = false;

            try
            {
                foreach (var db in databases)
                {
                    // System databases are filtered here as well as in the caller's query, so this
                    // method stays correct when called with an unfiltered list.
                    if (!SQLServerHelper.IsSystemDatabase(db.Name))
                    {
                        SQLServerHelper.SetDatabaseRecoveryModel(_viewModel.ConnectionString, db.Name, GlobalStrings.RecoveryModelFull);
                        anyChange = true;
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError("An error occurred: " + ex.Message, false);
            }
            finally
            {
                // The finally block stamps LastCriticalJobChange whenever any database changed,
                // even after a later failure, and shows the success message only if every switch
                // completed. Example: with three databases where the second throws, the first is
                // changed, an error is shown, the timestamp is set and no success message appears.
                if (anyChange)
                {
                    _viewModel.BackupJob.LastCriticalJobChange = DateTime.Now;
                    if (success)
                        MessageBoxHelper.ShowGenericInfo("Done! All selected databases were switched to the Full recovery model.", false);
                }
            }
        }

        private void OnAddButtonClick(object sender, RoutedEventArgs e)
        {
            // The view model adds the destination, passing this window as owner for any UI it
            // opens. The list then scrolls back to its first row, but only when the list has
            // items.
            this._viewModel.AddBackupDestination(this);
            if (destinationsList.Items.Count > 0)
                this.destinationsList.ScrollIntoView(0);
        }

        private void OnRemoveButtonClick(object sender, RoutedEventArgs e)
        {
            // Only the currently selected destination can be removed. With no selection the button
            // does nothing.
            var bd = this.destinationsList.SelectedItem as BackupDestinationViewModel;
            if (bd != null)
            {
                var userDialog = TaskDialogInterop.TaskDialog.Show(new TaskDialogInterop.TaskDialogOptions()
                                                                   {
                                                                           Owner = this,
                                                                           CommonButtons = TaskDialogInterop.TaskDialogCommonButtons.YesNo,
                                                                           Title = GlobalStrings.ApplicationName,
                                                                           MainInstruction = "Question",
                                                                           MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                                                                           Content = "Do you really want to remove this backup destination?",
                                                                           FooterIcon = TaskDialogInterop.VistaTaskDialogIcon.Information,
                                                                           FooterText = "<a>Learn more...</a>",
                                                                           Callback = (activeControl, notificationArgs, userObj) =>
                                                                           {
                                                                               // The footer link, with id "a", opens the help topic
                                                                               // on deleting destinations.
                                                                               if (notificationArgs.Notification == TaskDialogInterop.VistaTaskDialogNotification.HyperlinkClicked && notificationArgs.Hyperlink == "a")
                                                                               {
                                                                                   HelpHelper.ShowTopic("backup-destinations/deleting/");
                                                                                   return true;
                                                                               }

                                                                               return false;
                                                                           }
                                                                   });

                // Only an explicit Yes removes the destination. No, or closing the dialog, leaves
                // it in place.
                if (userDialog.Result == TaskDialogInterop.TaskDialogSimpleResult.Yes)
                    _viewModel.RemoveBackupDestination(bd);
            }
        }

        private void OnEnableAllClick(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // Sets the enabled state of every destination in the list, not only the selected one.
            // Each item is cast to BackupDestinationViewModel.
            foreach (var b in destinationsList.Items)
                BackupJobViewModel.EnableBackupDestination((BackupDestinationViewModel)b, true);
        }

        private void OnDisableAllClick(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // Mirror of enable-all: clears the enabled flag on every listed destination.
            foreach (var b in destinationsList.Items)
                BackupJobViewModel.EnableBackupDestination((BackupDestinationViewModel)b, false);
        }

        private void OnDestinationsContextMenuEnable(object sender, RoutedEventArgs e)
        {
            // The context-menu versions act only on the selected destination and do nothing
            // without a selection.
            var bd = destinationsList.SelectedItem as BackupDestinationViewModel;
            if (bd != null)
                BackupJobViewModel.EnableBackupDestination(bd, true);
        }

        private void OnDestinationsContextMenuDisable(object sender, RoutedEventArgs e)
        {
            var bd = destinationsList.SelectedItem as BackupDestinationViewModel;
            if (bd != null)
                BackupJobViewModel.EnableBackupDestination(bd, false);
        }

        private void OnDestinationsContextMenuIncreasePriority(object sender, RoutedEventArgs e)
        {
            var bd = this.destinationsList.SelectedItem as BackupDestinationViewModel;
            if (bd != null)
            {
                // After the view model reorders the destination, the list scrolls to the selected
                // index so the moved item stays in view.
                _viewModel.IncreaseDestinationPriority(bd);
                destinationsList.ScrollIntoView(destinationsList.SelectedIndex);
            }
        }

        private void OnDestinationsContextMenuDecreasePriority(object sender, RoutedEventArgs e)
        {
            var bd = destinationsList.SelectedItem as BackupDestinationViewModel;
            if (bd != null)
            {
                // Same as increase priority: reorder in the view model, then scroll the selection
                // back into view.
                _viewModel.DecreaseDestinationPriority(bd);
                destinationsList.ScrollIntoView(destinationsList.SelectedIndex);
            }
        }

        private void OnDestinationsContextMenuEdit(object sender, RoutedEventArgs e)
        {
            // The sender is cast to a RadListBoxItem. Items whose parent selector is not
            // destinationsList are ignored, so the handler acts only for this list.
            var item = (RadListBoxItem)sender;
            if (Equals(item.ParentSelector, destinationsList) == false)
                return;

            var bd = destinationsList.SelectedItem as BackupDestinationViewModel;
            if (bd != null)
            {
                // Editing goes through a static view model method that receives the owning job,
                // the destination and this window as owner.
                BackupJobViewModel.EditBackupDestination(_viewModel.BackupJob, bd, this);
            }
        }

        private void OnEditButtonClick(object sender, RoutedEventArgs e)
        {
            // Finds the list row that contains the clicked button, so the edit applies to that
            // row's destination even when a different row is selected.
            var item = destinationsList.ContainerFromElement((DependencyObject)sender) as RadListBoxItem;
            if (item != null)
            {
                var bd = item.Content as BackupDestinationViewModel;
                if (bd != null)
                {
                    BackupJobViewModel.EditBackupDestination(_viewModel.BackupJob, bd, this);
                }
            }
        }

        /// <summary>
        /// Runs only after the user confirms a new SQL Server choice. The sysadmin check follows
        /// only for Windows authentication without impersonation, the case where the login is the
        /// service's own account.
        /// </summary>
        private void OnBackupAccountChangeButtonClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel.ChooseSQLServer(this))
            {
                if (_viewModel.BackupJob.Source.UseWindowsAuth && !_viewModel.BackupJobSettings.UseImpersonation)
                {
                    try
                    {
                        // Nullable on purpose: null means the service identity is unknown, so
                        // membership could not be checked.
                        bool? isUserSysAdmin;
                        // The wait cursor stays up only while the identity is read and SQL Server
                        // is queried, and is restored before any dialog appears.
                        using (new WaitCursor())
                        {
                            string identity = _viewModel.ServiceIdentity;
                            if (identity != GlobalStrings.Unknown)
                                isUserSysAdmin = SQLServerHelper.IsUserSysAdmin(_viewModel.ConnectionString, identity);
                            else
                                isUserSysAdmin = null;
                        }

                        // Both false and null lead to the prompt, so an unknown service identity
                        // is treated like a non-sysadmin one.
                        if (isUserSysAdmin != true)
                        {
                            var dialogResult = TaskDialogInterop.TaskDialog.Show(new TaskDialogInterop.TaskDialogOptions()
                                                                                 {
                                                                                         Owner = this,
                                                                                         CommonButtons = TaskDialogInterop.TaskDialogCommonButtons.YesNo,
                                                                                         Title = GlobalStrings.ApplicationName,
                                                                                         MainInstruction = "Confirmation",
                                                                                         MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                                                                                         Content = "SQL Server does not believe that the service account has proper access rights to back up all the selected databases.<br><br>Would you like to configure how SQLBackupMaster logs into SQL Server?",
                                                                                         FooterIcon = TaskDialogInterop.VistaTaskDialogIcon.Information,
                                                                                         FooterText = "<a>I don't know what these are. Can you explain?</a>",
                                                                                         Callback = (activeControl, notificationArgs, userObj) =>
                                                                                                    {
                                                                                                        // The footer link, with id "a", opens the
                                                                                                        // troubleshooting topic on service account access
                                                                                                        // rights.
                                                                                                        if (notificationArgs.Notification == TaskDialogInterop.VistaTaskDialogNotification.HyperlinkClicked && notificationArgs.Hyperlink == "a")
                                                                                                        {
                                                                                                            HelpHelper.ShowTopic("troubleshooting/the-service-account-doesn-t-seem-to-have-access-rights/");
                                                                                                            return true;
                                                                                                        }

                                                                                                        return false;
                                                                                                    }
                                                                                 });

                            // Yes opens the job settings on the Windows account page. No leaves
                            // the chosen server as it is.
                            if (dialogResult.Result == TaskDialogInterop.TaskDialogSimpleResult.Yes)
                                OpenSettingsForm(BackupJobSettingsWindow.SettingsSection.WindowsAccount);
                        }
                    }
                    catch (SqlException ex)
                    {
                        // SQL errors from the sysadmin query are shown to the user. Any other
                        // exception is dropped by the next catch, and the server choice stands.
                        MessageBoxHelper.ShowGenericError(ex.Message, false);
                    }
                    catch (Exception )
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Edits happen on a deep copy, so cancelling the settings window leaves the job untouched.
        /// Changes are copied back and committed only when the window returns true.
        /// </summary>
        private void OpenSettingsForm(BackupJobSettingsWindow.SettingsSection page)
        {
            var jobSettigns = _viewModel.BackupJobSettings.DeepCopy();
            var bjsWindow = new BackupJobSettingsWindow(jobSettigns, page, true) {Owner = this};
            if (bjsWindow.ShowDialog() == true)
            {
                // When the settings window's checkbox is ticked, a separate deep copy becomes the
                // application's default job settings, and the configuration is marked dirty so it
                // will be saved.
                if (bjsWindow.IsCheckBoxChecked())
                {
                    AppContext.GetInstance().GetConfiguration().DefaultBackupJobSettings = jobSettigns.DeepCopy();
                    AppContext.GetInstance().MarkConfigurationDirty();
                }

                // The job gets its own deep copy, so the default settings and this job never share
                // one settings instance.
                _viewModel.BackupJobSettings = jobSettigns.DeepCopy();
                _viewModel.Commit();
            }
        }

        private void OnJobSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            OpenSettingsForm(BackupJobSettingsWindow.SettingsSection.General);
        }

        private void OnWindowsAccountLinkClick(object sender, RoutedEventArgs e)
        {
            OpenSettingsForm(BackupJobSettingsWindow.SettingsSection.WindowsAccount);
        }

        private void OnJobScheduleChangeButtonClick(object sender, RoutedEventArgs e)
        {
            // Follows the same deep-copy pattern as the settings: the schedule window edits a
            // copy, and only a true result replaces the job's schedule and commits.
            BackupSchedule schedule = _viewModel.BackupSchedule.DeepCopy();
            var bscWindow = new BackupScheduleWindow(schedule) {Owner = this};
            if (bscWindow.ShowDialog() == true)
            {
                _viewModel.BackupSchedule = schedule.DeepCopy();
                _viewModel.Commit();
            }
        }

        private void OnDestinationSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            // The destination settings button opens the shared job settings window on its
            // Notifications page.
            OpenSettingsForm(BackupJobSettingsWindow.SettingsSection.Notifications);
        }

        /// <summary>
        /// The command binding and the help button open the same wizards help topic.
        /// </summary>
        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("wizards/");
        }

        private void HelpButtonClick(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("wizards/");
        }

        private void OnHelpLinkClick(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("troubleshooting/the-service-account-doesn-t-seem-to-have-access-rights/");
        }

        private void OnDestinationsHelpButtonClick(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("backup-destinations/");
        }

        private void OnExcludeDatabasesButtonClick(object sender, RoutedEventArgs e)
        {
            // The exclusion dialog receives a deep copy of the patterns. On a true result its
            // items are copied again into a new list before being stored on the job's source and
            // committed.
            var editWindow = new ExcludedDatabasesDialog(_viewModel.BackupJob.Source.ExcludedDbPatterns.DeepCopy()) {Owner = this};
            if (editWindow.ShowDialog() == true)
            {
                _viewModel.BackupJob.Source.ExcludedDbPatterns = editWindow.Items.ToList().DeepCopy();
                _viewModel.Commit();
            }
        }

        private void OnToggleButtonEnableClick(object sender, RoutedEventArgs e)
        {
            // Flips the job's enabled state directly on the view model. The license and
            // destination checks for an enabled job run only at Finish.
            _viewModel.Enabled = !_viewModel.Enabled;
        }

        private void OnToggleButtonPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the double-click handled stops it from routing any further.
            e.Handled = true;
        }
    }
}
