using System;
using System.Windows;
using System.ComponentModel;
using SQLBackupMaster.Common.Utility;

namespace Dialogs
{
    /// <summary>
    ///     The dialog to ask a password from a user
    /// </summary>
    public sealed partial class PasswordDialog
    {
        private string _password;

        /// <summary>
        ///     Initializes the dialog window
        /// </summary>
        public PasswordDialog()
        {
            InitializeComponent();
            // Starts from an empty string so GetPassword does not return null when nothing else
            // has set the password.
            SetPassword(string.Empty);
        }

        /// <summary>
        ///     Gets the password from dialog field. Should be called after ShowDialog
        /// </summary>
        /// <returns>password which user entered</returns>
        public string GetPassword()
        {
            return _password;
        }

        /// <summary>
        ///     Sets the password value
        /// </summary>
        /// <param name="pwd">password to set</param>
        public void SetPassword(string pwd)
        {
            _password = pwd;
        }

        #region Event handlers

        /// <summary>
        /// The password is copied out on every close, whether accepted or cancelled, so callers
        /// must check the ShowDialog result before using it.
        /// </summary>
        private void PasswordBox1OnClosing(object sender, CancelEventArgs e)
        {
            SetPassword(passwordBox.Password);
        }

        private void OkButtonOnClick(object sender, RoutedEventArgs e)
        {
            // WPF throws InvalidOperationException when DialogResult is set on a window not opened
            // with ShowDialog, hence the wrapper.
            LanguageUtils.IgnoreErrors(delegate
                {
                    DialogResult = true;
                    return true;
                }, false);
        }

        private void PasswordBox1_OnInitialized(object sender, EventArgs e)
        {
            passwordBox.Focus();
        }

        #endregion
    }
}
