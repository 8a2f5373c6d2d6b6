/*
 * Modal password prompt that keeps the entered text in a private field. The constructor starts the
 * field empty, closing copies the box's text into it, and callers read it with GetPassword after
 * ShowDialog returns.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Utility;

namespace Views
{
    public sealed partial class PasswordDialog
    {
        #region Private fields

        private string password;

        #endregion

        #region Constructors

        public PasswordDialog()
        {
            InitializeComponent();
            SetPassword(string.Empty);
        }

        #endregion

        #region Public methods

        public string GetPassword()
        {
            return password;
        }

        public void SetPassword(string value)
        {
            password = value;
        }

        #endregion

        #region Events handling

        private void PasswordDialog_OnClosing(object sender, CancelEventArgs e)
        {
            // Copies the text on every close, whether OK or cancel, so callers should check the
            // dialog result before relying on GetPassword.
            SetPassword(passwordBox.Password);
        }

        private void PasswordDialog_OnInitialized(object sender, EventArgs e)
        {
            // set focus on Password textbox
            passwordBox.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true ends the modal ShowDialog call with an OK result, and
            // that close then runs the handler that captures the text.
            LanguageUtils.IgnoreErrors(
                delegate
                {
                    DialogResult = true;
                });
        }

        #endregion
    }
}
