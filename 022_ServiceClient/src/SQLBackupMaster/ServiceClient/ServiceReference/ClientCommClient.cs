namespace SQLBackupMaster.ServiceClient.ServiceReference {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ClientCommClient : System.ServiceModel.DuplexClientBase<IClientComm>, IClientComm {
        
        public ClientCommClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public ClientCommClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public ClientCommClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public ClientCommClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public ClientCommClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public void RegisterClientCallback() {
            base.Channel.RegisterClientCallback();
        }
        
        public System.Threading.Tasks.Task RegisterClientCallbackAsync() {
            return base.Channel.RegisterClientCallbackAsync();
        }
        
        public void UnRegisterClientCallback() {
            base.Channel.UnRegisterClientCallback();
        }
        
        public System.Threading.Tasks.Task UnRegisterClientCallbackAsync() {
            return base.Channel.UnRegisterClientCallbackAsync();
        }
        
        public void ExecuteAllBackupJobs() {
            base.Channel.ExecuteAllBackupJobs();
        }
        
        public System.Threading.Tasks.Task ExecuteAllBackupJobsAsync() {
            return base.Channel.ExecuteAllBackupJobsAsync();
        }
        
        public void ExecuteBackupJobsInStatus(SQLBackupMaster.Data.JobStatus jobStatus) {
            base.Channel.ExecuteBackupJobsInStatus(jobStatus);
        }
        
        public System.Threading.Tasks.Task ExecuteBackupJobsInStatusAsync(SQLBackupMaster.Data.JobStatus jobStatus) {
            return base.Channel.ExecuteBackupJobsInStatusAsync(jobStatus);
        }
        
        public void ExecuteMultipleBackupJobs(string[] jobIdList) {
            base.Channel.ExecuteMultipleBackupJobs(jobIdList);
        }
        
        public System.Threading.Tasks.Task ExecuteMultipleBackupJobsAsync(string[] jobIdList) {
            return base.Channel.ExecuteMultipleBackupJobsAsync(jobIdList);
        }
        
        public void ExecuteUnscheduledBackupJobs() {
            base.Channel.ExecuteUnscheduledBackupJobs();
        }
        
        public System.Threading.Tasks.Task ExecuteUnscheduledBackupJobsAsync() {
            return base.Channel.ExecuteUnscheduledBackupJobsAsync();
        }
        
        public void CancelBackupJob(string id) {
            base.Channel.CancelBackupJob(id);
        }
        
        public System.Threading.Tasks.Task CancelBackupJobAsync(string id) {
            return base.Channel.CancelBackupJobAsync(id);
        }
        
        public void CancelAllRunningBackupJobs() {
            base.Channel.CancelAllRunningBackupJobs();
        }
        
        public System.Threading.Tasks.Task CancelAllRunningBackupJobsAsync() {
            return base.Channel.CancelAllRunningBackupJobsAsync();
        }
        
        public void ExecuteBackupJob(string id, SQLBackupMaster.Data.DatabaseBackupType backupType) {
            base.Channel.ExecuteBackupJob(id, backupType);
        }
        
        public System.Threading.Tasks.Task ExecuteBackupJobAsync(string id, SQLBackupMaster.Data.DatabaseBackupType backupType) {
            return base.Channel.ExecuteBackupJobAsync(id, backupType);
        }
        
        public void ExecuteBackupJobByName(string name, SQLBackupMaster.Data.DatabaseBackupType backupType) {
            base.Channel.ExecuteBackupJobByName(name, backupType);
        }
        
        public System.Threading.Tasks.Task ExecuteBackupJobByNameAsync(string name, SQLBackupMaster.Data.DatabaseBackupType backupType) {
            return base.Channel.ExecuteBackupJobByNameAsync(name, backupType);
        }
        
        public void CancelJobRetry(string id) {
            base.Channel.CancelJobRetry(id);
        }
        
        public System.Threading.Tasks.Task CancelJobRetryAsync(string id) {
            return base.Channel.CancelJobRetryAsync(id);
        }
        
        public void SaveGlobalSettings(SQLBackupMaster.Data.GlobalSettings settings) {
            base.Channel.SaveGlobalSettings(settings);
        }
        
        public System.Threading.Tasks.Task SaveGlobalSettingsAsync(SQLBackupMaster.Data.GlobalSettings settings) {
            return base.Channel.SaveGlobalSettingsAsync(settings);
        }
        
        public void DeleteBackupJob(string id) {
            base.Channel.DeleteBackupJob(id);
        }
        
        public System.Threading.Tasks.Task DeleteBackupJobAsync(string id) {
            return base.Channel.DeleteBackupJobAsync(id);
        }
        
        public SQLBackupMaster.Data.BackupJob[] GetBackupJobs() {
            return base.Channel.GetBackupJobs();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.BackupJob[]> GetBackupJobsAsync() {
            return base.Channel.GetBackupJobsAsync();
        }
        
        public void SaveBackupJob(SQLBackupMaster.Data.BackupJob backupJob) {
            base.Channel.SaveBackupJob(backupJob);
        }
        
        public System.Threading.Tasks.Task SaveBackupJobAsync(SQLBackupMaster.Data.BackupJob backupJob) {
            return base.Channel.SaveBackupJobAsync(backupJob);
        }
        
        public void ImportBackupConfigFile(string jobFilePath, bool moved) {
            base.Channel.ImportBackupConfigFile(jobFilePath, moved);
        }
        
        public System.Threading.Tasks.Task ImportBackupConfigFileAsync(string jobFilePath, bool moved) {
            return base.Channel.ImportBackupConfigFileAsync(jobFilePath, moved);
        }
        
        public SQLBackupMaster.Data.BackupJob GetBackupJobByID(string id) {
            return base.Channel.GetBackupJobByID(id);
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.BackupJob> GetBackupJobByIDAsync(string id) {
            return base.Channel.GetBackupJobByIDAsync(id);
        }
        
        public SQLBackupMaster.Data.GlobalSettings GetGlobalSettings() {
            return base.Channel.GetGlobalSettings();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.GlobalSettings> GetGlobalSettingsAsync() {
            return base.Channel.GetGlobalSettingsAsync();
        }
        
        public void InstallLicense(string licenseKey) {
            base.Channel.InstallLicense(licenseKey);
        }
        
        public System.Threading.Tasks.Task InstallLicenseAsync(string licenseKey) {
            return base.Channel.InstallLicenseAsync(licenseKey);
        }
        
        public void RemoveCurrentLicense() {
            base.Channel.RemoveCurrentLicense();
        }
        
        public System.Threading.Tasks.Task RemoveCurrentLicenseAsync() {
            return base.Channel.RemoveCurrentLicenseAsync();
        }
        
        public bool SetJobchedulePaused(string id, bool isPaused) {
            return base.Channel.SetJobchedulePaused(id, isPaused);
        }
        
        public System.Threading.Tasks.Task<bool> SetJobchedulePausedAsync(string id, bool isPaused) {
            return base.Channel.SetJobchedulePausedAsync(id, isPaused);
        }
        
        public void ExecuteDestinationTest(SQLBackupMaster.Data.BackupDestination destination, SQLBackupMaster.Data.BackupJob job) {
            base.Channel.ExecuteDestinationTest(destination, job);
        }
        
        public System.Threading.Tasks.Task ExecuteDestinationTestAsync(SQLBackupMaster.Data.BackupDestination destination, SQLBackupMaster.Data.BackupJob job) {
            return base.Channel.ExecuteDestinationTestAsync(destination, job);
        }
        
        public void TestDatabaseConnection(string connString, SQLBackupMaster.Data.BackupJob job) {
            base.Channel.TestDatabaseConnection(connString, job);
        }
        
        public System.Threading.Tasks.Task TestDatabaseConnectionAsync(string connString, SQLBackupMaster.Data.BackupJob job) {
            return base.Channel.TestDatabaseConnectionAsync(connString, job);
        }
        
        public string GetServiceIdentity() {
            return base.Channel.GetServiceIdentity();
        }
        
        public System.Threading.Tasks.Task<string> GetServiceIdentityAsync() {
            return base.Channel.GetServiceIdentityAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.BackupJobStatusData[] GetBackupJobStatusReportData() {
            return base.Channel.GetBackupJobStatusReportData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.BackupJobStatusData[]> GetBackupJobStatusReportDataAsync() {
            return base.Channel.GetBackupJobStatusReportDataAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.FixedDriveData[] GetFixedDriveReportData() {
            return base.Channel.GetFixedDriveReportData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.FixedDriveData[]> GetFixedDriveReportDataAsync() {
            return base.Channel.GetFixedDriveReportDataAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.DbFileSizeData[] GetDatabaseFileSizes() {
            return base.Channel.GetDatabaseFileSizes();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.DbFileSizeData[]> GetDatabaseFileSizesAsync() {
            return base.Channel.GetDatabaseFileSizesAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.BackupScheduleData[] GetBackupScheduleData() {
            return base.Channel.GetBackupScheduleData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.BackupScheduleData[]> GetBackupScheduleDataAsync() {
            return base.Channel.GetBackupScheduleDataAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.RecoveryModelData[] GetRecoveryModelData() {
            return base.Channel.GetRecoveryModelData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.RecoveryModelData[]> GetRecoveryModelDataAsync() {
            return base.Channel.GetRecoveryModelDataAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.BackupHistoryData[] GetBackupHistoryData(int days) {
            return base.Channel.GetBackupHistoryData(days);
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.BackupHistoryData[]> GetBackupHistoryDataAsync(int days) {
            return base.Channel.GetBackupHistoryDataAsync(days);
        }
        
        public SQLBackupMaster.Data.Reporting.MostRecentFullData[] GetMostRecentFullData() {
            return base.Channel.GetMostRecentFullData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.MostRecentFullData[]> GetMostRecentFullDataAsync() {
            return base.Channel.GetMostRecentFullDataAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.SqlServerVersionData[] GetSqlServerVersionData() {
            return base.Channel.GetSqlServerVersionData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.SqlServerVersionData[]> GetSqlServerVersionDataAsync() {
            return base.Channel.GetSqlServerVersionDataAsync();
        }
        
        public SQLBackupMaster.Data.Reporting.MemoryData[] GetMemoryData() {
            return base.Channel.GetMemoryData();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.MemoryData[]> GetMemoryDataAsync() {
            return base.Channel.GetMemoryDataAsync();
        }
        
        public void SaveScheduledReport(SQLBackupMaster.Data.Reporting.ScheduledReport schedReport) {
            base.Channel.SaveScheduledReport(schedReport);
        }
        
        public System.Threading.Tasks.Task SaveScheduledReportAsync(SQLBackupMaster.Data.Reporting.ScheduledReport schedReport) {
            return base.Channel.SaveScheduledReportAsync(schedReport);
        }
        
        public void DeleteScheduledReport(string id) {
            base.Channel.DeleteScheduledReport(id);
        }
        
        public System.Threading.Tasks.Task DeleteScheduledReportAsync(string id) {
            return base.Channel.DeleteScheduledReportAsync(id);
        }
        
        public void RunScheduledReport(string id) {
            base.Channel.RunScheduledReport(id);
        }
        
        public System.Threading.Tasks.Task RunScheduledReportAsync(string id) {
            return base.Channel.RunScheduledReportAsync(id);
        }
        
        public void CancelScheduledReport(string id) {
            base.Channel.CancelScheduledReport(id);
        }
        
        public System.Threading.Tasks.Task CancelScheduledReportAsync(string id) {
            return base.Channel.CancelScheduledReportAsync(id);
        }
        
        public SQLBackupMaster.Data.Reporting.ScheduledReport[] GetScheduledReports() {
            return base.Channel.GetScheduledReports();
        }
        
        public System.Threading.Tasks.Task<SQLBackupMaster.Data.Reporting.ScheduledReport[]> GetScheduledReportsAsync() {
            return base.Channel.GetScheduledReportsAsync();
        }
    }
}
