/*
 * Edits one backup job's settings in a tabbed WPF dialog whose DataContext is a
 * BackupJobSettingsViewModel built around the supplied settings object. The password boxes are not
 * bound, so Loaded copies view-model passwords into them, and the save, test-email and
 * credential-test handlers copy them back before use. Save runs its validators in a fixed order
 * and stops at the first failure, selecting the tab that holds the bad field; only when every
 * check passes does it call the view model's Save and close with DialogResult true. The test email
 * is sent on a BackgroundWorker so the window stays responsive while the busy indicator spins, and
 * the remaining handlers open file pickers, help topics and child dialogs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using System.Windows.Controls;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;
using AppResources = SQLBackupMaster.Properties.Resources;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for BackupJobSettings.xaml
    /// </summary>
    public sealed partial class BackupJobSettings : Window
    {
        /// <summary>
        /// Values are cast to and from SettingsTabControl.SelectedIndex, so the declaration order
        /// must match the order of the tabs in the control: General is index 0 and MailServer is
        /// index 8.
        /// </summary>
        public enum SettingsTab
        {
            General,
            Storage,
            WindowsAccount,
            CompressionEncryption,
            Database,
            SQLScripts,
            BatchScript,
            Notifications,
            MailServer,
        }

        /// <summary>
        /// Tab requested by the caller; it is applied in Loaded rather than in the constructor.
        /// </summary>
        private readonly SettingsTab _tab;

        // for SaveEmailTest
        private readonly BackgroundWorker _bw = new BackgroundWorker();

        /// <summary>
        /// The worker's events are subscribed here once, so repeated test-email clicks reuse the
        /// same handlers instead of stacking new ones.
        /// </summary>
        public BackupJobSettings(SQLBackupMaster.Data.BackupJobSettings backupJobSettings, SettingsTab tab = SettingsTab.General, bool showOverrideCheckbox = true)
        {
            InitializeComponent();

            _tab = tab;
            DataContext = new BackupJobSettingsViewModel(backupJobSettings);

            _bw.DoWork += SaveEmailTest_DoWork;
            _bw.RunWorkerCompleted += SaveEmailTest_RunWorkerCompleted;

            if (showOverrideCheckbox == false)
            {
                // The checkbox is both hidden and disabled, and Hidden still reserves its layout
                // space.
                EnabledCheckBox.Visibility = Visibility.Hidden;
                EnabledCheckBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Every handler reads the view model through this cast of DataContext, so all of them act
        /// on the same instance created in the constructor.
        /// </summary>
        private BackupJobSettingsViewModel ViewModel()
        {
            return (BackupJobSettingsViewModel)DataContext;
        }

        #region *** Event Handlers ***

        private void BackupJobSettings_Loaded(object sender, RoutedEventArgs e)
        {
            // When populating PasswordBoxes explicitly bypass any errors using empty Lambda functions
            // such as device being locked, user logged off, etc. 
            LanguageUtils.IgnoreErrors(() => RunJobPasswordBox.Password = ViewModel().RunJobPassword);
            LanguageUtils.IgnoreErrors(() => ZipPasswordBox.Password = ViewModel().ZipPassword);
            LanguageUtils.IgnoreErrors(() => ZipPasswordConfirmBox.Password = ViewModel().ZipPassword);
            LanguageUtils.IgnoreErrors(() => SmtpPasswordBox.Password = ViewModel().NotifySMTPPassword);

            // Convert.ToInt32 yields the enum's ordinal; for example, passing Notifications
            // selects index 7.
            SettingsTabControl.SelectedIndex = Convert.ToInt32(_tab);
        }

        public bool IsEnabledCheckBoxChecked()
        {
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked here.
            return EnabledCheckBox.IsChecked == true;
        }

        private bool ValidatePasswordAndConfirmedPassword()
        {
            // The password rules apply only while encryption is on; with it off, blank or
            // mismatched zip passwords are accepted.
            if (EncryptionCheckBox.IsChecked == true)
            {
                // Users can't leave the above password-related fields blank
                if (string.IsNullOrEmpty(ZipPasswordBox.Password) || string.IsNullOrEmpty(ZipPasswordConfirmBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(AppResources.SPECIFY_PASSWORD_OR_CANCEL, false);
                    return false;
                }

                // Make sure password and confirm password fields match
                if (ZipPasswordBox.Password != ZipPasswordConfirmBox.Password)
                {
                    MessageBoxHelper.ShowGenericError(AppResources.PASSWORD_CONFIRMED_PASSWORD_MUST_MATCH, false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// User is enabling on the job function to use specific Windows credentials
        /// Validate the user has specified all the needed fields
        /// </summary>
        private bool ValidateWindowsCredentialFields(BackupJobSettingsViewModel viewModel)
        {
            if (UseWindowsAccountCheckBox.IsChecked == true)
            {
                // The account name comes from the bound view model, but the password is read
                // straight from the unbound PasswordBox.
                if (string.IsNullOrEmpty(viewModel.RunJobUserAccount) || string.IsNullOrEmpty(RunJobPasswordBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(AppResources.RunJobAs_CredentialsMissingJavascript, false);
                    return false;
                }
            }

            return true;
        }

        private static bool ValidateSMTPServerProperties(BackupJobSettingsViewModel viewModel)
        {
            // With email notification off, an invalid host or port is accepted unchanged. The host
            // is checked before the port, so a dialog with both wrong reports only the host.
            if (viewModel.NotifyViaEmail)
            {
                if (!viewModel.IsMailServerSMTPHostValid())
                {
                    MessageBoxHelper.ShowGenericError(AppResources.SMTPHostAddressMustMatchReqEx, false);
                    return false;
                }

                if (!viewModel.IsMailServerSMTPPortValid())
                {
                    MessageBoxHelper.ShowGenericError(AppResources.SMTPHostPortMustBeSpecifiedForNotifications, false);
                    return false;
                }
            }

            return true;
        }

        private static bool ValidateNotifyProperties(BackupJobSettingsViewModel viewModel)
        {
            if (viewModel.NotifyViaEmail)
            {
                if (!viewModel.AreRecipientEmailAddressesValid())
                {
                    MessageBoxHelper.ShowGenericError(AppResources.SpecifyValidRecipientEmailAddresses, false);
                    return false;
                }

                // If the user has specified failures go to a different address, validate those
                if (viewModel.NotifyFailuresSeparately && !viewModel.AreFailureRecipientEmailAddressesValid())
                {
                    MessageBoxHelper.ShowGenericError(AppResources.WillBeSentToSeparateFailureMessage, false);
                    return false;
                }

                // NotifyFromAddress is optional, if they specified an address validate it
                if (!string.IsNullOrEmpty(viewModel.NotifyFromAddress) && !viewModel.IsFromAddressValid())
                {
                    MessageBoxHelper.ShowGenericError(AppResources.SpecifyingFromAddressMessage, false);
                    return false;
                }
            }

            return true;
        }

        private static bool ValidateTempFolderPath(BackupJobSettingsViewModel viewModel)
        {
            // A folder made only of spaces counts as missing, just like null or empty.
            if (string.IsNullOrWhiteSpace(viewModel.TempFolder))
            {
                MessageBoxHelper.ShowGenericError(AppResources.ProvideWorkingFolderMessage, false);
                return false;
            }

            return true;
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel();

            // Passwords are pushed into the view model before validation, so they stay there even
            // when a check fails and the dialog remains open.
            viewModel.RunJobPassword = RunJobPasswordBox.Password;
            viewModel.ZipPassword = ZipPasswordBox.Password;
            viewModel.NotifySMTPPassword = SmtpPasswordBox.Password;

            // The order of the checks decides which tab the user lands on. For example, a blank
            // temp folder together with mismatched zip passwords selects General first; the
            // password error appears only on the next save attempt.
            if (!ValidateTempFolderPath(viewModel))
            {
                GeneralTab.IsSelected = true;
                return;
            }

            // Validate password and confirmed password fields
            if (ValidatePasswordAndConfirmedPassword() == false)
            {
                CompressionTab.IsSelected = true;
                return;
            }

            // Validate Run As the following user fields
            if (ValidateWindowsCredentialFields(viewModel) == false)
            {
                WindowsAccountTab.IsSelected = true;
                return;
            }

            // Validate NotifyProperties
            if (ValidateNotifyProperties(viewModel) == false)
            {
                NotificationsTab.IsSelected = true;
                return;
            }

            // Validate SMTP Server Properties
            if (ValidateSMTPServerProperties(viewModel) == false)
            {
                MailServerTab.IsSelected = true;
                return;
            }

            viewModel.Save();
            // Setting DialogResult throws when the window was not shown modally, and IgnoreErrors
            // swallows that so Save still takes effect.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        /// <summary>
        /// Runs on a worker thread and touches no UI; it gets the settings object through
        /// e.Argument. Any exception thrown by SendTestEmail reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private static void SaveEmailTest_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is SQLBackupMaster.Data.BackupJobSettings viewModel)
            {
                // The timeout comes from instance-wide settings, not from this job's settings.
                var timeoutMins = AppContext.Instance.InstanceSettings.SmtpTimeoutMins;
                NotifyHelper.SendTestEmail(viewModel, timeoutMins);
            }
        }

        private void SaveEmailTest_OnClick(object sender, RoutedEventArgs e)
        {
            // Starting a worker that is still busy would throw, so a second click during a send is
            // ignored.
            if (_bw.IsBusy)
            {
                return;
            }

            // Start the animation
            TestEmailBusyIndicator.IsBusy = true;

            // Populate the not-bound password property on the view model
            ViewModel().NotifySMTPPassword = SmtpPasswordBox.Password;

            // Start the background worker
            _bw.RunWorkerAsync(ViewModel().BackupJobSettings);
        }

        /// <summary>
        /// Completion is raised back on the thread that started the worker, so the busy indicator
        /// can be cleared here without marshalling.
        /// </summary>
        private void SaveEmailTest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            TestEmailBusyIndicator.IsBusy = false;

            if (e.Error == null)
            {
                MessageBoxHelper.ShowGenericInfo(AppResources.YouShouldReceiveSMTPEmail, false);
            }
            else
            {
                // The full exception chain is appended to a fixed prefix, and any
                // ExceptionCausedHere text is then stripped from the combined message.
                var msg = AppResources.ErrorSendingEMailWithoutCausedException;
                msg += e.Error.GetFullMessage();

                MessageBoxHelper.ShowGenericError(msg.Replace(AppResources.ExceptionCausedHere, string.Empty), false);
            }
        }

        private void TempFolderBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog())
                {
                    folderBrowserDialog1.Description = AppResources.CompressUncompressFolder;

                    // On cancel, TempFolder keeps its current value.
                    if (folderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        ViewModel().TempFolder = folderBrowserDialog1.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
            }
        }

        private void HandleHelp(object target, ExecutedRoutedEventArgs e)
        {
            ShowSelectedTopicInHelp();
        }

        private void HelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            ShowSelectedTopicInHelp();
        }

        private void GeneralHelpLink_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("setting_job_general.htm");
        }

        /// <summary>
        /// The unbound password is copied first so the impersonation test uses what the user typed.
        /// The WaitCursor is disposed on both the failure and the success path.
        /// </summary>
        private void TestRunJobCredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel().RunJobPassword = RunJobPasswordBox.Password;

            using (new WaitCursor())
            {
                if (!ViewModel().TestImpersonationAuth())
                {
                    MessageBoxHelper.ShowGenericError(AppResources.RunJobAs_ImpersonationTestFailed, false);
                    return;
                }

                MessageBoxHelper.ShowGenericInfo(AppResources.RunJobAs_ImpersonationTestSucceeded, false);
            }
        }

        private void ScriptBeforeBackupInsertFilePath_Click(object sender, RoutedEventArgs e)
        {
            // Passing true selects the SQL script filter; the batch-script handlers below pass
            // false.
            if (LookupUserScriptPath(out var scriptFilePath, true))
            {
                ViewModel().ScriptBeforeBackup = scriptFilePath;
            }
        }

        private void ScriptAfterBackupInsertFilePath_Click(object sender, RoutedEventArgs e)
        {
            if (LookupUserScriptPath(out var scriptFilePath, true))
            {
                ViewModel().ScriptAfterBackup = scriptFilePath;
            }
        }

        private void BatchScriptBeforeBackupInsertFilePath_Click(object sender, RoutedEventArgs e)
        {
            if (LookupUserScriptPath(out var scriptFilePath, false))
            {
                ViewModel().BatchScriptBeforeBackup = scriptFilePath;
            }
        }

        private void BatchScriptAfterBackupInsertFilePath_Click(object sender, RoutedEventArgs e)
        {
            if (LookupUserScriptPath(out var scriptFilePath, false))
            {
                ViewModel().BatchScriptAfterBackup = scriptFilePath;
            }
        }


        /// <summary>
        /// Despite its parameter name, the out value is the file's text, not its path, because
        /// ReadAndValidateScriptFileFromDisk returns the contents on success.
        /// </summary>
        private bool LookupUserScriptPath(out string scriptFilePath, bool isSqlScript)
        {
            scriptFilePath = string.Empty;

            // Navigate to the users file of choice, verify it is not too big
            // before we insert it into the TextBox control
            var originalScriptFilePath = isSqlScript ? InsertSqlScriptFromFile() : InsertBatchScriptFromFile();
            // The picker returns null after it has already shown an error, and empty when the user
            // cancels, so neither case reaches the file read.
            if (originalScriptFilePath != null && !string.IsNullOrWhiteSpace(originalScriptFilePath))
            {
                var (scriptSuccess, scriptResult) = ReadAndValidateScriptFileFromDisk(originalScriptFilePath, ViewModel().MaxScriptFileChars);
                if (scriptSuccess)
                {
                    scriptFilePath = scriptResult;
                    return true;
                }

                // The failure text is either the size-limit message or an I/O exception message,
                // shown as is.
                MessageBoxHelper.ShowGenericError(scriptResult, false);
            }

            // This line is reached only after a cancel or a failure, when scriptFilePath is still
            // empty, so it yields false.
            return !string.IsNullOrEmpty(scriptFilePath);
        }

        /// <summary>
        /// Try and read the file from disk and verify the file isn't too big,
        /// we don't want to load a 1 GB+ file into the TextBox control through this mechanism
        /// </summary>
        /// <param name="originalScriptFilePath">file path selected by the user</param>
        /// <param name="maxChars">whats consider large</param>
        /// <returns></returns>
        private static (bool result, string scriptFilePath) ReadAndValidateScriptFileFromDisk(string originalScriptFilePath, int maxChars)
        {
            try
            {
                // The size message is formatted once up front because both the byte check and the
                // character check return it.
                var maxScriptSizeForm = string.Format(AppResources.ScriptFileIsTooLarge, maxChars);

                // Find the file, note its length
                var fileInfo = new System.IO.FileInfo(originalScriptFilePath);

                // Rough calc allowing up to two bytes per char
                if (fileInfo.Length > maxChars * 2)
                {
                    // The byte length gives a cheap upper bound before anything is read. For
                    // example, with maxChars at 1000, a 2500-byte file is rejected here without
                    // being opened.
                    return (false, scriptFilePath: maxScriptSizeForm);
                }

                // Suck it in
                var scriptFilePath = System.IO.File.ReadAllText(originalScriptFilePath);
                // The exact check runs after decoding, because bytes only approximate characters.
                // A 1800-byte UTF-8 file holding 1200 characters passes the byte check but fails
                // here when maxChars is 1000.
                return scriptFilePath.Length > maxChars ? (false, scriptFilePath: maxScriptSizeForm) : (true, scriptFilePath);
            }
            catch (Exception e)
            {
                // Errors such as a missing file or denied access become an ordinary failure result
                // whose text the caller shows.
                return (false, scriptFilePath: e.Message);
            }
        }

        private static string InsertSqlScriptFromFile()
        {
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as not confirmed.
            const bool DIALOG_OK = true;

            try
            {
                var openFileDlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = AppResources.SqlScriptFiles
                };

                // The caller gets the chosen path, or an empty string on cancel.
                return openFileDlg.ShowDialog() == DIALOG_OK ? openFileDlg.FileName : string.Empty;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }

            // Reached only after an exception has been shown; default here is null, which the
            // caller treats like a cancel.
            return default;
        }

        private static string InsertBatchScriptFromFile()
        {
            const bool DIALOG_OK = true;

            try
            {
                var openFileDlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = AppResources.BatchScriptFiles
                };

                // The result has the same shape as the SQL picker's; only the filter differs.
                return openFileDlg.ShowDialog() == DIALOG_OK ? openFileDlg.FileName : string.Empty;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }

            return default;
        }

        private void ShowSelectedTopicInHelp()
        {
            // The current tab index is cast back to SettingsTab. Storage and MailServer have no
            // case, so help opens nothing on those tabs.
            switch ((SettingsTab)SettingsTabControl.SelectedIndex)
            {
                case SettingsTab.General:
                    HelpHelper.ShowTopic("setting_job_general.htm");
                    break;
                case SettingsTab.Database:
                    HelpHelper.ShowTopic("setting_job_db.htm");
                    break;
                case SettingsTab.WindowsAccount:
                    HelpHelper.ShowTopic("setting_job_win.htm");
                    break;
                case SettingsTab.CompressionEncryption:
                    HelpHelper.ShowTopic("setting_job_comp_encrypt.htm");
                    break;
                case SettingsTab.Notifications:
                    HelpHelper.ShowTopic("setting_job_notify.htm");
                    break;
                case SettingsTab.SQLScripts:
                    HelpHelper.ShowTopic("setting_job_sql_custom_scripts.htm");
                    break;
                case SettingsTab.BatchScript:
                    HelpHelper.ShowTopic("setting_job_batch_custom_scripts.htm");
                    break;
            }
        }

        private void AccountOSHowToRunTestButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("setting_job_win.htm");
        }

        private void ViewAccountsButton_Click(object sender, RoutedEventArgs e)
        {
            // The inventory dialog gets this view model and is owned by this window, so it stays
            // on top of it while open.
            new StorageAccountsInventoryDialog(ViewModel()) { Owner = this }.ShowDialog();
        }

        private void AccountCredentialsHelpLinkClick(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("setting_job_db.htm");
        }

        private void BackupJobSettingsTabChanged(object sender, RadSelectionChangedEventArgs e)
        {
            void FocusTabControl()
            {
                (sender as RadTabControl)?.Focus();
            }

            // The focus call is queued at ApplicationIdle so it runs after the selection change
            // and pending layout work have finished. The returned DispatcherOperation is
            // discarded.
            _ = Dispatcher.BeginInvoke((Action)FocusTabControl, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void BrowseReportEmailSubjectSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                // The license check comes first; when it raises LicenseException, the catch below
                // shows the limit message and the subject editor never opens.
                SQLBackupMaster.Common.Licensing.LicenseManager.DemandMinimumLicenseType(AppResources.BackupTask_Log,
                                                            AppContext.Instance.InstanceSettings.License,
                                                                SQLBackupMaster.Data.LicenseType.Professional);

                // The editor works on its own view model seeded with the current template, so
                // cancelling leaves the job's template untouched.
                var emailSubjectViewModel = new EmailSubjectViewModel(ViewModel().NotifySubjectTemplate);
                var editEmailSubject = new EmailSubjectWindow(emailSubjectViewModel) { Owner = this };
                if (editEmailSubject.ShowDialog() == true)
                {
                    // Copied back only when the editor closes with true.
                    ViewModel().NotifySubjectTemplate = emailSubjectViewModel.EmailSubject;
                }
            }
            catch (SQLBackupMaster.Common.Licensing.LicenseException exception)
            {
                MessageBoxHelper.ShowLicenseLimit(this, exception.Message, false);
            }
        }

        #endregion
    }
}
