namespace DesktopNotify
{
    /// <summary>
    /// View Model for the Desktop Notification Window.
    /// </summary>
    public sealed class BackupJobMenuViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// <see cref="ICommand"/> object for the context menu opening event.
        /// </summary>
        private readonly global::System.Windows.Input.ICommand contextMenuOpenCommand;

        /// <summary>
        /// Collection of <see cref="BackupJobCommand"/> ocmmands.
        /// </summary>
        private readonly global::SQLBackupMaster.Common.Utility.AsyncObservableCollection<BackupJobCommand> backupJobCommands = new global::SQLBackupMaster.Common.Utility.AsyncObservableCollection<BackupJobCommand>();

        /// <summary>
        /// RadDesktopAlertManager for real time alert notifications created by the ServiceClient.
        /// </summary>
        private readonly global::Telerik.Windows.Controls.RadDesktopAlertManager alertManager = new global::Telerik.Windows.Controls.RadDesktopAlertManager
        {
            // Sets the spacing between stacked alerts.
            AlertsDistance = 10
        };

        /// <summary>
        /// Constructor.
        /// </summary>
        public BackupJobMenuViewModel()
        {
            contextMenuOpenCommand = new global::Telerik.Windows.Controls.DelegateCommand(OnContextMenuOpen);

            global::SQLBackupMaster.ServiceClient.CallbackHandlerBase.JobProgress += (object sender, global::SQLBackupMaster.ServiceClient.CallbackHandlerBase.JobProgressEventArgs e) =>
            {
                // An alert needs three things: the job opted into desktop notifications,
                // NotifyHelper accepts this backup type, and the event carries no description.
                // Events with a description never alert.
                if (e.BackupJob.Settings.NotifyViaDesktop &&
                    global::SQLBackupMaster.Common.Utility.NotifyHelper.TestDoNotify(e.BackupType, e.BackupJob) &&
                    string.IsNullOrEmpty(e.Description))
                {
                    // Only terminal statuses alert. All other statuses are ignored.
                    switch (e.BackupJob.JobStatus)
                    {
                        case global::SQLBackupMaster.Data.JobStatus.Failed:
                        case global::SQLBackupMaster.Data.JobStatus.FinishedWithErrors:
                        case global::SQLBackupMaster.Data.JobStatus.Finished:
                        case global::SQLBackupMaster.Data.JobStatus.Cancelled:
                            ShowJobAlert(e.BackupJob);
                            break;
                    }
                }
            };
        }

        /// <summary>
        /// The <see cref="ContextMenu"/> opening command.
        /// </summary>
        public global::System.Windows.Input.ICommand ContextMenuOpenCommand => contextMenuOpenCommand;

        /// <summary>
        /// Collection of context menu items backup job execution.
        /// </summary>
        public global::System.Collections.ObjectModel.ObservableCollection<BackupJobCommand> BackupJobCommands
        {
            get
            {
                // Every read of this property queries the service, including the reads made by
                // BackupJobsAvail and by bindings.
                RefreshBackupJobCommands();

                return backupJobCommands;
            }
        }

        /// <summary>
        /// Creates new commands for the <see cref="ContextMenu"/> opening event.
        /// </summary>
        public void RefreshBackupJobCommands()
        {
            // Service errors are swallowed and leave the current menu items unchanged.
            global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(UpdateBackupJobCommands);
        }

