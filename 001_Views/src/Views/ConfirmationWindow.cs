/*
 * A dialog whose data context is the EmailSubjectEditor it is given. The test button calls that
 * view model, and OK closes the dialog with a true result.
 */
namespace Views {
	using SQLBackupMaster.Common.Utility;
	using System.Windows;
    
    /// <summary>
    /// Interaction logic for ConfirmationWindow.xaml
    /// </summary>
    public sealed partial class ConfirmationWindow: Window
    {
    	public ConfirmationWindow(EmailSubjectEditor viewModel) {
            // The data context is set before InitializeComponent, so bindings created while the
            // XAML loads already find the view model.
            base.DataContext = viewModel;
            this.InitializeComponent();
        }

        public EmailSubjectEditor GetViewModel() {
            return (EmailSubjectEditor)base.DataContext;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            this.GetViewModel().rb();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => this.DialogResult = true);
        }
    }
}
