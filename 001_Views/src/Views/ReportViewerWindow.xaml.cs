namespace Views
{
    using Telerik.Reporting;

    /// <summary>
    /// Interaction logic for ReportViewerWindow.xaml
    /// </summary>
    public sealed partial class ReportViewerWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReportViewerWindow"/> class.
        /// </summary>
        /// <param name="reportSource">The report to show.</param>
        public ReportViewerWindow(ReportSource reportSource)
        {
            this.InitializeComponent();
            // Assigned after InitializeComponent, because the reportViewer field does not exist
            // until then.
            this.reportViewer.ReportSource = reportSource;
        }
    }
}
