/*
 * One database file's name, path and size, with the size also formatted for display by
 * DataFormatHelper.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using SQLBackupMaster.Data.Utility;

    public class DbFileSize
    {
        private string _database = string.Empty;

        public string Database
        {
            get => this._database;

            // Trims on assignment, so " master " is stored as "master".
            set => this._database = value.Trim();
        }

        public string Name { get; set; } = string.Empty;

        public long Size { get; set; }

        public string SizeString => DataFormatHelper.GetFileSizeString(this.Size);

        public string FilePath { get; set; } = string.Empty;
    }
}
