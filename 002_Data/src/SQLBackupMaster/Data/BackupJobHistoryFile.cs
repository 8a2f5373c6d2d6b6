/*
 * An immutable value that records one backup file delivered to a destination during a backup run:
 * the job and destination ids, the backup type, the database, the time, the file name, the remote
 * directory and the size in bytes. Instances start from the parameterless constructor's defaults,
 * and object initializers then override them through init-only properties. Equality and the hash
 * code both use all eight fields, so equal values always hash alike. ToString prints the fields in
 * a record-like layout through a private helper.
 */
namespace SQLBackupMaster.Data
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// File that has been sent to destination through a specific backup run
    /// </summary>
    public readonly struct BackupJobHistoryFile : IEquatable<BackupJobHistoryFile>
    {
        private readonly string backupJobId;
        private readonly string backupDestinationId;
        private readonly DatabaseBackupType backupType;
        private readonly string databaseName;
        private readonly DateTime created;
        private readonly string fileName;
        private readonly string remoteDir;
        private readonly long fileSize;

        /// <summary>
        /// Constructs BackupJobHistoryFile
        /// </summary>
        public BackupJobHistoryFile()
        {
            // Every string starts as empty rather than null. `default(BackupJobHistoryFile)` and
            // array elements skip this constructor, so their strings stay null and Created stays
            // DateTime.MinValue.
            this.backupJobId = string.Empty;
            this.backupDestinationId = string.Empty;
            this.backupType = Data.DatabaseBackupType.Full;
            this.databaseName = string.Empty;
            // Local time, read when the value is built. A caller that needs the real send time or
            // UTC must set Created in the initializer.
            this.created = DateTime.Now;
            this.fileName = string.Empty;
            this.remoteDir = string.Empty;
            this.fileSize = 0;
        }

        /// <summary>
        /// Id of backup job that this history file belongs to
        /// </summary>
        public string BackupJobId
        {
            get { return this.backupJobId; }
            // An init accessor may write the readonly field only during construction or an object
            // initializer. After that the value cannot change, which keeps the hash code stable
            // while it sits in a set or dictionary.
            init { this.backupJobId = value; }
        }

        /// <summary>
        /// Id of backup destination the history file was sent to
        /// </summary>
        public string BackupDestinationId
        {
            get { return this.backupDestinationId; }
            init { this.backupDestinationId = value; }
        }

        /// <summary>
        /// Backup type, i.e. full, diff, log
        /// </summary>
        public DatabaseBackupType BackupType
        {
            get { return this.backupType; }
            init { this.backupType = value; }
        }

        /// <summary>
        /// Database whose backup was sent to destination
        /// </summary>
        public string DatabaseName
        {
            get { return this.databaseName; }
            init { this.databaseName = value; }
        }

        /// <summary>
        /// When the file was sent to destination
        /// </summary>
        public DateTime Created
        {
            get { return this.created; }
            init { this.created = value; }
        }

        /// <summary>
        /// Name of the backup file
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
            init { this.fileName = value; }
        }

        /// <summary>
        /// Where the file was copied on destination
        /// </summary>
        public string RemoteDir
        {
            get { return this.remoteDir; }
            init { this.remoteDir = value; }
        }

        /// <summary>
        /// The size of the file in bytes
        /// </summary>
        public long FileSize
        {
            get { return this.fileSize; }
            init { this.fileSize = value; }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder("BackupJobHistoryFile");
            builder.Append(" { ");

            // PrintMembers always returns true, so a space always comes before the closing brace.
            // A default-built value prints as "BackupJobHistoryFile { BackupJobId = ,
            // BackupDestinationId = , BackupType = Full, ... FileSize = 0 }".
            if (this.PrintMembers(builder))
            {
                builder.Append(" ");
            }

            builder.Append("}");
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("BackupJobId");
            builder.Append(" = ");
            builder.Append(this.BackupJobId);
            builder.Append(", BackupDestinationId");
            builder.Append(" = ");
            builder.Append(this.BackupDestinationId);
            builder.Append(", BackupType");
            builder.Append(" = ");
            builder.Append(this.BackupType.ToString());
            builder.Append(", DatabaseName");
            builder.Append(" = ");
            builder.Append(this.DatabaseName);
            builder.Append(", Created");
            builder.Append(" = ");
            // Uses the current culture's date format, so the same value can print differently on
            // different machines.
            builder.Append(this.Created.ToString());
            builder.Append(", FileName");
            builder.Append(" = ");
            builder.Append(this.FileName);
            builder.Append(", RemoteDir");
            builder.Append(" = ");
            builder.Append(this.RemoteDir);
            builder.Append(", FileSize");
            builder.Append(" = ");
            // The size prints as a raw byte count with no unit conversion.
            builder.Append(this.FileSize.ToString());
            return true;
        }

        /// <summary>
        /// Built on ==, which calls the typed Equals, so !=, == and both Equals overloads always
        /// agree.
        /// </summary>
        public static bool operator !=(BackupJobHistoryFile left, BackupJobHistoryFile right) => !(left == right);

        public static bool operator ==(BackupJobHistoryFile left, BackupJobHistoryFile right) => left.Equals(right);

        /// <summary>
        /// Starts from backupJobId's hash, then for each later field multiplies the running value
        /// by -1521134295 and adds that field's hash. The fields are taken in the same order as in
        /// Equals. A null string hashes to 0 through EqualityComparer's default.
        /// </summary>
        public override int GetHashCode() => ((((((EqualityComparer<string>.Default.GetHashCode(this.backupJobId) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.backupDestinationId)) * -1521134295 + EqualityComparer<DatabaseBackupType>.Default.GetHashCode(this.backupType)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.databaseName)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(this.created)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.fileName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.remoteDir)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.fileSize);

        /// <summary>
        /// A null or a boxed value of any other type gives false; a boxed BackupJobHistoryFile is
        /// unboxed and compared field by field.
        /// </summary>
        public override bool Equals(object obj) => obj is BackupJobHistoryFile file && Equals(file);

        /// <summary>
        /// Strings are compared ordinally and case-sensitively, so "Db1" and "db1" differ. DateTime
        /// equality compares only ticks and ignores Kind, so a local and a UTC time with the same
        /// ticks count as equal.
        /// </summary>
        public bool Equals(BackupJobHistoryFile other) => EqualityComparer<string>.Default.Equals(this.backupJobId, other.backupJobId) && EqualityComparer<string>.Default.Equals(this.backupDestinationId, other.backupDestinationId) && EqualityComparer<DatabaseBackupType>.Default.Equals(this.backupType, other.backupType) && EqualityComparer<string>.Default.Equals(this.databaseName, other.databaseName) && EqualityComparer<DateTime>.Default.Equals(this.created, other.created) && EqualityComparer<string>.Default.Equals(this.fileName, other.fileName) && EqualityComparer<string>.Default.Equals(this.remoteDir, other.remoteDir) && EqualityComparer<long>.Default.Equals(this.fileSize, other.fileSize);
    }
}
