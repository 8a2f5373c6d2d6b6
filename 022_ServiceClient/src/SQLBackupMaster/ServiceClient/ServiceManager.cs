using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.ServiceClient.ServiceReference;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;

namespace SQLBackupMaster.ServiceClient
{
    /// <summary>
    /// Service manager to interface with the backup service
    /// </summary>
    public class ServiceManager
    {
        /// <summary>
        /// The number of miliseconds to sleep while retrying communication failure
        /// </summary>
        const int millsecondsSleepRetry = 100;

        /// <summary>
        /// maximum number of retries on comm failure
        /// </summary>
        const int maxClientRetry = 5;

        #region Fields, Properties
        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        public static ServiceManager Instance { get; } = new ServiceManager();
        /// <summary>
        /// Guards creation, replacement and teardown of Client. The service calls read Client
        /// inside GetSafeClient and then use it after the lock is released.
        /// </summary>
        private readonly object ClientLock = new object();
        private ClientCommClient Client { get; set; }
        private InstanceContext Context { get; set; }

        /// <summary>
        /// Five minutes for open and close, twenty minutes for send and receive. The long operation
        /// timeout keeps slow service calls from timing out before they finish.
        /// </summary>
        private readonly TimeSpan ClientOpenCloseTimeout = new TimeSpan(0, 0, 5, 0);
        private readonly TimeSpan ClientSendReceiveTimeout = new TimeSpan(0, 0, 20, 0);

        #endregion

        #region Events

        /// <summary>
        /// Client connection failed arguments
        /// </summary>
        public class ConnectionFailureEventArgs : EventArgs
        {
            /// <summary>
            /// Exception reported
            /// </summary>
            public Exception Exception;
            /// <summary>
            /// ctor
            /// </summary>
            /// <param name="ex"></param>
            public ConnectionFailureEventArgs(Exception ex)
            {
                Exception = ex;
            }
        }

        /// <summary>
        /// Fires when client connection failed
        /// </summary>
        public event EventHandler<ConnectionFailureEventArgs> ConnectionFailure;
        #endregion
        /// <summary>
        /// Gets a safe proxy client always returning opened client
        /// </summary>
        /// <returns>The proxy client to communicate over with services</returns>
        private ClientCommClient GetSafeClient()
        {
            // A faulted or closed proxy cannot be reused, so it is aborted rather than closed.
            // Closing a faulted channel throws, while Abort tears it down at once.
            lock (ClientLock)
            {
                // Dont let a non opened client survive by releasing and returning a new proxy
                if (Client != null && Client.State != CommunicationState.Opened)
                {
                    // The null assignment runs even if Abort throws, so the check below always
                    // builds a fresh proxy.
                    LanguageUtils.IgnoreErrorsFinal(() => { Client.Abort(); },
                                                    () => { Client = null; });
                }
                if (Client == null)
                {
                    // Context must already be set by RegisterClientCallback. The callback instance
                    // it wraps is the one that receives every duplex notification on this proxy.
                    Client = new ServiceReference.ClientCommClient(Context);
                    try
                    {
                        // Timeouts are applied before the first call, because
                        // RegisterClientCallback is what opens the channel.
                        ApplyClientTimeouts(Client);
                        Client.RegisterClientCallback();
                    }
                    catch (Exception ex) when (IsConnectionFailure(ex))
                    {
                        // Only connection failures (pipe or refused TCP) raise ConnectionFailure; other
                        // exceptions propagate without the event. The failed proxy stays in
                        // Client, and the next call aborts and replaces it because its state is
                        // not Opened.
                        ConnectionFailure?.Invoke(this, new ConnectionFailureEventArgs(ex));
                        throw;
                    }
                }
                return Client;
            }
        }

        /// <summary>
        /// Applies timeouts onto the connection
        /// </summary>
        /// <param name="client">client proxy to apply timeouts to</param>
        private void ApplyClientTimeouts(ClientCommClient client)
        {            
            // OperationTimeout governs each call on this channel, while the binding timeouts below
            // govern open, close and message transfer.
            client.InnerChannel.OperationTimeout = ClientSendReceiveTimeout;
            if (client.Endpoint.Binding != null)
            {
                client.Endpoint.Binding.OpenTimeout = ClientOpenCloseTimeout;
                client.Endpoint.Binding.CloseTimeout = ClientOpenCloseTimeout;
                client.Endpoint.Binding.ReceiveTimeout = ClientSendReceiveTimeout;
                client.Endpoint.Binding.SendTimeout = ClientSendReceiveTimeout;
            }
        }

        /// <summary>
        /// Gets whether the client is connected
        /// </summary>
        public bool IsClientConnectedOrConnecting()
        {
            // Client is read without taking ClientLock, so the answer may already be out of date
            // by the time the caller uses it.
            return Client?.State == CommunicationState.Opened || Client?.State == CommunicationState.Opening;
        }

