/*
 * Keeps a name-sorted list of re-run commands for the enabled, idle backup jobs it fetches from
 * the service, and shows desktop alerts when a backup job ends. The list is refreshed whenever
 * BackupJobCommands is read and whenever the context menu opens; opening the menu also raises
 * change notices for the client-running flags and BackupJobsAvail. Backup progress arrives through
 * a static event subscribed in the constructor. Reports that pass the filters become alerts, and
 * clicking an alert starts the main client if it is not already running.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Image = System.Windows.Controls.Image;

namespace SQLBackupMaster.DesktopNotify
{
    public class NotifyViewModel : ViewModelBase
    {
        /// <summary>
        /// Entries are matched to jobs by Id and inserted with CommandNameComparer, so new entries
        /// land in ordinal name order.
        /// </summary>
        private readonly AsyncObservableCollection<BackupJobCommand> backupJobCommands = new AsyncObservableCollection<BackupJobCommand>();
        private readonly RadDesktopAlertManager alertManager = new RadDesktopAlertManager { AlertsDistance = 10 };
        private readonly ICommand contextMenuOpenCommand;

        public NotifyViewModel()
        {
            contextMenuOpenCommand = new DelegateCommand(ContextMenuOpenAction);
            // BackupJobProgress is static on CallbackHandlerBase, so this instance hears progress
            // reports without holding any handler object.
            CallbackHandlerBase.BackupJobProgress += callbackHandler_OnBackupProgress;
        }

        public ICommand ContextMenuOpenCommand
        {
            get { return contextMenuOpenCommand; }
        }

        public ObservableCollection<BackupJobCommand> BackupJobCommands
        {
            // Reading the list refreshes it first. If the service call throws, the list is left as
            // it was.
            get
            {
                UpdateBackupCommandsNoFail();
                return backupJobCommands;
            }
        }

        /// <summary>
        /// Goes through the BackupJobCommands getter, so each evaluation also refreshes the list
        /// from the service.
        /// </summary>
        public bool BackupJobsAvail { get { return BackupJobCommands.Count > 0; } }

        public string AppTitleVersion
        {
            get { return GlobalStrings.ProductNameAndVersion; }
        }

        public bool IsClientApplicationNotRunning
        {
            get { return !IsClientApplicationRunning; }
        }

        public bool IsClientApplicationRunning
        {
            get
            {
                // Any error while checking processes counts as not running, so the menu then
                // offers to start the client.
                try { return Utils.IsProcessAlreadyRunningForUser(GlobalStrings.MainClientProcessName, false); }
                catch { return false; }
            }
        }

        public ICommand ExitDesktopNotify
        {
            get
            {
                return new DelegateCommand(o =>
                {
                    // Alerts are closed without animation because the application shuts down right
                    // after.
                    CloseAllAlerts(false);
                    Application.Current.Shutdown();
                });
            }
        }

        public ICommand StartClientApplication
        {
            get
            {
                return new DelegateCommand(o =>
                {
                    // A failed start is reported in a silent alert instead of being thrown to the
                    // caller.
                    try { Process.Start(GlobalStrings.AppFolder + @"\SQLBackupMaster.exe"); }
                    catch (Exception e)
                    {
                        alertManager.ShowAlert(CreateAlert("Error", "SQL Backup Master cannot be started\n\n" + e.Message + "\n\nPlease ensure the SQL Backup Master Service is running.", false), true);
                    }
                });
            }
        }

        public void UpdateBackupCommandsNoFail()
        {
            LanguageUtils.IgnoreErrors(() =>
            {
                // Take(255) runs before OrderBy. With 300 qualifying jobs, the first 255 in
                // service order are kept and only then sorted by name.
                var jobs =
                    ServiceManager.Instance.GetBackupJobs()
                        .Where(a => a.Enabled && a.IsIdle)
                        .Take(255)
                        .OrderBy(a => a.Name)
                        .ToList();

                foreach (var backupJob in jobs)
                {
                    var command = backupJobCommands.FirstOrDefault(a => a.Id == backupJob.ID);
                    if (command != null)
                    {
                        // An existing entry is updated in place and keeps its position. Its
                        // three-line name holds the job name, the status and the re-run prompt.
                        command.Name = backupJob.Name + "\nStatus: " + backupJob.JobStatusString + "\nPress to Re-Run";
                    }
                    else
                    {
                        // The new command runs a full backup. CanExecute reads IsIdle from the job
                        // object captured during this refresh.
                        backupJobCommands.InsertInOrder(new BackupJobCommand(backupJob.Name + "\nStatus: " + backupJob.JobStatusString + "\nPress to Re-Run", backupJob.ID, new DelegateCommand(o =>
                        {
                            ServiceManager.Instance.ExecuteBackupJob(backupJob.ID, DatabaseBackupType.Full);
                        }, (o => backupJob.IsIdle))), new CommandNameComparer());
                    }
                }

                // Removal works on a copy so the live collection can change during the loop. A job
                // that is now disabled or busy loses its entry until a later refresh finds it idle
                // again.
                var removeBackupJobCommands = backupJobCommands.ToList();
                foreach (var jobCommand in removeBackupJobCommands.Where(a => !jobs.Exists(b => b.ID == a.Id)))
                {
                    backupJobCommands.Remove(jobCommand);
                }
            });
        }

        private RadDesktopAlert CreateAlert(string header, string content, bool playsSound)
        {
            var desktopAlert = new RadDesktopAlert
            {
                Header = header,
                Content = content,
                ShowDuration = 7500,
                CanMove = false,
                CanAutoClose = true,
            };

            // The icon is loaded from a relative resource path. ShowDuration is 7500 ms, so an
            // alert auto-closes after 7.5 seconds.
            desktopAlert.Icon = new Image { Source = new BitmapImage(new Uri("/Icon2.ico", UriKind.Relative)) };
            desktopAlert.IconColumnWidth = 48;
            desktopAlert.IconMargin = new Thickness(10, 0, 10, 0);

            desktopAlert.ShowCloseButton = true;
            desktopAlert.ShowMenuButton = false;

            // The exclamation sound plays only when the caller asks for it. OnJobComplete passes
            // true for failed or errored jobs, and the start-error alert passes false.
            desktopAlert.Sound = playsSound ? SystemSounds.Exclamation : null;
            desktopAlert.Click += ClientShow_MouseClick;

            return desktopAlert;
        }

        private void callbackHandler_OnBackupProgress(object sender, CallbackHandlerBase.BackupJobProgressEventArgs e)
        {
            // A report reaches the alert only if the job has desktop notification enabled,
            // NotifyHelper approves it and its Description is empty.
            if (!e.BackupJob.Settings.NotifyViaDesktop || !NotifyHelper.IsNotificationWarranted(e.BackupType, e.BackupJob))
            {
                return;
            }

            if (!string.IsNullOrEmpty(e.Description))
            {
                return;
            }

            // Only Failed, Finished and FinishedWithErrors raise an alert. An error while building
            // or showing it is ignored.
            switch (e.BackupJob.JobStatus)
            {
                case JobStatus.Failed:
                case JobStatus.Finished:
                case JobStatus.FinishedWithErrors:
                    LanguageUtils.IgnoreErrors(() => OnJobComplete(e.BackupJob));
                    break;
            }
        }

        private void OnJobComplete(BackupJob backupJob)
        {
            alertManager.ShowAlert(CreateAlert(backupJob.Name + ": " + backupJob.JobStatusString, "" +
                backupJob.Name + " complete, " + "Status: " + backupJob.JobStatusString + "\n\n",
                backupJob.IsFailedOrFinishedWithErrors), true);
        }

        private void ClientShow_MouseClick(object sender, RadRoutedEventArgs e)
        {
            if (!IsClientApplicationRunning)
            {
                // Clicking an alert starts the client only when it is not already running.
                StartClientApplication.Execute(null);
            }
        }

        private void ContextMenuOpenAction(object obj)
        {
            UpdateBackupCommandsNoFail();
            // These properties are computed on each read and have no setters, so they are raised
            // here to make the opening menu read them again.
            RaisePropertyChanged(() => IsClientApplicationRunning);
            RaisePropertyChanged(() => IsClientApplicationNotRunning);
            RaisePropertyChanged(() => BackupJobsAvail);
        }

        public void CloseAllAlerts(bool useAnimations = true)
        {
            alertManager.CloseAllAlerts(useAnimations);
        }

        public sealed class CommandNameComparer : System.Collections.Generic.IComparer<BackupJobCommand>
        {
            #region Implementation of IComparer<in BackupJobCommand>

            /// <summary>
            /// Compares two objects and returns a value indicating whether one is less than, equal to, or greater than the other.
            /// </summary>
            /// <returns>
            /// Value Condition Less than zero <paramref name="x"/> is less than <paramref name="y"/>. Zero <paramref name="x"/> equals <paramref name="y"/>. Greater than zero <paramref name="x"/> is greater than <paramref name="y"/>.
            /// </returns>
            /// <param name="x">The first object to compare.
            ///                 </param><param name="y">The second object to compare.
            ///                 </param>
            public int Compare(BackupJobCommand x, BackupJobCommand y)
            {
                // Ordinal comparison is case-sensitive by character code, so "Zeta" sorts before
                // "alpha" (90 < 97).
                return string.Compare(x.Name, y.Name, StringComparison.Ordinal);
            }

            #endregion
        }
    }
}
