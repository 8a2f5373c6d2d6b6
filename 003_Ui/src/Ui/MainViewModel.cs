/*
 * Backs the tray menu and desktop alerts. BackupJobCommands rebuilds its list from the service on
 * every read, keeping one command per enabled idle job. Entries are matched by job ID, so existing
 * ones are renamed rather than replaced. Progress events from the callback handler are filtered
 * down to finished jobs whose settings ask for desktop notification, and are shown as auto-closing
 * alerts. Clicking an alert launches the main client if it is not already running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Ui
{
    public sealed class MainViewModel : ViewModelBase
    {
        private readonly ICommand contextMenuOpenCommand;
        private readonly AsyncObservableCollection<JobCommandItem> backupJobCommands = new AsyncObservableCollection<JobCommandItem>();
        private readonly RadDesktopAlertManager alertManager = new RadDesktopAlertManager { AlertsDistance = 10d };

        public MainViewModel()
        {
            contextMenuOpenCommand = new DelegateCommand(OnContextMenuOpen);
            CallbackHandlerBase.BackupJobProgress += OnBackupJobProgress;
        }

        public ICommand ContextMenuOpenCommand
        {
            get { return contextMenuOpenCommand; }
        }

        public ObservableCollection<JobCommandItem> BackupJobCommands
        {
            get
            {
                // Every read, including the one inside BackupJobsAvail, queries the service.
                // RefreshBackupJobs swallows errors, so a failed query leaves the list as it was.
                RefreshBackupJobs();
                return backupJobCommands;
            }
        }

        public bool BackupJobsAvail
        {
            get { return BackupJobCommands.Count > 0; }
        }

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
                try
                {
                    // Any failure in the process lookup is reported as not running.
                    return Utils.IsProcessAlreadyRunningForUser(GlobalStrings.MainClientProcessName, false);
                }
                catch
                {
                    return false;
                }
            }
        }

        public ICommand ExitDesktopNotify
        {
            // A new command object is created on each read.
            get { return new DelegateCommand(OnExit); }
        }

        public ICommand StartClientApplication
        {
            get { return new DelegateCommand(OnStartClientApplication); }
        }

        public void RefreshBackupJobs()
        {
            LanguageUtils.IgnoreErrors(UpdateBackupJobCommands);
        }

        private void UpdateBackupJobCommands()
        {
            // Takes at most 255 jobs, in the order the service returns them, and only then sorts
            // by name. For example, with 300 eligible jobs the last 45 returned never appear.
            List<BackupJob> jobs = ServiceManager.Instance.GetBackupJobs()
                .Where(job => job.Enabled && job.IsIdle)
                .Take(255)
                .OrderBy(job => job.Name)
                .ToList();

            foreach (BackupJob job in jobs)
            {
                string displayName = job.Name + r.bz(371293106) + job.JobStatusString + r.bz(371293099);
                // A match by ID keeps the existing entry and its command and refreshes only the
                // display text. Its CanExecute therefore still tests the job object captured when
                // the entry was created.
                JobCommandItem existing = backupJobCommands.FirstOrDefault(item => item.GetId() == job.ID);

                if (existing != null)
                {
                    existing.Name = displayName;
                }
                else
                {
                    var command = new DelegateCommand(
                        parameter => ServiceManager.Instance.ExecuteBackupJob(job.ID, DatabaseBackupType.Full),
                        parameter => job.IsIdle);

                    // Placed using CommandNameComparer, an ordinal comparison of display names.
                    backupJobCommands.InsertInOrder(new JobCommandItem(displayName, job.ID, command), new CommandNameComparer());
                }
            }

            // Entries whose job is no longer in the filtered list, such as one now running or
            // disabled, are collected first and then removed.
            List<JobCommandItem> staleItems = backupJobCommands.ToList()
                .Where(item => !jobs.Exists(job => job.ID == item.GetId()))
                .ToList();

            foreach (JobCommandItem item in staleItems)
            {
                backupJobCommands.Remove(item);
            }
        }

        private RadDesktopAlert CreateAlert(string header, string content, bool playSound)
        {
            var alert = new RadDesktopAlert
            {
                Header = header,
                Content = content,
                ShowDuration = 7500,
                CanMove = false,
                CanAutoClose = true
            };

            alert.Icon = new System.Windows.Controls.Image { Source = new BitmapImage(new Uri(r.bz(371293091))) };
            alert.IconColumnWidth = 48d;
            alert.IconMargin = new Thickness(10d, 0d, 10d, 0d);
            alert.ShowCloseButton = true;
            alert.ShowMenuButton = false;
            // Without a sound request the alert is silent.
            alert.Sound = playSound ? SystemSounds.Exclamation : null;
            alert.Click += OnAlertClick;

            return alert;
        }

        private void OnBackupJobProgress(object sender, CallbackHandlerBase.BackupJobProgressEventArgs e)
        {
            // No alert unless the job opts into desktop notification and NotifyHelper approves it
            // for this backup type.
            if (!e.BackupJob.Settings.NotifyViaDesktop || !NotifyHelper.IsNotificationWarranted(e.BackupType, e.BackupJob))
            {
                return;
            }

            // A non-empty description marks an intermediate step and never alerts. With an empty
            // one, only Succeeded, Failed, FinishedWithErrors and Cancelled do.
            bool showAlert = string.IsNullOrEmpty(e.Description);

            if (showAlert)
            {
                JobStatus status = e.BackupJob.JobStatus;
                showAlert = status == JobStatus.Succeeded
                            || status == JobStatus.Failed
                            || status == JobStatus.FinishedWithErrors
                            || status == JobStatus.Cancelled;
            }

            if (showAlert)
            {
                // Errors while building or showing the alert are swallowed.
                LanguageUtils.IgnoreErrors(() => ShowJobAlert(e.BackupJob));
            }
        }

        private void ShowJobAlert(BackupJob job)
        {
            // The exclamation sound plays only for jobs that failed or finished with errors.
            alertManager.ShowAlert(
                CreateAlert(
                    job.Name + r.bz(371293129) + job.JobStatusString,
                    r.bz(371292732) + job.Name + r.bz(371292715) + job.JobStatusString + r.bz(371292683),
                    job.IsFailedOrFinishedWithErrors),
                true);
        }

        public void CloseAllAlerts(bool useAnimation)
        {
            alertManager.CloseAllAlerts(useAnimation);
        }

        private void OnContextMenuOpen(object parameter)
        {
            RefreshBackupJobs();
            // Raises change notifications for three properties so the opened menu rereads them.
            OnPropertyChanged(r.bz(371292672));
            OnPropertyChanged(r.bz(371292769));
            OnPropertyChanged(r.bz(371292861));
        }

        private void OnExit(object parameter)
        {
            // Alerts close without animation just before the application shuts down.
            CloseAllAlerts(false);
            Application.Current.Shutdown();
        }

        private void OnStartClientApplication(object parameter)
        {
            try
            {
                Process.Start(GlobalStrings.AppFolder + r.bz(371292839));
            }
            catch (Exception ex)
            {
                // A launch failure is shown as a silent alert that includes the exception message.
                alertManager.ShowAlert(CreateAlert(r.bz(371292810), r.bz(371292926) + ex.Message + r.bz(371292871), false), true);
            }
        }

        private void OnAlertClick(object sender, RadRoutedEventArgs e)
        {
            // Clicking any alert starts the main client unless it is already running.
            if (!IsClientApplicationRunning)
            {
                StartClientApplication.Execute(null);
            }
        }

        public sealed class CommandNameComparer : IComparer<JobCommandItem>
        {
            public int Compare(JobCommandItem x, JobCommandItem y)
            {
                // Ordinal comparison, so character codes rather than culture decide the order. For
                // example, a name starting with "Z" sorts before one starting with "a".
                return string.Compare(x.Name, y.Name, StringComparison.Ordinal);
            }
        }
    }
}
