/*
 * A WPF dialog for creating or editing one backup job, bound to a BackupJobViewModel that every
 * handler reads and updates. The Finish button runs checks in order: the licensed scheduled-job
 * limit, then at least one enabled destination, then a defined source with databases chosen, then
 * (when transaction log backups are on) a recovery-model check on the selected databases.
 * DialogResult is set only if these checks pass. The destination-list handlers hand their work to
 * the view model. Settings, schedule and excluded-database edits work on deep copies in modal
 * child windows and are copied back only when the child returns true.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster.Common.Configuration;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace App.Desktop
{
    [Guid("23820E87-97C2-4AC6-826A-B68B298B908B")]
    public sealed partial class BackupJobWindow : Window
    {
        /// <summary>
        /// The single view model behind the XAML bindings and all handlers; it is readonly, so it
        /// is never replaced after construction, though its properties are.
        /// </summary>
        private readonly BackupJobViewModel m_backupJob;

        /// <summary>
        /// InitializeComponent runs first so the named controls exist. Only a true firstLoad starts
        /// a refresh of the database list; otherwise the list the view model already holds is
        /// reused.
        /// </summary>
        public BackupJobWindow(BackupJobViewModel backupJob, bool firstLoad)
        {
            InitializeComponent();
            m_backupJob = backupJob;
            if (firstLoad)
            {
                m_backupJob.RefreshAvailableDatabases();
            }
        }

        /// <summary>
        /// Until this runs the bindings have no source, so the view model is attached only once the
        /// host has loaded.
        /// </summary>
        private void BackupJobHost_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = m_backupJob;
        }

        /// <summary>
        /// Returns true at once unless the job is enabled, schedules full backups and the license
        /// type ranks below ScheduledBackup. Otherwise it counts the other enabled jobs that
        /// schedule full backups. Example: with a maximum of 2 and two such jobs, 2 &gt;= 2, so the
        /// message is shown and false is returned.
        /// </summary>
        private bool CheckScheduledJobLimit()
        {
            if (m_backupJob.BackupSchedule.FullBackupsEnabled && m_backupJob.Enabled)
            {
                if (AppContext.ii().LicenseType < LicensedFeatures.ScheduledBackup)
                {
                    // Jobs with this job's ID are excluded, so saving an existing job again does
                    // not count its stored copy against the limit. The job list is fetched fresh
                    // from ServiceManager on each call.
                    int backupJobCount = ServiceManager.Instance.GetBackupJobs().Count(backupJob =>
                        backupJob.Enabled && backupJob.BackupSchedule.FullBackupsEnabled && backupJob.ID != m_backupJob.ID);
                    int maxScheduledBackupCount = LicenseManager.GetMaxScheduledBackupCount(AppContext.ii().LicenseType);
                    if (backupJobCount >= maxScheduledBackupCount)
                    {
                        string message = LicenseManager.GetScheduledJobLimitString(AppContext.ii().LicenseType,
                            maxScheduledBackupCount);
                        MessageBoxHelper.ShowLicenseLimit(this, message);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Because CheckScheduledJobLimit passes disabled jobs, a disabled job skips every check
        /// and closes straight away. Each failed check shows a message and returns, which leaves
        /// the window open.
        /// </summary>
        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckScheduledJobLimit())
            {
                return;
            }
            if (m_backupJob.Enabled)
            {
                if (!m_backupJob.BackupDestinations.Any(destination => destination.IsEnabled))
                {
                    MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070369903), false);
                    return;
                }
                // The source must be defined and either some databases selected or the
                // all-non-system flag set. Example: zero selected with the flag set passes, while
                // zero selected without it fails.
                if (!m_backupJob.IsBackupSourceDefined ||
                   ((m_backupJob.SelectedAvailableDatabaseCount == 0) && !m_backupJob.BackupAllNonSystemDBs))
                {
                    MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070370292), false);
                    return;
                }

                if (m_backupJob.BackupSchedule.TransLogBackupsEnabled)
                {
                    // The try covers the recovery-model query, the dialog and the follow-up
                    // actions. Any exception from them skips the remaining prompt and goes on to
                    // set DialogResult.
                    try
                    {
                        // This queries the server once for each selected non-system database and
                        // keeps those whose model matches the gv value, compared
                        // case-insensitively. ToList runs the queries once, and the list is then
                        // reused for the count, the message and the change.
                        var affectedDatabases =
                            m_backupJob.AvailableDatabases.Where(database => database.Selected &&
                                !SQLServerHelper.IsSystemDatabase(database.Name) &&
                                SQLServerHelper.GetDatabaseRecoveryModel(m_backupJob.ConnectionString, database.Name)
                                    .Equals(ResourceStrings.gv(1070367984), StringComparison.OrdinalIgnoreCase)).ToList();

                        // The warning is built only when p.dw returns true for this list.
                        if (p.dw(affectedDatabases))
                        {
                            string message;
                            // Up to 12 databases are named in a joined list; from 13 on only the
                            // count is formatted into the text. Example: 3 databases are listed by
                            // name, while 20 gives a message carrying the number 20.
                            if (affectedDatabases.Count <= 12)
                            {
                                var csv = string.Join(ResourceStrings.gv(1070370163), affectedDatabases.Select(database => database.Name));
                                message = ResourceStrings.gv(1070370168) + csv + ResourceStrings.gv(1070370551);
                            }
                            else
                            {
                                message = string.Format(ResourceStrings.gv(1070370450), affectedDatabases.Count) + ResourceStrings.gv(1070370317);
                            }

                            // Besides OK and Cancel, the dialog has two command buttons whose
                            // zero-based index comes back in CommandButtonResult. Footer hyperlink
                            // clicks go to OnBackupHelpLink.
                            var result = TaskDialogInterop.TaskDialog.Show(new TaskDialogInterop.TaskDialogOptions
                            {
                                Owner = this,
                                CommonButtons = TaskDialogInterop.TaskDialogCommonButtons.OKCancel,
                                CommandButtons = new[] {ResourceStrings.gv(1070370733), ResourceStrings.gv(1070370718)},
                                Title = ResourceStrings.gv(1070380777),
                                MainInstruction = ResourceStrings.gv(1070370626),
                                MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                                Content = message,
                                FooterIcon = TaskDialogInterop.VistaTaskDialogIcon.Information,
                                FooterText = ResourceStrings.gv(1070370598),
                                Callback = OnBackupHelpLink,
                            });

                            // Index 0 opens the General settings tab and returns without closing.
                            // Index 1 changes the databases' models and then falls through to
                            // close. Any other index also falls through. Without a command button,
                            // only OK goes on; anything else returns.
                            if (result.CommandButtonResult.HasValue)
                            {
                                switch (result.CommandButtonResult)
                                {
                                    case 0:
                                        EditBackupSettings(JobSettingsWindow.SettingsTab.General);
                                        return;
                                    case 1:
                                        ChangeLogModelToBulk(affectedDatabases);
                                        break;
                                }
                            }
                            else if (result.Result != TaskDialogInterop.TaskDialogSimpleResult.Ok)
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //ignore errors - no impact on validation
                    }
                }
            }
            // In WPF, setting DialogResult closes a window opened with ShowDialog and throws
            // InvalidOperationException otherwise. The assignment is passed to
            // LanguageUtils.IgnoreErrors along with default(bool?).
            LanguageUtils.IgnoreErrors(() => DialogResult = true, default(bool?));
        }

        /// <summary>
        /// Sets the gv value as the recovery model on each non-system database in turn.
        /// atLeastOneChanged tracks partial progress, so the finally block still stamps the job
        /// when a later database fails. The success info appears only when the loop finished
        /// without an exception. An empty list changes nothing, stamps nothing and shows nothing.
        /// </summary>
        private void ChangeLogModelToBulk(IEnumerable<AvailableDatabaseViewModel> affectedDatabases)
        {
            var atLeastOneChanged = false;
            var success = false;
            try
            {
                foreach (var database in affectedDatabases)
                {
                    if (!SQLServerHelper.IsSystemDatabase(database.Name))
                    {
                        SQLServerHelper.SetDatabaseRecoveryModel(m_backupJob.ConnectionString, database.Name,
                            ResourceStrings.gv(1070369006));

                        atLeastOneChanged = true;
                    }
                }
                success = true;
            }
            catch (Exception ex)
            {
                // The exception stops the loop. Databases already changed stay changed, and the
                // message carries ex.Message.
                MessageBoxHelper.ShowGenericError(ResourceStrings.gv(1070369013) + ex.Message, false);
            }
            finally
            {
                if (atLeastOneChanged)
                {
                    // Uses local time. It is set even when success is false, as long as some
                    // database was changed before the failure.
                    m_backupJob.BackupJob.LastCriticalJobChange = DateTime.Now;
                    if (success)
                    {
                        MessageBoxHelper.ShowGenericInfo(ResourceStrings.gv(1070368958), false);
                    }
                }
            }
        }

        private void AddBackupDestinationButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model receives this window and is given the whole add step. The list is
            // scrolled to its first item only if it is not empty.
            m_backupJob.AddBackupDestination(this);
            if (DestinationList.Items.Count > 0)
            {
                DestinationList.ScrollIntoView(0);
            }
        }

        private void RemoveBackupDestinationButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selection. The destination is removed only when the user
            // answers Yes in the warning dialog.
            var selectedBackupDestination = DestinationList.SelectedItem as BackupDestinationViewModel;
            if (selectedBackupDestination != null)
            {
                var result = TaskDialogInterop.TaskDialog.Show(new TaskDialogInterop.TaskDialogOptions
                {
                    Owner = this,
                    CommonButtons = TaskDialogInterop.TaskDialogCommonButtons.YesNo,
                    Title = ResourceStrings.gv(1070380777),
                    MainInstruction = ResourceStrings.gv(1070368776),
                    MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                    Content = ResourceStrings.gv(1070369227),
                    FooterIcon = TaskDialogInterop.VistaTaskDialogIcon.Information,
                    FooterText = ResourceStrings.gv(1070369521),
                    Callback = OnRecoveryHelpLink,
                });
                if (result.Result == TaskDialogInterop.TaskDialogSimpleResult.Yes)
                {
                    m_backupJob.RemoveBackupDestination(selectedBackupDestination);
                }
            }
        }

        private void EnableAllDestinationsMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            // Goes through every item in the list, not just the selected one, using the static
            // helper on the view model type.
            foreach (BackupDestinationViewModel backupDestination in DestinationList.Items)
            {
                BackupJobViewModel.EnableBackupDestination(backupDestination, true);
            }
        }

        private void DisableAllDestinationsMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            foreach (BackupDestinationViewModel backupDestination in DestinationList.Items)
            {
                BackupJobViewModel.EnableBackupDestination(backupDestination, false);
            }
        }

        private void DisableDestinationMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            var selectedBackupDestination = DestinationList.SelectedItem as BackupDestinationViewModel;
            if (selectedBackupDestination != null)
            {
                BackupJobViewModel.EnableBackupDestination(selectedBackupDestination, false);
            }
        }

        /// <summary>
        /// After the item moves, the list scrolls to the selected index so the moved destination
        /// stays visible.
        /// </summary>
        private void IncreasePriority_Click(object sender, RoutedEventArgs e)
        {
            var selectedBackupDestination = DestinationList.SelectedItem as BackupDestinationViewModel;
            if (selectedBackupDestination != null)
            {
                m_backupJob.IncreaseDestinationPriority(selectedBackupDestination);
                DestinationList.ScrollIntoView(DestinationList.SelectedIndex);
            }
        }

        /// <summary>
        /// Mirrors IncreasePriority_Click with the opposite move, and scrolls the same way.
        /// </summary>
        private void DecreasePriority_Click(object sender, RoutedEventArgs e)
        {
            var selectedBackupDestination = DestinationList.SelectedItem as BackupDestinationViewModel;
            if (selectedBackupDestination != null)
            {
                m_backupJob.DecreaseDestinationPriority(selectedBackupDestination);
                DestinationList.ScrollIntoView(DestinationList.SelectedIndex);
            }
        }

        private void EnableDestinationMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            var selectedBackupDestination = DestinationList.SelectedItem as BackupDestinationViewModel;
            if (selectedBackupDestination != null)
            {
                BackupJobViewModel.EnableBackupDestination(selectedBackupDestination, true);
            }
        }

        /// <summary>
        /// The sender is cast to RadListBoxItem. Items whose ParentSelector is a different list are
        /// ignored, so only double clicks in DestinationList open the editor.
        /// </summary>
        private void DestinationItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var listItem = (RadListBoxItem) sender;
            if (!Equals(listItem.ParentSelector, DestinationList))
            {
                return;
            }
            var selectedBackupDestination = DestinationList.SelectedItem as BackupDestinationViewModel;
            if (selectedBackupDestination != null)
            {
                BackupJobViewModel.EditBackupDestination(m_backupJob.BackupJob, selectedBackupDestination, this);
            }
        }

        private void DestinationItem_ClickEventRaised(object sender, RoutedEventArgs e)
        {
            // Finds the list item that holds the clicked button and edits that item's destination.
            // This may differ from the current selection, unlike the double-click path.
            var item = DestinationList.ContainerFromElement((RadButton)sender) as RadListBoxItem;
            if (item != null)
            {
                var content = item.Content as BackupDestinationViewModel;
                if (content != null)
                {
                    BackupJobViewModel.EditBackupDestination(m_backupJob.BackupJob, content, this);
                }
            }
        }

        /// <summary>
        /// Acts only after ChooseSQLServer returns true for a source using Windows authentication
        /// without impersonation. isSQLadmin is null when the service user is
        /// GlobalStrings.Unknown, and null != true, so an unknown user gets the warning just as a
        /// confirmed non-sysadmin does. Answering Yes opens the WindowsAccount settings tab.
        /// </summary>
        private void SourceSQLServerSelectButton_Click(object sender, RoutedEventArgs e)
        {
            const bool warnOnWindowsAuth = true;
            if (m_backupJob.ChooseSQLServer(this))
            {
                if (m_backupJob.BackupJob.Source.UseWindowsAuth && !m_backupJob.BackupJobSettings.UseImpersonation)
                {
                    try
                    {
                        bool? isSQLadmin;
                        string serviceUser;
                        // The wait cursor lasts only for reading the service identity and the
                        // sysadmin query, not for the dialog that may follow.
                        using (new WaitCursor())
                        {
                            serviceUser = m_backupJob.ServiceIdentity;
                            isSQLadmin = (serviceUser != GlobalStrings.Unknown
                                ? SQLServerHelper.IsUserSysAdmin(m_backupJob.ConnectionString, serviceUser)
                                : (bool?) null);
                        }

                        if (isSQLadmin != warnOnWindowsAuth)
                        {
                            var result = TaskDialogInterop.TaskDialog.Show(new TaskDialogInterop.TaskDialogOptions
                            {
                                Owner = this,
                                CommonButtons = TaskDialogInterop.TaskDialogCommonButtons.YesNo,
                                Title = ResourceStrings.gv(1070380777),
                                MainInstruction = ResourceStrings.gv(1070369414),
                                MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                                Content = ResourceStrings.gv(1070369398),
                                FooterIcon = TaskDialogInterop.VistaTaskDialogIcon.Information,
                                FooterText = ResourceStrings.gv(1070369716),
                                Callback = OnWindowsAccountHelpLink,
                            });

                            if (result.Result == TaskDialogInterop.TaskDialogSimpleResult.Yes)
                            {
                                EditBackupSettings(JobSettingsWindow.SettingsTab.WindowsAccount);
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        // SQL errors show their message. Any other exception is swallowed with no
                        // feedback, and the window stays open in both cases.
                        MessageBoxHelper.ShowGenericError(ex.Message, false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for a hyperlink-click notification whose link text equals the gv
        /// value, after opening the backup help topic. The two callbacks below match it except for
        /// the topic they open.
        /// </summary>
        private static bool OnBackupHelpLink(TaskDialogInterop.IActiveTaskDialog dialog,
            TaskDialogInterop.VistaTaskDialogNotificationArgs args, object callbackData)
        {
            if (args.Notification == TaskDialogInterop.VistaTaskDialogNotification.HyperlinkClicked &&
                args.Hyperlink == ResourceStrings.gv(1070369953))
            {
                HelpHelper.ShowTopic(ResourceStrings.gv(1070369969));
                return true;
            }
            return false;
        }

        private static bool OnRecoveryHelpLink(TaskDialogInterop.IActiveTaskDialog dialog,
            TaskDialogInterop.VistaTaskDialogNotificationArgs args, object callbackData)
        {
            if (args.Notification == TaskDialogInterop.VistaTaskDialogNotification.HyperlinkClicked &&
                args.Hyperlink == ResourceStrings.gv(1070369953))
            {
                HelpHelper.ShowTopic(ResourceStrings.gv(1070369931));
                return true;
            }
            return false;
        }

        private static bool OnWindowsAccountHelpLink(TaskDialogInterop.IActiveTaskDialog dialog,
            TaskDialogInterop.VistaTaskDialogNotificationArgs args, object callbackData)
        {
            if (args.Notification == TaskDialogInterop.VistaTaskDialogNotification.HyperlinkClicked &&
                args.Hyperlink == ResourceStrings.gv(1070369953))
            {
                HelpHelper.ShowTopic(ResourceStrings.gv(1070379536));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The child window edits a deep copy, so a cancelled dialog leaves the job's settings
        /// untouched. On a true result, IsJobEnabled decides whether the copy also becomes the
        /// application-wide DefaultBackupJobSettings, followed by im(). The job and the default
        /// each get their own further deep copy, so they never share one settings instance. iy() is
        /// then called on the view model.
        /// </summary>
        private void EditBackupSettings(JobSettingsWindow.SettingsTab firstPage)
        {
            const bool yes = true;
            var settingsCopy = m_backupJob.BackupJobSettings.DeepCopy();
            var dialog = new JobSettingsWindow(settingsCopy, firstPage, true) {Owner = this};
            var result = dialog.ShowDialog();

            if (result == yes)
            {
                if (dialog.IsJobEnabled())
                {
                    AppContext.ii().ig().DefaultBackupJobSettings = settingsCopy.DeepCopy();
                    AppContext.ii().im();
                }
                m_backupJob.BackupJobSettings = settingsCopy.DeepCopy();
                m_backupJob.iy();
            }
        }

        private void BackupSettingsWindowsAccountButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the General tab, even though the button's name mentions the Windows account.
            EditBackupSettings(JobSettingsWindow.SettingsTab.General);
        }

        private void BackupJobEditor_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels a running database enumeration as the window closes. The close itself is
            // never cancelled here.
            if (m_backupJob.EnumeratingDatabases)
            {
                m_backupJob.CancelDatabaseOperations();
            }
        }

        private void NotificationSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            EditBackupSettings(JobSettingsWindow.SettingsTab.Notifications);
        }

        /// <summary>
        /// The help command and HelpButton_Click open the same topic.
        /// </summary>
        private void HelpCommand_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic(ResourceStrings.gv(1070369657));
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(ResourceStrings.gv(1070369657));
        }

        private void NotificationSettingsWindowsAccountSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            EditBackupSettings(JobSettingsWindow.SettingsTab.WindowsAccount);
        }

        private void RestartWizardButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same help topic that OnWindowsAccountHelpLink uses.
            HelpHelper.ShowTopic(ResourceStrings.gv(1070379536));
        }

        private void SeeMoreDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(ResourceStrings.gv(1070369574));
        }

        private void EnableDisableHyperlink_Clicked(object sender, RoutedEventArgs e)
        {
            // Only toggles the flag. The license and content checks for an enabled job happen
            // later, in FinishButton_Click.
            m_backupJob.Enabled = !m_backupJob.Enabled;
        }

        private void EditScheduleHyperlink_Clicked(object sender, RoutedEventArgs e)
        {
            const bool yes = true;
            // The schedule window edits a copy. Only a true result copies it back, as a fresh deep
            // copy, and then calls iy().
            var scheduleCopy = m_backupJob.BackupSchedule.DeepCopy();
            var dialog = new BackupScheduleWindow(scheduleCopy) { Owner = this };
            var result = dialog.ShowDialog();
            if (result == yes)
            {
                m_backupJob.BackupSchedule = scheduleCopy.DeepCopy();
                m_backupJob.iy();
            }
        }

        private void ExcludedDatabasesLink_Clicked(object sender, RoutedEventArgs e)
        {
            const bool yes = true;
            // The result is read from the window's Items rather than the patterns list passed in.
            // It is converted to a list and deep-copied before replacing the source's
            // ExcludedDbPatterns.
            var patterns = m_backupJob.BackupJob.Source.ExcludedDbPatterns.DeepCopy();
            var p = new ExcludedDatabasesWindow(patterns) {Owner = this};
            var editResult = p.ShowDialog();
            if (editResult == yes)
            {
                m_backupJob.BackupJob.Source.ExcludedDbPatterns = p.Items.ToList().DeepCopy();
                m_backupJob.iy();
            }
        }

        private void CustomToggleButtonPreviewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the tunnelling preview event handled also marks its bubbling double-click
            // counterpart handled, so ordinary handlers further along the route never receive it.
            e.Handled = true;
        }
    }
}
