/*
 * Defines a duplex WCF contract through which a client drives the backup service: it starts and
 * cancels backup jobs, saves and reads jobs, settings and scheduled reports, manages the license
 * and pulls report data. Commands that start or cancel work are one-way, so the client returns at
 * once and hears about progress through IClientCommCallback, which the service calls back over the
 * same session. Configuration and query operations are request-reply, so they block until the
 * service answers and let service faults reach the caller.
 */
using System.Collections.Generic;
using System.ServiceModel;
using SQLBackupMaster.Common;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;

namespace SQLBackupMaster.WCFServiceLib
{
    /// <summary>
    /// SessionMode.Required forces every binding used with this contract to support sessions; WCF
    /// ties a callback channel to a session, so without one the service could not reach
    /// IClientCommCallback.
    /// </summary>
    [ServiceContract(
        SessionMode = SessionMode.Required,
        CallbackContract = typeof(IClientCommCallback))]
    public interface IClientComm
    {
        /// <summary>
        /// One-way, so the client gets no confirmation that registration worked, and a service-side
        /// error is not returned to it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RegisterClientCallback();

        [OperationContract(IsOneWay = true)]
        void UnRegisterClientCallback();

        /// <summary>
        /// Like the other run and cancel commands below, this returns once the message is sent, not
        /// when the jobs finish.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ExecuteAllBackupJobs();
        
        [OperationContract(IsOneWay = true)]
        void ExecuteBackupJobsInStatus(JobStatus jobStatus);

        [OperationContract(IsOneWay = true)]
        void ExecuteMultipleBackupJobs(string[] jobIdList);
        
        [OperationContract(IsOneWay = true)]
        void ExecuteUnscheduledBackupJobs();

        [OperationContract(IsOneWay = true)]
        void CancelBackupJob(string id);

        [OperationContract(IsOneWay = true)]
        void CancelAllRunningBackupJobs();

        [OperationContract(IsOneWay = true)]
        void ExecuteBackupJob(string id, DatabaseBackupType backupType);
        
        [OperationContract(IsOneWay = true)]
        void ExecuteBackupJobByName(string name, DatabaseBackupType backupType);

        [OperationContract(IsOneWay = true)]
        void CancelJobRetry(string id);

        /// <summary>
        /// IsOneWay = false is the default, written out here; the client waits until the save
        /// completes, and an exception reaches it as a fault.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void SaveGlobalSettings(GlobalSettings settings);

        /// <summary>
        /// From here on operations carry no IsOneWay flag and are request-reply, even when they
        /// return void.
        /// </summary>
        [OperationContract]
        void DeleteBackupJob(string id);

        [OperationContract]
        List<BackupJob> GetBackupJobs();

        [OperationContract]
        void SaveBackupJob(BackupJob backupJob);

        [OperationContract]
        void ImportBackupConfigFile(string jobFilePath, bool moved);

        [OperationContract]
        BackupJob GetBackupJobByID(string id);

        [OperationContract]
        GlobalSettings GetGlobalSettings();

        [OperationContract]
        void InstallLicense(string licenseKey);

        [OperationContract]
        void RemoveCurrentLicense();

        [OperationContract]
        bool SetJobchedulePaused(string id, bool isPaused);

        [OperationContract]
        void ExecuteDestinationTest(BackupDestination destination, BackupJob job);
        
        /// <summary>
        /// Declaring ServiceFault lets clients catch FaultException&lt;ServiceFault&gt; with its
        /// detail when the connection test fails. The fault goes out under the reply's action: a duplex
        /// client under Mono reads a fault only as the reply of its operation, and a client finds the
        /// ServiceFault detail by its name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ServiceFault), Action = "http://tempuri.org/IClientComm/TestDatabaseConnectionResponse")]
        void TestDatabaseConnection(string connString, BackupJob job);

        [OperationContract]
        string GetServiceIdentity();
        
        [OperationContract]
        List<BackupJobStatusData> GetBackupJobStatusReportData();

        [OperationContract]
        List<FixedDriveData> GetFixedDriveReportData();

        [OperationContract]
        List<DbFileSizeData> GetDatabaseFileSizes();

        [OperationContract]
        List<BackupScheduleData> GetBackupScheduleData();

        [OperationContract]
        List<RecoveryModelData> GetRecoveryModelData();
        
        /// <summary>
        /// The contract puts no bound on days; the value goes to the service as given.
        /// </summary>
        [OperationContract]
        List<BackupHistoryData> GetBackupHistoryData(int days);

        [OperationContract]
        List<MostRecentFullData> GetMostRecentFullData();

        [OperationContract]
        List<SqlServerVersionData> GetSqlServerVersionData();
        
        [OperationContract]
        List<MemoryData> GetMemoryData();
        
        [OperationContract]
        void SaveScheduledReport(ScheduledReport schedReport);
        
        [OperationContract]
        void DeleteScheduledReport(string id);
        
        [OperationContract]
        void RunScheduledReport(string id);

        [OperationContract]
        void CancelScheduledReport(string id);
        
        [OperationContract]
        List<ScheduledReport> GetScheduledReports();
    }

    /// <summary>
    /// The client implements this interface, and the service invokes it over the session's callback
    /// channel.
    /// </summary>
    [ServiceContract]
    public interface IClientCommCallback
    {
        /// <summary>
        /// Each callback operation is one-way, so the service does not wait for a client to process
        /// a notification.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyJobProgress(BackupJob backupJob, DatabaseBackupType backupType, string description);
        
        [OperationContract(IsOneWay = true)]
        void NotifyJobTransferProgress(BackupJob backupJob, DatabaseBackupType backupType, BackupJobExecutionContext.TransferProgressEventArgs args, string description);

        [OperationContract(IsOneWay = true)]
        void NotifyServiceShutdown();
        
        [OperationContract(IsOneWay = true)]
        void NotifyScheduledReportStatus(ScheduledReport scheduledReport);
    }

}
