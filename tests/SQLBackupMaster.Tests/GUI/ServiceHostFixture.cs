using System;
using System.ServiceModel;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.WCFServiceLib;

namespace SQLBackupMaster.Tests.GUI
{
    /// <summary>
    /// Hosts the service's ClientComm on this machine at the address of the tests' App.config and
    /// connects ServiceManager to it as the main program does at its start, so the view models'
    /// calls reach the service and its files (for tests in the "Service" collection, whose
    /// ServiceDataFixture puts those files back).
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable
    {
        private readonly ServiceHost host = new ServiceHost(typeof(ClientComm));

        public ServiceHostFixture()
        {
            var callback = new Callback();
            var address = new SQLBackupMaster.ServiceClient.ServiceReference.ClientCommClient(new InstanceContext(callback)).Endpoint.Address;
            host.AddServiceEndpoint(typeof(IClientComm), new NetTcpBinding(SecurityMode.None), address.Uri);
            host.Open();
            ServiceManager.Instance.RegisterClientCallback(callback);
        }

        public void Dispose()
        {
            ServiceManager.Instance.UnRegisterClientCallback();
            host.Close();
        }

        private sealed class Callback : CallbackHandlerBase
        {
            public override void NotifyJobProgress(BackupJob backupJob, DatabaseBackupType backupType, string description) { }

            public override void NotifyJobTransferProgress(BackupJob backupJob, DatabaseBackupType backupType, BackupJobExecutionContext.TransferProgressEventArgs args, string description) { }

            public override void NotifyServiceShutdown() { }

            public override void NotifyScheduledReportStatus(ScheduledReport scheduledReport) { }
        }
    }
}
