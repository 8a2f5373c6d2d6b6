using System;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.WCFServiceLib;

namespace SQLBackupMaster.Service
{
    /// <summary>
    /// The Windows service: hosts ClientComm (endpoint in App.config) and runs the scheduler.
    /// </summary>
    public class SQLBackupMasterService : ServiceBase
    {
        private ServiceHost host;
        private Scheduler scheduler;

        public SQLBackupMasterService()
        {
            ServiceName = "SQLBackupMasterService";
        }

        public static void Main()
        {
            Run(new SQLBackupMasterService());
        }

        protected override void OnStart(string[] args)
        {
            // The data folder must exist before anything saves to it.
            Directory.CreateDirectory(GlobalStrings.AppFolderCommon);

            // Loading the jobs also resets the state of jobs that were left running.
            var jobManager = BackupJobManager.Instance;
            Telemetry.Enabled = GlobalSettingsManager.Instance.GlobalSettings.EnableTelemetry;
            jobManager.TryMajorVersionUpgradeBackup();

            host = new ServiceHost(typeof(ClientComm));
            host.Open();

            scheduler = new Scheduler();
            scheduler.Start(TimeSpan.FromSeconds(15));
        }

        protected override void OnStop()
        {
            scheduler?.Dispose();
            ClientComm.NotifyServiceShutdown();
            BackupJobManager.Instance.CancelAllRunningBackupJobs();
            LanguageUtils.IgnoreErrors(() => host?.Close(TimeSpan.FromSeconds(10)));
        }
    }
}
