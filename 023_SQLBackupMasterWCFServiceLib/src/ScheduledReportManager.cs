/*
 * Keeps the scheduled reports in one process-wide list, persisted as XML through
 * DataContractSerializer, and runs each report on its own long-running task. A run is registered
 * in runningReports by report ID from start to end, which keeps a report from running twice at
 * once and lets a cancel reach its token. oThreadSync guards the list and oSerializeToFileLock
 * guards the file; saves, deletes and the end of every run write the whole list back. Clients are
 * told of status changes only through SetStatus, which looks the report up by ID so that a copy
 * saved during a run gets the final status.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;

namespace SQLBackupMaster.WCFServiceLib
{
    /// <summary>
    /// Holds the scheduled reports, kept in ScheduledReportJobFile.dat, and runs them: on demand or
    /// when the scheduler finds them due. A run gathers the report's data, renders it (ReportRenderer),
    /// zips it when Compress is set, saves it to the SaveExportFilePath folder and mails it to the
    /// recipients. Clients hear of each status change through NotifyScheduledReportStatus.
    /// </summary>
    public class ScheduledReportManager
    {
        /// <summary>
        /// Guards the lazy creation of the single instance.
        /// </summary>
        private static readonly object SyncInstance = new object();
        private static ScheduledReportManager instance;
        /// <summary>
        /// Guards scheduledReports for short list operations; it is released before any file is
        /// written.
        /// </summary>
        private readonly object oThreadSync = new object();
        /// <summary>
        /// Keeps two writes, from saves or from run ends, from using the one temp file at the same
        /// time.
        /// </summary>
        private readonly object oSerializeToFileLock = new object();
        /// <summary>
        /// Runs in progress, keyed by report ID; an entry lives from the TryAdd in
        /// RunScheduledReportAsync until the finally of its task.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScheduledReportExecutionContext> runningReports = new ConcurrentDictionary<string, ScheduledReportExecutionContext>();
        /// <summary>
        /// Replaced as a whole by Load; otherwise changed only under oThreadSync.
        /// </summary>
        private List<ScheduledReport> scheduledReports = new List<ScheduledReport>();

        private ScheduledReportManager()
        {
            // A missing or unreadable file leaves the list empty.
            LanguageUtils.IgnoreErrors(Load);
        }

        /// <summary>
        /// Created on first use, so the constructor's Load runs once, under SyncInstance.
        /// </summary>
        public static ScheduledReportManager Instance
        {
            get
            {
                lock (SyncInstance)
                    return instance ?? (instance = new ScheduledReportManager());
            }
        }

        public List<ScheduledReport> ScheduledReports
        {
            get
            {
                // Hands out a copy of the list, so callers can enumerate it while reports are
                // saved or deleted; the reports in it are the kept objects themselves.
                lock (oThreadSync)
                    return scheduledReports.ToList();
            }
        }

        public ScheduledReport GetScheduledReportByID(string id)
        {
            lock (oThreadSync)
                return scheduledReports.FirstOrDefault(r => r.ID == id);
        }

        /// <summary>
        /// Replaces the report of the same ID, else adds it; the status stays the one kept here.
        /// </summary>
        public void SaveScheduledReport(ScheduledReport report)
        {
            lock (oThreadSync)
            {
                // The match goes through ScheduledReport's own Equals. A new report starts as
                // Ready, and a replacing one takes over the kept status, so a save during a run
                // does not clear Running.
                var index = scheduledReports.IndexOf(report);
                if (index == -1)
                {
                    report.ReportStatus = ScheduledReportStatus.Ready;
                    scheduledReports.Add(report);
                }
                else
                {
                    report.ReportStatus = scheduledReports[index].ReportStatus;
                    scheduledReports[index] = report;
                }
            }

            // Called outside oThreadSync; Serialize takes its own snapshot of the list.
            Serialize();
        }

        public void DeleteScheduledReport(string id)
        {
            // A running copy is only signalled; its task still ends on its own and notifies its
            // end.
            CancelScheduledReport(id);
            lock (oThreadSync)
                scheduledReports.RemoveAll(r => r.ID == id);
            Serialize();
        }

        public void CancelScheduledReport(string id)
        {
            // Only signals the token; an ID that is not running is ignored, and Execute notices
            // the cancel at its next check.
            if (runningReports.TryGetValue(id, out var context))
                context.CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Starts the report unless it is unknown or already running; null then.
        /// </summary>
        public Task RunScheduledReportAsync(string id, bool initiatedByScheduler = false)
        {
            var report = GetScheduledReportByID(id);
            if (report == null)
                return null;

            // The context is built before the TryAdd and is dropped if a run of the same ID is
            // already registered.
            var context = new ScheduledReportExecutionContext(report, initiatedByScheduler, GlobalSettingsManager.Instance.GlobalSettings);
            if (!runningReports.TryAdd(id, context))
                return null;

            // LastRun is set at start, so GetNextRun moves past this run at once and IsDue does
            // not pick the report again while it is still going.
            report.LastRun = DateTime.Now;
            SetStatus(report, ScheduledReportStatus.Running);

            // LongRunning keeps a run, which can block on data gathering and mail, off the pool
            // threads; CancellationToken.None lets the task always start, since a cancel goes
            // through the context's token instead.
            return Task.Factory.StartNew(() =>
            {
                var status = ScheduledReportStatus.Ready;
                try
                {
                    Execute(context);
                }
                catch (Exception ex) when (context.CancellationToken.IsCancellationRequested)
                {
                    // Any exception after a cancel request counts as Canceled rather than Failed
                    // and is not logged.
                    status = ScheduledReportStatus.Canceled;
                }
                catch (Exception ex)
                {
                    status = ScheduledReportStatus.Failed;
                    GlobalErrorLog.Instance.WriteString("Scheduled report '" + report.ReportTypeString + "' failed: " + ex.Message);
                }
                finally
                {
                    // Removed before the final status goes out, so a client that sees the end of a
                    // run can start the report again at once.
                    runningReports.TryRemove(id, out _);
                    // Persists LastRun. The status written here is still Running, which Load turns
                    // back to Ready, and a failed write does not change the run's outcome.
                    LanguageUtils.IgnoreErrors(Serialize);
                    SetStatus(report, status);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// The report's next run: its StartDateTime until it has run then, afterwards the first
        /// recurrence after its last run; null for a report that recurs not. RecurrencePattern is read
        /// as a recurrence rule such as "FREQ=DAILY;INTERVAL=1" (FREQ MINUTELY, HOURLY, DAILY, WEEKLY,
        /// MONTHLY or YEARLY; INTERVAL 1 when left out).
        /// </summary>
        public static DateTime? GetNextRun(ScheduledReport report)
        {
            // Before the first run, and after a run made earlier than StartDateTime, such as one
            // on demand, the start time itself is next.
            if (report.LastRun == null || report.LastRun < report.StartDateTime)
                return report.StartDateTime;

            // Parts without exactly one '=' are dropped. Keys and values are trimmed and
            // upper-cased, so "freq=daily" works, and a key given twice makes ToDictionary throw.
            var rule = (report.RecurrencePattern ?? string.Empty).Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim().ToUpperInvariant(), p => p[1].Trim().ToUpperInvariant());
            // An INTERVAL of 0 or below becomes 1; a value that is not a number makes int.Parse
            // throw.
            var interval = rule.TryGetValue("INTERVAL", out var value) ? Math.Max(1, int.Parse(value)) : 1;
            rule.TryGetValue("FREQ", out var frequency);
            Func<DateTime, DateTime> next = frequency switch
            {
                "MINUTELY" => d => d.AddMinutes(interval),
                "HOURLY" => d => d.AddHours(interval),
                "DAILY" => d => d.AddDays(interval),
                "WEEKLY" => d => d.AddDays(7 * interval),
                "MONTHLY" => d => d.AddMonths(interval),
                "YEARLY" => d => d.AddYears(interval),
                _ => null
            };
            // A missing or unknown FREQ means no recurrence. IsDue then never finds the report due
            // again, because a null next run compares false with now.
            if (next == null)
                return null;

            // Steps from the start until it passes the last run. For example, with a start at
            // 08:00, FREQ=DAILY;INTERVAL=2 and a last run three days later at 09:00, the steps are
            // start+2 days (not past the run), then start+4 days at 08:00, which is returned.
            var run = report.StartDateTime;
            while (run <= report.LastRun)
                run = next(run);
            return run;
        }

        public static bool IsDue(ScheduledReport report, DateTime now)
        {
            // Running reports are skipped here, and the TryAdd in RunScheduledReportAsync still
            // stops a second start that gets through.
            return report.Enabled && report.ReportStatus != ScheduledReportStatus.Running && GetNextRun(report) <= now;
        }

        /// <summary>
        /// Sets the status of the report as it is kept now (a save during a run replaces it).
        /// </summary>
        private void SetStatus(ScheduledReport report, ScheduledReportStatus status)
        {
            // Falls back to the given object when the report has been deleted meanwhile, so
            // clients still hear the end of its run.
            report = GetScheduledReportByID(report.ID) ?? report;
            report.ReportStatus = status;
            ClientComm.NotifyScheduledReportStatus(report);
        }

        private static void Execute(ScheduledReportExecutionContext context)
        {
            var report = context.ScheduledReport;
            var token = context.CancellationToken;
            // Each run works in its own folder under the temp folder, named by its ContextID.
            var folder = Path.Combine(GlobalStrings.BackupTempFolder, context.ContextID);
            Directory.CreateDirectory(folder);
            try
            {
                // Stamped to the second, so runs at least a second apart get distinct names in
                // SaveExportFilePath.
                var name = string.Format("{0} {1:yyyy-MM-dd HHmmss}", report.ReportTypeString, DateTime.Now);
                var file = Path.Combine(folder, name + ".csv");
                ReportRenderer.Render(GetReportData(report.ReportType, token), file);
                // The token goes to data gathering but not to rendering, so a cancel during
                // rendering takes effect here, before anything is zipped, saved or mailed.
                token.ThrowIfCancellationRequested();

                if (report.Compress)
                {
                    var zip = Path.Combine(folder, name + ".zip");
                    // The zip holds the CSV under its bare file name; from here on, file is the
                    // zip, so both the save and the mail use it.
                    using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    file = zip;
                }

                if (!string.IsNullOrWhiteSpace(report.SaveExportFilePath))
                {
                    Directory.CreateDirectory(report.SaveExportFilePath);
                    // Overwrites a file of the same name in the export folder.
                    File.Copy(file, Path.Combine(report.SaveExportFilePath, Path.GetFileName(file)), true);
                }

                // With no recipients and no SaveExportFilePath, the report is made and then
                // deleted with the folder.
                if (report.RecipientEmailAddresses.Any())
                    NotifyHelper.SendScheduledReportEmail(context.GlobalSettings, report, file, token);
            }
            finally
            {
                // Removes the CSV and zip whether or not the run succeeded; a failed delete does
                // not replace the run's own exception.
                LanguageUtils.IgnoreErrors(() => Directory.Delete(folder, true));
            }
        }

        /// <summary>
        /// The data of the report type, as the clients get it from ClientComm.
        /// </summary>
        private static IEnumerable GetReportData(ReportType reportType, CancellationToken token)
        {
            var data = ReportDataManager.Instance;
            switch (reportType)
            {
                case ReportType.BackupSchedule:
                    return data.GetBackupScheduleData();
                case ReportType.FreeDiskSpace:
                    return data.GetFixedDriveData(token);
                case ReportType.DatabaseFileSizes:
                    return data.GetDatabaseFileSizeData(token);
                case ReportType.RecoveryModels:
                    return data.GetRecoveryModelData(token);
                case ReportType.BackupHistory:
                    return data.GetBackupHistoryData(30, token);
                case ReportType.MostRecentFullBackups:
                    return data.GetMostRecentFullData(token);
                case ReportType.SqlServerVersions:
                    return data.GetSqlServerVersionData(token);
                case ReportType.MemoryUsage:
                    return data.GetMemoryData(token);
                // Every report type not listed above is passed on as a job status report.
                default:
                    return data.GetJobStatusData(reportType);
            }
        }

        private void Serialize()
        {
            lock (oSerializeToFileLock)
            {
                // Written to a temp file first, so a failed write never truncates the live file.
                Directory.CreateDirectory(GlobalStrings.AppFolderCommon);
                // One fixed temp name, which is why writes are serialized by oSerializeToFileLock.
                string tempFile = GlobalStrings.ScheduledReportJobFile + ".temp";
                // FileShare.None and WriteThrough keep the temp file from being opened elsewhere
                // and push its writes past the OS cache before it replaces the live file.
                using (FileStream outstream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (XmlWriter writer = XmlWriter.Create(outstream, new XmlWriterSettings { Indent = true, CheckCharacters = false }))
                {
                    // ScheduledReports takes its snapshot under oThreadSync, so the list may
                    // change while this writes.
                    new DataContractSerializer(typeof(List<ScheduledReport>)).WriteObject(writer, ScheduledReports);
                }

                // File.Replace swaps in the new file and keeps the previous one as
                // ScheduledReportJobFileBackup. On the first save there is nothing to replace, so
                // the temp file is moved instead. The swap goes through InvokeWithRetry.
                LanguageUtils.InvokeWithRetry(() =>
                {
                    if (File.Exists(GlobalStrings.ScheduledReportJobFile))
                        File.Replace(tempFile, GlobalStrings.ScheduledReportJobFile, GlobalStrings.ScheduledReportJobFileBackup);
                    else
                        File.Move(tempFile, GlobalStrings.ScheduledReportJobFile);
                }, 4, 125);
            }
        }

        private void Load()
        {
            // An empty file counts as no file. Load runs only from the constructor, before the
            // instance is shared, so it takes no lock.
            if (File.Exists(GlobalStrings.ScheduledReportJobFile) && new FileInfo(GlobalStrings.ScheduledReportJobFile).Length > 0)
            {
                // CheckCharacters is off as in Serialize, so text the writer let through is read
                // back the same way.
                using (XmlReader reader = XmlReader.Create(GlobalStrings.ScheduledReportJobFile, new XmlReaderSettings { CheckCharacters = false }))
                {
                    scheduledReports = (List<ScheduledReport>)new DataContractSerializer(typeof(List<ScheduledReport>)).ReadObject(reader);
                }

                // A run cut short by a stop of the service does not go on.
                foreach (var report in scheduledReports.Where(r => r.ReportStatus == ScheduledReportStatus.Running))
                    report.ReportStatus = ScheduledReportStatus.Ready;
            }
        }
    }
}
