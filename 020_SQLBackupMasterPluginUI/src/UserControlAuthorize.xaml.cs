using System.Windows;
using System.Windows.Controls;

namespace SQLBackupMaster.Plugin.UI
{
    /// <summary>
    /// Interaction logic for UserControlAuthorize.xaml
    /// </summary>
    public partial class UserControlAuthorize : UserControl
    {
        public UserControlAuthorize()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised only from the button's Click handler, with this control as sender, so subscribers
        /// see the control rather than the inner button and need no access to it.
        /// </summary>
        public event RoutedEventHandler AuthButtonClick;

        // The event handler
        private void AuthButton_Click(object sender, RoutedEventArgs e)
        {
            // Raise the event
            AuthButtonClick?.Invoke(this, new RoutedEventArgs());
        }
    }
}
