using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.Service;
using SQLBackupMaster.ServiceClient;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// Starts the service once for the "Service" collection as it starts (SQLBackupMasterService:
    /// jobs, settings, ClientComm hosted from the tests' App.config, scheduler), on a free port that
    /// the service's and the clients' endpoints of that App.config are pointed at, and connects
    /// ServiceManager to it as the main program does at its start. One service for all: under Mono a
    /// client stays open when its service goes, so ServiceManager could not move to another.
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable
    {
        private readonly TestService service = new TestService();

        public ServiceHostFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri("net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/SQLBackupMaster/ClientComm");
            listener.Stop();
            ((ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services")).Services[0].Endpoints[0].Address = address;
            ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints[0].Address = address;

            service.Start();
            ServiceManager.Instance.RegisterClientCallback(Callback);
        }

        public Callbacks Callback { get; } = new Callbacks();

        /// <summary>
        /// The service's stop ends the client's session too (a client's own Close waits a minute under Mono).
        /// </summary>
        public void Dispose()
        {
            service.End();
        }

        private sealed class TestService : SQLBackupMasterService
        {
            public void Start() => OnStart(new string[0]);

            public void End() => OnStop();
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public sealed class Callbacks : CallbackHandlerBase
        {
            public event Action<BackupJob> JobProgress;

            public override void NotifyJobProgress(BackupJob backupJob, DatabaseBackupType backupType, string description) => JobProgress?.Invoke(backupJob);

            public override void NotifyJobTransferProgress(BackupJob backupJob, DatabaseBackupType backupType, BackupJobExecutionContext.TransferProgressEventArgs args, string description) { }

            public override void NotifyServiceShutdown() { }

            public override void NotifyScheduledReportStatus(ScheduledReport scheduledReport) { }
        }
    }
}
