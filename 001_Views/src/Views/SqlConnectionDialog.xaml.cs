/*
 * Edits the connection settings of a backup source (server instance, Windows or SQL
 * authentication, encryption, certificate trust), either for a backup job or for a bare source. On
 * load the controls are filled from the source, and a background worker is wired to list server
 * instances. That listing runs when the server drop-down first opens or when its browse entry is
 * picked. Test builds a connection string from the current, unsaved control values. OK may warn
 * about a remote instance, then writes the values back into the source and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;

namespace Views
{
    public sealed partial class SqlConnectionDialog
    {
        #region Private fields
        /// <summary>
        /// Null when the dialog is built from a bare source. Null turns off the job note, the
        /// service-based connection test, the AccessDenied message and the advanced settings
        /// editor.
        /// </summary>
        private readonly BackupJob backupJob;
        private readonly BackupSource backupSource;
        /// <summary>
        /// A single worker serves every enumeration. Its handlers are attached in the Loaded
        /// handler, and EnumerateServers checks IsBusy so runs never overlap.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Limits the automatic enumeration to the first time the drop-down opens.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Filled by bw_DoWork on the worker thread and read by the completed handler on the UI
        /// thread.
        /// </summary>
        private List<string> instances = new List<string>();
        #endregion

        #region Constructors
        public SqlConnectionDialog(BackupJob _job)
        {
            backupJob = _job;
            backupSource = _job.Source;
            InitializeComponent();
        }

        public SqlConnectionDialog(BackupSource _backupSource)
        {
            backupJob = null;
            backupSource = _backupSource;
            InitializeComponent();
        }
        #endregion

        #region Event handling
        void SqlConnectionDialog_Loaded(object sender, RoutedEventArgs e)
        {
            bw.DoWork += bw_DoWork;
            // Rebuilds the list from scratch, so any typed server text is cleared. The browse
            // entry goes first, followed by the found instances.
            bw.RunWorkerCompleted += delegate
            {
                busyIndicator.IsBusy = false;
                serverComboBox.Items.Clear();
                serverComboBox.Text = string.Empty;
                serverComboBox.IsEnabled = true;

                // This text must match the literal in cmbServerInstance_SelectionChanged; choosing
                // it starts a new enumeration.
                serverComboBox.Items.Add("<browse for more...>");

                foreach (string inst in instances)
                {
                    serverComboBox.Items.Add(inst);
                }
                serverComboBox.IsDropDownOpen = true;
            };


            if (backupJob == null)
            {
                jobNoteText.Visibility = Visibility.Collapsed;
                sourceNoteText.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrEmpty(backupSource.ServerInstance))
            {
                serverComboBox.Text = backupSource.ServerInstance;
            }
            else
            {
                // With no saved instance, the default is the local default instance ".", or
                // ".\SQLEXPRESS" when an Express instance is detected locally.
                serverComboBox.Text = SQLServerHelper.IsExpressInstalledLocally(null)
                    ? ".\\SQLEXPRESS" : ".";
            }

            trustCertCheckBox.IsChecked = backupSource.TrustServerCertificate;
            encryptCheckBox.IsChecked = backupSource.EncryptionConnection;

            if (backupSource.UseWindowsAuth)
            {
                windowsAuthRadio.IsChecked = true;
            }
            else
            {
                sqlAuthRadio.IsChecked = true;
                userNameBox.Text = backupSource.UserName;
                // If assigning the saved password fails, the error is swallowed and the dialog
                // still loads.
                LanguageUtils.IgnoreErrors(delegate
                {
                    passwordBox.Password = backupSource.Password;
                });
            }

            // Attached only after the controls hold their initial values, so filling them cannot
            // start an enumeration.
            serverComboBox.SelectionChanged += cmbServerInstance_SelectionChanged;
            // Enables the credential boxes to match the authentication radio that was just
            // checked.
            SetControlsStatus();
        }

        void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // If the network enumeration throws, the list stays empty. Local instances are then
            // each inserted at index 0, which puts them in reverse order ahead of the rest: local
            // [A, B] with network [C] gives [B, A, C].
            instances.Clear();
            try
            {
                instances = SQLServerHelper.EnumerateSQLServerInstances(true);
            }
            catch { }
            var list = SQLServerHelper.GetLocalSQLServerInstances();
            foreach (string instance in list)
            {
                instances.Insert(0, instance);
            }
        }

        private void EnumerateServers()
        {
            // A request made while a run is active is dropped. The combo stays disabled and the
            // busy indicator stays shown until the completed handler resets them.
            if (!bw.IsBusy)
            {
                serverComboBox.IsEnabled = false;
                busyIndicator.IsBusy = true;
                bw.RunWorkerAsync();
            }
        }

        private void SetControlsStatus()
        {
            // IsChecked is a bool?, so "== true" treats an unset (null) state as unchecked.
            userNameBox.IsEnabled = sqlAuthRadio.IsChecked == true;
            passwordBox.IsEnabled = sqlAuthRadio.IsChecked == true;
        }

        private void serverComboBox_DropDownOpened(object sender, EventArgs e)
        {
            // Only the first opening enumerates; later refreshes come from the browse entry.
            if (firstLoad)
            {
                firstLoad = false;
                EnumerateServers();
            }
        }

        private void cmbServerInstance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as RadComboBox;
            if (combo?.SelectedItem is string item)
            {
                // Only the placeholder entry triggers a search; picking a real instance simply
                // leaves its text in the box.
                if (item == "<browse for more...>")
                {
                    EnumerateServers();
                }
            }
        }

        private string BuildConnectionString(string serverInstance)
        {
            // Every value is read from the controls at call time, so a test uses what is on
            // screen, not what is saved in the source.
            string connectionString = serverInstance;
            bool useWindowsAuthentication = windowsAuthRadio.IsChecked == true;
            string userName = userNameBox.Text;
            string userPassword = passwordBox.Password;
            bool trustServerCertificate = trustCertCheckBox.IsChecked == true;
            bool encryptConnection = encryptCheckBox.IsChecked == true;

            return SQLServerHelper.BuildMasterAdminConnString(connectionString,
                useWindowsAuthentication, userName, userPassword,
                30, trustServerCertificate, encryptConnection);
        }


        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // Used to compare against the nullable IsChecked value.
            const bool yes = true;

            // An empty or whitespace-only server name returns without any message.
            string instanceName = serverComboBox.Text.Trim();
            if (string.IsNullOrEmpty(instanceName))
            {
                return;
            }
            try
            {
                using (new WaitCursor())
                {
                    string connectionString = BuildConnectionString(instanceName);

                    // With a job, the test runs through the service together with the job; without
                    // one, it connects directly from this process.
                    if (backupJob != null) //for binding
                        ServiceManager.Instance.TestDatabaseConnection(connectionString, backupJob);
                    else //for configure server connection
                        SQLServerHelper.TestSQLServerConnection(connectionString);
                }
                // Reached only when the test call threw nothing.
                MessageBoxHelper.ShowGenericInfo("Connection Test OK.", false);
            }
            catch (System.ServiceModel.FaultException<ServiceFault> x)
            when (x.Detail.Reason == "AccessDenied" && backupJob != null)
            {
                // The catch filter lets only AccessDenied faults in job mode reach here; all other
                // failures fall through to the general handler. Under Windows authentication, a
                // hint about the SQL Server Agent account is added to the message.
                if (windowsAuthRadio.IsChecked == yes)
                {
                    System.Windows.MessageBox.Show(x.Detail.Message +
    $@"{SpecialChars.NewLine}{SpecialChars.NewLine}If backup is managed by SQL Server Agent, you can try running SQL Server Agent under a Windows account " +
    "that has access to both SQL Server instance and the backup location.",
                        "Connection Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }
                System.Windows.MessageBox.Show(x.Detail.Message, "Connection Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // Shows the full exception message for any other failure, including service faults
                // that did not match the filter above.
                System.Windows.MessageBox.Show(ex.GetFullMessage(), "Connection Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // If Text is null, nothing is saved, but the dialog still closes with a true result.
            if (serverComboBox.Text != null)
            {
                // The remote warning appears only for a non-local instance and only while the user
                // setting still allows it.
                var isLocalCheck = SQLServerHelper.IsSQLServerInstanceLocal(serverComboBox.Text.Trim());
                if (isLocalCheck == false && UserSettingsRegistry.SQLConnectViewShowRemoteWarning)
                {
                    const string developerUrl = "https://www.microsoft.com/download/details.aspx?id=101064";

                    using (var dialog = new TaskDialog
                    {
                        Width = 250,
                        CenterParent = true,
                        WindowTitle = "Remote SQL Server",
                        MainInstruction = "Remote SQL Server?",
                        Footer = $@"Need local SQL Server Instance? Download <a href=""{developerUrl}"">Microsoft SQL Server Developer Edition</a> for free.",
                        Content = $@"You are trying to configure a remote SQL Server Instance.{Environment.NewLine}{Environment.NewLine}To best protect your server, Microsoft recommends installing additional security hardening updates for " +
                        $@" <a href=""KB4052908"">Windows Server 2008 R2 and Windows 7</a>.",
                        EnableHyperlinks = true,
                        FooterIcon = TaskDialogIcon.Information,
                        MainIcon = TaskDialogIcon.Warning
                    })
                    {
                        dialog.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                        var buttonCancel = new TaskDialogButton(ButtonType.Cancel);
                        dialog.Buttons.Add(buttonCancel);

                        dialog.VerificationText = "Do not ask this again";
                        // The content link Href is the token "KB4052908" and opens a help topic;
                        // the footer link opens the download page; any other Href throws.
                        dialog.HyperlinkClicked += (s, args) =>
                        {
                            if (args.Href == "KB4052908")
                            {
                                HelpHelper.ShowTopic("Configure-remote-SQL-Server-instance");
                            }
                            else if (args.Href == developerUrl)
                            {
                                Utils.OpenWebLinkOrErrMsg(developerUrl);
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException();
                            }
                        };

                        // The returned object is the button that was clicked. The "do not ask"
                        // choice is saved whichever button closes the dialog, so ticking it and
                        // then pressing Cancel still turns off future warnings.
                        var result = dialog.ShowDialog(this);
                        if (dialog.IsVerificationChecked)
                        {
                            UserSettingsRegistry.SQLConnectViewShowRemoteWarning = false;
                        }

                        // Cancel leaves the source unchanged and keeps this dialog open.
                        if (result == buttonCancel)
                        {
                            return;
                        }
                    }
                }
                backupSource.ServerInstance = serverComboBox.Text.Trim();
                backupSource.UseWindowsAuth = windowsAuthRadio.IsChecked == true;
                backupSource.EncryptionConnection = encryptCheckBox.IsChecked == true;
                backupSource.TrustServerCertificate = trustCertCheckBox.IsChecked == true;
                backupSource.UserName = userNameBox.Text.Trim();
                // The name is trimmed before saving; the password is saved as typed, as the
                // connection test used it.
                backupSource.Password = passwordBox.Password;
            }
            // Setting DialogResult throws in WPF when the window was not shown with ShowDialog;
            // that error is swallowed here.
            LanguageUtils.IgnoreErrors(delegate
            {
                DialogResult = true;
            });

        }

        private void radioButton_Checked(object sender, RoutedEventArgs e)
        {
            SetControlsStatus();
        }

        private void queryTimeoutHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Connection-string");
        }

        private void BtnEditAdvSettingsOnClick(object sender, RoutedEventArgs e)
        {
            // Advanced settings belong to a job, so in source-only mode the button does nothing.
            if (backupJob == null)
            {
                return;
            }
            // The settings window edits a deep copy, so cancelling it discards the changes.
            // Accepting it writes a fresh copy into the job straight away, even if this dialog is
            // cancelled afterwards.
            var copy = backupJob.Settings.DeepCopy();

            var window = new JobSettingsWindow(copy, JobSettingsWindow.SettingsTab.WindowsAccount, false)
            {
                Owner = Window.GetWindow(this)
            };
            DialogHelper.PrepareDialog(window);
            var dialogResult = window.ShowDialog();
            if (dialogResult == true)
            {
                backupJob.Settings = copy.DeepCopy();
            }
        }



        private void LearnMore2_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Connection-string");
        }

        private void LearnMore1_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Configure-remote-SQL-Server-instance");
        }

        private void tabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            // Focusing is postponed to ApplicationIdle so it runs after the tab switch has
            // finished, and it moves focus onto the tab control itself.
            Dispatcher.BeginInvoke(new Action(
                 () =>
                 {
                     ((sender as RadTabControl) as UIElement)?.Focus();
                 }), DispatcherPriority.ApplicationIdle);
        }
        #endregion
    }
}
