/*
 * Modal password prompt whose result is read with GetPassword after it closes. The stored value
 * starts as an empty string and is copied from the PasswordBox in the Closing handler only when
 * DialogResult is true. Closing any other way leaves the previous value, which is empty unless
 * SetPassword was called.
 */
using System.ComponentModel;
using System.Windows;
using System.Media;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;

namespace App.Desktop
{
    /// <summary>
    /// Interaction logic for PasswordPromptWindow.xaml
    /// </summary>
    public sealed partial class PasswordPromptWindow: Window
    {
        private string _password;

        public PasswordPromptWindow()
        {
            InitializeComponent();

            SetPassword(string.Empty);
        }

        public string GetPassword()
        {
            return _password;
        }

        public void SetPassword(string value)
        {
            _password = value;
        }

        /// <summary>
        /// DialogResult is true only after OK, so a cancelled or closed prompt does not overwrite
        /// the stored value.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            var result = DialogResult;
            if (result == true)
            {
                SetPassword(PasswordBox.Password);
            }
        }

        private void OnWindowOK(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and triggers OnClosing; the call is guarded
            // by IgnoreErrors because WPF throws when the window was not shown with ShowDialog.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        private void OnInitialized(object sender, System.EventArgs e)
        {
            // ensure keyboard focus is in the password box when the window opens
            PasswordBox.Focus();
            SystemSounds.Exclamation.Play();
        }

        /// <summary>
        /// Shows an information message, then returns keyboard focus to the password box so the
        /// user can keep typing.
        /// </summary>
        private void OnShareFeaturedIssuesHelp(object sender, RoutedEventArgs e)
        {
            MessageBoxHelper.ShowGenericInfo("Sharing featured issues with the development team helps us to improve the product. If you consent to sharing featured issues you will be presented with an option to share anonymous details with us. No data is shared in the absence of a crash and all personal and identifiable information is removed before we receive an issue report preventing us from identifying any individual. Your details will never be sold or licensed or otherwise used for marketing purposes. The product requires internet access to produce reports and it may be possible for your ISP to monitor the feature and the root cause. If a report or crash involves prohibited software related to potential preparation for a cyber crime then the software will disable itself and the incident report will be reported to the relevant authorities.", false);
            PasswordBox.Focus();
        }

    }
} 
