using System.Text.RegularExpressions;

namespace SQLBackupMaster.Common.Backup
{
    /// <summary>
    /// Splits a backup file name of the form {database}_{yyyyMMddHHmmss}_J{id}_{type}[.ext] into
    /// its parts; the id is the job's ID or, once uploaded, the destination's UniqueID. For
    /// example "Sales_2024_20240131235959_J7_Full.zip" gives database "Sales_2024", date
    /// "20240131235959", id "7" and type "Full". A name of any other form leaves every part empty.
    /// </summary>
    public class BackupFilenameParser
    {
        public const string DateFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// Extensions of the files a backup job writes or a destination holds.
        /// </summary>
        public static readonly string[] BackupExtensions = { ".zip", ".7z", ".bak" };

        private static readonly Regex NamePattern = new Regex(@"^(?<db>.+)_(?<date>\d{14})_J(?<id>[^_]+)_(?<type>[A-Za-z]+)(\.[^_]*)?$");

        public BackupFilenameParser(string fileName)
        {
            var match = NamePattern.Match(fileName ?? string.Empty);
            DatabaseName = match.Groups["db"].Value;
            DateTime = match.Groups["date"].Value;
            DestinationID = match.Groups["id"].Value;
            BackupType = match.Groups["type"].Value;
        }

        public string DatabaseName { get; }

        /// <summary>
        /// The time stamp as written in the name, in DateFormat.
        /// </summary>
        public string DateTime { get; }

        public string DestinationID { get; }

        /// <summary>
        /// The DatabaseBackupType name, e.g. "Full", "Diff" or "Log".
        /// </summary>
        public string BackupType { get; }
    }
}
