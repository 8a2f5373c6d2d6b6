using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;

namespace Views
{
    /// <summary>
    /// Interaction logic for JobSettingsWindow.xaml
    /// </summary>
    public partial class JobSettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Values must match the order of the tab items in the XAML, because they are used directly
        /// as SelectedIndex for the start tab and for help lookup.
        /// </summary>
        public enum SettingsTab
        {
            General = 0,
            Storage = 1,
            WindowsAccount = 2,
            CompressionEncryption = 3,
            Database = 4,
            SQLScripts = 5,
            BatchScript = 6,
            Notifications = 7,
            MailServer = 8
        }

        /// <summary>
        /// Used to cancel send test email
        /// </summary>
        private CancellationTokenSource cts = null;
        /// <summary>
        /// Applied in Window_Loaded rather than the constructor, after the tabs have been created.
        /// </summary>
        private readonly SettingsTab initialTab;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobSettingsWindow"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public JobSettingsWindow(BackupJobSettings settings, SettingsTab selectedTab = SettingsTab.General, bool showGlobalSettingsCheckBox = true)
        {
            this.initialTab = selectedTab;
            InitializeComponent();

            // The view model wraps the passed settings; VM casts DataContext back to this type, so
            // replacing it with another type breaks every handler.
            this.DataContext = new BackupJobViewModel2(settings);

            if (showGlobalSettingsCheckBox == false)
            {
                this.useGlobalSettingsCheckBox.Visibility = System.Windows.Visibility.Collapsed;
                // Disabling as well as collapsing keeps the hidden box out of keyboard focus.
                this.useGlobalSettingsCheckBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Gets the vm.
        /// </summary>
        private BackupJobViewModel2 VM
        {
            get { return (BackupJobViewModel2)this.DataContext; }
        }

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Password boxes do not bind, so they are filled by hand once the window is loaded;
            // errors are ignored, leaving the box empty.
            LanguageUtils.IgnoreErrors(() => this.runJobPasswordBox.Password = this.VM.RunJobPassword);
            LanguageUtils.IgnoreErrors(() => this.zipPasswordBox.Password = this.VM.ZipPassword);
            // The confirm box is pre-filled with the same stored password, so an unchanged
            // password passes ValidatePasswords on save.
            LanguageUtils.IgnoreErrors(() => this.zipPasswordConfirmBox.Password = this.VM.ZipPassword);
            LanguageUtils.IgnoreErrors(() => this.smtpPasswordBox.Password = this.VM.NotifySMTPPassword);

            // Select the tab on start
            this.tabControl.SelectedIndex = Convert.ToInt32(this.initialTab);
        }

        public bool IsGlobalSettingsChecked()
        {
            // IsChecked is a nullable bool, so the indeterminate state counts as unchecked.
            return this.useGlobalSettingsCheckBox.IsChecked == true;
        }

        private bool ValidatePasswords()
        {
            // Password rules apply only when encryption is on; the stored password is kept either
            // way.
            if (this.encryptionCheckBox.IsChecked == true)
            {
                if (string.IsNullOrEmpty(this.zipPasswordBox.Password) || string.IsNullOrEmpty(this.zipPasswordConfirmBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(Strings.PASSWORD_IS_ENABLED_BUT_NO_PASSWORD_WAS_FILLED_IN_HAVE_TO_RE_ENTER, false);
                    return false;
                }
                if (this.zipPasswordBox.Password != this.zipPasswordConfirmBox.Password)
                {
                    MessageBoxHelper.ShowGenericError(Strings.PASSWORD_HAS_BEEN_WRONGLY_FILLED_IN, false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the account text from the view model but the password straight from the box,
        /// since only the box holds the current entry.
        /// </summary>
        private bool ValidateAppLogin(BackupJobViewModel2 vm)
        {
            if (this.windowsAccountCheckBox.IsChecked == true)
            {
                if (string.IsNullOrEmpty(vm.RunJobUserAccount) || string.IsNullOrEmpty(this.runJobPasswordBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(Strings.BACKUPWIN_RUNJOBUSER_ERROR, false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mail server checks are skipped when the job uses the global e-mail settings; a null view
        /// model passes.
        /// </summary>
        private static bool ValidateNotificationSettings(BackupJobViewModel2 vm)
        {
            if (vm != null && vm.NotifyViaEmail && !vm.NotifyUseGlobalEmailSettings)
            {
                if (!vm.HasSmtpServer())
                {
                    MessageBoxHelper.ShowGenericError(Strings.THE_EMAIL_SERVER_ADDRESS_IS_MISSING, false);
                    return false;
                }
                if (!vm.IsSmtpPortValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.INVALID_PORT_NUMBER_FOR_EMAIL_SERVER, false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recipient checks run whenever e-mail is on, global settings or not; the from address is
        /// optional and is checked only if filled in.
        /// </summary>
        private static bool ValidateNotificationAddresses(BackupJobViewModel2 vm)
        {
            if (vm.NotifyViaEmail)
            {
                if (!vm.AreNotifyEmailsValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.ERROR_NO_SEND_TO_ADDRESS1, false);
                    return false;
                }
                else if (vm.NotifyFailuresSeparately && !vm.AreFailureEmailsValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.ERROR_NO_SEND_TO_ADDRESS2, false);
                    return false;
                }
                else if (!string.IsNullOrEmpty(vm.NotifyFromAddress) && !vm.IsFromAddressValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.INVALID_NOTIFICATION_FROM_EMAIL_ADDRESS, false);
                    return false;
                }
            }
            return true;
        }

        private static bool ValidateTempFolder(BackupJobViewModel2 vm)
        {
            if (string.IsNullOrWhiteSpace(vm.TempFolder))
            {
                MessageBoxHelper.ShowGenericError(Strings.TEMP_FOLDER_REQUIRED, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles the Click event of the btnSave control.
        /// </summary>
        private void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var vm = this.VM;

            // Passwords are copied into the view model before validation, so they are stored even
            // if the dialog is then cancelled.
            vm.RunJobPassword = runJobPasswordBox.Password;
            vm.ZipPassword = zipPasswordBox.Password;
            vm.NotifySMTPPassword = smtpPasswordBox.Password;

            // Checks run in this order and stop at the first failure, switching to the tab that
            // holds the bad field.
            if (!ValidateTempFolder(vm))
            {
                generalTab.IsSelected = true;
                return;
            }
            if (!this.ValidatePasswords())
            {
                encryptionTab.IsSelected = true;
                return;
            }
            if (!ValidateAppLogin(vm))
            {
                windowsAccountTab.IsSelected = true;
                return;
            }
            if (!ValidateNotificationAddresses(vm))
            {
                notificationsTab.IsSelected = true;
                return;
            }
            if (!ValidateNotificationSettings(vm))
            {
                smtpTab.IsSelected = true;
                return;
            }

            vm.SaveWebhookSelection();

            // Setting DialogResult closes the window; errors are ignored so a failure there does
            // not surface to the user.
            LanguageUtils.IgnoreErrors(() => this.DialogResult = true);
        }

        private void TestEmailSettings_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The mail server fields must pass before prompting for a recipient.
            if (!ValidateNotificationSettings(this.VM))
            {
                return;
            }

            RadWindow.Prompt(new DialogParameters
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = Strings.PROMPT_TEST_EMAIL,
                    Foreground = ThemeHelper.Instance.MarkerBrush
                },
                DefaultPromptResultValue = ValidationHelper.IsValidEmail(this.VM.NotifySMTPUsername) ? this.VM.NotifySMTPUsername : string.Empty,
                Closed = this.TestEmailSettings_Closed
            });
        }

        /// <summary>
        /// Runs when the recipient prompt closes; nothing is sent on cancel or on an empty address.
        /// </summary>
        private void TestEmailSettings_Closed(object sender, WindowClosedEventArgs e)
        {
            // Send test email
            if (e.DialogResult == true && !string.IsNullOrEmpty(e.PromptResult))
            {
                this.busyIndicator.IsBusy = true;
                // Takes the password from the box at send time, so an unsaved edit is used for the
                // test.
                this.VM.NotifySMTPPassword = this.smtpPasswordBox.Password;

                // A new token source for each send; the previous one is replaced and not disposed.
                cts = new CancellationTokenSource();
                var bjs = this.VM.BackupJobSettings;
                var mainJobSettings = AppHost.GetInstance().GetMainJobSettings();
                // The timeout always comes from the main job settings, even when this job's own
                // mail server is used.
                var smtpTimeoutInMinutes = AppHost.GetInstance().GetMainJobSettings().SmtpTimeoutMins;
                // Sending runs off the UI thread so the window stays responsive while the busy
                // indicator shows.
                Task.Factory.StartNew(
                    () =>
                    {
                        if (bjs.NotifyUseGlobalEmailSettings)
                        {
                            NotifyHelper.SendTestEmail(mainJobSettings, smtpTimeoutInMinutes, e.PromptResult, this.cts.Token);
                        }
                        else
                        {
                            NotifyHelper.SendTestEmail(bjs, smtpTimeoutInMinutes, e.PromptResult, this.cts.Token);
                        }
                    }, cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                    .ContinueWith(t =>
                {
                    // After the window closes the token is cancelled, so the result is neither
                    // shown nor applied to controls of a closed window.
                    if (!cts.IsCancellationRequested)
                    {
                        // Marshals back to the UI thread, because the controls may only be touched
                        // there.
                        Application.Current.Dispatcher?.Invoke(DispatcherPriority.Send, new Action(() =>
                        {
                            this.busyIndicator.IsBusy = false;
                            // Any exception from the send lands here as an aggregate and is shown
                            // with its full message.
                            if (t.Exception == null)
                            {
                                MessageBoxHelper.ShowGenericInfo(Strings.TEST_EMAIL_SENT_SUCCESSFULLY, false);
                            }
                            else
                            {
                                MessageBoxHelper.ShowGenericError(Strings.UNABLE_TO_SEND_EMAIL_MSG1 + t.Exception.GetFullMessage(), false);
                            }
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// Handles the Click event of the Windows account test button.
        /// </summary>
        private void btnTestScript_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.VM.RunJobPassword = runJobPasswordBox.Password;

            // Authentication runs on the UI thread; the wait cursor signals that the window is
            // blocked.
            using (new WaitCursor())
            {
                if (!this.VM.TestAuthentication())
                {
                    MessageBoxHelper.ShowGenericError(Strings.TEST_SCRIPT_FAILED, false);
                }
                else
                {
                    MessageBoxHelper.ShowGenericInfo(Strings.TEST_SCRIPT_SUCCESS, false);
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the help button.
        /// </summary>
        private void btnHelp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ShowHelp();
        }

        /// <summary>
        /// Handles the Click event of the edit subject button.
        /// </summary>
        private void btnEditSubject_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var editor = new EmailSubjectEditor(this.VM.NotifySubjectTemplate);
                var result = new EmailSubjectDialog(editor) { Owner = this }.ShowDialog();
                if (result == true)
                {
                    this.VM.NotifySubjectTemplate = editor.EmailSubject;
                }
            }
            catch (LicenseException ex)
            {
                MessageBoxHelper.ShowLicenseLimit(this, ex.Message, false);
            }
        }

        /// <summary>
        /// Handles the Click event of the advanced button.
        /// </summary>
        private void btnAdvanced_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            new TempFolderWindow(this.VM) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Handles the Click event of the btnScriptBefore control.
        /// </summary>
        private void btnScriptBefore_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EventHelper.LogUIClickedEvent(sender);
            string scriptText;
            if (this.GetScriptFromUser(out scriptText, true))
            {
                this.VM.ScriptBeforeBackup = scriptText;
            }
        }

        /// <summary>
        /// Handles the Click event of the btnScriptAfter control.
        /// </summary>
        private void btnScriptAfter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EventHelper.LogUIClickedEvent(sender);
            string scriptText;
            if (this.GetScriptFromUser(out scriptText, true))
            {
                this.VM.ScriptAfterBackup = scriptText;
            }
        }

        /// <summary>
        /// Handles the Click event of the btnBatchScriptBefore control.
        /// </summary>
        private void btnBatchScriptBefore_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EventHelper.LogUIClickedEvent(sender);
            string scriptText;
            if (this.GetScriptFromUser(out scriptText, false))
            {
                this.VM.BatchScriptBeforeBackup = scriptText;
            }
        }

        /// <summary>
        /// Handles the Click event of the btnBatchScriptAfter control.
        /// </summary>
        private void btnBatchScriptAfter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EventHelper.LogUIClickedEvent(sender);
            string scriptText;
            if (this.GetScriptFromUser(out scriptText, false))
            {
                this.VM.BatchScriptAfterBackup = scriptText;
            }
        }

        /// <summary>
        /// Gets the script text.
        /// </summary>
        private bool GetScriptFromUser(out string scriptText, bool isSql)
        {
            // Stays empty unless a file is read in full, so callers never apply partial text.
            scriptText = string.Empty;

            var fileName = isSql ? GetSqlScriptFileName() : GetBatchScriptFilename();

            // A null result means the dialog failed and an empty one means the user cancelled;
            // both skip loading.
            if (fileName != null && !string.IsNullOrWhiteSpace(fileName))
            {
                var (success, text) = GetScriptFromFile(fileName, this.VM.MaxScriptFileChars);
                if (success)
                {
                    scriptText = text;

                    // Set/Reset the switch to use PowerShell (instead of a CMD) to execute the batch file, when
                    // the file looks like a PowerShell script.
                    string ext = Path.GetExtension(fileName);
                    // Loading a batch script resets this switch; only a .ps1 file turns it on.
                    // SQL scripts leave it alone.
                    if (!isSql)
                    {
                        this.VM.BatchScriptUsePowerShell = ext.Equals(".ps1", StringComparison.OrdinalIgnoreCase);
                    }

                    return true;
                }
                else
                {
                    MessageBoxHelper.ShowGenericError(text, false);
                }
            }
            // Reached only on cancel or error, where scriptText is still empty, so this returns
            // false.
            return !string.IsNullOrEmpty(scriptText);
        }

        /// <summary>
        /// Reads text from a file known to be small. This method tries to avoid reading too many bytes
        /// from a file known to contain text that won't be loaded into the program otherwise, 
        /// eventually warning the user when the file is too large, as the file is read.
        /// </summary>
        /// <param name="fileName">The name of the file to read.</param>
        /// <param name="maxChars">The maximum allowed number of characters read from the file.
        /// This method tries to avoid reading more bytes than space allocated to load the text from the file.</param>
        /// <returns>A valid string with the contents of the indicated file, or an error message instead.</returns>

        private static ( bool, string ) /* (bool isValid, string error) */ GetScriptFromFile(string fileName, int maxChars)
        {
            try
            {
                var warnMax = string.Format(Strings.FILE_CONTAINS_TOO_MANY_CHARACTERS, maxChars);

                // Assuming 2 bytes per character on average: do a first fast check
                // of the file size, just to avoid opening files that are definitely too large:
                FileInfo fi = new FileInfo(fileName);

                // Pre-check on size: with maxChars 1000, a file over 2000 bytes is refused without
                // being read. UTF-8 text with more than 2 bytes per character can still pass here
                // and is caught by the length check below.
                if (fi.Length > maxChars * 2)
                {
                    return (false, warnMax);
                }

                //...if the file might be small enough, see if it actually is:
                string scriptText = File.ReadAllText(fileName);

                // The exact limit is applied to the decoded characters, as counted by string
                // length.
                if (scriptText.Length > maxChars)
                {
                    return (false, warnMax);
                }

                return (true, scriptText);
            }
            catch (Exception ex)
            {
                // Read errors are returned as the message text with a false flag, not thrown.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Get the name of the file with the SQL script the user wants to use.
        /// </summary>
        /// <returns>An empty string if the user didn't select a file, null on error, or the full filename of the selected file.</returns>
        private static string GetSqlScriptFileName()
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = string.Format("{0}|*.sql", Strings.SQL_SCRIPT);
                var result = ofd.ShowDialog();
                return result == true ? ofd.FileName : string.Empty;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
            return null;
        }

        /// <summary>
        /// Get the name of the file with the script the user wants to use.
        /// </summary>
        /// <returns>An empty string if the user didn't select a file, null on error, or the full filename of the selected file.</returns>
        private static string GetBatchScriptFilename()
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = string.Format("{0}|*.bat;*.cmd;*.ps1", Strings.BATCH_SCRIPT_FILES_);
                var result = ofd.ShowDialog();
                return result == true ? ofd.FileName : string.Empty;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
            return null;
        }

        /// <summary>
        /// Show the topic that matches the currently selected tab.
        /// </summary>
        private void ShowHelp()
        {
            // The help topic is chosen from the tab index; tabs with no case, such as Storage and
            // Mail Server, show nothing.
            switch (this.tabControl.SelectedIndex)
            {
                default:
                    return;

                case (int)SettingsTab.General: // General
                    HelpHelper.ShowTopic(@"jobs-modifycommon");
                    break;

                case (int)SettingsTab.Database: // Database
                    HelpHelper.ShowTopic(@"jobs-wizard-database");
                    break;

                case (int)SettingsTab.WindowsAccount: // Windows account
                    HelpHelper.ShowTopic(@"jobs-modifylogin");
                    break;

                case (int)SettingsTab.CompressionEncryption: // Compress/Encrypt
                    HelpHelper.ShowTopic(@"jobs-modify-compression");
                    break;

                case (int)SettingsTab.Notifications: // Notifications
                    HelpHelper.ShowTopic(@"jobs-modifynotify");
                    break;

                case (int)SettingsTab.SQLScripts: // SQL scripts
                    HelpHelper.ShowTopic(@"jobs-modify-sqlscripts");
                    break;

                case (int)SettingsTab.BatchScript: // Batch/PowerShell
                    HelpHelper.ShowTopic(@"jobs-modifyscripts");
                    break;
            }
        }

        /// <summary>
        /// Handles the Executed event of the HelpCommand control.
        /// </summary>
        private void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.ShowHelp();
        }

        /// <summary>
        /// Handles the Click event of the btnCheckForExampleFiles control.
        /// </summary>
        private void btnCheckForExampleFiles_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(@"jobs-modifylogin");
        }

        /// <summary>
        /// Handles the Click event of the btnTempFolder control.
        /// </summary>
        private void btnTempFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog() { Description = Strings.CHOOSE_TEMP_FOLDER })
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        this.VM.TempFolder = dialog.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
            }
        }

        private void HelpOfDatabase_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(@"jobs-wizard-database");
        }

        private void HelpOfCopyOptions_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(@"jobs-modifycommon");
        }

        private void tabControl_SelectionChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
        {
            // Focus is moved to the tab control at idle priority, after the tab switch has
            // finished and its content has been laid out.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (sender is RadTabControl rtc)
                {
                    rtc.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void JobSettingsWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels a test e-mail still running so its result is not shown after the window is
            // gone; the send itself may continue.
            this.cts?.Cancel();
        }

        private void RadContextMenu_Opened(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            EventHelper.LogUIClickedEvent(sender);
        }
    }
}
