using System.Linq;
using System.Windows;
using SQLBackupMaster.ViewModels;
using Views;

/// <summary>
/// What the job editor asks of its BackupJobViewModel that opens this program's windows, which the
/// view model's library cannot reference.
/// </summary>
public static class BackupJobViewModelExtensions
{
    /// <summary>
    /// Lets the user pick and configure a destination plugin (DestinationConfigWindow); on OK the
    /// new destination is added to the job after option, or last when option is null.
    /// </summary>
    public static void AddBackupOption(this BackupJobViewModel job, BackupDestinationViewModel option)
    {
        var window = new DestinationConfigWindow(job.BackupJob) { Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) };
        if (window.ShowDialog() != true)
            return;
        var index = option == null ? job.BackupDestinations.Count : job.BackupDestinations.IndexOf(option) + 1;
        job.BackupJob.Destinations.Insert(index, window.Destination);
        job.BackupDestinations.Insert(index, new BackupDestinationViewModel(window.Destination));
    }

    /// <summary>
    /// Lets the user choose the job's SQL Server and login (SqlConnectionDialog); on OK the
    /// server's databases are listed again and true is returned.
    /// </summary>
    public static bool TryEndWindowsIdentityImpersonation(this BackupJobViewModel job, Window owner)
    {
        if (new SqlConnectionDialog(job.BackupJob) { Owner = owner }.ShowDialog() != true)
            return false;
        job.AddAllAvailableDatabases(owner);
        return true;
    }
}