        /// <summary>
        /// Sets the callback that is associated with the client and registers with the comm service
        /// </summary>
        /// <param name="callback">callback handler instance</param>
        public bool RegisterClientCallback(CallbackHandlerBase callback)
        {
            // Replacing Context does not rebuild an already opened proxy. The new callback only
            // takes effect once GetSafeClient creates a new client.
            Context = new InstanceContext(callback);
            GetSafeClient();
            // Returns false instead of throwing when the proxy exists but is not open. A pipe
            // failure inside GetSafeClient still throws.
            return Client?.State == CommunicationState.Opened;
        }

        /// <summary>
        /// UnRegisters the client callback with the comm service
        /// </summary>
        public void UnRegisterClientCallback()
        {
            lock (ClientLock)
            {
                if (Client != null && Client.State == CommunicationState.Opened)
                {
                    // Unregistering comes before Close so the service stops sending callbacks
                    // before the channel goes away. Client is cleared whether or not any of these
                    // steps throws.
                    LanguageUtils.IgnoreErrorsFinal(() => 
                    {
                        Client.UnRegisterClientCallback();
                        Client.Close();
                        Client.InnerChannel.Dispose();
                    },
                    () => { Client = null; });
                }
            }
        }

        /// <summary>
        /// The service cannot be reached: a broken pipe, or a refused TCP connection (under Mono a
        /// bare SocketException, under .NET one inside the CommunicationException).
        /// </summary>
        private static bool IsConnectionFailure(Exception ex)
        {
            return ex is SocketException || ex.InnerException is PipeException || ex.InnerException is SocketException;
        }

        /// <summary>
        /// Retry connection to the comm service repeately until limit is reached
        /// </summary>
        /// <typeparam name="T">return type of function</typeparam>
        /// <param name="func">the lambda</param>
        private static T InvokeWithRetry<T>(Func<T> func)
        {
            // Retries only connection failures (IsConnectionFailure); every other exception
            // escapes on the first attempt. Each failed attempt runs GetSafeClient again, which
            // replaces the faulted proxy.
            Exception lastEx = null;
            for (int attempt = 0; attempt < maxClientRetry; ++attempt)
            {
                try
                {
                    return func();
                }
                catch (Exception ex) when (IsConnectionFailure(ex))
                {
                    lastEx = ex;
                    // Linear backoff: waits of 100, 200, 300, 400 and 500 ms, so about 1.5 seconds
                    // in total across 5 attempts. The sleep also follows the last attempt.
                    Thread.Sleep(millsecondsSleepRetry * (attempt + 1));
                }
            }
            // The original exception and its cause are not kept as the inner exception;
            // only the message survives. lastEx is never null here, because the loop runs at least
            // once and leaves only by returning or catching.
            throw new CommunicationException(lastEx?.Message ?? "Unknown failure");
        }

        /// <summary>
        /// Retry connection to the comm service repeately until limit is reached
        /// </summary>
        /// <param name="func">the lambda</param>
        private static void InvokeWithRetry(Action func)
        {
            // Same retry policy as the generic overload, for calls with no result: at most 5
            // attempts, with waits of 100 to 500 ms.
            Exception lastEx = null;
            for (int attempt = 0; attempt < maxClientRetry; ++attempt)
            {
                try
                {
                    func();
                    return;
                }
                catch (Exception ex) when (IsConnectionFailure(ex))
                {
                    lastEx = ex;
                    Thread.Sleep(millsecondsSleepRetry * (attempt + 1));
                }
            }
            throw new CommunicationException(lastEx?.Message ?? "Unknown failure");
        }

        /// <summary>
        /// Invokes all jobs that are in the specified status
        /// </summary>
        /// <param name="jobStatus">The status to find all jobs for</param>
        public void ExecuteBackupJobsInStatus(JobStatus jobStatus)
        {
            // Every retried call goes back through GetSafeClient, so a proxy faulted by the
            // previous attempt is replaced before the next one.
            InvokeWithRetry(() => GetSafeClient().ExecuteBackupJobsInStatus(jobStatus));
        }

        /// <summary>
        /// Invokes multiple backup jobs immediately
        /// </summary>
        /// <param name="jobIdList">The job's ids to execute</param>
        public void ExecuteMultipleBackupJobs(List<string> jobIdList)
        {
            // Throws NullReferenceException before any service call if jobIdList is null. That
            // exception is not retried.
            InvokeWithRetry(() => GetSafeClient().ExecuteMultipleBackupJobs(jobIdList.ToArray()));
        }

