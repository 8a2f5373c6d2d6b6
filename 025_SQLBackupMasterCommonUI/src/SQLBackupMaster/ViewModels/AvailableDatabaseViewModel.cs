using SQLBackupMaster.Common.UI.ViewModel;

namespace SQLBackupMaster.ViewModels
{
    /// <summary>
    /// One database of a job's SQL Server: whether the job backs it up, and whether the job's
    /// exclusion patterns leave it out.
    /// </summary>
    public class AvailableDatabaseViewModel : ViewModelBase
    {
        private bool selected;
        private bool excluded;

        public AvailableDatabaseViewModel(string name, bool selected)
        {
            Name = name;
            this.selected = selected;
        }

        public string Name { get; }

        public bool Selected
        {
            get => selected;
            set => SetProperty(ref selected, value);
        }

        public bool Excluded
        {
            get => excluded;
            set => SetProperty(ref excluded, value);
        }
    }
}
