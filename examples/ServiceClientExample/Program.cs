// Example for the ServiceClient library: the part of the main program that talks to the service.
// Lists the service's jobs, saves a job that backs up one database to a folder, runs it and prints the
// service's progress callbacks until the job ends.
//   mono ServiceClientExample.exe SERVER USER PASSWORD DATABASE FOLDER
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.ServiceClient;

namespace SQLBackupMaster.Examples
{
    /// <summary>
    /// Callbacks may come on several threads at once and not on the main thread, so the handler
    /// only prints and signals; Main waits on Ended instead of polling the service.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class ProgressPrinter : CallbackHandlerBase
    {
        /// <summary>
        /// Set when the watched job reaches an end status or the service shuts down; Main blocks on
        /// it until then.
        /// </summary>
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
        /// <summary>
        /// Set by Main just before the run starts; notices about other jobs are printed but never
        /// end the wait.
        /// </summary>
        public string JobId;
        public JobStatus FinalStatus;

        public override void NotifyJobProgress(BackupJob job, DatabaseBackupType type, string text)
        {
            Console.WriteLine($"{job.Name} ({type}): {job.JobStatusString} {text}");
            // Finished, FinishedWithErrors, Failed and Cancelled count as the end of the run; any
            // other status keeps Main waiting.
            if (job.ID == JobId && job.JobStatus is JobStatus.Finished or JobStatus.FinishedWithErrors or JobStatus.Failed or JobStatus.Cancelled)
            {
                // Written before Ended.Set, so Main reads it only after Wait returns.
                FinalStatus = job.JobStatus;
                Ended.Set();
            }
        }

        public override void NotifyJobTransferProgress(BackupJob job, DatabaseBackupType type, BackupJobExecutionContext.TransferProgressEventArgs args, string text)
        {
            Console.WriteLine($"{job.Name}: {args.FileName} {args.BytesTransferred}/{args.BytesTotal} bytes {text}");
        }

        public override void NotifyServiceShutdown()
        {
            Console.WriteLine("The service is shutting down.");
            Ended.Set();
        }

        /// <summary>
        /// Report notices are ignored here.
        /// </summary>
        public override void NotifyScheduledReportStatus(ScheduledReport scheduledReport)
        {
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly five positional arguments are needed; any other count prints the usage and
            // exits with 2.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: ServiceClientExample.exe SERVER USER PASSWORD DATABASE FOLDER");
                return 2;
            }

            var printer = new ProgressPrinter();
            // Registered before any call so no progress of the run is missed; the finally block
            // unregisters it whether the run ends, fails or throws.
            ServiceManager.Instance.RegisterClientCallback(printer);
            try
            {
                var jobs = ServiceManager.Instance.GetBackupJobs();
                foreach (var existing in jobs)
                    Console.WriteLine($"Job '{existing.Name}': {existing.JobStatusString}, last run {existing.LastRunString}, next run {existing.NextRunString}");

                var name = "Example backup of " + args[3];
                // A job of the same name from an earlier run is reused and overwritten, so
                // repeated runs do not pile up jobs.
                var job = jobs.FirstOrDefault(j => j.Name == name) ?? new BackupJob { Name = name };
                job.Source.ServerInstance = args[0];
                job.Source.UseWindowsAuth = false;
                job.Source.UserName = args[1];
                job.Source.Password = args[2];
                job.Source.BackupDatabaseNames = new List<string> { args[3] };
                var destination = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
                destination.Settings["RemoteDir"] = args[4];
                // Replaces every destination the reused job had with this single folder
                // destination.
                job.Destinations = new List<BackupDestination> { destination };
                ServiceManager.Instance.SaveBackupJob(job);

                printer.JobId = job.ID;
                ServiceManager.Instance.ExecuteBackupJob(job.ID, DatabaseBackupType.Full);
                printer.Ended.Wait();
                Console.WriteLine($"Job '{name}' ended: {printer.FinalStatus}");
                // Exit code 0 only for Finished; any other final status gives 1.
                return printer.FinalStatus == JobStatus.Finished ? 0 : 1;
            }
            finally
            {
                ServiceManager.Instance.UnRegisterClientCallback();
            }
        }
    }
}