        /// <summary>
        /// Invokes all jobs that are not scheduled immediately
        /// </summary>
        public void ExecuteUnscheduledBackupJobs()
        {
            InvokeWithRetry(() => GetSafeClient().ExecuteUnscheduledBackupJobs());
        }

        /// <summary>
        /// Invokes all jobs immediately
        /// </summary>
        public void ExecuteAllBackupJobs()
        {
            InvokeWithRetry(() => GetSafeClient().ExecuteAllBackupJobs());
        }

        /// <summary>
        /// Cancels the specified backup job, only works when job is running
        /// </summary>
        /// <param name="id">job id</param>
        public void CancelBackupJob(string id)
        {
            InvokeWithRetry(() => GetSafeClient().CancelBackupJob(id));
        }

        /// <summary>
        /// Cancels all running backup jobs, only works when jobs are running
        /// </summary>
        public void CancelAllRunningBackupJobs()
        {
            InvokeWithRetry(() => GetSafeClient().CancelAllRunningBackupJobs());
        }

        /// <summary>
        /// Invokes a backup job immediately
        /// </summary>
        /// <param name="id">The id of the job to execute</param>
        /// <param name="backupType">The backup type to execute the job under</param>
        public void ExecuteBackupJob(string id, DatabaseBackupType backupType)
        {
            InvokeWithRetry(() => GetSafeClient().ExecuteBackupJob(id, backupType));
        }

        /// <summary>
        /// Invokes a backup job immediately
        /// </summary>
        public void ExecuteBackupJobByName(string name, DatabaseBackupType backupType)
        {
            InvokeWithRetry(() => GetSafeClient().ExecuteBackupJobByName(name, backupType));
        }

        /// <summary>
        /// Forces a cancel on a job in retry state
        /// </summary>
        public void CancelJobRetry(string id)
        {
            InvokeWithRetry(() => GetSafeClient().CancelJobRetry(id));
        }

        /// <summary>
        /// Get all the backup jobs
        /// </summary>
        public List<BackupJob> GetBackupJobs()
        {
            return InvokeWithRetry(() => GetSafeClient().GetBackupJobs().ToList());
        }

        /// <summary>
        /// Save the backup job enqueues the job if new
        /// </summary>
        /// <param name="job">the job to save</param>
        public void SaveBackupJob(BackupJob job)
        {
            // A save that reached the service but failed while the reply pipe was breaking is sent
            // again, so the service sees the same save once more.
            InvokeWithRetry(() => GetSafeClient().SaveBackupJob(job));
        }

        /// <summary>
        /// Gets the job by it's id
        /// </summary>
        /// <param name="id">job it</param>
        /// <returns>the job</returns>
        public BackupJob GetJobByID(string id)
        {
            return InvokeWithRetry(() => GetSafeClient().GetBackupJobByID(id));
        }

        /// <summary>
        /// Gets the global program settings
        /// </summary>
        public GlobalSettings GetGlobalSettings()
        {
            return InvokeWithRetry(() => GetSafeClient().GetGlobalSettings());
        }

        /// <summary>
        /// Saves global program settings
        /// </summary>
        public void SaveGlobalSettings(GlobalSettings globalSettings)
        {
            InvokeWithRetry(() => GetSafeClient().SaveGlobalSettings(globalSettings));
        }

        /// <summary>
        /// Imports backup job settings from a file into the service
        /// </summary>
        /// <param name="jobFilePath">file path to xml definition of jobs</param>
        /// <param name="moved">true = move the file to specified location, false = copy file to the location</param>
        public void ImportJobs(string jobFilePath, bool moved)
        {
            InvokeWithRetry(() => GetSafeClient().ImportBackupConfigFile(jobFilePath, moved));
        }

        /// <summary>
        /// Installs the full license into the service
        /// </summary>
        /// <param name="licenseKey"></param>
        public void InstallLicense(string licenseKey)
        {
            // Retried on pipe failure like the other calls, so the license key may be sent to the
            // service more than once.
            InvokeWithRetry(() => GetSafeClient().InstallLicense(licenseKey));
        }

        /// <summary>
        /// Removes the current license
        /// </summary>
        public void RemoveCurrentLicense()
        {
            InvokeWithRetry(() => GetSafeClient().RemoveCurrentLicense());
        }

        /// <summary>
        /// Deletes a backup job by id
        /// </summary>
        /// <param name="id">job id</param>
        public void DeleteBackupJob(string id)
        {
            InvokeWithRetry(() => GetSafeClient().DeleteBackupJob(id));
        }
        /// <summary>
        /// Sets the job scheduling state of paused for the service
        /// </summary>
        /// <param name="id">job id</param>
        /// <param name="isPaused">flag to set paused state</param>
        /// <returns>true if changed, false otherwise</returns>
        public bool SetJobSchedulePaused(string id, bool isPaused)
        {
            return InvokeWithRetry(() => GetSafeClient().SetJobchedulePaused(id, isPaused));
        }

