/*
 * Serves client requests by forwarding each one to the service's singletons: BackupJobManager for
 * jobs, GlobalSettingsManager for settings and licenses, and ReportDataManager and
 * ScheduledReportManager for reports. It also sends notices the other way. Clients add their
 * callback channel with RegisterClientCallback, and the static notify methods walk one list shared
 * by every session. Any client that can no longer be reached is dropped from that list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;

namespace SQLBackupMaster.WCFServiceLib
{
    /// <summary>
    /// The service side of IClientComm, one instance per client session. Clients that register get job
    /// progress, shutdown and scheduled report notifications over their session's callback channel.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ClientComm : IClientComm
    {
        /// <summary>
        /// Static, so one list serves every session; with multiple concurrency, calls from several
        /// sessions and notifying threads can reach it at once, which is why every access takes its
        /// lock.
        /// </summary>
        private static readonly List<IClientCommCallback> Callbacks = new List<IClientCommCallback>();

        #region Notifications

        /// <summary>
        /// Sets the job's status and tells every registered client.
        /// </summary>
        public static void UpdateJobStatusNotifyClients(BackupJobExecutionContext execContext, JobStatus status, string description)
        {
            // The status is set before the notice goes out, so clients receive the job already in
            // its new state.
            execContext.BackupJob.JobStatus = status;
            NotifyConnectedClients(execContext, description);
        }

        public static void NotifyConnectedClients(BackupJobExecutionContext execContext, string description)
        {
            NotifyClients(c => c.NotifyJobProgress(execContext.BackupJob, execContext.BackupType, description));
        }

        public static void JobProgressNotifyClient(BackupJobExecutionContext execContext, BackupJobExecutionContext.TransferProgressEventArgs args, string description)
        {
            NotifyClients(c => c.NotifyJobTransferProgress(execContext.BackupJob, execContext.BackupType, args, description));
        }

        public static void NotifyServiceShutdown()
        {
            NotifyClients(c => c.NotifyServiceShutdown());
        }

        public static void NotifyScheduledReportStatus(ScheduledReport scheduledReport)
        {
            NotifyClients(c => c.NotifyScheduledReportStatus(scheduledReport));
        }

        /// <summary>
        /// A client whose channel is closed or fails is dropped from the list.
        /// </summary>
        private static void NotifyClients(Action<IClientCommCallback> notify)
        {
            // The list is copied under the lock and the callbacks run outside it, so a slow client
            // does not hold up register calls, and removals made during the loop do not disturb
            // it.
            IClientCommCallback[] callbacks;
            lock (Callbacks)
                callbacks = Callbacks.ToArray();

            foreach (var callback in callbacks)
            {
                try
                {
                    // WCF callback proxies are communication objects; a channel that is not Opened
                    // is sent to the catch by throwing, so it is removed the same way as one whose
                    // call fails.
                    if (((ICommunicationObject)callback).State != CommunicationState.Opened)
                        throw new CommunicationObjectAbortedException();
                    notify(callback);
                }
                catch (Exception)
                {
                    // Any exception from a client removes it, so one broken client does not stop
                    // the others from being notified and is not tried again.
                    lock (Callbacks)
                        Callbacks.Remove(callback);
                }
            }
        }

        #endregion

        public void RegisterClientCallback()
        {
            // The callback channel of the calling session identifies the client.
            var callback = OperationContext.Current.GetCallbackChannel<IClientCommCallback>();
            lock (Callbacks)
            {
                // A second registration from the same session adds nothing, so that client is not
                // notified twice.
                if (!Callbacks.Contains(callback))
                    Callbacks.Add(callback);
            }
        }

        public void UnRegisterClientCallback()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IClientCommCallback>();
            // Removing a client that is not in the list does nothing.
            lock (Callbacks)
                Callbacks.Remove(callback);
        }

        /// <summary>
        /// The job operations below hand each request to BackupJobManager and keep no state here.
        /// </summary>
        public void ExecuteAllBackupJobs()
        {
            BackupJobManager.Instance.ExecuteAllBackupJobsAsync();
        }

        public void ExecuteBackupJobsInStatus(JobStatus jobStatus)
        {
            BackupJobManager.Instance.ExecuteBackupJobsInStatusAsync(jobStatus);
        }

        public void ExecuteMultipleBackupJobs(string[] jobIdList)
        {
            BackupJobManager.Instance.ExecuteMultipleBackupJobs(jobIdList);
        }

        public void ExecuteUnscheduledBackupJobs()
        {
            BackupJobManager.Instance.ExecuteUnscheduledBackupJobs();
        }

        public void CancelBackupJob(string id)
        {
            BackupJobManager.Instance.CancelBackupJobExecution(id);
        }

        public void CancelAllRunningBackupJobs()
        {
            BackupJobManager.Instance.CancelAllRunningBackupJobs();
        }

        public void ExecuteBackupJob(string id, DatabaseBackupType backupType)
        {
            BackupJobManager.Instance.ExecuteBackupJobAsync(id, backupType);
        }

        public void ExecuteBackupJobByName(string name, DatabaseBackupType backupType)
        {
            BackupJobManager.Instance.ExecuteBackupJobByNameAsync(name, backupType);
        }

        public void CancelJobRetry(string id)
        {
            BackupJobManager.Instance.CancelJobRetry(id);
        }

        public void SaveGlobalSettings(GlobalSettings settings)
        {
            GlobalSettingsManager.Instance.SaveGlobalSettings(settings);
        }

        public void DeleteBackupJob(string id)
        {
            BackupJobManager.Instance.DeleteBackupJob(id);
        }

        public List<BackupJob> GetBackupJobs()
        {
            // ToList gives the reply its own list, so the manager's collection is not enumerated
            // while the reply is serialised.
            return BackupJobManager.Instance.BackupJobList.ToList();
        }

        public void SaveBackupJob(BackupJob backupJob)
        {
            BackupJobManager.Instance.SaveBackupJob(backupJob);
        }

        public void ImportBackupConfigFile(string jobFilePath, bool moved)
        {
            BackupJobManager.Instance.Import(jobFilePath, moved);
        }

        public BackupJob GetBackupJobByID(string id)
        {
            return BackupJobManager.Instance.GetBackupJobByID(id);
        }

        public GlobalSettings GetGlobalSettings()
        {
            return GlobalSettingsManager.Instance.GlobalSettings;
        }

        /// <summary>
        /// A key that Common.Licensing cannot validate is refused with its LicenseException.
        /// </summary>
        public void InstallLicense(string licenseKey)
        {
            // The key is trimmed, and a null key stays null rather than failing here.
            var license = new License { LicenseKey = licenseKey?.Trim() };
            // Validation comes before any settings change, so a refused key leaves the stored
            // license untouched.
            LicenseManager.ValidateLicense(license, false, false);

            // This is the manager's live object, so the new license is visible in memory as soon
            // as it is assigned, before the file is written.
            var settings = GlobalSettingsManager.Instance.GlobalSettings;
            settings.License = license;
            GlobalSettingsManager.Instance.SaveGlobalSettings(settings);
        }

        public void RemoveCurrentLicense()
        {
            var settings = GlobalSettingsManager.Instance.GlobalSettings;
            // Removal stores an empty License rather than null.
            settings.License = new License();
            GlobalSettingsManager.Instance.SaveGlobalSettings(settings);
        }

        public bool SetJobchedulePaused(string id, bool isPaused)
        {
            return BackupJobManager.Instance.SetJobSchedulePaused(id, isPaused);
        }

        public void ExecuteDestinationTest(BackupDestination destination, BackupJob job)
        {
            BackupJobManager.Instance.ExecuteDestinationTest(destination, job);
        }

        public void TestDatabaseConnection(string connString, BackupJob job)
        {
            try
            {
                // The test runs inside the job's impersonation context, which is disposed when the
                // test ends or throws.
                using (WindowsImpersonationContextFacade.GetImpersonationContext(job))
                    SQLServerHelper.TestSQLServerConnection(connString);
            }
            catch (Exception ex)
            {
                // A refused login is the access failure that the SQL Server dialog explains.
                var accessDenied = ex is SqlException sqlException && sqlException.Errors.Cast<SqlError>().Any(error => error.Number == 18456);
                // Clients tell the cases apart by Reason: a SqlException carrying error 18456
                // gives "AccessDenied", and anything else, such as an unreachable server, gives
                // the general text; Message keeps the original wording either way.
                var fault = new ServiceFault { Operation = nameof(TestDatabaseConnection), Reason = accessDenied ? "AccessDenied" : "Unable to connect to SQL Server", Message = ex.Message };
                // A typed FaultException carries the ServiceFault to the client, where a plain
                // exception would reach it only as a generic fault.
                throw new FaultException<ServiceFault>(fault, ex.Message);
            }
        }

        /// <summary>
        /// The account the service runs as.
        /// </summary>
        public string GetServiceIdentity()
        {
            return GlobalStrings.SafeCurrentWindowsIdentity;
        }

        #region Reports

        public List<BackupJobStatusData> GetBackupJobStatusReportData() => ReportDataManager.Instance.GetJobStatusData(ReportType.BackupJobStatus);

        /// <summary>
        /// The report calls pass CancellationToken.None, so a client cannot cancel them once they
        /// have started.
        /// </summary>
        public List<FixedDriveData> GetFixedDriveReportData() => ReportDataManager.Instance.GetFixedDriveData(CancellationToken.None);

        public List<DbFileSizeData> GetDatabaseFileSizes() => ReportDataManager.Instance.GetDatabaseFileSizeData(CancellationToken.None);

        public List<BackupScheduleData> GetBackupScheduleData() => ReportDataManager.Instance.GetBackupScheduleData();

        public List<RecoveryModelData> GetRecoveryModelData() => ReportDataManager.Instance.GetRecoveryModelData(CancellationToken.None);

        public List<BackupHistoryData> GetBackupHistoryData(int days) => ReportDataManager.Instance.GetBackupHistoryData(days, CancellationToken.None);

        public List<MostRecentFullData> GetMostRecentFullData() => ReportDataManager.Instance.GetMostRecentFullData(CancellationToken.None);

        public List<SqlServerVersionData> GetSqlServerVersionData() => ReportDataManager.Instance.GetSqlServerVersionData(CancellationToken.None);

        public List<MemoryData> GetMemoryData() => ReportDataManager.Instance.GetMemoryData(CancellationToken.None);

        public void SaveScheduledReport(ScheduledReport schedReport) => ScheduledReportManager.Instance.SaveScheduledReport(schedReport);

        public void DeleteScheduledReport(string id) => ScheduledReportManager.Instance.DeleteScheduledReport(id);

        /// <summary>
        /// The run is started through the manager's async method and is not awaited here.
        /// </summary>
        public void RunScheduledReport(string id) => ScheduledReportManager.Instance.RunScheduledReportAsync(id);

        public void CancelScheduledReport(string id) => ScheduledReportManager.Instance.CancelScheduledReport(id);

        /// <summary>
        /// Unlike GetBackupJobs, this returns the manager's list itself rather than a copy.
        /// </summary>
        public List<ScheduledReport> GetScheduledReports() => ScheduledReportManager.Instance.ScheduledReports;

        #endregion
    }
}
