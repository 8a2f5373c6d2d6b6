/*
 * Run states of a scheduled report; Ready is 0, so a new ScheduledReport starts Ready.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Data.Reporting
{
    public enum ScheduledReportStatus
    {
        [Description("Ready")]
        Ready,

        [Description("Running")]
        Running,

        [Description("Failed")]
        Failed,

        [Description("Canceled")]
        Canceled
    }
}
