/*
 * Runs a window for editing one backup job whose view model is both the stored field and the
 * DataContext. Child dialogs for settings, schedule and excluded patterns get the result of
 * DeepCopy, and the job is written back only when the dialog returns true, followed by Rebind.
 * Destination buttons act on the selected item of destinationList through static and instance
 * methods of the view model. Messages from the weak messenger can close the window or raise a
 * license prompt, and the registration made in the constructor is dropped in the Closed handler.
 * OK_Click runs the license, destination, source and recovery-model checks in order before setting
 * DialogResult.
 */
using CommunityToolkit.Mvvm.Messaging;
using Ookii.Dialogs.Wpf;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Views
{
    [Guid("23820E87-97C2-4AC6-826A-B68B298B908B")]
    public sealed partial class SQLBackupMasterManagerControl : Window
    {
        /// <summary>
        /// The job view model this window edits; it is also the DataContext, so bindings and
        /// handlers read and write the same instance.
        /// </summary>
        private readonly BackupJobViewModel BackupJob;

        public SQLBackupMasterManagerControl(BackupJobViewModel backupJob, bool startJobEdit)
        {
            BackupJob = backupJob;

            // InitializeComponent must run before DataContext is set and before any handler
            // touches named controls such as destinationList.
            InitializeComponent();
            DataContext = BackupJob;

            // The registration stays in place until the Closed handler calls UnregisterAll, and
            // any ViewCommandMessage sent on the default messenger reaches this window.
            WeakReferenceMessenger.Default.Register<ViewCommandMessage>(this, OnViewCommandReceived);

            // With startJobEdit true, StartJobEdit runs only after the bindings and the message
            // registration are in place.
            if (startJobEdit)
                BackupJob.StartJobEdit();
        }

        private void OnViewCommandReceived(object recipient, ViewCommandMessage msg)
        {
            // Only two command names are handled, and any other name is ignored.
            switch (msg.CommandName)
            {
                case "CloseView":
                    Close();
                    break;
                case "LicenseLimitException":
                    // A LicenseLimitException message carries the exception in Tag; when Tag is
                    // null or of another type the message is dropped without a prompt.
                    var ex = msg.Tag as SQLBackupMaster.Common.Licensing.LicenseException;
                    if (ex == null) return;
                    // The license dialog opens only when ShowLicenseLimit returns true; it is
                    // modal and owned by this window.
                    if (MessageBoxHelper.ShowLicenseLimit(this, ex.Message, true))
                        new LicenseDialog {Owner = this}.ShowDialog();
                    break;
            }
        }

        /// <summary>
        /// Returns false, after showing a warning, only when this job is enabled with scheduled
        /// full backups, the license is below Professional and the other enabled full-backup jobs
        /// already reach the limit. Example: with a limit of 1 and one other enabled full-backup
        /// job, scheduledCount is 1 and 1 &gt;= 1, so saving is refused. In every other case it
        /// returns true without any query.
        /// </summary>
        private bool ValidateHasEnoughAvailableBackupSlots()
        {
            if (BackupJob.BackupSchedule.FullBackupsEnabled && BackupJob.Enabled &&
                AppHost.GetInstance().LicenseType < LicenseType.Professional)
            {
                // The job being edited is excluded by ID so that its stored copy is not counted
                // against itself.
                var scheduledCount = ServiceManager.Instance.GetBackupJobs()
                    .Count(j => j.Enabled && j.BackupSchedule.FullBackupsEnabled && j.ID != BackupJob.ID);

                // The limit and the warning text both come from the current license type, so the
                // count and the message describe the same limit.
                var jobLimit = SQLBackupMaster.Common.Licensing.LicenseManager.GetMaxScheduledBackupCount(AppHost.GetInstance().LicenseType);
                if (scheduledCount >= jobLimit)
                {
                    var warn = SQLBackupMaster.Common.Licensing.LicenseManager.GetScheduledJobLimitString(AppHost.GetInstance().LicenseType, jobLimit);
                    MessageBoxHelper.ShowLicenseLimit(this, warn, false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets each non-system database in the list to the FULL recovery model, with one call per
        /// database and system databases skipped. The first call that throws ends the loop and
        /// shows the error, and databases handled before it are not rolled back.
        /// </summary>
        private void SetRecoveryModelToFullForAvailable(IEnumerable<AvailableDatabaseViewModel> availableDatabases)
        {
            // dbAltered records whether at least one call returned, and successfulCompletion
            // whether the loop ended without an exception; the finally block needs both.
            var dbAltered = false;
            var successfulCompletion = false;

            try
            {
                //Set the recovery model to FULL for all avail dbs
                foreach (var s in availableDatabases)
                {
                    if (SQLServerHelper.IsSystemDatabase(s.Name))
                        continue;

                    // Uses the connection string with the UI timeout, the same one used by the
                    // other server checks in this window.
                    SQLServerHelper.SetDatabaseRecoveryModel(BackupJob.ConnectionStringWithUiTimeout, s.Name,
                        GlobalStrings.RecoveryModelFull);
                    dbAltered = true;
                }

                successfulCompletion = true;
            }
            catch (Exception sqlex)
            {
                MessageBoxHelper.ShowGenericError($"SQL Server Error: {sqlex.Message}", false);
            }
            finally
            {
                //if any db was altered then mark the backup job as having a critical change
                if (dbAltered)
                {
                    // The critical-change time is stamped whenever at least one call returned,
                    // even if a later database failed.
                    BackupJob.BackupJob.LastCriticalJobChange = DateTime.Now;

                    // The success note appears only when every database was processed. After a
                    // failure only the error is shown, and an empty or all-system list shows no
                    // message at all.
                    if (successfulCompletion)
                    {
                        MessageBoxHelper.ShowGenericInfo(
                            "The recovery model was set to FULL for all the available databases.", false);
                    }
                }
            }
        }

        private void AddDestination_Click(object sender, RoutedEventArgs e)
        {
            // The new destination goes after the selected one, or last when none is selected, so a
            // job without destinations can get its first.
            var backupOption = destinationList.SelectedItem as BackupDestinationViewModel;
            {
                // backupOption was read before the dialog opens, so it reflects the selection at
                // the moment of the click.
                using (var dlg = new TaskDialog())
                {
                    dlg.Width = 250;
                    dlg.CenterParent = true;
                    dlg.WindowTitle = "SQL Server Backup Master";
                    dlg.MainInstruction = "Existing Backup Files";
                    dlg.Content = "Do you want to enumerate existing backup files in the backup destination?\r\n\r\n" +
                                  @"Backup files already existing in the backup destination cannot contribute to the catalog unless the information about the backups is recorded in backup history. You can opt to scan the backup folder and insert existing backup file information to backup history, thus updating your catalog.";
                    dlg.Footer = "This operation is optional. If your backup destination is large, this operation may take a while.";
                    dlg.EnableHyperlinks = true;
                    dlg.FooterIcon = TaskDialogIcon.Information;
                    dlg.MainIcon = TaskDialogIcon.Warning;

                    var yesButton = new TaskDialogButton(ButtonType.Yes);
                    dlg.Buttons.Add(yesButton);
                    dlg.Buttons.Add(new TaskDialogButton(ButtonType.No));

                    // Only the HelpMe link opens a help topic; any other href throws
                    // ArgumentOutOfRangeException from inside the handler.
                    dlg.HyperlinkClicked += (x, y) =>
                    {
                        if (y.Href == "HelpMe")
                        {
                            HelpHelper.ShowTopic("backup_history_browser");
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                    };

                    // The returned button is compared by reference with the yesButton instance, so
                    // No or closing the dialog adds nothing.
                    if (dlg.ShowDialog(this) == yesButton)
                    {
                        BackupJob.AddBackupOption(backupOption);
                    }
                }
            }
        }

        /// <summary>
        /// Marks every item in the list as allowed through the static SetAllowedState; the cast
        /// throws if an item is not a BackupDestinationViewModel.
        /// </summary>
        private void AddAllBackupDestinations_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            foreach (var backupDestination in destinationList.Items)
                BackupJobViewModel.SetAllowedState((BackupDestinationViewModel) backupDestination, true);
        }

        /// <summary>
        /// Same loop as the add-all handler but with false, so every destination is marked not
        /// allowed.
        /// </summary>
        private void RemoveAllBackupDestinations_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            foreach (var backupDestination in destinationList.Items)
                BackupJobViewModel.SetAllowedState((BackupDestinationViewModel) backupDestination, false);
        }

        private void AddBackupDestination_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on the selected destination; with no selection the click does nothing.
            var option = destinationList.SelectedItem as BackupDestinationViewModel;
            if (option != null)
                BackupJobViewModel.SetAllowedState(option, true);
        }

        private void RemoveBackupDestination_Click(object sender, RoutedEventArgs e)
        {
            var option = destinationList.SelectedItem as BackupDestinationViewModel;
            if (option != null)
                BackupJobViewModel.SetAllowedState(option, false);
        }

        private void MoveUpBackupDestination_Click(object sender, RoutedEventArgs e)
        {
            var option = destinationList.SelectedItem as BackupDestinationViewModel;
            if (option != null)
            {
                // Scrolls to the current SelectedIndex after the move so the selected row stays in
                // view.
                BackupJob.MoveUpBackupOrder(option);
                destinationList.ScrollIntoView(destinationList.SelectedIndex);
            }
        }

        private void MoveDownBackupDestination_Click(object sender, RoutedEventArgs e)
        {
            var option = destinationList.SelectedItem as BackupDestinationViewModel;
            if (option != null)
            {
                // Mirror of the move-up handler, moving the item one place the other way.
                BackupJob.MoveDownBackupOrder(option);
                destinationList.ScrollIntoView(destinationList.SelectedIndex);
            }
        }

        private void AvailableBackupDestinations_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            // The handler is attached to list items, and double-clicks from items of any other
            // list are ignored.
            if (!Equals(((RadListBoxItem) sender).ParentSelector, destinationList))
                return;

            var option = destinationList.SelectedItem as BackupDestinationViewModel;
            // The double-click takes the same configuration path as the per-row configure button,
            // passing the underlying job and this window as owner.
            if (option != null)
                BackupJobViewModel.SplitButtonItemDoubleClicked(BackupJob.BackupJob, option, this);
        }

        private void ConfigureBackupDestination_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a row of the list, so the owning item is found from the
            // button and its Content gives the destination. This works for that row even when it
            // is not the selected one.
            RadListBoxItem parentListBoxItem =
                destinationList.ContainerFromElement((RadButton) sender) as RadListBoxItem;
            if (parentListBoxItem != null)
            {
                var option = parentListBoxItem.Content as BackupDestinationViewModel;
                if (option != null)
                    BackupJobViewModel.SplitButtonItemDoubleClicked(BackupJob.BackupJob, option, this);
            }
        }

        private void EditBackupAdvancedOptions_Click(object sender, RoutedEventArgs e)
        {
            // Any active impersonation is ended first, and the handler stops if that fails.
            if (!BackupJob.TryEndWindowsIdentityImpersonation(this))
                return;

            // The account check runs only for Windows authentication without impersonation; in
            // every other case the click does nothing further.
            if (BackupJob.BackupJob.Source.UseWindowsAuth && !BackupJob.BackupJobSettings.UseImpersonation)
            {
                try
                {
                    bool? IsSvcAcctSharedSysAdmin;
                    bool isCurUserSharedSysAdmin;
                    using (new WaitCursor())
                    {
                        var serviceAccount = BackupJob.ServiceIdentity;
                        // When the service account is unknown, IsSvcAcctSharedSysAdmin stays null,
                        // the dialog below is skipped and nothing opens.
                        IsSvcAcctSharedSysAdmin = serviceAccount == GlobalStrings.Unknown
                            ? (bool?) null // unknown. the service is not around
                            : SQLServerHelper.IsUserSysAdminRoleMember(BackupJob.ConnectionStringWithUiTimeout,
                                serviceAccount);

                        var userAccount = GlobalStrings.SafeCurrentWindowsIdentity;
                        // The current user counts as sysadmin without a second query when the
                        // names match ignoring case and the service account was already found to
                        // be sysadmin. Otherwise the server is asked about the user, which also
                        // happens when the service check was skipped as unknown.
                        isCurUserSharedSysAdmin =
                            IsSvcAcctSharedSysAdmin == true && serviceAccount.Equals(userAccount, StringComparison.OrdinalIgnoreCase) ||
                            SQLServerHelper.IsUserSysAdminRoleMember(BackupJob.ConnectionStringWithUiTimeout, userAccount);
                    }

                    // The dialog appears only when the service account is known and lacks
                    // sysadmin, and its text depends on whether the current user has sysadmin.
                    if (IsSvcAcctSharedSysAdmin == false)
                    {
                        using (var dlg = new TaskDialog())
                        {
                            dlg.Width = 250;
                            dlg.CenterParent = true;
                            dlg.WindowTitle = "SQL Server Backup Master";
                            dlg.MainInstruction = "User Access";
                            dlg.Content = !isCurUserSharedSysAdmin
                                ? "The backup job setup requires SQL Server Backup Master service's user account for accessing SQL Server. \r\n\r\nOptionally, you can opt to use your current Windows identity (account) as an alternate user account to access SQL Server. If you select any alternate user account, the service's account will no longer be used to check out available SQL Server instances, databases and the status of the database as well as executing the backup/restore process."
                                : "The backup job setup requires the service's Windows account to display available SQL Server instances, databases, and status of the database, and execute the backup/restore process. \r\n\r\nThe service's user account does not have the required sysadmin role/permissions to SQL Server. Since you are logged in using Windows credentials that have administrative permissions to SQL Server, you can use your current Windows identity (account) as an alternate user account to access SQL Server. If you select any alternate user account, the service's account will no longer be used.";
                            // The footer's HelpMe link is the one the handler below maps to the
                            // windows_identity topic.
                            dlg.Footer =
                                "Backup jobs failing to run on schedule? <a href=\"HelpMe\">Alternate Account</a>";
                            dlg.EnableHyperlinks = true;
                            dlg.FooterIcon = TaskDialogIcon.Information;
                            dlg.MainIcon = TaskDialogIcon.Warning;

                            var yesButton = new TaskDialogButton(ButtonType.Yes);
                            dlg.Buttons.Add(yesButton);
                            dlg.Buttons.Add(new TaskDialogButton(ButtonType.No));

                            dlg.HyperlinkClicked += (x, y) =>
                            {
                                if (y.Href == "HelpMe")
                                {
                                    HelpHelper.ShowTopic("windows_identity");
                                }
                                else
                                {
                                    throw new ArgumentOutOfRangeException();
                                }
                            };

                            var dlgRes = dlg.ShowDialog(this);
                            // Yes opens the job settings on the Windows account tab; No leaves the
                            // job unchanged.
                            if (dlgRes == yesButton)
                                EditBackupAdvancedOptions(JobSettingsWindow.SettingsTab.WindowsAccount);
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // SQL errors from the role checks are shown to the user; any other exception
                    // ends the handler without a message.
                    MessageBoxHelper.ShowGenericError(ex.Message, false);
                }
                catch (Exception)
                {
                }
            }
        }

        private void EditBackupAdvancedOptions(JobSettingsWindow.SettingsTab specialTabToSelect)
        {
            // The dialog edits the value returned by DeepCopy, and BackupJobSettings is reassigned
            // only when ShowDialog returns true, so a cancelled dialog leaves it as it was.
            var clone = BackupJob.BackupJobSettings.DeepCopy();
            //Apply the changes to the clone to cancel changes
            var advancedOption = new JobSettingsWindow(clone, specialTabToSelect, true) {Owner = this};
            DialogHelper.CentralizeWindowAndCheckScreenBounds(advancedOption);
            var result = advancedOption.ShowDialog();
            if (result == true)
            {
                // When the dialog's global option is checked, the edited settings also become the
                // default settings and are applied.
                if (advancedOption.IsGlobalSettingsChecked())
                {
                    try
                    {
                        AppHost.GetInstance().GetSettings().DefaultBackupJobSettings = clone.DeepCopy();
                        // A failure while saving or applying the defaults shows an error but does
                        // not stop the job's own settings from being updated below.
                        AppHost.GetInstance().ApplySettings();
                    }
                    catch (Exception ex)
                    {
                        MessageBoxHelper.ShowGenericError("AppSettings: " + ex.GetFullMessage(), false);
                    }
                }

                BackupJob.BackupJobSettings = clone.DeepCopy();

                // Rebind follows every write-back in this window, after settings, schedule and
                // exclusion changes alike.
                BackupJob.Rebind();
            }
        }

        private void EditWindowsAccount_Click(object sender, RoutedEventArgs e)
        {
            EditBackupAdvancedOptions(JobSettingsWindow.SettingsTab.WindowsAccount);
        }

        private void EditBackupSchedule_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same edit-a-copy pattern as the settings editor, so the schedule is
            // replaced only on a true result.
            var clone = BackupJob.BackupSchedule.DeepCopy();
            var scheduleControl = new ScheduleEditorWindow(clone) {Owner = this};
            var result = scheduleControl.ShowDialog();
            if (result == true)
            {
                BackupJob.BackupSchedule = clone.DeepCopy();
                BackupJob.Rebind();
            }
        }

        private void SQLBackupMasterManagerControlWPF_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window cancels a database enumeration still in progress; closing itself
            // is never blocked here.
            if (BackupJob.EnumeratingDatabases)
                BackupJob.CancelDatabaseEnumeration();
        }

        private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("manage_backup_configuration");
        }

        private void ToggleEnabled_Click(object sender, RoutedEventArgs e)
        {
            // Only flips the flag on the view model; the license and destination checks that
            // depend on it run later in OK_Click.
            BackupJob.Enabled = !BackupJob.Enabled;
        }

        private void PreviewMouseDoubleClick_BlockCheckboxToggle(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview double-click handled keeps it from reaching the checkbox
            // beneath.
            e.Handled = true;
        }

        private void SQLBackupMasterManagerControlWPF_Closed(object sender, EventArgs e)
        {
            // Pairs with the registration in the constructor, so no further messages are delivered
            // to the closed window.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        private void WindowsAccountHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("windows_identity");
        }

        private void BackupDestinations_Help_CicrleButon_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("backup_destination_configuration");
        }

        private void HelpOnBackupJobProgress_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("manage_backup_configuration");
        }

        private void NotificationSettings_Click(object sender, RoutedEventArgs e)
        {
            EditBackupAdvancedOptions(JobSettingsWindow.SettingsTab.Notifications);
        }

        private void ExcludeDatabases_Click(object sender, RoutedEventArgs e)
        {
            // On a true result the edited patterns become the source's exclusion list, and
            // DoExcludeDatabases applies them before Rebind.
            var clone = BackupJob.BackupJob.Source.ExcludedDbPatterns.DeepCopy();
            var control = new ExcludedPatternsWindow(clone);
            control.Owner = this;
            var dlgRes = control.ShowDialog();
            if (dlgRes != true) return;

            // The new list is taken from control.Items, not from the clone passed to the window.
            BackupJob.BackupJob.Source.ExcludedDbPatterns = control.Items.ToList().DeepCopy();
            BackupJob.DoExcludeDatabases();
            BackupJob.Rebind();
        }

        private void AddAllAvailableDatabases_Click(object sender, RoutedEventArgs e)
        {
            // After adding, the destination list is scrolled to its first row when it has any.
            BackupJob.AddAllAvailableDatabases(this);
            if (destinationList.Items.Count > 0)
                destinationList.ScrollIntoView(0);
        }

        /// <summary>
        /// Each failing check returns with the window still open. The order is license slots, then,
        /// for enabled jobs only, an enabled destination, a defined source with a selection, and
        /// the recovery model for log backups. A disabled job passes every check.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateHasEnoughAvailableBackupSlots()) return;

            if (BackupJob.Enabled)
            {
                // At least one destination must have IsEnabled set; having destinations that are
                // all disabled fails just like having none.
                if (!BackupJob.BackupDestinations.Any(backupDest => backupDest.IsEnabled))
                {
                    MessageBoxHelper.ShowGenericError(
                        "There are no enabled backup destinations configured for this Backup Job. At least one backup destination must be enabled for the job to run and back up your database.",
                        false);
                    return;
                }

                // Passes when the source is defined and either at least one database is selected
                // or the all-user-databases option is on. Example: zero selected with the option
                // on passes, and zero selected with it off fails.
                if (!BackupJob.IsBackupSourceDefined ||
                    BackupJob != null && BackupJob.SelectedAvailableDatabaseCount == 0 &&
                    !BackupJob.BackupAllNonSystemDBs)
                {
                    MessageBoxHelper.ShowGenericError(
                        "Must select at least one database in the Backup Source section or enable 'Backup all user (non-System) Databases'. At least one database must be selected for the job to run.",
                        false);
                    return;
                }


                // The recovery-model check applies only when transaction log backups are
                // scheduled, and any exception inside it is ignored so that the save can go on.
                if (BackupJob.BackupSchedule.TransLogBackupsEnabled)
                {
                    try
                    {
                        // Collects the selected, not excluded, non-system databases whose recovery
                        // model reads SIMPLE, with one server query for each candidate while the
                        // list is built.
                        var noLogBackupDbList = BackupJob.AvailableDatabases.Where(it => it.Selected && !it.Excluded &&
                                                                                         !SQLServerHelper.IsSystemDatabase(
                                                                                             it.Name) &&
                                                                                         SQLServerHelper
                                                                                             .GetDatabaseRecoveryModel(
                                                                                                 BackupJob
                                                                                                     .ConnectionStringWithUiTimeout,
                                                                                                 it.Name)
                                                                                             .Equals(
                                                                                                 GlobalStrings
                                                                                                     .RecoveryModelSimple,
                                                                                                 StringComparison
                                                                                                     .OrdinalIgnoreCase))
                            .ToList();

                        // With no SIMPLE databases found, no dialog is shown and the save goes on.
                        if (ListHelpers.HasItems(noLogBackupDbList))
                        {
                            var message = string.Join("\r\n      ",
                                noLogBackupDbList.Select(dbInfo => dbInfo.Name));
                            var content = "The following user databases are configured for Transaction Log backup but use the SIMPLE recovery model:\r\n\r\n      " +
                                          message + "\r\n\r\n" +
                                          "Transaction log backups cannot be performed unless the recovery model is FULL or BULK LOGGED. Please select an option below.";
                            // More than ten names gives a count-only message, so 11 databases
                            // appear as "11 user databases ..." instead of a long list; ten or
                            // fewer are listed one per line.
                            if (noLogBackupDbList.Count > 10)
                            {
                                content =
                                    $"{noLogBackupDbList.Count} user databases are configured for Transaction Log backup but use the SIMPLE recovery model.\r\n\r\n" +
                                    "Transaction log backups cannot be performed unless the recovery model is FULL or BULK LOGGED. Please select an option below.";
                            }

                            using (var dlg = new TaskDialog())
                            {
                                dlg.Width = 250;
                                dlg.CenterParent = true;
                                dlg.WindowTitle = "SQL Server Backup Master";
                                dlg.MainInstruction = "Invalid Recovery Model Detected for Transaction Log Backups";
                                dlg.Footer = "This message indicates potential issues with your backup configuration.";
                                dlg.Content = content;
                                dlg.EnableHyperlinks = true;
                                dlg.FooterIcon = TaskDialogIcon.Information;
                                dlg.MainIcon = TaskDialogIcon.Warning;
                                dlg.ButtonStyle = TaskDialogButtonStyle.CommandLinks;

                                var continueButton = new TaskDialogButton(ButtonType.Ok);
                                var jobSettingsButton = new TaskDialogButton("Alert Settings");
                                var acceptAndContinueButton = new TaskDialogButton("Accept and Continue");
                                var cancelButton = new TaskDialogButton(ButtonType.Cancel);
                                dlg.Buttons.Add(jobSettingsButton);
                                dlg.Buttons.Add(acceptAndContinueButton);
                                dlg.Buttons.Add(continueButton);
                                dlg.Buttons.Add(cancelButton);

                                dlg.HyperlinkClicked += (x, y) =>
                                {
                                    if (y.Href == "HelpMe")
                                    {
                                        HelpHelper.ShowTopic("BackupSimple");
                                    }
                                    else
                                    {
                                        throw new ArgumentOutOfRangeException();
                                    }
                                };

                                // Alert Settings opens the General tab and returns without
                                // closing. Accept and Continue switches the listed databases to
                                // FULL and then closes, and OK closes with no change. Cancel, or
                                // dismissing the dialog, returns.
                                var dlgRes = dlg.ShowDialog(this);
                                if (dlgRes == jobSettingsButton)
                                {
                                    EditBackupAdvancedOptions(JobSettingsWindow.SettingsTab.General);
                                    return;
                                }

                                if (dlgRes == acceptAndContinueButton)
                                {
                                    // Closing still follows if setting a recovery model fails,
                                    // because that method shows its own error and does not throw.
                                    SetRecoveryModelToFullForAvailable(noLogBackupDbList);
                                }
                                else if (dlgRes != continueButton)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //Ignore exceptions if this check does not succeed
                    }
                }
            }

            // Setting DialogResult on a window not opened with ShowDialog throws in WPF, so the
            // assignment runs through LanguageUtils.IgnoreErrors.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }
    }
}
