namespace SQLBackupMaster.Data
{
    // The text resources that the data classes read. Internal, so they do not clash with the
    // Constants and Messages classes of the programs that use this assembly.
    internal static class Texts
    {
        public const string BackupSourceAllDatabases = @"All databases";
        public const string BackupSourceXDatabasesAuto = @"All {0} non-system databases";
        public const string BackupSourceXDatabases = @"{0} database(s)";
        public const string BackupSourceSQLServer = @" (SQL Server)";
    }

    internal static class Messages
    {
        // Placeholders filled in by the service's notifications: %JOBNAME%, %STATUS%.
        public const string EmailDefaultSubjectContent = @"Backup job %JOBNAME%: %STATUS%";
    }

    internal static class Constants
    {
        public const string NA = @"N/A";
        public const string LongDateTimeFormat = @"F";
    }
}
