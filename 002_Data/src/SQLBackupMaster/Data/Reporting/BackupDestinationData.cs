/*
 * Flat, display-ready description of one backup destination for reports.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System;

    public class BackupDestinationData
    {
        public string ID { get; set; } = string.Empty;

        public bool IsEnabled { get; set; }

        public string ConfigPreview { get; set; } = string.Empty;

        public bool IsEmergencyDestination { get; set; }

        public TimeSpan DeleteAfter { get; set; } = TimeSpan.MinValue;

        /// <summary>
        /// Shows whole days and hours only, so 2 days 5 hours 40 minutes prints "2 days 5 hours".
        /// The TimeSpan.MinValue default prints negative numbers.
        /// </summary>
        public string DeleteAfterString => $"{DeleteAfter.Days} days {DeleteAfter.Hours} hours";

        public int ParentDestinationCount { get; set; }
    }
}
