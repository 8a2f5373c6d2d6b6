using System;
using System.ComponentModel;
using System.Media;
using System.Windows;
using SQLBackupMaster.Common.Utility;
using Telerik.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public sealed partial class PasswordPromptWindow
    {
        private string _password;

        public PasswordPromptWindow()
        {
            InitializeComponent();
            // GetPassword returns an empty string, not null, until the dialog is accepted.
            SetPassword(string.Empty); // Init the password as empty (no quotes...)
        }

        public string GetPassword()
        {
            return _password;
        }
        public void SetPassword(string password)
        {
            _password = password;
        }

        /// <summary>
        /// Handles the Closing event of the Window control.
        /// </summary>
        private void OnPasswordWindowClosing(object sender, CancelEventArgs e)
        {
            //Only record if the dialog was accepted
            if (DialogResult == true)
            {
                // Copied only on acceptance, so closing from the title bar keeps the empty value.
                SetPassword(passwordBox.Password);
            }
        }

        /// <summary>
        /// Handles the Click event of the HintHyperlink control.
        /// </summary>
        private void OnHintHyperlinkClick(object sender, RoutedEventArgs e)
        {
            MessageBoxHelper.ShowGenericInfo("This is the same password you use to access JobTracker Web Portal", false);
            passwordBox.Focus();
        }

        private void OnDialogButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and raises Closing, where the password is
            // captured. It throws when the window was not opened with ShowDialog, and that error
            // is ignored.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        /// <summary>
        /// Handles the Initialized event of the wndPassword control.
        /// </summary>
        private void OnWndPasswordInitialized(object sender, EventArgs e)
        {
            passwordBox.Focus();
            SystemSounds.Exclamation.Play(); // That's the default sound played by the MessageBoxes)
        }
    }
}