        /// <summary>
        /// Test a destination configuration
        /// </summary>
        /// <param name="dest">the destination</param>
        /// <param name="job">the job parent to the destination</param>
        public void TestDestination(BackupDestination dest, BackupJob job)
        {
            InvokeWithRetry(() => GetSafeClient().ExecuteDestinationTest(dest, job));
        }

        /// <summary>
        /// Connect and test a database connection string
        /// </summary>
        /// <param name="connString">conn string</param>
        /// <param name="job">the job encapsulating the server and logins to connect with</param>
        public void TestDatabaseConnection(string connString, BackupJob job)
        {
            InvokeWithRetry(() => GetSafeClient().TestDatabaseConnection(connString, job));
        }

        /// <summary>
        /// Gets the service identity
        /// </summary>
        public string GetServiceIdentity()
        {
            return InvokeWithRetry(() => GetSafeClient().GetServiceIdentity());
        }

        /// <summary>
        /// Gets backup job information for reporting
        /// </summary>
        public List<BackupJobStatusData> GetJobStatusReportData()
        {
            // The report and scheduled report calls below are not wrapped in InvokeWithRetry. A
            // pipe failure surfaces to the caller on the first attempt, though GetSafeClient may
            // still raise ConnectionFailure.
            return GetSafeClient().GetBackupJobStatusReportData().ToList();
        }

        /// <summary>
        /// Gets fixed drive information for reporting
        /// </summary>
        public List<FixedDriveData> GetFixedDriveReportData()
        {
            return GetSafeClient().GetFixedDriveReportData().ToList();
        }

        /// <summary>
        /// Gets backup schedules information for reporting
        /// </summary>
        public List<BackupScheduleData> GetBackupScheduleReportData()
        {
            return GetSafeClient().GetBackupScheduleData().ToList();
        }

        /// <summary>
        /// Gets recovery model of databases based on last job ran for server/db
        /// </summary>
        /// <returns></returns>
        public List<RecoveryModelData> GetRecoveryModelData()
        {
            return GetSafeClient().GetRecoveryModelData().ToList();
        }

        /// <summary>
        /// Gets database file sizes
        /// </summary>
        /// <returns></returns>
        public List<DbFileSizeData> GetDatabaseFileSizeReportData()
        {
            return GetSafeClient().GetDatabaseFileSizes().ToList();
        }

        /// <summary>
        /// Gets backup history for X days
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        public List<BackupHistoryData> GetBackupHistoryReportData(int days)
        {
            // days is passed through unchecked; the service decides what zero or a negative value
            // means.
            return GetSafeClient().GetBackupHistoryData(days).ToList();
        }

        /// <summary>
        /// Gets most recent full backup for all jobs per database
        /// </summary>
        /// <returns></returns>
        public List<MostRecentFullData> GetMostRecentFullData()
        {
            return GetSafeClient().GetMostRecentFullData().ToList();
        }

        /// <summary>
        /// Gets memory server information
        /// </summary>
        /// <returns></returns>
        public List<MemoryData> GetMemoryData()
        {
            return GetSafeClient().GetMemoryData().ToList();
        }

        /// <summary>
        /// List of SQL Server Versions per server
        /// </summary>
        public List<SqlServerVersionData> GetSqlServerVersionData()
        {
            return GetSafeClient().GetSqlServerVersionData().ToList();
        }

        /// <summary>
        /// Saves or adds the scheduled report to be executed on a schedule
        /// </summary>
        /// <param name="schedReport"></param>
        public void SaveScheduledReport(ScheduledReport schedReport)
        {
            // Scheduled report completion or failure comes back through the
            // NotifyScheduledReportStatus callback, not as the return of this call.
            GetSafeClient().SaveScheduledReport(schedReport);
        }

        /// <summary>
        /// Run a scheduled report
        /// </summary>
        /// <param name="id"></param>
        public void RunScheduledReport(string id)
        {
            GetSafeClient().RunScheduledReport(id);
        }

        /// <summary>
        /// Cancels a currently active scheduled report running in the service
        /// </summary>
        /// <param name="id"></param>
        public void CancelScheduledReport(string id)
        {
            GetSafeClient().CancelScheduledReport(id);
        }

        /// <summary>
        /// Gets all the scheduled reports
        /// </summary>
        /// <returns></returns>
        public List<ScheduledReport> GetScheduledReports()
        {
            return GetSafeClient().GetScheduledReports().ToList();
        }

        /// <summary>
        /// Deletes a scheduled report by id
        /// </summary>
        /// <param name="id"></param>
        public void DeleteScheduledReport(string id)
        {
            GetSafeClient().DeleteScheduledReport(id);
        }
    }
}
