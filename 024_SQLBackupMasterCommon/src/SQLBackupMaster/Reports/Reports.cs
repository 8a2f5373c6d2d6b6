using Telerik.Reporting;

// The reports the main program shows (and the service may render). Telerik Reporting is not
// served: its stand-in (stubs/TelerikReporting) lays nothing out, so each report is its plainest
// definition, which takes the report data (the Data.Reporting lists the service returns) as its
// DataSource, or fetches it through NeedDataSource.
namespace SQLBackupMaster.Reports
{
    /// <summary>Data: List&lt;BackupJobStatusData&gt;, one row a job.</summary>
    public class BackupJobStatus : Report
    {
    }

    /// <summary>Data: List&lt;BackupJobStatusData&gt;, with each job's BackupDestinations.</summary>
    public class BackupDestinations : Report
    {
    }

    /// <summary>Data: List&lt;BackupScheduleData&gt;.</summary>
    public class BackupSchedule : Report
    {
    }

    /// <summary>Data: List&lt;FixedDriveData&gt;.</summary>
    public class FreeDiskSpace : Report
    {
    }

    /// <summary>Data: List&lt;DbFileSizeData&gt;.</summary>
    public class DatabaseFileSizes : Report
    {
    }

    /// <summary>Data: List&lt;RecoveryModelData&gt;.</summary>
    public class RecoveryModels : Report
    {
    }

    /// <summary>Data: List&lt;BackupHistoryData&gt;.</summary>
    public class BackupHistory : Report
    {
    }

    /// <summary>Data: List&lt;MostRecentFullData&gt;.</summary>
    public class MostRecentFullBackups : Report
    {
    }

    /// <summary>Data: List&lt;SqlServerVersionData&gt;.</summary>
    public class SqlServerVersions : Report
    {
    }

    /// <summary>Data: List&lt;MemoryData&gt;.</summary>
    public class MemoryUsage : Report
    {
    }
}
