using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data.Reporting;
using Xunit;

namespace SQLBackupMaster.Tests.Views
{
    /// <summary>
    /// The scheduled report window's delivery edit: the recipients typed as one text fill the
    /// report's list, which the window checks address by address before the report is saved.
    /// </summary>
    public class ScheduledReportTests
    {
        [Fact]
        public void RecipientsTextFillsTheReportsListAndEachAddressIsChecked()
        {
            var report = new ScheduledReport(ReportType.BackupHistory, new ReportParameters());
            var info = new ScheduleInfo(report) { EmailAddresses = " ops@example.com; dba@example.com,,Ops <x@example.com>;" };

            Assert.Equal(new[] { "ops@example.com", "dba@example.com", "Ops <x@example.com>" }, report.RecipientEmailAddresses);
            Assert.Equal("ops@example.com;dba@example.com;Ops <x@example.com>", info.EmailAddresses);
            Assert.Equal(new[] { true, true, false }, report.RecipientEmailAddresses.ConvertAll(ValidationHelper.IsValidEmail));
            Assert.False(ValidationHelper.IsValidEmail("not-an-address"));

            info.EmailAddresses = string.Empty;
            Assert.Empty(report.RecipientEmailAddresses);
        }
    }
}
