/*
 * Lists the report kinds, each tagged with a ReportType attribute carrying a short Description, a
 * LongDescription and the minimum LicenseType. Members take the values 0 to 9 in declaration
 * order. BackupJobStatus is therefore what an unset ScheduledReport.ReportType holds, and
 * inserting a member mid-list renumbers every later one. All ten require only LicenseType.Free.
 */
using System;

namespace SQLBackupMaster.Data.Reporting
{
    public enum ReportType
    {
        /// <summary>
        /// LongDescription pieces joined with + still form one constant string, as attribute
        /// arguments must be constants.
        /// </summary>
        [ReportType(Description = "Backup job status",
            LongDescription = "Reports summary and status information for each enabled backup. " +
                              "Includes schedule summary, next run time, and last run time.",
            MinLicenseType = LicenseType.Free)]
        BackupJobStatus,

        [ReportType(Description = "Backup destinations",
            LongDescription = "Reports on backup destinations (including retention and emergency backup settings) for each enabled backup.",
            MinLicenseType = LicenseType.Free)]
        BackupDestinations,

        [ReportType(Description = "Backup job schedule",
            LongDescription = "Reports scheduled execution plan for each backup with scheduling enabled. Spans one full backup period (or a minimum of ten entries).",
            MinLicenseType = LicenseType.Free)]
        BackupSchedule,

        [ReportType(Description = "Free disk space",
            LongDescription = "Reports free fixed disk space for each SQL Server instance associated with a backup.",
            MinLicenseType = LicenseType.Free)]
        FreeDiskSpace,

        [ReportType(Description = "Database file sizes",
            LongDescription = "Reports database file sizes (and paths) for each SQL Server instance associated with a backup.",
            MinLicenseType = LicenseType.Free)]
        DatabaseFileSizes,

        [ReportType(Description = "Recovery models",
            LongDescription = "Reports database recovery models (simple, full, or bulk-logged) for each SQL Server instance associated with a backup.",
            MinLicenseType = LicenseType.Free)]
        RecoveryModels,

        [ReportType(Description = "Backup history",
            LongDescription = "Reports recent (30-day) backup history for each SQL Server instance associated with a backup.",
            MinLicenseType = LicenseType.Free)]
        BackupHistory,

        [ReportType(Description = "Most recent full backups",
            LongDescription = "Reports on latest full database backups for each SQL Server instance associated with a backup.",
            MinLicenseType = LicenseType.Free)]
        MostRecentFullBackups,

        [ReportType(Description = "SQL Server versions",
            LongDescription = "Reports product version and edition information for each SQL Server instance associated with a backup.",
            MinLicenseType = LicenseType.Free)]
        SqlServerVersions,

        /// <summary>
        /// The SQL Server 2008 requirement lives only in the text; the attribute carries no check
        /// of it.
        /// </summary>
        [ReportType(Description = "Memory Usage",
            LongDescription = "Reports advanced memory usage for each SQL Server instance associated with a backup. Requires SQL Server 2008 or later.",
            MinLicenseType = LicenseType.Free)]
        MemoryUsage
    }
}
