using System.Windows.Input;
using SQLBackupMaster.Common.UI.ViewModel;

namespace SQLBackupMaster.DesktopNotify
{
    /// <summary>
    /// One entry of the tray menu's job list: Name is its text (it changes with the job's status),
    /// Id the job's ID that matches entries across refreshes, Command runs the job.
    /// </summary>
    public class BackupJobCommand : ViewModelBase
    {
        private string name;

        public BackupJobCommand(string name, string id, ICommand command)
        {
            this.name = name;
            Id = id;
            Command = command;
        }

        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        public string Id { get; }

        public ICommand Command { get; }
    }
}
