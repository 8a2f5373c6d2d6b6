using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.ServiceClient;

namespace SQLBackupMaster.ViewModels
{
    /// <summary>
    /// One backup job as the job list and the job editor show it. Outside an edit, a change of
    /// Enabled is saved to the service at once; between StartJobEdit and EndJobEdit changes stay
    /// on the model until EndJobEdit saves them, and CancelJobEdit puts the job back as it was.
    /// </summary>
    public class BackupJobViewModel : ViewModelBase
    {
        private BackupJob backupJob;
        private BackupJob editSnapshot;
        private bool isPinned;
        private bool isSelected;
        private string progressText;

        public BackupJobViewModel(BackupJob backupJob)
        {
            this.backupJob = backupJob;
            LoadAvailableDatabases();
        }

        public BackupJob BackupJob => backupJob;

        public string ID => backupJob.ID;

        public string Name
        {
            get => backupJob.Name;
            set
            {
                backupJob.Name = value;
                OnPropertyChanged();
            }
        }

        public bool Enabled
        {
            get => backupJob.Enabled;
            set
            {
                if (backupJob.Enabled == value)
                    return;
                backupJob.Enabled = value;
                if (!IsEditing)
                    ServiceManager.Instance.SaveBackupJob(backupJob);
                OnPropertyChanged();
            }
        }

        public bool IsEditing => editSnapshot != null;

