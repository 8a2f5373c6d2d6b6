/*
 * Code-behind for the about dialog: the constructor binds the window to a new AboutViewModel, the
 * Loaded handler builds the title from looked-up text plus the application name, and hyperlink
 * clicks open their target.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;

namespace Dialogs {
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public sealed partial class AboutWindow : Window {

        public AboutWindow() {
            InitializeComponent();
            DataContext = new AboutViewModel();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Title = TextTable.Lookup(1409325073) + GlobalStrings.ApplicationName;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            Utils.OpenWebLinkOrErrMsg(e.Uri.ToString());
            // Marks the event as handled so that no further handlers act on this navigation.
            e.Handled = true;
        }
    }
}
