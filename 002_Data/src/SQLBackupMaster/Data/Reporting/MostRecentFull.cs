/*
 * One database's latest full backup, with read-only text forms that substitute placeholders for
 * missing values.
 */
namespace SQLBackupMaster.Data.Reporting
{
    public class MostRecentFull
    {
        private string _backupSetName = string.Empty;

        private string _databaseName = string.Empty;

        private System.DateTime _lastFinishDate = System.DateTime.MinValue;

        public string BackupSetName
        {
            // A null or empty name reads back as GlobalStrings.Unspecified while the setter keeps
            // the raw value, so this getter never returns empty.
            get => string.IsNullOrEmpty(_backupSetName) ? GlobalStrings.Unspecified : _backupSetName;

            set => _backupSetName = value;
        }

        public string DatabaseName
        {
            get => _databaseName;

            set => _databaseName = value;
        }

        public System.DateTime LastFinishDate
        {
            get => _lastFinishDate;

            set => _lastFinishDate = value;
        }

        public string LastFinishDateString
        {
            get
            {
                // DateTime.MinValue, the field's start value, marks "no finish" and shows as
                // Constants.NA; any other date is formatted with Constants.LongDateTimeFormat.
                return  LastFinishDate == System.DateTime.MinValue 
                    ? Constants.NA 
                    : LastFinishDate.ToString(Constants.LongDateTimeFormat);
            }
        }
    }
}
