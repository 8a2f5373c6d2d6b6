using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.ServiceClient.ServiceReference;
using System;

namespace SQLBackupMaster.ServiceClient
{
    /// <summary>
    /// Callback class handling response from services
    /// </summary>
    public abstract class CallbackHandlerBase : IClientCommCallback
    {
        /// <summary>
        /// Event fires when progress has been made on the job
        /// </summary>
        public static event BackupJobProgressEventHandler BackupJobProgress;

        /// <summary>
        /// Event fires when a scheduled report status becomes complete or failure
        /// </summary>
        public static event ScheduledReportStatusEventHandler ScheduledReportStatus;
        #region Inner Classes

        /// <summary>
        /// Class defining the information to be passed back when events fire pertaining to the status of a job
        /// </summary>
        public class BackupJobProgressEventArgs : EventArgs
        {
            /// <summary>
            /// Holds the four values unchanged; nothing is validated, so any argument may be null,
            /// including the transfer details when the notification carries no transfer progress.
            /// </summary>
            public BackupJobProgressEventArgs(BackupJob backupJob, DatabaseBackupType backupType, BackupJobExecutionContext.TransferProgressEventArgs transferEventArgs, string description)
            {
                BackupJob = backupJob;
                BackupType = backupType;
                TransferProgress = transferEventArgs;
                Description = description;
            }

            /// <summary>
            /// The backup job the event notification is about
            /// </summary>
            public BackupJob BackupJob { get; set; }

            /// <summary>
            /// The type of database backup type the job is running
            /// </summary>
            public DatabaseBackupType BackupType { get; set; }

            /// <summary>
            /// Information about the transfer progress of the job
            /// </summary>
            public BackupJobExecutionContext.TransferProgressEventArgs TransferProgress { get; set; }

            /// <summary>
            /// If any logging information is provided
            /// </summary>
            public string Description { get; set; }
        }
        #endregion

        /// <summary>
        /// Raise the <see cref="BackupJobProgress"/> event
        /// </summary>
        /// <param name="sender">object that is raising the event</param>
        /// <param name="e">Parameters defining the event progress</param>
        public static void OnJobProgress(object sender, BackupJobProgressEventArgs e)
        {
            // The event is static, so every handler instance and every subscriber shares one
            // invocation list. A subscriber that never unsubscribes stays reachable for the life
            // of the process.
            if (BackupJobProgress != null)
                BackupJobProgress(sender, e);
        }

        /// <summary>
        /// Raise the <see cref="ScheduledReportStatus"/> event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="schedReport"></param>
        public static void OnScheduledReportStatus(object sender, ScheduledReport schedReport)
        {
            // Same shared static invocation list as the job progress event, so subscribers
            // attached here outlive any single callback handler instance.
            if (ScheduledReportStatus != null)
                ScheduledReportStatus(sender, schedReport);
        }

        #region IClientCommCallback
        /// <summary>
        /// These are the duplex callback operations the service invokes. A derived class decides
        /// how to forward them, for example through OnJobProgress or OnScheduledReportStatus.
        /// </summary>
        public abstract void NotifyJobProgress(SQLBackupMaster.Data.BackupJob backupJob, SQLBackupMaster.Data.DatabaseBackupType backupType, string description);
        public abstract void NotifyJobTransferProgress(SQLBackupMaster.Data.BackupJob backupJob, SQLBackupMaster.Data.DatabaseBackupType backupType, SQLBackupMaster.Data.BackupJobExecutionContext.TransferProgressEventArgs args, string description);
        /// <summary>
        /// No static event exists for service shutdown, so the derived class alone decides what
        /// shutdown means for the client.
        /// </summary>
        public abstract void NotifyServiceShutdown();
        public abstract void NotifyScheduledReportStatus(ScheduledReport scheduledReport);
        #endregion

        /// <summary>
        /// Delegate for <see cref="BackupJobProgress"/>
        /// </summary>
        /// <param name="sender">object raising the event</param>
        /// <param name="e">parameters providing notification information</param>
        public delegate void BackupJobProgressEventHandler(object sender, BackupJobProgressEventArgs e);

        /// <summary>
        /// Delegate for <see cref="ScheduledReportStatus"/>
        /// </summary>
        /// <param name="sender">object raising the event</param>
        /// <param name="schedReport">parameters providing notification information</param>
        public delegate void ScheduledReportStatusEventHandler(object sender, ScheduledReport schedReport);
    }
}
