using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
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
            // netTcpBinding (security None) without its transaction flow element, which under Mono
            // leaves an ambient transaction on the thread that opens the host (SqlClient would then
            // try to enlist in it); the client's netTcpBinding talks to it all the same.
            host.AddServiceEndpoint(typeof(IClientComm), new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement()), address.Uri);
            host.Open();
            ServiceManager.Instance.RegisterClientCallback(callback);
        }

        /// <summary>
        /// Aborting the host ends its sessions, so ClientComm drops this client's callback before
        /// it sends anything to it (a graceful close waits a minute under Mono).
        /// </summary>
        public void Dispose()
        {
            host.Abort();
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
