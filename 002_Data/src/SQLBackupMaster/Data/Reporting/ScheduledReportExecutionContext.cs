/*
 * Bundles one run of a ScheduledReport with whether the scheduler started it, the GlobalSettings
 * in effect, a GUID naming the run, and a CancellationTokenSource made with it. Work doing the run
 * watches CancellationToken, and anything holding the context can cancel through
 * CancellationTokenSource.
 */
using System.Threading;

namespace SQLBackupMaster.Data.Reporting
{
    public class ScheduledReportExecutionContext
    {
        private readonly string _contextId = System.Guid.NewGuid().ToString();

        private readonly ScheduledReport _scheduledReport;

        private readonly bool _initiatedByScheduler;

        private readonly GlobalSettings _globalSettings;

        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Keeps the passed references; the ScheduledReport is a class, so changes made to it
        /// elsewhere during the run show through this context.
        /// </summary>
        public ScheduledReportExecutionContext(ScheduledReport scheduledReport,
            bool initiatedByScheduler,
            GlobalSettings globalSettings)
        {
            this._scheduledReport = scheduledReport;
            this._initiatedByScheduler = initiatedByScheduler;
            this._globalSettings = globalSettings;
            this._cancellationTokenSource = new CancellationTokenSource();
        }

        public ScheduledReport ScheduledReport => _scheduledReport;

        public bool InitiatedByScheduler => _initiatedByScheduler;

        public string ContextID => _contextId;

        public GlobalSettings GlobalSettings => _globalSettings;

        public CancellationTokenSource CancellationTokenSource => _cancellationTokenSource;

        /// <summary>
        /// Every read returns the token of the one source, so cancelling that source signals every
        /// token already handed out.
        /// </summary>
        public CancellationToken CancellationToken => CancellationTokenSource.Token;
    }
}
