using System;
using System.Collections.Generic;
using System.Linq;
using log4net.Core;
using SQLBackupMaster.Common.Logging;
using Xunit;

namespace SQLBackupMaster.Tests.Common
{
    public class LogTests
    {
        [Fact]
        public void AJobRunWrittenToTheLogIsReadBackAsOneGroup()
        {
            var contextId = Guid.NewGuid().ToString();
            var jobId = Guid.NewGuid().ToString();
            Log.Instance.Info(GetType(), "Nightly", jobId, "Job started", contextId, "Full");
            Log.Instance.Debug(GetType(), "Nightly", jobId, "Stack <trace>\nline 2", contextId, null);
            Log.Instance.Warn(GetType(), "Nightly", jobId, "Job finished with WARNINGS", contextId, "Full");
            Log.Instance.Flush();

            var entries = new List<LogEntry>();
            new LogReader().GetLogEntries(entries, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5), new LogEventSource { SourceID = string.Empty }, out long usedSpace, false);
            var group = new LogEntryGroup();
            group.LogEntries.AddRange(entries.Where(e => e.ContextID == contextId));

            Assert.Equal(new[] { "Job started", "Job finished with WARNINGS" }, group.LogEntries.Select(e => e.Message));
            Assert.Equal("Nightly", group.LogEntries[0].SourceName);
            Assert.Equal(Level.Warn, group.Level);
            Assert.Equal(jobId, group.SourceID);
            Assert.Equal("Full", group.BackupType);
            Assert.True(usedSpace > 0);

            entries.Clear();
            new LogReader().GetLogEntries(entries, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5), null, out usedSpace, true);
            Assert.Contains(entries, e => e.ContextID == contextId && e.Message == "Stack <trace>\nline 2");
        }
    }
}
