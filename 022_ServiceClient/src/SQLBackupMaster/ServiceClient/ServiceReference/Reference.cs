namespace SQLBackupMaster.ServiceClient.ServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference.IClientComm", CallbackContract=typeof(IClientCommCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IClientComm {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/RegisterClientCallback")]
        void RegisterClientCallback();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/RegisterClientCallback")]
        System.Threading.Tasks.Task RegisterClientCallbackAsync();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/UnRegisterClientCallback")]
        void UnRegisterClientCallback();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/UnRegisterClientCallback")]
        System.Threading.Tasks.Task UnRegisterClientCallbackAsync();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteAllBackupJobs")]
        void ExecuteAllBackupJobs();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteAllBackupJobs")]
        System.Threading.Tasks.Task ExecuteAllBackupJobsAsync();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteBackupJobsInStatus")]
        void ExecuteBackupJobsInStatus(SQLBackupMaster.Data.JobStatus jobStatus);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteBackupJobsInStatus")]
        System.Threading.Tasks.Task ExecuteBackupJobsInStatusAsync(SQLBackupMaster.Data.JobStatus jobStatus);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteMultipleBackupJobs")]
        void ExecuteMultipleBackupJobs(string[] jobIdList);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteMultipleBackupJobs")]
        System.Threading.Tasks.Task ExecuteMultipleBackupJobsAsync(string[] jobIdList);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteUnscheduledBackupJobs")]
        void ExecuteUnscheduledBackupJobs();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteUnscheduledBackupJobs")]
        System.Threading.Tasks.Task ExecuteUnscheduledBackupJobsAsync();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/CancelBackupJob")]
        void CancelBackupJob(string id);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/CancelBackupJob")]
        System.Threading.Tasks.Task CancelBackupJobAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/CancelAllRunningBackupJobs")]
        void CancelAllRunningBackupJobs();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/CancelAllRunningBackupJobs")]
        System.Threading.Tasks.Task CancelAllRunningBackupJobsAsync();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteBackupJob")]
        void ExecuteBackupJob(string id, SQLBackupMaster.Data.DatabaseBackupType backupType);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteBackupJob")]
        System.Threading.Tasks.Task ExecuteBackupJobAsync(string id, SQLBackupMaster.Data.DatabaseBackupType backupType);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteBackupJobByName")]
        void ExecuteBackupJobByName(string name, SQLBackupMaster.Data.DatabaseBackupType backupType);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/ExecuteBackupJobByName")]
        System.Threading.Tasks.Task ExecuteBackupJobByNameAsync(string name, SQLBackupMaster.Data.DatabaseBackupType backupType);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/CancelJobRetry")]
        void CancelJobRetry(string id);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/CancelJobRetry")]
        System.Threading.Tasks.Task CancelJobRetryAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SaveGlobalSettings", ReplyAction="http://tempuri.org/IClientComm/SaveGlobalSettingsResponse")]
        void SaveGlobalSettings(SQLBackupMaster.Data.GlobalSettings settings);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SaveGlobalSettings", ReplyAction="http://tempuri.org/IClientComm/SaveGlobalSettingsResponse")]
        System.Threading.Tasks.Task SaveGlobalSettingsAsync(SQLBackupMaster.Data.GlobalSettings settings);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/DeleteBackupJob", ReplyAction="http://tempuri.org/IClientComm/DeleteBackupJobResponse")]
        void DeleteBackupJob(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/DeleteBackupJob", ReplyAction="http://tempuri.org/IClientComm/DeleteBackupJobResponse")]
        System.Threading.Tasks.Task DeleteBackupJobAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupJobs", ReplyAction="http://tempuri.org/IClientComm/GetBackupJobsResponse")]
        SQLBackupMaster.Data.BackupJob[] GetBackupJobs();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupJobs", ReplyAction="http://tempuri.org/IClientComm/GetBackupJobsResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.BackupJob[]> GetBackupJobsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SaveBackupJob", ReplyAction="http://tempuri.org/IClientComm/SaveBackupJobResponse")]
        void SaveBackupJob(SQLBackupMaster.Data.BackupJob backupJob);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SaveBackupJob", ReplyAction="http://tempuri.org/IClientComm/SaveBackupJobResponse")]
        System.Threading.Tasks.Task SaveBackupJobAsync(SQLBackupMaster.Data.BackupJob backupJob);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/ImportBackupConfigFile", ReplyAction="http://tempuri.org/IClientComm/ImportBackupConfigFileResponse")]
        void ImportBackupConfigFile(string jobFilePath, bool moved);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/ImportBackupConfigFile", ReplyAction="http://tempuri.org/IClientComm/ImportBackupConfigFileResponse")]
        System.Threading.Tasks.Task ImportBackupConfigFileAsync(string jobFilePath, bool moved);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupJobByID", ReplyAction="http://tempuri.org/IClientComm/GetBackupJobByIDResponse")]
        SQLBackupMaster.Data.BackupJob GetBackupJobByID(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupJobByID", ReplyAction="http://tempuri.org/IClientComm/GetBackupJobByIDResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.BackupJob> GetBackupJobByIDAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetGlobalSettings", ReplyAction="http://tempuri.org/IClientComm/GetGlobalSettingsResponse")]
        SQLBackupMaster.Data.GlobalSettings GetGlobalSettings();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetGlobalSettings", ReplyAction="http://tempuri.org/IClientComm/GetGlobalSettingsResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.GlobalSettings> GetGlobalSettingsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/InstallLicense", ReplyAction="http://tempuri.org/IClientComm/InstallLicenseResponse")]
        void InstallLicense(string licenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/InstallLicense", ReplyAction="http://tempuri.org/IClientComm/InstallLicenseResponse")]
        System.Threading.Tasks.Task InstallLicenseAsync(string licenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/RemoveCurrentLicense", ReplyAction="http://tempuri.org/IClientComm/RemoveCurrentLicenseResponse")]
        void RemoveCurrentLicense();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/RemoveCurrentLicense", ReplyAction="http://tempuri.org/IClientComm/RemoveCurrentLicenseResponse")]
        System.Threading.Tasks.Task RemoveCurrentLicenseAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SetJobchedulePaused", ReplyAction="http://tempuri.org/IClientComm/SetJobchedulePausedResponse")]
        bool SetJobchedulePaused(string id, bool isPaused);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SetJobchedulePaused", ReplyAction="http://tempuri.org/IClientComm/SetJobchedulePausedResponse")]
        System.Threading.Tasks.Task<bool> SetJobchedulePausedAsync(string id, bool isPaused);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/ExecuteDestinationTest", ReplyAction="http://tempuri.org/IClientComm/ExecuteDestinationTestResponse")]
        void ExecuteDestinationTest(SQLBackupMaster.Data.BackupDestination destination, SQLBackupMaster.Data.BackupJob job);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/ExecuteDestinationTest", ReplyAction="http://tempuri.org/IClientComm/ExecuteDestinationTestResponse")]
        System.Threading.Tasks.Task ExecuteDestinationTestAsync(SQLBackupMaster.Data.BackupDestination destination, SQLBackupMaster.Data.BackupJob job);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/TestDatabaseConnection", ReplyAction="http://tempuri.org/IClientComm/TestDatabaseConnectionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(SQLBackupMaster.Data.ServiceFault), Action="http://tempuri.org/IClientComm/TestDatabaseConnectionServiceFaultFault", Name="ServiceFault", Namespace="http://schemas.datacontract.org/2004/07/SQLBackupMaster.Data")]
        void TestDatabaseConnection(string connString, SQLBackupMaster.Data.BackupJob job);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/TestDatabaseConnection", ReplyAction="http://tempuri.org/IClientComm/TestDatabaseConnectionResponse")]
        System.Threading.Tasks.Task TestDatabaseConnectionAsync(string connString, SQLBackupMaster.Data.BackupJob job);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetServiceIdentity", ReplyAction="http://tempuri.org/IClientComm/GetServiceIdentityResponse")]
        string GetServiceIdentity();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetServiceIdentity", ReplyAction="http://tempuri.org/IClientComm/GetServiceIdentityResponse")]
        System.Threading.Tasks.Task<string> GetServiceIdentityAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupJobStatusReportData", ReplyAction="http://tempuri.org/IClientComm/GetBackupJobStatusReportDataResponse")]
        SQLBackupMaster.Data.Reporting.BackupJobStatusData[] GetBackupJobStatusReportData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupJobStatusReportData", ReplyAction="http://tempuri.org/IClientComm/GetBackupJobStatusReportDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.BackupJobStatusData[]> GetBackupJobStatusReportDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetFixedDriveReportData", ReplyAction="http://tempuri.org/IClientComm/GetFixedDriveReportDataResponse")]
        SQLBackupMaster.Data.Reporting.FixedDriveData[] GetFixedDriveReportData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetFixedDriveReportData", ReplyAction="http://tempuri.org/IClientComm/GetFixedDriveReportDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.FixedDriveData[]> GetFixedDriveReportDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetDatabaseFileSizes", ReplyAction="http://tempuri.org/IClientComm/GetDatabaseFileSizesResponse")]
        SQLBackupMaster.Data.Reporting.DbFileSizeData[] GetDatabaseFileSizes();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetDatabaseFileSizes", ReplyAction="http://tempuri.org/IClientComm/GetDatabaseFileSizesResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.DbFileSizeData[]> GetDatabaseFileSizesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupScheduleData", ReplyAction="http://tempuri.org/IClientComm/GetBackupScheduleDataResponse")]
        SQLBackupMaster.Data.Reporting.BackupScheduleData[] GetBackupScheduleData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupScheduleData", ReplyAction="http://tempuri.org/IClientComm/GetBackupScheduleDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.BackupScheduleData[]> GetBackupScheduleDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetRecoveryModelData", ReplyAction="http://tempuri.org/IClientComm/GetRecoveryModelDataResponse")]
        SQLBackupMaster.Data.Reporting.RecoveryModelData[] GetRecoveryModelData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetRecoveryModelData", ReplyAction="http://tempuri.org/IClientComm/GetRecoveryModelDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.RecoveryModelData[]> GetRecoveryModelDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupHistoryData", ReplyAction="http://tempuri.org/IClientComm/GetBackupHistoryDataResponse")]
        SQLBackupMaster.Data.Reporting.BackupHistoryData[] GetBackupHistoryData(int days);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetBackupHistoryData", ReplyAction="http://tempuri.org/IClientComm/GetBackupHistoryDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.BackupHistoryData[]> GetBackupHistoryDataAsync(int days);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetMostRecentFullData", ReplyAction="http://tempuri.org/IClientComm/GetMostRecentFullDataResponse")]
        SQLBackupMaster.Data.Reporting.MostRecentFullData[] GetMostRecentFullData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetMostRecentFullData", ReplyAction="http://tempuri.org/IClientComm/GetMostRecentFullDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.MostRecentFullData[]> GetMostRecentFullDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetSqlServerVersionData", ReplyAction="http://tempuri.org/IClientComm/GetSqlServerVersionDataResponse")]
        SQLBackupMaster.Data.Reporting.SqlServerVersionData[] GetSqlServerVersionData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetSqlServerVersionData", ReplyAction="http://tempuri.org/IClientComm/GetSqlServerVersionDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.SqlServerVersionData[]> GetSqlServerVersionDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetMemoryData", ReplyAction="http://tempuri.org/IClientComm/GetMemoryDataResponse")]
        SQLBackupMaster.Data.Reporting.MemoryData[] GetMemoryData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetMemoryData", ReplyAction="http://tempuri.org/IClientComm/GetMemoryDataResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.MemoryData[]> GetMemoryDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SaveScheduledReport", ReplyAction="http://tempuri.org/IClientComm/SaveScheduledReportResponse")]
        void SaveScheduledReport(SQLBackupMaster.Data.Reporting.ScheduledReport schedReport);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/SaveScheduledReport", ReplyAction="http://tempuri.org/IClientComm/SaveScheduledReportResponse")]
        System.Threading.Tasks.Task SaveScheduledReportAsync(SQLBackupMaster.Data.Reporting.ScheduledReport schedReport);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/DeleteScheduledReport", ReplyAction="http://tempuri.org/IClientComm/DeleteScheduledReportResponse")]
        void DeleteScheduledReport(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/DeleteScheduledReport", ReplyAction="http://tempuri.org/IClientComm/DeleteScheduledReportResponse")]
        System.Threading.Tasks.Task DeleteScheduledReportAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/RunScheduledReport", ReplyAction="http://tempuri.org/IClientComm/RunScheduledReportResponse")]
        void RunScheduledReport(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/RunScheduledReport", ReplyAction="http://tempuri.org/IClientComm/RunScheduledReportResponse")]
        System.Threading.Tasks.Task RunScheduledReportAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/CancelScheduledReport", ReplyAction="http://tempuri.org/IClientComm/CancelScheduledReportResponse")]
        void CancelScheduledReport(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/CancelScheduledReport", ReplyAction="http://tempuri.org/IClientComm/CancelScheduledReportResponse")]
        System.Threading.Tasks.Task CancelScheduledReportAsync(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetScheduledReports", ReplyAction="http://tempuri.org/IClientComm/GetScheduledReportsResponse")]
        SQLBackupMaster.Data.Reporting.ScheduledReport[] GetScheduledReports();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IClientComm/GetScheduledReports", ReplyAction="http://tempuri.org/IClientComm/GetScheduledReportsResponse")]
        System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.ScheduledReport[]> GetScheduledReportsAsync();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IClientCommCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/NotifyJobProgress")]
        void NotifyJobProgress(SQLBackupMaster.Data.BackupJob backupJob, SQLBackupMaster.Data.DatabaseBackupType backupType, string description);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/NotifyJobTransferProgress")]
        void NotifyJobTransferProgress(SQLBackupMaster.Data.BackupJob backupJob, SQLBackupMaster.Data.DatabaseBackupType backupType, SQLBackupMaster.Data.BackupJobExecutionContext.TransferProgressEventArgs args, string description);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/NotifyServiceShutdown")]
        void NotifyServiceShutdown();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IClientComm/NotifyScheduledReportStatus")]
        void NotifyScheduledReportStatus(SQLBackupMaster.Data.Reporting.ScheduledReport scheduledReport);
    }
}
