/*
 * One backup record for reports, holding the database, set name, dates, type, size, location and
 * log sequence values.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System;

    using Utility;

    public class BackupHistory
    {
        public string DatabaseName { get; set; } = string.Empty;

        public string BackupSetName
        {
            // Falls back to GlobalStrings.Unspecified when the stored name is null or empty, so
            // reports never show a blank set name.
            get => !string.IsNullOrEmpty(this._backupSetName) ? this._backupSetName : GlobalStrings.Unspecified;

            set => this._backupSetName = value;
        }

        public DateTime StartDate { get; set; } = DateTime.MinValue;

        public DateTime EndDate { get; set; } = DateTime.MinValue;

        public string BackupType { get; set; } = string.Empty;

        public bool IsCopyOnly { get; set; }

        public bool IsSnapshot { get; set; }

        public decimal BackupSize { get; set; }

        /// <summary>
        /// Convert.ToInt64 rounds the decimal size to the nearest whole number, with ties going to
        /// the even neighbour. So 1022.5 becomes 1022 and 1023.5 becomes 1024 before formatting.
        /// </summary>
        public string BackupSizeString => DataFormatHelper.GetFileSizeString(Convert.ToInt64(this.BackupSize));

        public string BackupLocation { get; set; } = string.Empty;

        private string _backupSetName = string.Empty;

        public decimal DatabaseBackupLsn { get; set; }

        public decimal CheckpointLsn { get; set; }

        public bool BeginsLogChain { get; set; }
    }
}
