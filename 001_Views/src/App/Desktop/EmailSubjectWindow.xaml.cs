/*
 * Dialog for editing an email subject through an EmailSubjectViewModel supplied by the caller, who
 * reads the edits back through GetViewModel. OK closes it with a true result, and Reset returns
 * the view model to its defaults.
 */
namespace App.Desktop
{
    #region Using Directives

    using SQLBackupMaster.ViewModels;

    #endregion

    using SQLBackupMaster.Common.Utility;

    /// <summary>
    /// Interaction logic for EmailSubjectWindow.xaml
    /// </summary>
    public sealed partial class EmailSubjectWindow
    {
        public EmailSubjectWindow(EmailSubjectViewModel emailSubjectViewModel)
        {
            this.InitializeComponent();
            this.DataContext = emailSubjectViewModel;
        }

        /// <summary>
        /// Casts DataContext back to the view model given to the constructor, so any other
        /// DataContext makes this throw.
        /// </summary>
        public EmailSubjectViewModel GetViewModel()
        {
            return (EmailSubjectViewModel)this.DataContext;
        }

        private void OkButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog, and that
            // error is ignored here.
            LanguageUtils.IgnoreErrors(() => this.DialogResult = true);
        }

        private void ResetButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.GetViewModel().ResetToDefault();
        }
    }
}
