// Stand-in for Telerik Reporting (not the vendor's library): a report definition holds its data as
// DataSource, or asks for it through NeedDataSource when it is processed. Nothing is laid out or
// rendered.
using System;

namespace Telerik.Reporting
{
    public class Report
    {
        public object DataSource { get; set; }

        /// <summary>
        /// Raised when the report is processed without a DataSource; the sender is the
        /// Processing.Report, whose DataSource the handler sets.
        /// </summary>
        public event EventHandler NeedDataSource;

        internal void OnNeedDataSource(Processing.Report processed)
        {
            NeedDataSource?.Invoke(processed, EventArgs.Empty);
        }
    }

    public abstract class ReportSource
    {
    }

    public class InstanceReportSource : ReportSource
    {
        public Report ReportDocument { get; set; }
    }
}

namespace Telerik.Reporting.Processing
{
    /// <summary>
    /// A report processed for showing: the definition's DataSource, or, when it has none, the data
    /// its NeedDataSource handlers supply.
    /// </summary>
    public class Report
    {
        public Report(Telerik.Reporting.Report definition)
        {
            DataSource = definition.DataSource;
            if (DataSource == null)
                definition.OnNeedDataSource(this);
        }

        public object DataSource { get; set; }
    }
}
