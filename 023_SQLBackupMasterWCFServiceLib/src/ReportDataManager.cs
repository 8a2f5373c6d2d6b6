/*
 * Gathers report data from the SQL Server instances that backup jobs point at, plus schedule and
 * status data taken from the job configuration itself. Seven of the reports share one pattern.
 * GetActiveJobs picks one enabled job per server instance, and those instances are queried in
 * parallel. Each query runs under its job's impersonation context, against a master-database admin
 * connection from GetMasterDbConnString, and its rows are wrapped in a DTO tagged with the
 * instance name. GetBackupScheduleData and GetJobStatusData run no queries; they walk the job list
 * in order and copy settings into DTOs.
 */
using MoreLinq.Extensions;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Common.Sql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SQLBackupMaster.WCFServiceLib
{
    public class ReportDataManager
    {
        /// <summary>
        /// Upper bound on concurrent instance queries in each parallel report: on an 8-core machine
        /// at most 8 servers are queried at once, and the rest wait for a free worker.
        /// </summary>
        static readonly int DegreeOfPar = Environment.ProcessorCount;

        /// <summary>
        /// Shared instance for callers; the class keeps no per-instance state, so every call reads
        /// the job list afresh from BackupJobManager.
        /// </summary>
        public static ReportDataManager Instance { get; } = new ReportDataManager();

        /// <summary>
        /// Every report query connects with the server, authentication, credentials and encryption
        /// settings stored on the job's source.
        /// </summary>
        private static string GetMasterDbConnString(BackupSource backupSource)
        {
            return SQLServerHelper.BuildMasterAdminConnString(backupSource.ServerInstance, backupSource.UseWindowsAuth, backupSource.UserName,
                backupSource.Password, 10, backupSource.TrustServerCertificate, backupSource.EncryptionConnection);
        }

        /// <summary>
        /// Yields at most one job per server instance, so a server used by several jobs is queried
        /// once per report. Filtering runs before DistinctBy, which keeps the first remaining job
        /// in list order: for enabled jobs A and B on SRV1 and C on SRV2 the result is A and C, and
        /// A's credentials and impersonation serve SRV1. Names are compared with default string
        /// equality, which is case-sensitive, so "srv1" and "SRV1" count as two instances. ToList
        /// fixes the snapshot the parallel query enumerates.
        /// </summary>
        private static IEnumerable<BackupJob> GetActiveJobs()
        {
            return BackupJobManager.Instance.BackupJobList
                .Where(bj => bj.Enabled && bj.IsBackupSourceDefined)
                .DistinctBy(bj => bj.Source.ServerInstance)
                .ToList();
        }

        /// <summary>
        /// Gets database file size data
        /// </summary>
        public List<DbFileSizeData> GetDatabaseFileSizeData(CancellationToken cancellationToken)
        {
            // Recorded once per call, before any server is contacted, with the event name built
            // from the report type.
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.DatabaseFileSizes, false), null, null);

            // ForAll runs the lambda on several threads at once, so results go into a
            // ConcurrentBag; a plain List would need locking here.
            var dbFileSizeDatas = new ConcurrentBag<DbFileSizeData>();

            // ForAll blocks until every instance has finished or failed, so the call takes as long
            // as the slowest server. The token is not attached to the parallel query itself; it
            // only reaches the per-instance query below.
            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                var dbFileSizeData = new DbFileSizeData { InstanceName = bj.Source.ServerInstance };

                LanguageUtils.IgnoreErrors(() =>
                {
                    // The impersonation context is disposed by the using block whether the query
                    // completes or throws.
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        var dbFileSizes = SQLServerHelper.GetDatabaseFileSizes(GetMasterDbConnString(bj.Source), cancellationToken);

                        dbFileSizeData.DbFileSizes.AddRange(dbFileSizes);

                        // Add comes last, so an instance whose query throws is left out of the
                        // result entirely rather than listed with an empty set of file sizes.
                        dbFileSizeDatas.Add(dbFileSizeData);
                    }
                });
            });

            // A ConcurrentBag has no defined order, so the list order need not match job order and
            // can differ between calls; an empty list means no active instance produced data.
            return dbFileSizeDatas.ToList();
        }

        /// <summary>
        /// Gets results from the fixed drive query
        /// </summary>
        public List<FixedDriveData> GetFixedDriveData(CancellationToken cancellationToken)
        {
            // Same flow as GetDatabaseFileSizeData, with drive space rows in place of file sizes;
            // a failing instance is omitted in the same way.
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.FreeDiskSpace, false), null, null);

            var fixedDriveDatas = new ConcurrentBag<FixedDriveData>();

            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                var fixedDriveData = new FixedDriveData { InstanceName = bj.Source.ServerInstance };

                LanguageUtils.IgnoreErrors(() =>
                {
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        var fixedDrives = SQLServerHelper.GetFixedDriveSpace(GetMasterDbConnString(bj.Source), cancellationToken);

                        fixedDriveData.FixedDrives.AddRange(fixedDrives);

                        fixedDriveDatas.Add(fixedDriveData);
                    }
                });
            });

            return fixedDriveDatas.ToList();
        }

        /// <summary>
        /// Gets sql server version data
        /// </summary>
        public List<SqlServerVersionData> GetSqlServerVersionData(CancellationToken cancellationToken)
        {
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.SqlServerVersions, false), null, null);

            var sqlServerVersionDatas = new ConcurrentBag<SqlServerVersionData>();

            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                var sqlServerVersionData = new SqlServerVersionData { InstanceName = bj.Source.ServerInstance };

                LanguageUtils.IgnoreErrors(() =>
                {
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        var sqlServerVersions = SQLServerHelper.GetSqlServerVersionInfo(GetMasterDbConnString(bj.Source), cancellationToken);

                        sqlServerVersionData.VersionEntries.AddRange(sqlServerVersions);

                        sqlServerVersionDatas.Add(sqlServerVersionData);
                    }
                });
            });

            return sqlServerVersionDatas.ToList();
        }

        /// <summary>
        /// Gets most recent full data
        /// </summary>
        public List<MostRecentFullData> GetMostRecentFullData(CancellationToken cancellationToken)
        {
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.MostRecentFullBackups, false), null, null);

            var mostRecentFullDatas = new ConcurrentBag<MostRecentFullData>();

            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                var mostRecentFullData = new MostRecentFullData { InstanceName = bj.Source.ServerInstance };

                LanguageUtils.IgnoreErrors(() =>
                {
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        var mostRecentFulls = SQLServerHelper.GetMostRecentFullBackups(GetMasterDbConnString(bj.Source), cancellationToken);

                        mostRecentFullData.MostRecentFulls.AddRange(mostRecentFulls);

                        mostRecentFullDatas.Add(mostRecentFullData);
                    }
                });
            });

            return mostRecentFullDatas.ToList();
        }

        /// <summary>
        /// Gets backup history data
        /// </summary>
        public List<BackupHistoryData> GetBackupHistoryData(int days, CancellationToken cancellationToken)
        {
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.BackupHistory, false), null, null);

            var backupHistoryDatas = new ConcurrentBag<BackupHistoryData>();

            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                var backupHistoryData = new BackupHistoryData { InstanceName = bj.Source.ServerInstance };

                LanguageUtils.IgnoreErrors(() =>
                {
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        // days goes unchanged to every instance's history query, so all instances
                        // in the report cover the same window.
                        var backupHistories = SQLServerHelper.GetBackupHistory(GetMasterDbConnString(bj.Source), days, cancellationToken);

                        backupHistoryData.BackupHistoryEntries.AddRange(backupHistories);

                        backupHistoryDatas.Add(backupHistoryData);
                    }
                });
            });

            return backupHistoryDatas.ToList();
        }

        /// <summary>
        /// Gets recovery model data
        /// </summary>
        public List<RecoveryModelData> GetRecoveryModelData(CancellationToken cancellationToken)
        {
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.RecoveryModels, false), null, null);

            var recoveryModelDatas = new ConcurrentBag<RecoveryModelData>();

            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                var recoveryModelData = new RecoveryModelData
                {
                    InstanceName = bj.Source.ServerInstance
                };

                LanguageUtils.IgnoreErrors(() =>
                {
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        var recoveryModels = SQLServerHelper.GetDatabaseRecoveryModels(GetMasterDbConnString(bj.Source), cancellationToken);

                        recoveryModelData.RecoveryModels.AddRange(recoveryModels);

                        recoveryModelDatas.Add(recoveryModelData);
                    }
                });
            });

            return recoveryModelDatas.ToList();
        }

        /// <summary>
        /// Gets SQL memory data for report
        /// </summary>
        public List<MemoryData> GetMemoryData(CancellationToken cancellationToken)
        {
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.MemoryUsage, false), null, null);

            var memoryDatas = new ConcurrentBag<MemoryData>();

            // Unlike the other parallel reports, no DTO is built up front here; the helper returns
            // the whole memory DTO for an instance.
            GetActiveJobs().AsParallel().WithDegreeOfParallelism(DegreeOfPar).ForAll(bj =>
            {
                LanguageUtils.IgnoreErrors(() =>
                {
                    using (WindowsImpersonationContextFacade.GetImpersonationContext(bj))
                    {
                        var memoryData = SQLServerHelper.GetSqlServerMemoryData(GetMasterDbConnString(bj.Source), cancellationToken);

                        // A null result adds nothing, so that instance is missing from the report
                        // just like one whose query threw.
                        if (memoryData != null)
                        {
                            // The instance name comes from the job's source and is set after the
                            // helper returns, overwriting whatever the helper put there.
                            memoryData.InstanceName = bj.Source.ServerInstance;

                            memoryDatas.Add(memoryData);
                        }
                    }
                });
            });

            return memoryDatas.ToList();
        }

        /// <summary>
        /// Gets backup schedule data for report
        /// </summary>
        public List<BackupScheduleData> GetBackupScheduleData()
        {
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(ReportType.BackupSchedule, false), null, null);

            var backupScheduleDatas = new List<BackupScheduleData>();

            // Works from configuration only and runs sequentially. Unlike GetActiveJobs it neither
            // dedupes by instance nor checks IsBackupSourceDefined, so two jobs on one server give
            // two entries, keyed by job name. Enabled jobs without full backups enabled are
            // skipped. ToList copies the job list before filtering.
            foreach (BackupJob bj in BackupJobManager.Instance.BackupJobList.ToList().Where(bj => bj.Enabled && bj.BackupSchedule.FullBackupsEnabled))
            {
                var backupScheduleData = new BackupScheduleData
                {
                    JobName = bj.Name
                };

                // The preview is requested from local midnight of the current day, not from the
                // current time of day.
                foreach (var previewEntry in bj.BackupSchedule.GetSchedulePreview(DateTime.Now.Date))
                {
                    // Only the execution time and backup type of each preview entry are carried
                    // into the report.
                    var backupSchedulePreviewData = new BackupSchedulePreviewData
                    {
                        ExecutionDateTime = previewEntry.ExecutionDateTime,
                        BackupType = previewEntry.BackupType
                    };

                    backupScheduleData.PreviewEntries.Add(backupSchedulePreviewData);
                }

                backupScheduleDatas.Add(backupScheduleData);
            }

            return backupScheduleDatas;
        }

        /// <summary>
        /// Gets backup job status data for report
        /// </summary>
        public List<BackupJobStatusData> GetJobStatusData(ReportType reportType)
        {
            // reportType only selects the telemetry event name; the data returned is the same for
            // any value.
            Telemetry.TrackEvent("WCF::Operation=" + Enums.GetEnumDescription(reportType, false), null, null);

            var backupJobStatusDatas = new List<BackupJobStatusData>();

            // Disabled jobs are included too; Enabled is copied into the DTO so the caller can
            // tell them apart.
            foreach (BackupJob bj in BackupJobManager.Instance.BackupJobList.ToList())
            {
                // Jobs with no destinations are left out of the status report altogether.
                if (bj.Destinations.Count > 0)
                {
                    var backupJobStatusData = new BackupJobStatusData
                    {
                        Name = bj.Name,
                        Summary = bj.Source.GetSummary(bj.BackupAllNonSystemDBs, true),
                        Enabled = bj.Enabled,
                        JobStatusString = bj.JobStatusString,
                        LastRun = bj.LastRunString,
                        NextRun = bj.NextRunString,
                        ScheduleSummary = bj.ScheduleSummary
                    };

                    foreach (BackupDestination bd in bj.Destinations)
                    {
                        var backupDestinationData = new BackupDestinationData
                        {
                            ID = bd.ID,
                            ParentDestinationCount = bj.Destinations.Count,
                            ConfigPreview = bd.ConfigPreview,
                            DeleteAfter = bd.DeleteAfter,
                            IsEmergencyDestination = bd.IsEmergencyDestination,
                            IsEnabled = bd.IsEnabled
                        };

                        backupJobStatusData.BackupDestinations.Add(backupDestinationData);
                    }

                    backupJobStatusDatas.Add(backupJobStatusData);
                }
            }

            // Order follows the job list, unlike the parallel reports, whose order is undefined.
            return backupJobStatusDatas;
        }
    }
}
