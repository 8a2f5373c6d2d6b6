/*
 * Modal dialog that asks the user to enter or paste a code and exposes it through the AuthCode
 * property once the dialog closes. The window is its own DataContext, so the XAML binds straight
 * to AuthCode, and the setter raises PropertyChanged for that binding. OK sets DialogResult to
 * true, which starts closing. The Closing handler then keeps the window open while the code is
 * blank. Any other way of closing clears AuthCode, so a caller reading it after ShowDialog gets an
 * empty string unless the user confirmed a non-blank code.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SQLBackupMaster.Common.Utility;

using SWM = System.Windows.Media;

namespace SQLBackupMaster.Plugin.UI
{
    /// <summary>
    /// Interaction logic for AuthCodeWindow.xaml
    /// </summary>
    public partial class AuthCodeWindow : Window, INotifyPropertyChanged
    {
        private string _authCode;
        public AuthCodeWindow()
        {
            InitializeComponent();
            // Starts as empty rather than null, so callers and the Closing check never see null
            // before the user types.
            _authCode = string.Empty;
            // Bindings in the XAML resolve against this window, which is how typed or pasted text
            // reaches AuthCode.
            DataContext = this;
        }

        public string AuthCode
        {
            get
            {
                return _authCode;
            }
            set
            {
                // Skipping equal values avoids a redundant PropertyChanged and a needless binding
                // update.
                if (value == _authCode)
                {
                    return;
                }
                _authCode = value;
                OnPropertyChanged(nameof(AuthCode));
            }
        }


        #region Event Handlers

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing before DialogResult matters because setting DialogResult closes the window.
            AuthCode = string.Empty;
            DialogResult = false;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void AuthCodeWindow_Closing(object sender, CancelEventArgs e)
        {
            // DialogResult is a nullable bool, so this covers Cancel (false) and closing from the
            // title bar (null). Both discard the code.
            if (DialogResult != true)
            {
                AuthCode = string.Empty;
                return;
            }

            // A confirmed but blank or whitespace code cancels the close, so the user must enter a
            // value or cancel.
            if (string.IsNullOrWhiteSpace(AuthCode))
            {
                MessageBox.Show(this, global::SQLBackupMaster.Plugin.UI.Resources.Messages.ErrorEnterDropboxAccessCode);
                e.Cancel = true;
            }
        }

        private void BtnPasteAccessCodeFromClipboard(object sender, RoutedEventArgs e)
        {
            try
            {
                // Non-text clipboard content yields null here and is ignored below.
                var clipData = Clipboard.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrWhiteSpace(clipData))
                {
                    // Surrounding whitespace from the copied text is dropped. For example, " abc
                    // \r\n" becomes "abc".
                    AuthCode = clipData.Trim();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading the clipboard is shown to the user instead of
                // escaping the click handler.
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }


        #endregion

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
