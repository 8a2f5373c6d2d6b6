/*
 * Edits one backup job's settings in a modal dialog backed by a BackupJobSettingsViewModel, which
 * the constructor places in DataContext. PasswordBox.Password cannot be data-bound, so the
 * passwords are copied in from the view model on load and copied back before validation, testing
 * and saving. The OK handler runs four validators in a fixed order, switches to the tab of the
 * first failure, and saves only when all four pass. Script files are picked and size-checked
 * before their text replaces the matching script property. Test emails go through a
 * BackgroundWorker so the window stays responsive while sending.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;
using Control = System.Windows.Controls.Control;

namespace App.Desktop
{
    /// <summary>
    /// Interaction logic for JobSettingsWindow.xaml
    /// </summary>
    public sealed partial class JobSettingsWindow : Window
    {
        /// <summary>
        /// The numeric values of these members (General = 0 through Notifications = 6) serve as tab
        /// indexes in both directions: Window_Loaded converts the requested tab to SelectedIndex,
        /// and ShowCustomHelp casts SelectedIndex back, so the order here must match the tab order
        /// in the layout.
        /// </summary>
        public enum SettingsTab
        {
            General,
            Database,
            WindowsAccount,
            CompressionEncryption,
            SQLScripts,
            BatchScript,
            Notifications
        }

        #region Fields

        /// <summary>
        /// Tab to open on load; it is kept until Window_Loaded applies it.
        /// </summary>
        private readonly SettingsTab _selectTab;

        /// <summary>
        /// A single worker for test emails; OnSendTestEmail will not start it while a previous run
        /// is still busy.
        /// </summary>
        private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker();

        #endregion

        #region Constructors

        public JobSettingsWindow(BackupJobSettings settings, SettingsTab selectTab = SettingsTab.General,
            bool enableManualSettings = true)
        {
            InitializeComponent();

            _selectTab = selectTab;
            DataContext = new BackupJobSettingsViewModel(settings);

            _backgroundWorker.DoWork += BackgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;

            // Hidden rather than Collapsed keeps the checkbox's layout space, and disabling it as
            // well stops it from being toggled.
            if (!enableManualSettings)
            {
                EnableJobCheckBox.Visibility = Visibility.Hidden;
                EnableJobCheckBox.IsEnabled = false;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Hard cast: the handlers assume DataContext is still the view model set in the
        /// constructor, otherwise this throws InvalidCastException.
        /// </summary>
        private BackupJobSettingsViewModel ViewModel => (BackupJobSettingsViewModel) DataContext;

        /// <summary>
        /// Pushes the stored passwords into the PasswordBox controls, one guarded call each so a
        /// failure on one does not skip the rest. The confirm box gets the same zip password, so an
        /// unchanged encryption setting passes the match check on OK.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => RunJobPasswordBox.Password = ViewModel.RunJobPassword);
            LanguageUtils.IgnoreErrors(() => ZipPasswordBox.Password = ViewModel.ZipPassword);
            LanguageUtils.IgnoreErrors(() => ZipPasswordConfirmBox.Password = ViewModel.ZipPassword);
            LanguageUtils.IgnoreErrors(() => SmtpPasswordBox.Password = ViewModel.NotifySMTPPassword);

            // Example: SettingsTab.CompressionEncryption converts to 3, which selects the fourth
            // tab.
            SettingsTabControl.SelectedIndex = Convert.ToInt32(_selectTab);
        }

        /// <summary>
        /// A null (indeterminate) checkbox state counts as not enabled.
        /// </summary>
        public bool IsJobEnabled() => EnableJobCheckBox.IsChecked == true;

        #endregion

        /// <summary>
        /// Reads both password boxes directly rather than the view model; with encryption
        /// unchecked, any password content is accepted.
        /// </summary>
        private bool ValidateTwoFactorEncryptionSettings()
        {
            if (EncryptionCheckBox.IsChecked == true)
            {
                if (string.IsNullOrEmpty(ZipPasswordBox.Password) || string.IsNullOrEmpty(ZipPasswordConfirmBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(
                        "Password is empty. Please enter a password in both requested fields to use the otherwise empty password for two factor encryption.",
                        false);
                    return false;
                }
                // Ordinal string comparison, so case and trailing spaces must match exactly.
                if (ZipPasswordBox.Password != ZipPasswordConfirmBox.Password)
                {
                    MessageBoxHelper.ShowGenericError("Passwords do not match. Please ensure both password fields are the same.", false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The account name comes from the bound view model but the password comes from the box,
        /// since the password is not data-bound.
        /// </summary>
        private bool ValidateRunAsAccountSettings(BackupJobSettingsViewModel vm)
        {
            if (RunAsUserCheckBox.IsChecked == true)
            {
                if (string.IsNullOrEmpty(vm.RunJobUserAccount) || string.IsNullOrEmpty(RunJobPasswordBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(
                        "If 'Use specific login account' is checked then both account and password must be entered.", false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing when email notification is off. Otherwise the checks run in order and stop
        /// at the first failure with a single message, so the user sees one problem per OK click.
        /// </summary>
        private static bool ValidateNotifyEmailSettings(BackupJobSettingsViewModel vm)
        {
            if (vm.NotifyViaEmail)
            {
                if (!vm.AreRecipientEmailAddressesValid())
                {
                    MessageBoxHelper.ShowGenericError("Email addresses are not valid", false);
                    return false;
                }

                // Failure recipients are only validated when failures are sent to them separately.
                if (vm.NotifyFailuresSeparately && !vm.AreFailureRecipientEmailAddressesValid())
                {
                    MessageBoxHelper.ShowGenericError("Failure email addresses are not valid", false);
                    return false;
                }

                if (!vm.IsNotifySMTPServerValid())
                {
                    MessageBoxHelper.ShowGenericError("SMTP server is not valid", false);
                    return false;
                }

                // An empty From address is allowed; only a non-empty one must be well formed.
                if (!string.IsNullOrEmpty(vm.NotifyFromAddress) && !vm.IsFromAddressValid())
                {
                    MessageBoxHelper.ShowGenericError("From address is not a valid format", false);
                    return false;
                }

                if (!vm.IsNotifySMTPPortValid())
                {
                    MessageBoxHelper.ShowGenericError("SMTP Port must be a valid number between 0 and 65535", false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only requires a non-blank temp folder; on failure, Ok_Click sends the user to the
        /// General tab.
        /// </summary>
        private static bool ValidateAdvancedSettings(BackupJobSettingsViewModel vm)
        {
            if (string.IsNullOrWhiteSpace(vm.TempFolder))
            {
                MessageBoxHelper.ShowGenericError("Settings are invalid. Please fix before saving or exporting.", false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The validation order decides which tab is shown when several settings are wrong:
        /// advanced, then encryption, then run-as account, then email. Save is reached only when
        /// all four pass.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;

            //make sure passwords are up to date
            vm.RunJobPassword = RunJobPasswordBox.Password;
            vm.ZipPassword = ZipPasswordBox.Password;
            vm.NotifySMTPPassword = SmtpPasswordBox.Password;

            //check settings are valid
            if (!ValidateAdvancedSettings(vm))
            {
                GeneralTab.IsSelected = true;
                return;
            }
            //check passwords are ok
            if (!ValidateTwoFactorEncryptionSettings())
            {
                CompressionTab.IsSelected = true;
                return;
            }

            if (!ValidateRunAsAccountSettings(vm))
            {
                WindowsAccountTab.IsSelected = true;
                return;
            }

            if (!ValidateNotifyEmailSettings(vm))
            {
                NotificationsTab.IsSelected = true;
                return;
            }

            vm.Save();

            // Setting DialogResult closes the window, but WPF throws InvalidOperationException if
            // the window was not opened with ShowDialog; the call is therefore routed through
            // LanguageUtils.IgnoreErrors.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        /// <summary>
        /// The IsBusy guard matters because RunWorkerAsync throws while the worker is still
        /// running. The SMTP password is copied from its box first, and then the view model's
        /// BackupJobSettings is passed as the worker argument.
        /// </summary>
        private void OnSendTestEmail(object sender, RoutedEventArgs e)
        {
            if (_backgroundWorker.IsBusy) return;

            TestBusyIndicator.IsBusy = true;
            ViewModel.NotifySMTPPassword = SmtpPasswordBox.Password;
            _backgroundWorker.RunWorkerAsync(ViewModel.BackupJobSettings);
        }

        /// <summary>
        /// Runs off the UI thread and touches no controls. Any exception from the send is captured
        /// by BackgroundWorker and arrives as e.Error in the completed handler.
        /// </summary>
        private static void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!(e.Argument is BackupJobSettings vm)) return;
            NotifyHelper.SendTestEmail(vm, AppContext.GetCurrent().GetSettings().SmtpTimeoutMins);
        }

        /// <summary>
        /// Clears the busy indicator whether or not the send failed.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            TestBusyIndicator.IsBusy = false;
            if (e.Error == null)
            {
                MessageBoxHelper.ShowGenericInfo("Test message successfully sent", false);
                return;
            }

            // Strips the generic text that AggregateException uses as its default message, leaving
            // the inner details gathered by GetFullMessage.
            MessageBoxHelper.ShowGenericError(("Error sending test message: " + e.Error.GetFullMessage()).Replace("One or more errors occurred.", string.Empty), false);
        }

        /// <summary>
        /// Uses the WinForms folder dialog; cancelling leaves TempFolder unchanged.
        /// </summary>
        private void OnSelectTempFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var d = new System.Windows.Forms.FolderBrowserDialog())
                {
                    d.Description = "Select Temp folder";
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        ViewModel.TempFolder = d.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
            }
        }
        
        private void OnShowCustomHelp(object sender, ExecutedRoutedEventArgs e)
        {
            ShowCustomHelp();
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            ShowCustomHelp();
        }

        /// <summary>
        /// This handler and the three below replace their target property only when a script was
        /// loaded, so cancelling or a load error keeps the current script.
        /// </summary>
        private void OnBrowseSqlScriptBefore(object sender, RoutedEventArgs e)
        {
            if (!LoadScriptFromFile(out var codeText, true)) return;

            ViewModel.ScriptBeforeBackup = codeText;
        }

        private void LoadScriptBeforeEmailNotification(object sender, RoutedEventArgs e)
        {
            if (!LoadScriptFromFile(out var codeText, true)) return;

            ViewModel.ScriptAfterBackup = codeText;
        }

        private void OnBrowseBatchScriptBeforeJob(object sender, RoutedEventArgs e)
        {
            if (!LoadScriptFromFile(out var codeText, false)) return;

            ViewModel.BatchScriptBeforeBackup = codeText;
        }

        private void OnBrowseBatchScriptAfter(object sender, RoutedEventArgs e)
        {
            if (!LoadScriptFromFile(out var codeText, false)) return;

            ViewModel.BatchScriptAfterBackup = codeText;
        }

        /// <summary>
        /// Returns true with the file text when a file was chosen and read within the limit. A
        /// cancel (empty string), a dialog error (null) or a read or size error leaves file empty
        /// and returns false. An empty file still returns true and clears the target script.
        /// </summary>
        private bool LoadScriptFromFile(out string file, bool isSql)
        {
            file = string.Empty;

            var selectedFile = isSql ? AskUserForSQLScriptFile() : AskUserForBatchScriptFile();

            if (selectedFile != null && !string.IsNullOrWhiteSpace(selectedFile))
            {
                var (loadStatus, loadText) = GetScriptFileContents(selectedFile, ViewModel.MaxScriptFileChars);
                if (loadStatus)
                {
                    file = loadText;
                    return true;
                    
                }

                MessageBoxHelper.ShowGenericError(loadText, false);
            }

            // Only reached on the failure paths, where file is still empty, so this returns false.
            return !string.IsNullOrEmpty(file);
        }

        /// <summary>
        /// Returns a success flag with either the text or an error message; exceptions from
        /// FileInfo or the read become the message instead of propagating.
        /// </summary>
        private static (bool loadStatus, string loadText) GetScriptFileContents(string filename, int maxLength)
        {
            try
            {
                var errorMessage = $"This script is too big. Please use a file smaller than {maxLength}";

                var fi = new System.IO.FileInfo(filename);
                // A byte-size pre-check rejects a very large file without reading it. Example with
                // maxLength 1000: a 5000-byte file is refused here, while a 3000-byte file is read
                // and then refused if it decodes to more than 1000 characters.
                if (fi.Length > maxLength * 4)
                    return (false, errorMessage);

                var text = System.IO.File.ReadAllText(filename);
                return text.Length > maxLength ? (false, errorMessage) : (true, text);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns the chosen path on OK, an empty string on cancel, and null after an error that
        /// has already been shown.
        /// </summary>
        private static string AskUserForSQLScriptFile()
        {
            const bool dialogOk = true;

            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog {Filter = "SQL scripts (*.sql)|*.sql|All Files (*.*)|*.*"};
                var dialogResult = openFileDialog.ShowDialog();
                // ShowDialog returns bool?, so this comparison is true only for an explicit OK,
                // not for false or null.
                return dialogResult == dialogOk ? openFileDialog.FileName : string.Empty;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
            return null;
        }

        /// <summary>
        /// Same contract as AskUserForSQLScriptFile, with a batch-file filter.
        /// </summary>
        private static string AskUserForBatchScriptFile()
        {
            const bool dialogOk = true;

            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog {Filter = "Batch files (*.bat;*.cmd)|*.bat;*.cmd|All Files (*.*)|*.*"};
                var dialogResult = openFileDialog.ShowDialog();
                return dialogResult == dialogOk ? openFileDialog.FileName : string.Empty;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
            return null;
        }

        /// <summary>
        /// There is no default case: a SelectedIndex outside the enum range, such as -1 when no tab
        /// is selected, shows no help.
        /// </summary>
        private void ShowCustomHelp()
        {
            switch ((SettingsTab)SettingsTabControl.SelectedIndex)
            {
                case SettingsTab.General:
                    HelpHelper.ShowTopic("Job_Config_General.htm");
                    break;
                case SettingsTab.Database:
                    HelpHelper.ShowTopic("Job_Config_Database_Settings.htm");
                    break;
                case SettingsTab.WindowsAccount:
                    HelpHelper.ShowTopic("Job_Config_Account_Settings.htm");
                    break;
                case SettingsTab.CompressionEncryption:
                    HelpHelper.ShowTopic("Job_Config_Compression_Settings.htm");
                    break;
                case SettingsTab.Notifications:
                    HelpHelper.ShowTopic("Job_Config_Email_Notifications.htm");
                    break;
                case SettingsTab.SQLScripts:
                    HelpHelper.ShowTopic("Job_Config_SQL_Scripts.htm");
                    break;
                case SettingsTab.BatchScript:
                    HelpHelper.ShowTopic("Job_Config_BatchJob.htm");
                    break;
            }
        }

        private void OnAccountHelp(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Job_Config_Account_Settings.htm");
        }

        /// <summary>
        /// Runs the impersonation test synchronously on the UI thread; the WaitCursor scope covers
        /// both the test and the result message.
        /// </summary>
        private void TestImpersonationClick(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;

            // The test needs the current password, which lives only in the box until it is copied
            // here.
            vm.RunJobPassword = RunJobPasswordBox.Password;
            using (new WaitCursor())
            {
                if (!vm.TestImpersonationAuth())
                {
                    MessageBoxHelper.ShowGenericError("Test failed. The system cannot impersonate the specified user account.", false);
                }
                else
                {
                    MessageBoxHelper.ShowGenericInfo("The backup program was able to successfully impersonate this account.", false);
                }
            }
        }

        /// <summary>
        /// The license check runs before the dialog is created, so if it throws, no dialog opens; a
        /// LicenseException is reported through ShowLicenseLimit.
        /// </summary>
        private void OnEditEmailSubject(object sender, RoutedEventArgs e)
        {
            try
            {
                SQLBackupMaster.Common.Licensing.LicenseManager.DemandMinimumLicenseType("Custom subject lines", AppContext.GetCurrent().GetSettings().License, SQLBackupMaster.Data.LicenseType.Pro);
                // The subject is edited on a separate view model and copied back only when the
                // dialog returns true, so cancelling keeps the old template.
                var vm = new EmailSubjectViewModel(ViewModel.NotifySubjectTemplate);
                var dialog = new EmailSubjectWindow(vm) {Owner = this};
                var result = dialog.ShowDialog();
                if (result == true)
                {
                    ViewModel.NotifySubjectTemplate = vm.EmailSubject;
                }
            }
            catch (SQLBackupMaster.Common.Licensing.LicenseException ex)
            {
                MessageBoxHelper.ShowLicenseLimit(this, ex.Message);
            }
        }

        /// <summary>
        /// The advanced window receives this same view model instance, so its edits apply directly;
        /// the dialog result is not inspected.
        /// </summary>
        private void OnShowNotifyAttachmentsSettings(object sender, RoutedEventArgs e)
        {
            var dlg = new AdvancedSettingsWindow(ViewModel) {Owner = this};
            dlg.ShowDialog();
        }

        private void OnScriptingHelp(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Job_Config_Database_Settings.htm");
        }

        private void OnBatchScriptHelp(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Job_Config_General.htm");
        }

    }
} 
