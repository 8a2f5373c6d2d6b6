using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Shell;
using CommunityToolkit.Mvvm.Messaging;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;

namespace SQLBackupMaster.ViewModels
{
    /// <summary>
    /// The main window's job list. It holds every job the service has and shows them through
    /// BackupJobViewModels, filtered by the chosen filter and sorted by the chosen property.
    /// Progress notices of the service update the job they are about, or add a job not yet known.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private readonly List<BackupJobViewModel> allJobs = new List<BackupJobViewModel>();
        private string filter = string.Empty;
        private string sortProperty;
        private bool sortAscending = true;
        private bool isNewVersionAvailable;
        private string progressText;

        public MainViewModel()
        {
            CallbackHandlerBase.BackupJobProgress += OnBackupJobProgress;
            WeakReferenceMessenger.Default.Register<ShowLicenseDialogMessage>(this, (recipient, message) => ShowLicenseDialog(Application.Current?.MainWindow, false));
        }

        /// <summary>
        /// The jobs shown, in list order.
        /// </summary>
        public ObservableCollection<BackupJobViewModel> BackupJobViewModels { get; } = new ObservableCollection<BackupJobViewModel>();

        public bool IsNewVersionAvailable
        {
            get => isNewVersionAvailable;
            set => SetProperty(ref isNewVersionAvailable, value);
        }

        public bool IsNewVersionUpgradeFree { get; set; }

        /// <summary>
        /// Set by the window once the taskbar shows the progress below.
        /// </summary>
        public bool TaskBarInitialized { get; set; }

        public TaskbarItemProgressState ProgressState => allJobs.Any(job => job.IsJobRunningOrCancelling) ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.None;

        public string ProgressText
        {
            get => progressText;
            private set => SetProperty(ref progressText, value);
        }

        /// <summary>
        /// Reads the jobs from the service again, keeping the rows (pin, selection) of jobs that
        /// are still there, and shows them with the current filter and order.
        /// </summary>
        public override void Rebind()
        {
            var jobs = ServiceManager.Instance.GetBackupJobs();
            allJobs.RemoveAll(row => jobs.All(job => job.ID != row.ID));
            foreach (var job in jobs)
            {
                var row = allJobs.FirstOrDefault(existing => existing.ID == job.ID);
                if (row == null)
                    allJobs.Add(new BackupJobViewModel(job));
                else
                    row.UpdateFromService(job, null);
            }
            ApplyView();
            base.Rebind();
        }

        /// <summary>
        /// Shows only the jobs that match the filter: Enabled, Disabled, Running, Failed,
        /// Succeeded, Pinned, Scheduled or Unscheduled; any other value shows all.
        /// </summary>
        public void SetBackupJobFilter(string filter)
        {
            this.filter = filter ?? string.Empty;
            ApplyView();
        }

        /// <summary>
        /// Orders the list by the named property of BackupJobViewModel; an unknown name keeps the
        /// service's order.
        /// </summary>
        public void SetBackupJobListView(string propertyName, bool ascending)
        {
            sortProperty = propertyName;
            sortAscending = ascending;
            ApplyView();
        }

        public BackupJobViewModel GetSelectedBackupJob()
        {
            return BackupJobViewModels.FirstOrDefault(job => job.IsSelected);
        }

        public void DeleteBackupJob(string id)
        {
            ServiceManager.Instance.DeleteBackupJob(id);
            allJobs.RemoveAll(job => job.ID == id);
            ApplyView();
        }

        /// <summary>
        /// Opens the job editor on the job. On OK the job is saved to the service (and a new one
        /// added to the list) and true is returned; otherwise the edit is undone.
        /// </summary>
        public bool ManageBackupJob(Window owner, BackupJobViewModel job, bool isNew)
        {
            var editor = CreateView("SQLBackupMasterManagerControl", job, true);
            editor.Owner = owner;
            if (editor.ShowDialog() != true)
            {
                job.CancelJobEdit();
                return false;
            }

            try
            {
                job.EndJobEdit();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
                return false;
            }

            if (isNew && !allJobs.Contains(job))
                allJobs.Add(job);
            ApplyView();
            return true;
        }

        /// <summary>
        /// Opens the licence dialog and, once it closes, reads the settings (and so the licence)
        /// again.
        /// </summary>
        public void ShowLicenseDialog(Window owner, bool fromUpgradeNotice)
        {
            var dialog = CreateView("LicenseDialog");
            dialog.Owner = owner;
            dialog.ShowDialog();
            AppHost.GetInstance().DiscardSettings();
            Rebind();
        }

        /// <summary>
        /// The windows live in the main program (assembly SQLBackupMaster), which references this
        /// library, so they are created by name.
        /// </summary>
        private static Window CreateView(string name, params object[] args)
        {
            return (Window)Activator.CreateInstance(Type.GetType("Views." + name + ", SQLBackupMaster", true), args);
        }

        private void OnBackupJobProgress(object sender, CallbackHandlerBase.BackupJobProgressEventArgs e)
        {
            if (e.BackupJob == null)
                return;
            var row = allJobs.FirstOrDefault(job => job.ID == e.BackupJob.ID);
            if (row == null)
            {
                row = new BackupJobViewModel(e.BackupJob);
                allJobs.Add(row);
            }
            row.UpdateFromService(e.BackupJob, e.Description);
            ApplyView();
            ProgressText = e.BackupJob.Name + ": " + (e.Description ?? e.BackupJob.JobStatusString);
            OnPropertyChanged(nameof(ProgressState));
        }

        private bool Matches(BackupJobViewModel job)
        {
            switch (filter)
            {
                case "Enabled": return job.Enabled;
                case "Disabled": return !job.Enabled;
                case "Running": return job.IsJobRunningOrCancelling;
                case "Failed": return job.BackupJob.IsFailedOrFinishedWithErrors;
                case "Succeeded": return job.BackupJob.IsFinished;
                case "Pinned": return job.IsPinned;
                case "Scheduled": return job.BackupSchedule.FullBackupsEnabled;
                case "Unscheduled": return !job.BackupSchedule.FullBackupsEnabled;
                default: return true;
            }
        }

        private void ApplyView()
        {
            IEnumerable<BackupJobViewModel> shown = allJobs.Where(Matches);
            var property = string.IsNullOrEmpty(sortProperty) ? null : typeof(BackupJobViewModel).GetProperty(sortProperty);
            if (property != null)
            {
                Func<BackupJobViewModel, object> key = job => property.GetValue(job);
                shown = sortAscending ? shown.OrderBy(key, Comparer<object>.Default) : shown.OrderByDescending(key, Comparer<object>.Default);
            }

            var list = shown.ToList();
            if (list.SequenceEqual(BackupJobViewModels))
                return;
            BackupJobViewModels.Clear();
            foreach (var job in list)
                BackupJobViewModels.Add(job);
        }
    }
}
