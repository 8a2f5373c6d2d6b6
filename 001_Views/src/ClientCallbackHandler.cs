/*
 * Receives service callbacks about job progress, transfer progress, report status and shutdown,
 * and replays each on the WPF UI thread through a synchronous dispatcher call at Send priority, so
 * base-class events and dialogs run where UI code can touch controls.
 */
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Threading;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.ServiceClient;

/// <summary>
/// Multiple concurrency with no synchronization context lets callbacks arrive on service threads at
/// the same time, so each method marshals to the dispatcher itself.
/// </summary>
[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
public sealed class ClientCallbackHandler : CallbackHandlerBase
{
    public override void NotifyJobProgress(BackupJob job, DatabaseBackupType type, string text)
    {
        var dispatcher = Application.Current.Dispatcher;
        // Without a dispatcher the notification is dropped.
        if (dispatcher != null)
        {
            dispatcher.Invoke(DispatcherPriority.Send, 
                (Action)(() => OnJobProgress(this, new BackupJobProgressEventArgs(job, type, null, text))));
        }
    }

    public override void NotifyJobTransferProgress(BackupJob job, DatabaseBackupType type, BackupJobExecutionContext.TransferProgressEventArgs args, string text)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher != null)
        {
            // The transfer arguments go to the constructor and are also assigned to
            // TransferProgress.
            dispatcher.Invoke(DispatcherPriority.Send, 
                (Action)(() => OnJobProgress(this, new BackupJobProgressEventArgs(job, type, args, text) { TransferProgress = args})));
        }
    }

    public override void NotifyServiceShutdown()
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.Invoke(DispatcherPriority.Send, 
                (Action)(() => {
                    MessageBoxHelper.ShowGenericError(GlobalStrings.ApplicationName + Resources.MsgServiceShutdownMessage, false);
                    // The process exits with code 1 after the error message call returns; any
                    // exception from Environment.Exit is ignored.
                    LanguageUtils.IgnoreErrors(() => Environment.Exit(1));
                }));
        }
    }

    public override void NotifyScheduledReportStatus(ScheduledReport report)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.Invoke(DispatcherPriority.Send, 
                (Action)(() => OnScheduledReportStatus(this, report)));
        }
    }
}
