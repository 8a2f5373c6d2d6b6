using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Logging
{
    /// <summary>
    /// The job log: each event goes, with its job and run, to a daily file in
    /// GlobalStrings.BackupLogsFolder (log4net XmlLayout, read back by LogReader) and to a memory
    /// buffer that keeps a run's events until ClearMemoryBufferEntries.
    /// </summary>
    public sealed class Log
    {
        internal const string JobNameKey = "jobName";
        internal const string JobIdKey = "jobId";
        internal const string ContextIdKey = "contextId";
        internal const string BackupTypeKey = "backupType";
        internal const string FileNamePattern = "JobLog_*.log";

        private readonly ILoggerRepository repository = LogManager.CreateRepository("SQLBackupMaster.JobLog");
        private readonly MemoryAppender memoryBuffer = new MemoryAppender();

        public static Log Instance { get; } = new Log();

        private Log()
        {
            var layout = new XmlLayout { Prefix = string.Empty };
            layout.ActivateOptions();
            var fileAppender = new RollingFileAppender
            {
                File = Path.Combine(GlobalStrings.BackupLogsFolder, "JobLog_"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "yyyyMMdd'.log'",
                StaticLogFileName = false,
                // The service and the main program (through the plugins, when it lists, downloads or
                // deletes remote files) both write here: each event opens the file at its end.
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            fileAppender.ActivateOptions();
            memoryBuffer.ActivateOptions();
            BasicConfigurator.Configure(repository, fileAppender, memoryBuffer);
        }

        public void Info(Type type, string jobName, string jobId, string message, string backupContextID = null, string backupType = null)
        {
            LogEvent(type, Level.Info, jobName, jobId, message, backupContextID, backupType);
        }

        public void Warn(Type type, string jobName, string jobId, string message, string backupContextID = null, string backupType = null)
        {
            LogEvent(type, Level.Warn, jobName, jobId, message, backupContextID, backupType);
        }

        public void Error(Type type, string jobName, string jobId, string message, string backupContextID = null, string backupType = null)
        {
            LogEvent(type, Level.Error, jobName, jobId, message, backupContextID, backupType);
        }

        public void Debug(Type type, string jobName, string jobId, string message, string backupContextID = null, string backupType = null)
        {
            LogEvent(type, Level.Debug, jobName, jobId, message, backupContextID, backupType);
        }

        /// <summary>
        /// Writes one event of the job run backupContextID; type names the logger.
        /// </summary>
        public void LogEvent(Type type, Level level, string jobName, string jobId, string message, string backupContextID, string backupType)
        {
            var loggingEvent = new LoggingEvent(typeof(Log), repository, type?.FullName ?? nameof(Log), level, message, null);
            loggingEvent.Properties[JobNameKey] = jobName ?? string.Empty;
            loggingEvent.Properties[JobIdKey] = jobId ?? string.Empty;
            loggingEvent.Properties[ContextIdKey] = backupContextID ?? string.Empty;
            loggingEvent.Properties[BackupTypeKey] = backupType ?? string.Empty;
            LogManager.GetLogger(repository.Name, loggingEvent.LoggerName).Logger.Log(loggingEvent);
        }

        public void Flush()
        {
            foreach (var appender in repository.GetAppenders().OfType<IFlushable>())
                appender.Flush(5000);
        }

        /// <summary>
        /// Drops the buffered events of one job run.
        /// </summary>
        public void ClearMemoryBufferEntries(string backupContextID)
        {
            lock (memoryBuffer)
            {
                foreach (var kept in memoryBuffer.PopAllEvents().Where(e => !Equals(e.Properties[ContextIdKey], backupContextID ?? string.Empty)))
                    memoryBuffer.DoAppend(kept);
            }
        }

        /// <summary>
        /// The buffered events of one job run, one line each (the job's e-mail notification sends them).
        /// </summary>
        public string GetMemoryBufferText(string backupContextID)
        {
            lock (memoryBuffer)
                return string.Join(Environment.NewLine, memoryBuffer.GetEvents()
                    .Where(e => Equals(e.Properties[ContextIdKey], backupContextID ?? string.Empty))
                    .Select(e => e.TimeStamp.ToString("G") + " " + e.Level.DisplayName + " " + e.RenderedMessage));
        }

        /// <summary>
        /// The exception's type, message and stack trace, with those of its inner exceptions.
        /// </summary>
        public static string GetExceptionString(Exception exception)
        {
            return exception?.ToString() ?? string.Empty;
        }
    }
}
