/*
 * Lets the user pick a SQL Server instance, choose Windows or SQL authentication and encryption
 * options, test the connection, and save the choices into a BackupSource. OnLoaded fills the
 * controls from that source and hooks the BackgroundWorker, which enumerates network and local
 * instances off the UI thread into _serverInstance; the completion handler then rebuilds the combo
 * box list. A refresh starts on the first drop-down open or when the refresh-message item is
 * selected. Connection tests go through the service when a BackupJob was supplied, otherwise
 * straight from this process, and OnSave writes the control values back only after any
 * remote-instance warning is accepted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using JetBrains.Annotations;
using Ookii.Dialogs.Wpf;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;

namespace Dialogs;

/// <summary>
///     Interaction logic for ConfigureSQLServerConnection.xaml
/// </summary>
public sealed partial class SqlConnectionWindow : Window, IComponentConnector
{
    /// <summary>
    /// Always the first item after a refresh; selecting it triggers another enumeration through
    /// OnSelectionChanged.
    /// </summary>
    private const string LOCAL_INSTANCE_MESSAGE = "(Local instances only - click refresh button to determine remote instances.)";
    private readonly BackupJob _backupJob;
    private readonly BackupSource _backupSource;
    /// <summary>
    /// Its handlers are attached in OnLoaded, so a refresh depends on the window having loaded.
    /// </summary>
    private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker();
    /// <summary>
    /// Only the first drop-down open starts an enumeration automatically; later refreshes need the
    /// message item.
    /// </summary>
    private bool _firstInstanceRefresh = true;
    /// <summary>
    /// Written by OnWorkerDoWork on the worker thread and read by the completion handler once that
    /// work has finished.
    /// </summary>
    private List<string> _serverInstance = new List<string>();

    /// <summary>
    /// With a job, OnTestConnection tests through the service and can report the
    /// instance-not-on-node fault.
    /// </summary>
    public SqlConnectionWindow ([NotNull] BackupJob backupJob)
    {
        _backupJob = backupJob;
        _backupSource = backupJob.Source;
        InitializeComponent();
    }

    public SqlConnectionWindow ([NotNull] BackupSource backupSource)
    {
        // A null job makes OnTestConnection test directly with SQLServerHelper.
        _backupJob = null;
        _backupSource = backupSource;
        InitializeComponent();
    }

    private void OnLoaded (object sender, RoutedEventArgs e)
    {
        _backgroundWorker.DoWork += OnWorkerDoWork;
        _backgroundWorker.RunWorkerCompleted += OnWorkerRunWorkerCompleted;

        // With no saved instance, the default is the express instance name if that instance is
        // installed locally, else the other default constant.
        if (!string.IsNullOrEmpty(_backupSource.ServerInstance))
            ServerComboBox.Text = _backupSource.ServerInstance;
        else
            ServerComboBox.Text = SQLServerHelper.IsExpressInstalledLocally(Constants.PELDAREN_SQLBACKUP_EXPRESS_INSTANCE_NAME) ? Constants.PELDAREN_SQLBACKUP_SERVER_INSTANCE_EXPRESS : Constants.PELDAREN_SQLBACKUP_SERVER_INSTANCE_MSTERVER;

        TrustCertificateCheck.IsChecked = _backupSource.TrustServerCertificate;
        EncryptConnectionCheck.IsChecked = _backupSource.EncryptionConnection;
        if (_backupSource.UseWindowsAuth)
        {
            WindowsAuthRadio.IsChecked = true;
        }
        else
        {
            SqlAuthRadio.IsChecked = true;
            UserNameBox.Text = _backupSource.UserName;
            // Any error from setting the password box is routed through IgnoreErrors rather than
            // stopping the load.
            LanguageUtils.IgnoreErrors(() => PasswordBox.Password = _backupSource.Password);
        }

        // Subscribed only after the initial text and fields are set.
        ServerComboBox.SelectionChanged += OnSelectionChanged;
        SetAuthenticationFields();
    }

    /// <summary>
    /// The user's typed server text is cleared here, so a refresh discards it.
    /// </summary>
    private void OnWorkerRunWorkerCompleted (object? sender, RunWorkerCompletedEventArgs args)
    {
        BusyIndicator.IsBusy = false;
        // Items are rebuilt from scratch, so repeated refreshes do not pile up duplicates.
        ServerComboBox.Items.Clear();
        ServerComboBox.Text = string.Empty;
        ServerComboBox.IsEnabled = true;
        ServerComboBox.Items.Add(LOCAL_INSTANCE_MESSAGE);
        foreach (var instance in _serverInstance)
            ServerComboBox.Items.Add(instance);
        // Opening the drop-down shows the new list without a second click.
        ServerComboBox.IsDropDownOpen = true;
    }

    private void OnWorkerDoWork (object? sender, DoWorkEventArgs args)
    {
        // If enumeration throws, the list stays empty and only local instances are added below.
        _serverInstance.Clear();
        try
        {
            // The returned list replaces the field, so the local instances below are inserted into
            // it.
            _serverInstance = SQLServerHelper.EnumerateSQLServerInstances(true);
        }
        catch
        {
            // ignored
        }

        // EnumerateSQLServerInstances doesn't detect instances on local machine
        // this method will detect local instances
        foreach (var localInstance in SQLServerHelper.GetLocalSQLServerInstances())
            _serverInstance.Insert(0, localInstance);
    }

    /// <summary>
    ///     Reconnect to enumerate SQL server instances
    /// </summary>
    private void RefreshInstanceList ()
    {
        // Skipping while busy avoids the exception RunWorkerAsync throws on a worker that is still
        // running.
        if (!_backgroundWorker.IsBusy)
        {
            ServerComboBox.IsEnabled = false;
            BusyIndicator.IsBusy = true;
            _backgroundWorker.RunWorkerAsync();
        }
    }

    private void SetAuthenticationFields ()
    {
        // The user name and password stay in the boxes when Windows auth is chosen; they are only
        // disabled.
        UserNameBox.IsEnabled = SqlAuthRadio.IsChecked == true;
        PasswordBox.IsEnabled = SqlAuthRadio.IsChecked == true;
    }

    private void OnDropDownOpened (object sender, EventArgs e)
    {
        if (_firstInstanceRefresh)
        {
            _firstInstanceRefresh = false;
            RefreshInstanceList();
        }
    }

    private void OnSelectionChanged (object sender, SelectionChangedEventArgs e)
    {
        var str = ServerComboBox.SelectedItem as string;
        if (str != null && str == LOCAL_INSTANCE_MESSAGE)
            RefreshInstanceList();
    }

    /// <summary>
    /// Uses the current control state, not the saved source, with a fixed 30 timeout, so a test
    /// reflects unsaved edits.
    /// </summary>
    private string BuildConnectionString (string serverInstance)
    {
        var instance = serverInstance;
        var useWindowsAuth = WindowsAuthRadio.IsChecked == true;
        var userName = UserNameBox.Text;
        var password = PasswordBox.Password;
        var timeout = 30;
        var trustServerCertificate = TrustCertificateCheck.IsChecked == true;
        var encryptConnection = EncryptConnectionCheck.IsChecked == true;
        return SQLServerHelper.BuildMasterAdminConnString(instance, useWindowsAuth, userName, password, timeout, trustServerCertificate, encryptConnection);
    }

    private void OnTestConnection (object sender, RoutedEventArgs e)
    {
        var text = ServerComboBox.Text.Trim();
        // An empty or whitespace server name makes the button do nothing.
        if (!string.IsNullOrEmpty(text))
            try
            {
                using (new WaitCursor())
                {
                    var connectionString = BuildConnectionString(text);
                    if (_backupJob != null)
                        ServiceManager.Instance.TestDatabaseConnection(connectionString, _backupJob);
                    else
                        SQLServerHelper.TestSQLServerConnection(connectionString);
                }

                // Shown only after the wait cursor is disposed and neither test call threw.
                MessageBoxHelper.ShowGenericInfo("Connection successfully established.", false);
            }
            catch (FaultException<ServiceFault> ex) when (ex.Detail.Reason == Constants.SERVICE_ERROR_INSTANCE_NOT_ON_NODE && _backupJob != null)
            {
                // With Windows auth, the service-account explanation is appended, since the
                // service's own account is the identity used there.
                if (WindowsAuthRadio.IsChecked == true)
                {
                    MessageBox.Show(ex.Detail.Message + Constants.NEW_PARAGRAPH + NetworkInformationHelper.ServiceAccountMessage, Constants.NODE_LOCAL_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBox.Show(ex.Detail.Message, Constants.NODE_LOCAL_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including other service faults, ends here with the full
                // exception message.
                MessageBox.Show(ex.GetFullMessage(), "Database Server Test Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
    }

    private void OnAuthValueChanged (object sender, RoutedEventArgs e)
    {
        SetAuthenticationFields();
    }

    private void OnExecuted (object sender, ExecutedRoutedEventArgs e)
    {
        HelpHelper.ShowTopic(Constants.PELDAREN_SQLBACKUP_HELP_SQL_SERVER_CONNECT);
    }

    private void OnHelpAzureAccess (object sender, RoutedEventArgs e)
    {
        HelpHelper.ShowTopic("SettingsSQLServers_Azure");
    }

    private void OnHelpCreateService (object sender, RoutedEventArgs e)
    {
        HelpHelper.ShowTopic(Constants.PELDAREN_SQLBACKUP_HELP_SQL_SERVER_CONNECT);
    }

    private void OnHelpSQLServerConnection (object sender, RoutedEventArgs e)
    {
        HelpHelper.ShowTopic("SettingsSQLServers_SQLServerConnection");
    }

    private void OnSave (object sender, RoutedEventArgs e)
    {
        if (ServerComboBox.Text != null)
        {
            // check if local only
            if (SQLServerHelper.IsSQLServerInstanceLocal(ServerComboBox.Text.Trim()) == false && UserSettingsRegistry.SQLConnectViewShowRemoteWarning)
            {
                using var remoteWarningTaskDialog = new TaskDialog
                {
                    Width = 250,
                    CenterParent = true,
                    WindowTitle = Constants.REMOTE_SQL_INSTANCE_WARNING_TITLE,
                    MainInstruction = Constants.REMOTE_SQL_INSTANCE_WARNING_MAIN_INSTRUCTION,
                    Footer = Constants.REMOTE_SQL_INSTANCE_WARNING_FOOTER,
                    Content = Constants.REMOTE_SQL_INSTANCE_WARNING_CONTENT,
                    EnableHyperlinks = true,
                    FooterIcon = TaskDialogIcon.Information,
                    MainIcon = TaskDialogIcon.Warning
                };

                remoteWarningTaskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                var buttonCancel = new TaskDialogButton(ButtonType.Cancel);
                remoteWarningTaskDialog.Buttons.Add(buttonCancel);
                remoteWarningTaskDialog.VerificationText = Constants.DONT_WARN_ME_AGAIN;

                // Only the Azure help link is handled; any other link target throws.
                remoteWarningTaskDialog.HyperlinkClicked += (_, args) =>
                {
                    if (args.Href == Constants.PELDAREN_SQLBACKUP_FOOTER_ONLINE_HELP_AZURE_LINK)
                    {
                        HelpHelper.ShowTopic("SettingsSQLServers_Azure");
                        return;
                    }

                    throw new ArgumentOutOfRangeException();
                };

                var result = remoteWarningTaskDialog.ShowDialog(this);

                // The don't-warn choice is saved whichever button was pressed, including Cancel.
                if (remoteWarningTaskDialog.IsVerificationChecked)
                {
                    UserSettingsRegistry.SQLConnectViewShowRemoteWarning = false;
                }

                // Only Cancel stops the save; OK or another close of the dialog proceeds.
                if (result == buttonCancel)
                {
                    return;
                }
            }

            _backupSource.ServerInstance = ServerComboBox.Text.Trim();
            _backupSource.UseWindowsAuth = WindowsAuthRadio.IsChecked == true;
            _backupSource.EncryptionConnection = EncryptConnectionCheck.IsChecked == true;
            _backupSource.TrustServerCertificate = TrustCertificateCheck.IsChecked == true;
            _backupSource.UserName = UserNameBox.Text.Trim();
            // The user name is stored trimmed; the password is stored as typed.
            _backupSource.Password = PasswordBox.Password;
        }

        // Routed through IgnoreErrors because setting DialogResult throws when the window was not
        // opened with ShowDialog.
        LanguageUtils.IgnoreErrors(() => DialogResult = true);
    }
}