        /// <summary>
        /// Perform the command creation.
        /// </summary>
        private void UpdateBackupJobCommands()
        {
            // Only enabled, idle jobs are listed. Take runs before OrderBy, so with 300 eligible
            // jobs the first 255 in service order are kept and then sorted by name.
            var jobs = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Take(global::System.Linq.Enumerable.Where(global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.GetBackupJobs(), (global::SQLBackupMaster.Data.BackupJob backupJob) => backupJob.Enabled && backupJob.IsIdle), 255), backupJob => backupJob.Name));

            foreach (var job in jobs)
            {
                var capturedJob = job;

                // Items are matched by job ID. An existing item keeps its command and is only
                // renamed, and it is not re-sorted after the rename.
                var existingCommand = global::System.Linq.Enumerable.FirstOrDefault(backupJobCommands, command => command.fu() == job.ID);

                if (existingCommand != null)
                {
                    existingCommand.Name = job.Name + StringTable.eq(1363062272) + job.JobStatusString + StringTable.eq(1363062281);

                    continue;
                }

                // New items go in by ordinal name order. The command always starts a Full backup,
                // and its CanExecute reads IsIdle from the job snapshot taken at this refresh.
                backupJobCommands.InsertInOrder(new BackupJobCommand(job.Name + StringTable.eq(1363062272) + job.JobStatusString + StringTable.eq(1363062281), job.ID, new global::Telerik.Windows.Controls.DelegateCommand(parameter => global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.ExecuteBackupJob(capturedJob.ID, global::SQLBackupMaster.Data.DatabaseBackupType.Full), parameter => capturedJob.IsIdle)), new JobNameComparer());
            }

            // The collection is copied with ToList so items can be removed while it is being
            // enumerated. This drops jobs that are no longer enabled, no longer idle or beyond the
            // 255 cap.
            foreach (var staleCommand in global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.ToList<BackupJobCommand>(backupJobCommands), command => !jobs.Exists(backupJob => backupJob.ID == command.fu())))
            {
                backupJobCommands.Remove(staleCommand);
            }
        }

        /// <summary>
        /// Determines whether or not backup jobs are available for control.
        /// </summary>
        public bool BackupJobsAvail => BackupJobCommands.Count > 0;

        /// <summary>
        /// Gets the version for the task bar icon tool tip display.
        /// </summary>
        public string AppTitleVersion => global::SQLBackupMaster.Data.GlobalStrings.ProductNameAndVersion;

        /// <summary>
        /// Gets whether or not the core client application is not running.
        /// </summary>
        public bool IsClientApplicationNotRunning => !IsClientApplicationRunning;

        /// <summary>
        /// Gets whether or not the core client application is running.
        /// </summary>
        public bool IsClientApplicationRunning
        {
            get
            {
                try
                {
                    return global::SQLBackupMaster.Common.Utility.Utils.IsProcessAlreadyRunningForUser(global::SQLBackupMaster.Data.GlobalStrings.MainClientProcessName);
                }
                catch
                {
                    // A failed check counts as not running, so an alert click then tries to start
                    // the client.
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets an <see cref="ICommand"/> object for exiting the DesktopNotify application.
        /// </summary>
        public global::System.Windows.Input.ICommand ExitDesktopNotify => new global::Telerik.Windows.Controls.DelegateCommand(OnExit);

        /// <summary>
        /// Gets an <see cref="ICommand"/> object for starting the core client application.
        /// </summary>
        public global::System.Windows.Input.ICommand StartClientApplication => new global::Telerik.Windows.Controls.DelegateCommand(OnStartClientApplication);

        /// <summary>
        /// Returns a RadDesktopAlert object for use with the service client alert events.
        /// </summary>
        /// <param name="header">Header of the alert</param>
        /// <param name="content">Body of the alert</param>
        /// <param name="playSound">Whether to play the alert sound when notifying</param>
        private global::Telerik.Windows.Controls.RadDesktopAlert CreateAlert(string header, string content, bool playSound)
        {
            var alert = new global::Telerik.Windows.Controls.RadDesktopAlert
            {
                Header = header,

                Content = content,

                ShowDuration = 7500,

                CanMove = false,

                CanAutoClose = true
            };

            alert.Icon = new global::System.Windows.Controls.Image
            {
                Source = new global::System.Windows.Media.Imaging.BitmapImage(new global::System.Uri(StringTable.eq(1363062289)))
            };

            alert.IconColumnWidth = 48;

            alert.IconMargin = new global::System.Windows.Thickness(10, 0, 10, 0);

            alert.ShowCloseButton = true;

            alert.ShowMenuButton = false;

            // A null sound makes the alert silent.
            alert.Sound = playSound ? System.Media.SystemSounds.Exclamation : null;

            // Clicking any alert, including the launch-failure alert, starts the client if it is
            // not running.
            alert.Click += OnAlertClick;

            return alert;
        }

        /// <summary>
        /// Shows an alert based on the <see cref="global::SQLBackupMaster.ServiceClient"/> connection callback passed parameter.
        /// </summary>
        /// <param name="job"><see cref="BackupJob"/> object.</param>
        private void ShowJobAlert(global::SQLBackupMaster.Data.BackupJob job)
        {
            // Only failed or finished-with-errors jobs play a sound. Finished and cancelled jobs
            // alert silently.
            alertManager.ShowAlert(CreateAlert(job.Name + StringTable.eq(1363062443) + job.JobStatusString, StringTable.eq(1363062462) + job.Name + StringTable.eq(1363062409) + job.JobStatusString + StringTable.eq(1363062121), job.IsFailedOrFinishedWithErrors), true);
        }

        /// <summary>
        /// Requests closure of all alerts in display.
        /// </summary>
        public void CloseAlerts(bool useAnimation)
        {
            alertManager.CloseAllAlerts(useAnimation);
        }

        /// <summary>
        /// Occurs when a property is changed.
        /// </summary>
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event if there are listeners.
        /// </summary>
        /// <param name="propertyName">Property name the property changed notification is raised for.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Handler for the context menu opening event.
        /// </summary>
        private void OnContextMenuOpen(object parameter)
        {
            // The menu is refreshed before the change notifications so bindings read the current
            // job list.
            RefreshBackupJobCommands();

            RaisePropertyChanged(StringTable.eq(1363062130));

            RaisePropertyChanged(StringTable.eq(1363062099));

            RaisePropertyChanged(StringTable.eq(1363062079));
        }

        /// <summary>
        /// Handler for the Exit button command.
        /// </summary>
        private void OnExit(object parameter)
        {
            // Alerts are closed without animation so none are left animating while the application
            // shuts down.
            CloseAlerts(false);

            global::System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Handler for the start client Application button command.
        /// </summary>
        private void OnStartClientApplication(object parameter)
        {
            try
            {
                global::System.Diagnostics.Process.Start(global::SQLBackupMaster.Data.GlobalStrings.AppFolder + StringTable.eq(1363062037));
            }
            catch (System.Exception ex)
            {
                // A launch failure is shown as a silent alert with the exception message and is
                // not rethrown.
                alertManager.ShowAlert(CreateAlert(StringTable.eq(1363062248), StringTable.eq(1363062268) + ex.Message + StringTable.eq(1363062197), false), true);
            }
        }

        /// <summary>
        /// Called when the real time notification alert is clicked.
        /// </summary>
        private void OnAlertClick(object sender, global::Telerik.Windows.RadRoutedEventArgs e)
        {
            if (!IsClientApplicationRunning)
            {
                StartClientApplication.Execute(null);
            }
        }

        /// <summary>
        /// Compares backup job commands by name.
        /// </summary>
        public sealed class JobNameComparer : System.Collections.Generic.IComparer<BackupJobCommand>
        {
            public int Compare(BackupJobCommand x, BackupJobCommand y)
            {
                // The comparison is ordinal and case-sensitive, so "Zeta" sorts before "alpha".
                // This can differ from the culture-based OrderBy used when listing jobs.
                return string.Compare(x.Name, y.Name, global::System.StringComparison.Ordinal);
            }
        }
    }
}
