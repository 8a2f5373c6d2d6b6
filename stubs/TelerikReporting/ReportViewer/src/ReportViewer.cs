// Stand-in for Telerik Reporting's WPF viewer (not the vendor's library): it processes the report
// it is given as soon as it gets it, so the report fetches its data, and renders nothing.
using System.Windows.Controls;
using Telerik.Reporting;

namespace Telerik.ReportViewer.Wpf
{
    public class ReportViewer : Control
    {
        private ReportSource reportSource;

        public ReportSource ReportSource
        {
            get => reportSource;
            set
            {
                reportSource = value;
                if (value is InstanceReportSource instance && instance.ReportDocument != null)
                    new Telerik.Reporting.Processing.Report(instance.ReportDocument);
            }
        }
    }
}
