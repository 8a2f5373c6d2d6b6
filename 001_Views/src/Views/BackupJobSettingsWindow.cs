/*
 * Code-behind for a modal WPF window that edits one backup job's settings through a
 * BackupJobSettingsViewModel set as DataContext in the constructor. Password boxes are not
 * data-bound, so their values are pushed into the view model when the window loads and read back
 * before saving or testing. OK runs four validators in a fixed order and saves only if all pass;
 * on a failure it selects the tab holding the bad field and leaves the window open. The SMTP test
 * runs on a BackgroundWorker while a busy indicator is shown, and file pickers load SQL or batch
 * scripts under a character limit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Views
{
    /// <summary>
    /// Interaction logic for BackupJobSettingsWindow.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "PossiblyImpureMethodCallOnReadonlyVariable")]
    public sealed partial class BackupJobSettingsWindow
    {
        /// <summary>
        /// Tab to open on load; its enum number is used directly as the tab index.
        /// </summary>
        private readonly SettingsSection _startupTab;
        /// <summary>
        /// One worker is reused for every SMTP test, so a second test cannot start while one is
        /// running.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();

        /// <summary>
        ///     Converts BackupJobSettings to BackupJobSettingsViewModel for binding and allows users to edit them and save back
        ///     to original BackupJobSettings
        /// </summary>
        /// <param name="settings"> Settings To edit</param>
        /// <param name="startupTab"></param>
        /// <param name="showEnabledCheckBox">Whether the enabled check box is shown</param>
        public BackupJobSettingsWindow(BackupJobSettings settings, SettingsSection startupTab = SettingsSection.General, bool showEnabledCheckBox = true)
        {
            InitializeComponent();

            _startupTab = startupTab;
            
            // Edits go to this view model and are written back only when OK passes validation and
            // calls Save.
            DataContext = new BackupJobSettingsViewModel(settings);

            // DoWork runs on a pool thread; RunWorkerCompleted is raised back on the UI thread,
            // where the busy indicator and message boxes can be touched.
            worker.DoWork += DoWork;
            worker.RunWorkerCompleted += OnCompleted;

            if (!showEnabledCheckBox)
            {
                // Hidden keeps the check box's layout space; disabling it also stops keyboard
                // focus and toggling.
                EnabledCheckBox.Visibility = Visibility.Hidden;
                EnabledCheckBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Assumes DataContext is still the view model set in the constructor; anything else makes
        /// the cast throw.
        /// </summary>
        private BackupJobSettingsViewModel ViewModel =>
            (BackupJobSettingsViewModel)DataContext;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // workaround for possible Telerik bug
            LanguageUtils.IgnoreErrors(() => RunJobPasswordBox.Password = ViewModel.RunJobPassword);
            LanguageUtils.IgnoreErrors(() => ZipPasswordBox.Password = ViewModel.ZipPassword);
            LanguageUtils.IgnoreErrors(() => ConfirmZipPasswordBox.Password = ViewModel.ZipPassword);
            LanguageUtils.IgnoreErrors(() => SmtpPasswordBox.Password = ViewModel.NotifySMTPPassword);

            // Relies on each SettingsSection number matching the tab's position, e.g.
            // Notifications = 6 selects the seventh tab.
            SectionTabControl.SelectedIndex = Convert.ToInt32(_startupTab);
        }

        public bool IsCheckBoxChecked()
        {
            // An indeterminate (null) state counts as unchecked.
            return EnabledCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Reads both password boxes directly rather than the view model, so it checks what the
        /// user typed even though the confirmation value is never stored.
        /// </summary>
        private bool Validate_Password()
        {
            // check Password
            if (EncryptionCheckBox.IsChecked == true)
            {
                // Either box being empty fails first, so the mismatch message is shown only when
                // both hold text.
                if (string.IsNullOrEmpty(ZipPasswordBox.Password) ||
                    string.IsNullOrEmpty(ConfirmZipPasswordBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(Strings.SecurityPasswordBlank);
                    return false;
                }

                if (ZipPasswordBox.Password !=
                    ConfirmZipPasswordBox.Password)
                {
                    MessageBoxHelper.ShowGenericError(Strings.SecurityPasswordMustEqual);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A Windows account is required only when the option is on; then both the user name and
        /// the typed password must be non-empty.
        /// </summary>
        private bool Validate_RunJobAccount(BackupJobSettingsViewModel settingVM)
        {
            // check Password
            if (WindowsAccountCheckBox.IsChecked == true)
            {
                if (string.IsNullOrEmpty(settingVM.RunJobUserAccount) ||
                    string.IsNullOrEmpty(RunJobPasswordBox.Password))
                {
                    MessageBoxHelper.ShowGenericError(Strings.RunJobUserAccountPasswordBlank);
                    return false; // abort save
                }
            }

            return true;
        }

        /// <summary>
        /// All checks are skipped when email notification is off; otherwise the first failing check
        /// shows its message and stops the rest.
        /// </summary>
        private static bool Validate_Notifications(BackupJobSettingsViewModel settingVM)
        {
            if (settingVM.NotifyViaEmail)
            {
                if (!settingVM.AreRecipientEmailAddressesValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.InvalidEmailRecipients);
                    return false; // abort save
                }

                // Failure recipients are checked only when failures go to a separate list.
                if (settingVM.NotifyFailuresSeparately && !settingVM.AreFailureRecipientEmailAddressesValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.InvalidEmailFailuresRecipients);
                    return false; // abort save
                }

                if (!settingVM.IsNotifySMTPServerValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.SMTPServerMustBeEntered);
                    return false; // abort save
                }

                // The sender address is optional: empty passes, and only a non-empty value must be
                // valid.
                if (!string.IsNullOrEmpty(settingVM.NotifyFromAddress) && !settingVM.IsFromAddressValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.InvalidEmailFromAddress);
                    return false; // abort save
                }

                if (!settingVM.IsNotifySMTPPortValid())
                {
                    MessageBoxHelper.ShowGenericError(Strings.SMTPPortNumberIsInvalid);
                    return false; // abort save
                }
            }

            return true;
        }

        private static bool Validate_TempFolder(BackupJobSettingsViewModel settingVM)
        {
            // Whitespace-only paths are rejected as well as null or empty ones.
            if (String.IsNullOrWhiteSpace(settingVM.TempFolder))
            {
                MessageBoxHelper.ShowGenericError(Strings.PleaseSpecifyTempFolderPath);
                return false; // abort save
            }

            return true;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            BackupJobSettingsViewModel settingVM = ViewModel;

            // set up password
            settingVM.RunJobPassword = RunJobPasswordBox.Password;
            // Passwords are copied before validation, so the view model holds them even when
            // validation fails and the window stays open.
            settingVM.ZipPassword = ZipPasswordBox.Password;
            settingVM.NotifySMTPPassword = SmtpPasswordBox.Password;

            // verify field first
            if (!Validate_TempFolder(settingVM))
            {
                // Each failing check selects its own tab so the user lands on the bad field;
                // checks after the first failure do not run.
                GeneralTab.IsSelected = true;
                return;
            }

            if (!Validate_Password())
            {
                CompressionTab.IsSelected = true;
                return;
            }

            // verify Windows account
            if (!Validate_RunJobAccount(settingVM))
            {
                WindowsAccountTab.IsSelected = true;
                return;
            }

            // verify Notifications
            if (!Validate_Notifications(settingVM))
            {
                NotificationsTab.IsSelected = true;
                return;
            }

            //Everything is fine
            settingVM.Save();
            // Setting DialogResult throws in WPF if the window was not opened with ShowDialog;
            // such errors are ignored here after the save has already happened.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        /// <summary>
        /// Any exception from sending the test email is not caught here; the worker hands it to
        /// OnCompleted as e.Error.
        /// </summary>
        private static void DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is BackupJobSettings settings)
                NotifyHelper.SendTestEmail(settings);
        }

        private void TestSMTPConnection_Click(object sender, RoutedEventArgs e)
        {
            // Clicks while a test is running are dropped rather than queued.
            if (worker.IsBusy)
            {
                return;
            }

            BusyIndicator.IsBusy = true;
            // The SMTP password is copied in before starting because the test reads the settings
            // and the box is not bound.
            ViewModel.NotifySMTPPassword = SmtpPasswordBox.Password;

            worker.RunWorkerAsync(ViewModel.BackupJobSettings);
        }

        private void OnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BusyIndicator.IsBusy = false;

            // A null Error means the send finished without throwing; otherwise the full exception
            // text is shown with the exception prefix text removed.
            if (e.Error is null)
                MessageBoxHelper.ShowGenericInfo(Strings.SMTPConnectionWasSuccessful);
            else
                MessageBoxHelper.ShowGenericError((Strings.SMTPConnectionFailedPrefix +
                                                  e.Error.GetFullMessage()).Replace(Strings.ExceptionPrefix,
                                                      string.Empty));
        }

        private void ButtonTempFolder_Click(object sender, RoutedEventArgs e)
        {
            const bool shownOK = true;

            try
            {
                RadOpenFolderDialog dialog = new RadOpenFolderDialog {Multiselect = false};
                dialog.LoadDrivesInBackground = true;
                dialog.InitialDirectory = ViewModel.TempFolder;

                bool? canceled = dialog.ShowDialog();

                // Only a true dialog result updates the path; false or null leaves the current
                // folder unchanged.
                if (canceled == shownOK)
                {
                    ViewModel.TempFolder = dialog.FileName;
                }
            }
            catch (Exception exception)
            {
                // Any exception from creating or showing the dialog is reported to the user and
                // not rethrown.
                MessageBoxHelper.ShowGenericError(exception.GetFullMessage());
            }
        }

        private void ButtonBackupDialog_Click(object sender, RoutedEventArgs e)
        {
            new BackupJobDialog(ViewModel) {Owner = this}.ShowDialog();
        }

        private void HelpCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
            => ShowHelpTopic();

        /// <summary>
        /// The flag picks the SQL or batch file filter; an empty path means the picker was
        /// dismissed, and nothing is shown.
        /// </summary>
        private bool GetScriptFile(out string script, bool bSQL)
        {
            script = string.Empty;

            // open file dialog
            string strScriptFile = bSQL
                ? GetSQLScriptFile()
                : GetBatchScriptFile();

            if (!String.IsNullOrWhiteSpace(strScriptFile))
            {
                // check requirements
                var result = check_file(strScriptFile, ViewModel.MaxScriptFileChars);

                // On success resultString is the file text; on failure it is the message to show.
                var success = result.result;
                var resultString = result.resultString;

                if (success)
                {
                    // all ok
                    script = resultString;
                    // Returns true whenever the file check passes, even for an empty file, so
                    // callers may assign an empty script.
                    return true;
                }
                else
                {
                    // show error
                    MessageBoxHelper.ShowGenericError(resultString);
                }
            }

            return !string.IsNullOrEmpty(script);
        }

        /// <summary>
        /// Checks the size on disk before reading so very large files are never loaded, then checks
        /// the decoded character count.
        /// </summary>
        private static (bool result, string resultString) check_file(string path, int maxResultLength)
        {
            try
            {
                var sizeMsg = string.Format(Strings.FileTooBigFormat, maxResultLength);

                FileInfo checkSize = new FileInfo(path);

                // also consider 4 byte Unicode
                if (checkSize.Length > maxResultLength * 4)
                {
                    return (false, sizeMsg);
                }

                var result = File.ReadAllText(path);

                if (result.Length > maxResultLength)
                {
                    return (false, sizeMsg);
                }

                // ok
                return (true, result);
            }
            catch (Exception ex)
            {
                // Read or access errors become a failed result with the exception message instead
                // of propagating.
                return (false, ex.Message);
            }
        }

        private static string GetSQLScriptFile()
        {
            const bool shownOk = true;

            RadOpenFileDialog dialog = new RadOpenFileDialog();
            dialog.Filter = Strings.SQLScriptFileFilter;

            dialog.LoadDrivesInBackground = true;

            bool? canceled = dialog.ShowDialog();

            // A dismissed dialog gives null or false, both map to false and yield an empty path;
            // only true returns the chosen file.
            return !canceled.GetValueOrDefault() == shownOk
                ? string.Empty
                : dialog.FileName;
        }

        private static string GetBatchScriptFile()
        {
            const bool shownOk = true;

            RadOpenFileDialog dialog = new RadOpenFileDialog();
            dialog.Filter = Strings.BatchScriptFileFilter;

            dialog.LoadDrivesInBackground = true;

            bool? canceled = dialog.ShowDialog();

            // Same mapping as the SQL picker: anything but a true result yields an empty path.
            return !canceled.GetValueOrDefault() == shownOk
                ? string.Empty
                : dialog.FileName;
        }

        private void ShowHelpTopic()
        {
            // The selected index is cast back to SettingsSection, so tab order and enum numbers
            // must stay in step.
            switch ((SettingsSection) (SectionTabControl.SelectedIndex))
            {
                // An index with no matching section, such as -1 when nothing is selected, shows no
                // help.
                default:
                    return;

                case SettingsSection.General:
                    HelpHelper.ShowTopic(HelpTopics.General);
                    break;

                case SettingsSection.Database:
                    HelpHelper.ShowTopic(HelpTopics.Database);
                    break;

                case SettingsSection.WindowsAccount:
                    HelpHelper.ShowTopic(HelpTopics.WindowsAccount);
                    break;

                case SettingsSection.CompressionEncryption:
                    HelpHelper.ShowTopic(HelpTopics.Compression);
                    break;

                case SettingsSection.Notifications:
                    HelpHelper.ShowTopic(HelpTopics.Notification);
                    break;

                case SettingsSection.SQLScripts:
                    HelpHelper.ShowTopic(HelpTopics.SQLScripts);
                    break;

                case SettingsSection.BatchScript:
                    HelpHelper.ShowTopic(HelpTopics.BatchScript);
                    break;
            }
        }

        // password is not databound to view model, must read from password box
        private void TestImpersonationAccount_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.RunJobPassword = RunJobPasswordBox.Password;

            // The wait cursor stays while the login test runs and while the result message is
            // open, and is restored on dispose.
            using (new WaitCursor())
            {
                // test log on
                bool result = ViewModel.TestImpersonationAuth();

                if (!result)
                    MessageBoxHelper.ShowGenericError(Strings.CannotLogIn);
                else
                    MessageBoxHelper.ShowGenericInfo(Strings.LogInSuccess);
            }
        }

        private void HelpHyperLinkGeneral_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(HelpTopics.General);
        }

        private void HelpHyperLink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(HelpTopics.WindowsAccount);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
            => ShowHelpTopic();

        private void ButtonEditEmailSubject_Click(object sender, RoutedEventArgs e)
        {
            const bool ok = true;
            try
            {
                // Requires an Enterprise license; if the check throws a LicenseException, the
                // subject dialog never opens and the license-limit message is shown.
                SQLBackupMaster.Common.Licensing.LicenseManager.DemandMinimumLicenseType(Strings.LimitationOnEmailTemplates, AppContext.GetInstance().GetLoader().License, LicenseType.Enterprise);

                // The dialog edits a separate view model, so cancelling leaves the job's subject
                // template unchanged.
                EmailSubjectViewModel viewModel = new EmailSubjectViewModel(ViewModel.NotifySubjectTemplate);
                EmailSubjectDialog f = new EmailSubjectDialog(viewModel);
                f.Owner = this;

                bool? dialogResult = f.ShowDialog();

                // Only a true result copies the edited subject back.
                if (dialogResult == ok)
                {
                    ViewModel.NotifySubjectTemplate = viewModel.EmailSubject;
                }
            }
            catch (SQLBackupMaster.Common.Licensing.LicenseException ex)
            {
                MessageBoxHelper.ShowLicenseLimit(this, ex.Message);
            }
        }

        private void HelpHyperLinkDatabase_RequestNavigate(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(HelpTopics.Database);
        }

        private void ButtonScriptBeforeBackup_Click(
            object sender, RoutedEventArgs e)
        {
            // The view model changes only when a file was read within the limit; a cancelled pick
            // or a rejected file leaves the current script as it was.
            if (GetScriptFile(out string script, true))
                ViewModel.ScriptBeforeBackup = script;
        }

        private void ButtonScriptAfterBackup_Click(
            object sender, RoutedEventArgs e)
        {
            if (GetScriptFile(out string script, true))
                ViewModel.ScriptAfterBackup = script;
        }

        private void ButtonBatchFileBeforeBackup_Click(
            object sender, RoutedEventArgs e)
        {
            // Batch script buttons use the same flow with the batch file filter.
            if (GetScriptFile(out string script, false))
                ViewModel.BatchScriptBeforeBackup = script;
        }

        private void ButtonBatchFileAfterBackup_Click(
            object sender, RoutedEventArgs e)
        {
            if (GetScriptFile(out string script, false))
                ViewModel.BatchScriptAfterBackup = script;
        }

        /// <summary>
        /// Numbers are tab indexes, used both to pick the startup tab and to map the selected tab
        /// to a help topic.
        /// </summary>
        public enum SettingsSection
        {
            General = 0,
            Database = 1,
            WindowsAccount = 2,
            CompressionEncryption = 3,
            SQLScripts = 4,
            BatchScript = 5,
            Notifications = 6
        }
    }
}