        public bool IsPinned
        {
            get => isPinned;
            set => SetProperty(ref isPinned, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        public JobStatus Status => backupJob.JobStatus;

        public string StatusText => backupJob.JobStatusString;

        public DateTime? LastRun => backupJob.LastRun;

        public DateTime NextRun => backupJob.NextRun;

        public string DatabaseNames => string.Join(", ", backupJob.Source.BackupDatabaseNames);

        /// <summary>
        /// The last progress line the service sent for the job.
        /// </summary>
        public string ProgressText
        {
            get => progressText;
            set => SetProperty(ref progressText, value);
        }

        public bool IsJobIdle => backupJob.IsIdle;

        public bool IsJobRunningOrCancelling => backupJob.IsRunningOrCancelling;

        public BackupSchedule BackupSchedule
        {
            get => backupJob.BackupSchedule;
            set => backupJob.BackupSchedule = value;
        }

        public BackupJobSettings BackupJobSettings
        {
            get => backupJob.Settings;
            set => backupJob.Settings = value;
        }

        public bool IsBackupSourceDefined => backupJob.IsBackupSourceDefined;

        public bool BackupAllNonSystemDBs
        {
            get => backupJob.BackupAllNonSystemDBs;
            set
            {
                backupJob.BackupAllNonSystemDBs = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<BackupDestinationViewModel> backupDestinations;

        /// <summary>
        /// The job's destinations in the order they run; made on first use, since each asks the
        /// plugin manager for its plugin's name and picture.
        /// </summary>
        public ObservableCollection<BackupDestinationViewModel> BackupDestinations =>
            backupDestinations ?? (backupDestinations = new ObservableCollection<BackupDestinationViewModel>(backupJob.Destinations.Select(destination => new BackupDestinationViewModel(destination))));

        /// <summary>
        /// Opens the destination's own settings window (its plugin's) for the job; the plugin
        /// writes the settings into the destination on OK only.
        /// </summary>
        public static void SplitButtonItemDoubleClicked(BackupJob job, BackupDestinationViewModel destination, Window owner)
        {
            try
            {
                if (DestinationPluginController.Instance.ConfigureDestination(job, destination.BackupDestination, AppHost.GetInstance().GetSettings(), new DestinationTestProvider(), owner))
                    destination.Rebind();
            }
            catch (LicenseException ex)
            {
                MessageBoxHelper.ShowLicenseLimit(owner, ex.Message);
            }
        }

        public static void SetAllowedState(BackupDestinationViewModel destination, bool allowed)
        {
            destination.IsEnabled = allowed;
        }

        public void MoveUpBackupOrder(BackupDestinationViewModel destination)
        {
            MoveBackupOrder(destination, -1);
        }

        public void MoveDownBackupOrder(BackupDestinationViewModel destination)
        {
            MoveBackupOrder(destination, 1);
        }

        private void MoveBackupOrder(BackupDestinationViewModel destination, int step)
        {
            int index = BackupDestinations.IndexOf(destination);
            int newIndex = index + step;
            if (index < 0 || newIndex < 0 || newIndex >= BackupDestinations.Count)
                return;
            BackupDestinations.Move(index, newIndex);
            backupJob.Destinations.Remove(destination.BackupDestination);
            backupJob.Destinations.Insert(newIndex, destination.BackupDestination);
        }

        public ObservableCollection<AvailableDatabaseViewModel> AvailableDatabases { get; } = new ObservableCollection<AvailableDatabaseViewModel>();

        public int SelectedAvailableDatabaseCount => AvailableDatabases.Count(database => database.Selected && !database.Excluded);

        /// <summary>
        /// The job's connection to its SQL Server's master database, with the interface's short
        /// connect timeout.
        /// </summary>
        public string ConnectionStringWithUiTimeout => SQLServerHelper.BuildMasterAdminConnString(backupJob.Source.ServerInstance, backupJob.Source.UseWindowsAuth,
            backupJob.Source.UserName, backupJob.Source.Password, 15, backupJob.Source.TrustServerCertificate, backupJob.Source.EncryptionConnection);

        /// <summary>
        /// The Windows account the service runs under, or GlobalStrings.Unknown when the service
        /// cannot tell.
        /// </summary>
        public string ServiceIdentity
        {
            get
            {
                try
                {
                    return ServiceManager.Instance.GetServiceIdentity() ?? GlobalStrings.Unknown;
                }
                catch (Exception)
                {
                    return GlobalStrings.Unknown;
                }
            }
        }

        private CancellationTokenSource enumeration;

        public bool EnumeratingDatabases => enumeration != null;

        public void CancelDatabaseEnumeration()
        {
            enumeration?.Cancel();
        }

        /// <summary>
        /// Lists the databases of the job's server again (system ones when the job shows them),
        /// keeping ticked those the job backs up. An error is shown over owner.
        /// </summary>
        public void AddAllAvailableDatabases(Window owner)
        {
            var selected = AvailableDatabases.Where(database => database.Selected).Select(database => database.Name).ToList();
            enumeration = new CancellationTokenSource();
            try
            {
                using (new WaitCursor())
                {
                    var databases = SQLServerHelper.EnumerateDatabases(ConnectionStringWithUiTimeout, backupJob.ShowSystemDBs, enumeration.Token);
                    AvailableDatabases.Clear();
                    foreach (var database in databases)
                        AvailableDatabases.Add(new AvailableDatabaseViewModel(database.Item1, selected.Contains(database.Item1, StringComparer.OrdinalIgnoreCase)));
                }
                DoExcludeDatabases();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.GetFullMessage(), GlobalStrings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                enumeration = null;
            }
            Rebind();
        }

        /// <summary>
        /// Marks the databases that the job's exclusion patterns match (when exclusions apply).
        /// </summary>
        public void DoExcludeDatabases()
        {
            foreach (var database in AvailableDatabases)
                database.Excluded = backupJob.ApplyExclusions && backupJob.Source.ExcludedDbPatterns.Any(pattern => Wildcard.Matches(pattern, database.Name, true));
        }

        public void StartJobEdit()
        {
            editSnapshot = backupJob.DeepCopy();
        }

        /// <summary>
        /// Ends the edit and saves the job, with the databases ticked in the editor, to the service.
        /// A save that fails ends the edit as CancelJobEdit does, and its error is thrown on.
        /// </summary>
        public void EndJobEdit()
        {
            backupJob.Source.BackupDatabaseNames = AvailableDatabases.Where(database => database.Selected).Select(database => database.Name).ToList();
            try
            {
                ServiceManager.Instance.SaveBackupJob(backupJob);
            }
            catch
            {
                CancelJobEdit();
                throw;
            }
            editSnapshot = null;
            Rebind();
        }

        public void CancelJobEdit()
        {
            if (editSnapshot == null)
                return;
            backupJob = editSnapshot;
            editSnapshot = null;
            LoadAvailableDatabases();
            Rebind();
        }

        /// <summary>
        /// Takes the job's state from a progress notice of the service, unless the job is being
        /// edited.
        /// </summary>
        public void UpdateFromService(BackupJob job, string description)
        {
            if (!IsEditing)
            {
                backupJob = job;
                LoadAvailableDatabases();
            }
            if (!string.IsNullOrEmpty(description))
                ProgressText = description;
            Rebind();
        }

        /// <summary>
        /// Reads the job back from the service after a change, so status and next run are the
        /// service's.
        /// </summary>
        public void UpdateRunningStatus()
        {
            var job = ServiceManager.Instance.GetJobByID(ID);
            if (job != null)
                UpdateFromService(job, null);
        }

        /// <summary>
        /// The service has been told to stop retrying; the row shows the job out of retry.
        /// </summary>
        public void RetryCanceled()
        {
            backupJob.IsRetryState = false;
            backupJob.RetryCounter = 1;
        }

        private void LoadAvailableDatabases()
        {
            backupDestinations = null;
            AvailableDatabases.Clear();
            foreach (var name in backupJob.Source.BackupDatabaseNames)
                AvailableDatabases.Add(new AvailableDatabaseViewModel(name, true));
            DoExcludeDatabases();
        }
    }
}
