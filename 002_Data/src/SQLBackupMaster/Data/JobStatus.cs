/*
 * Job run states, each with display text in a Description attribute that can differ from the
 * member name (Queued shows as Starting); NeverRun is 0, the value of an unset field.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Data
{
    public enum JobStatus
    {
        [Description("Never run")]
        NeverRun,
        [Description("Canceling")]
        Cancelling,
        [Description("Canceled")]
        Cancelled,
        [Description("Starting")]
        Queued,
        [Description("Running")]
        Running,
        [Description("Finished successfully")]
        Finished,
        [Description("Finished with errors")]
        FinishedWithErrors,
        [Description("Failed")]
        Failed
    }
}
