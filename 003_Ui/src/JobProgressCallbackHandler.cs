/*
 * Receives backup service callbacks and replays job and transfer progress as OnJobProgress events
 * on the WPF UI thread. Report-status and service-shutdown callbacks are accepted and ignored.
 */
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Threading;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.ServiceClient;

/// <summary>
/// Callbacks may arrive concurrently on worker threads rather than in the UI context, so each
/// handler marshals its work through the dispatcher itself.
/// </summary>
[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
public sealed class JobProgressCallbackHandler : CallbackHandlerBase
{
    public override void NotifyJobProgress(BackupJob job, DatabaseBackupType backupType, string description)
    {
        // Send priority runs ahead of other queued UI work, and Invoke blocks the callback thread
        // until subscribers finish. No transfer details exist here, so null is passed.
        Application.Current.Dispatcher?.Invoke(DispatcherPriority.Send, new Action(() =>
            OnJobProgress(this, new BackupJobProgressEventArgs(job, backupType, (BackupJobExecutionContext.TransferProgressEventArgs)null, description))));
    }

    public override void NotifyJobTransferProgress(BackupJob job, DatabaseBackupType backupType, BackupJobExecutionContext.TransferProgressEventArgs transferArgs, string description)
    {
        Application.Current.Dispatcher?.Invoke(DispatcherPriority.Send, new Action(() =>
            OnJobProgress(this, new BackupJobProgressEventArgs(job, backupType, transferArgs, description) { TransferProgress = transferArgs })));
    }

    public override void NotifyScheduledReportStatus(ScheduledReport report)
    {
    }

    public override void NotifyServiceShutdown()
    {
    }
}
