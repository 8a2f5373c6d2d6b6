using System.Linq;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Xunit;

namespace SQLBackupMaster.Tests.CommonUI
{
    /// <summary>
    /// The main window's job list, fed as the program feeds it between reloads: by the service's
    /// progress notices, which ClientCallbackHandler hands to CallbackHandlerBase.OnJobProgress.
    /// </summary>
    public class MainViewModelTests
    {
        private static BackupJob Notify(string name, JobStatus status, bool enabled = true)
        {
            var job = new BackupJob { Name = name, JobStatus = status, Enabled = enabled };
            CallbackHandlerBase.OnJobProgress(null, new CallbackHandlerBase.BackupJobProgressEventArgs(job, DatabaseBackupType.Full, null, status.ToString()));
            return job;
        }

        [Fact]
        public void ProgressNoticesAddNewJobsAndUpdateKnownOnesInPlace()
        {
            var viewModel = new MainViewModel();
            var job = Notify("Nightly", JobStatus.Running);
            Notify("Weekly", JobStatus.NeverRun);

            var update = job.DeepCopy();
            update.JobStatus = JobStatus.Finished;
            CallbackHandlerBase.OnJobProgress(null, new CallbackHandlerBase.BackupJobProgressEventArgs(update, DatabaseBackupType.Full, null, "done"));

            var rows = viewModel.BackupJobViewModels.Where(row => row.Name == "Nightly").ToList();
            Assert.Single(rows);
            Assert.Equal(JobStatus.Finished, rows[0].Status);
            Assert.Equal("done", rows[0].ProgressText);
            Assert.Contains(viewModel.BackupJobViewModels, row => row.Name == "Weekly");
        }

        [Fact]
        public void FilterShowsOnlyMatchingJobsAndEmptyFilterShowsAll()
        {
            var viewModel = new MainViewModel();
            Notify("Failed job", JobStatus.Failed);
            Notify("Good job", JobStatus.Finished);
            Notify("Off job", JobStatus.NeverRun, enabled: false);

            viewModel.SetBackupJobFilter("Failed");
            Assert.Equal(new[] { "Failed job" }, viewModel.BackupJobViewModels.Select(row => row.Name));

            viewModel.SetBackupJobFilter("Disabled");
            Assert.Equal(new[] { "Off job" }, viewModel.BackupJobViewModels.Select(row => row.Name));

            viewModel.SetBackupJobFilter(string.Empty);
            Assert.Equal(3, viewModel.BackupJobViewModels.Count);
        }

        [Fact]
        public void SortOrdersByTheStoredPropertyAndDirection()
        {
            var viewModel = new MainViewModel();
            Notify("b", JobStatus.Finished);
            Notify("c", JobStatus.NeverRun);
            Notify("a", JobStatus.Failed);

            viewModel.SetBackupJobListView("Name", false);
            Assert.Equal(new[] { "c", "b", "a" }, viewModel.BackupJobViewModels.Select(row => row.Name));

            viewModel.SetBackupJobListView("Status", true);
            Assert.Equal(new[] { "c", "b", "a" }, viewModel.BackupJobViewModels.Select(row => row.Name));

            // A stored name that is no property leaves the notices' order.
            viewModel.SetBackupJobListView("NoSuchProperty", true);
            Assert.Equal(new[] { "b", "c", "a" }, viewModel.BackupJobViewModels.Select(row => row.Name));
        }
    }
}
