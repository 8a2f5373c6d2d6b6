/*
 * A modal settings dialog over a SettingsViewModel created in the constructor. Password boxes are
 * not bound: they are filled from the view model on load and written back only when Save passes
 * its checks. A weak-messenger handler, registered in the constructor and removed when the window
 * closes, lets other code ask for a yes/no confirmation or for a webhook to be added or edited in
 * a child dialog, and receive the outcome through the message callback. A test email is sent on a
 * background task, and its cancellation source is kept in a field so that closing the window can
 * cancel it.
 */
namespace Views {
    using CommunityToolkit.Mvvm.Messaging;
    using SQLBackupMaster.Common.Backup;
    using SQLBackupMaster.Common.Extensions;
    using SQLBackupMaster.Common.Licensing;
    using SQLBackupMaster.Common.UI;
    using SQLBackupMaster.Common.UI.Messages;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Data;
    using SQLBackupMaster.Data.Utility;
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Telerik.Windows;
    using Telerik.Windows.Controls;

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public sealed partial class SettingsWindow: Window
    {
        /// <summary>
        /// Stays false until Window_Loaded finishes. While it is false,
        /// applicationProtectionCheckBox_Checked skips the license check, so Checked events raised
        /// while the window sets up its initial state never show a license prompt.
        /// </summary>
        private bool isLoading;
        private readonly SettingsTab startTab;
        /// <summary>
        /// A new source is created for each test email. The background send, TestEmailCompleted and
        /// Window_Closing all share it. It is null until the first send.
        /// </summary>
        private CancellationTokenSource tokenSource;
        
        public SettingsWindow(SettingsTab startTab = SettingsTab.General)
        {
            this.startTab = startTab;
            this.InitializeComponent();
            base.DataContext = new SettingsViewModel(AppHost.pl().pj());
            // The handler dispatches on the notification text, and each branch returns once
            // handled. The callback runs only when the user confirms or presses OK, so a cancel
            // leaves the sender without a reply.
            WeakReferenceMessenger.Default.Register<NotificationMessageAction>(this, (obj, msg) =>
            {
                var notification = msg.Notification;
                if (notification == TextTable.Lookup(-1222831620))
                {
                    var result = MessageBox.Show(this, TextTable.Lookup(-1222812719), TextTable.Lookup(-1222832805), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        msg.ExecuteCallback();
                    }
                    return;
                }

                if (notification == TextTable.Lookup(-1222831655))
                {
                    // Tag must carry a Webhook, or the message is ignored. EditWebhook may replace
                    // input with the edited copy, and that copy is what the callback receives.
                    Webhook input = msg.Tag as Webhook;
                    if (input != null && this.EditWebhook(ref input))
                    {
                        msg.ExecuteCallback(input);
                    }
                    return;
                }

                if (notification == TextTable.Lookup(-1222831637))
                {
                    var (isOkay, webhook) = this.AddWebhook();
                    if (isOkay)
                    {
                        msg.ExecuteCallback(webhook);
                    }
                    return;
                }
            });
        }
        
        /// <summary>
        /// Returns true with the new webhook only when the editor closes with OK. On cancel or on
        /// an exception the flag is false and the caller drops the webhook.
        /// </summary>
        private (bool, Webhook) AddWebhook()
        {
            var defaultWebhook = new Webhook();
            try {
                var result = new WebhookEditorWindow(defaultWebhook) {Owner = this}.ShowDialog();
                return (result == true, defaultWebhook);
            } catch (Exception) {
                return (false, defaultWebhook);
            }
        }

        /// <summary>
        /// Edits a deep copy, so cancelling leaves the caller's webhook untouched. On OK the ref
        /// argument is replaced by a further copy of the edited one. Returns true only for OK, and
        /// false for a false or null dialog result or an exception.
        /// </summary>
        private bool EditWebhook(ref Webhook webhook) {
    		var isOkay = true;
    		try {
                var copy = webhook.DeepCopy();
                var result = new WebhookEditorWindow(copy) {Owner = this}.ShowDialog();
                if (result == true) {
                    webhook = copy.DeepCopy();
                }
    			return result == isOkay;
    		}
    		catch(Exception) {
    			isOkay = false;
    		}
            return isOkay;
    	}

        private SettingsViewModel GetViewModel() => (SettingsViewModel)base.DataContext;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => this.httpProxyPasswordBox.Password = this.GetViewModel().HttpProxyPassword);
            LanguageUtils.IgnoreErrors(() => this.applicationPasswordBox.Password = this.GetViewModel().ApplicationProtectionPassword);
            // The confirm box starts with the same password, so Save's mismatch check passes
            // unless the user edits one of the two boxes.
            LanguageUtils.IgnoreErrors(() => this.applicationPasswordConfirmBox.Password = this.GetViewModel().ApplicationProtectionPassword);
            LanguageUtils.IgnoreErrors(() => this.smtpPasswordBox.Password = this.GetViewModel().SMTPPassword);

            // SettingsTab values equal tab indexes: for example, SettingsTab.Webhooks selects
            // index 6.
            this.settingsTabControl.SelectedIndex = Convert.ToInt32(this.startTab);
            this.isLoading = true;
        }

        /// <summary>
        /// Cancelling here makes TestEmailCompleted skip its messages once the window is closing.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) => this.tokenSource?.Cancel();

        private void Window_Closed(object sender, EventArgs e) => WeakReferenceMessenger.Default.UnregisterAll(this);

        private void ContextMenuItem_Click(object sender, RadRoutedEventArgs e) => EventHelper.ps(sender);

        private void DefaultJobSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The job settings window edits a copy. Defaults change only on OK, and a further copy
            // is stored so the view model keeps no reference to the edited object.
            var jobSettings = this.GetViewModel().DefaultBackupJobSettings.DeepCopy();
            var jobSettingsWindow = new JobSettingsWindow(jobSettings, JobSettingsWindow.SettingsTab.General, false) {Owner = this};
            DialogHelper.ft(jobSettingsWindow);
            if (jobSettingsWindow.ShowDialog() == true)
            {
                this.GetViewModel().DefaultBackupJobSettings = jobSettings.DeepCopy();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The boxes are compared only when protection is enabled; with it off, differing
                // passwords are still copied into the view model.
                if (this.GetViewModel().EnableApplicationProtection && this.applicationPasswordBox.Password != this.applicationPasswordConfirmBox.Password)
                {
                    MessageBoxHelper.ShowGenericError(TextTable.Lookup(-1222812795), false);
                    // Shows the tab that holds the password box, found by name, so that focus
                    // lands on the field to correct.
                    if (this.settingsTabControl.FindName(TextTable.Lookup(-1222813618)) is RadTabItem tabItem)
                    {
                        tabItem.IsSelected = true;
                        this.applicationPasswordBox.Focus();
                    }
                    e.Handled = true;
                    return;
                }
                // PasswordBox.Password is not bindable, so the values are copied by hand, and only
                // after the check above has passed.
                this.GetViewModel().HttpProxyPassword = this.httpProxyPasswordBox.Password;
                this.GetViewModel().ApplicationProtectionPassword = this.applicationPasswordBox.Password;
                this.GetViewModel().SMTPPassword = this.smtpPasswordBox.Password;
                LanguageUtils.IgnoreErrors(() => this.DialogResult = true);
            }
            catch (InvalidOperationException)
            {
            }
        }
        
        private void browseLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PathHelper.OpenFolder(GlobalStrings.BackupLogsFolder);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(TextTable.Lookup(-1222813591) + ex.GetFullMessage(), false);
            }
        }

        private void GeneralSettingsExecutedRoutedEventHandler(object sender, ExecutedRoutedEventArgs e) => HelpHelper.ShowTopic(TextTable.Lookup(-1222813685));

        private void MoreLink_Click(object sender, RoutedEventArgs e) => HelpHelper.ShowTopic(TextTable.Lookup(-1222813679));

        private void applicationProtectionCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.isLoading) {
                return;
            }
            try
            {
                // If the license is below Standard, a limit message is shown and the view model
                // turns protection back off.
                LicenseManager.DemandMinimumLicenseType(TextTable.Lookup(-1222813634), AppHost.pl().pj().License, LicenseType.Standard);
            }
            catch (LicenseException ex)
            {
                MessageBoxHelper.ShowLicenseLimit(this, ex.Message, false);
                this.GetViewModel().EnableApplicationProtection = false;
                e.Handled = true;
            }
        }

        private void tabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            var source = sender;
            var action = new Action[] {
                new Action(() => (source as RadTabControl)?.Focus())
            };
            // Queued at ApplicationIdle so the focus is applied after the selection change and
            // layout have finished.
            this.Dispatcher.BeginInvoke(action[0], System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        
        private static bool ValidateSmtpPort(SettingsViewModel viewModel)
        {
            // The port is checked only when a server is set. For example, port 0 with an empty
            // server passes, while port 70000 with a server set fails.
            if (!string.IsNullOrEmpty(viewModel.SMTPServer)) {
                var port = viewModel.SMTPPort;
                var isOutOfRange = port < 1 || port > 65535;
                if (isOutOfRange) {
                    MessageBoxHelper.ShowGenericError(TextTable.Lookup(-1222813477), false);
                    return false;
                }
            }
            return true;
        }
        
        private void testMailButton_Click(object sender, RoutedEventArgs e)
        {
            if (! ValidateSmtpPort(GetViewModel())) {
                return;
            }
            RadWindow.Prompt(new DialogParameters() {
                Content = new TextBlock() {
                    Text = TextTable.Lookup(-1222817399),
                    Foreground = ThemeHelper.Instance.MarkerBrush
                },
                DefaultPromptResultValue = ValidationHelper.IsValidEmail(GetViewModel().SMTPUsername) ? GetViewModel().SMTPUsername : string.Empty,
                Closed = TestEmailPrompt_Closed
            });
        }
        
        private void TestEmailPrompt_Closed(object sender, WindowClosedEventArgs e)
        {
            var isSelected = true;
            // DialogResult is nullable, so a false or null result (closed without OK) and an empty
            // address both send nothing.
            if (e.DialogResult == isSelected && !string.IsNullOrEmpty(e.PromptResult)) {
                this.GetViewModel().IsTestMessageBeingSent = true;
                // Takes the password currently in the box, because the view model is otherwise
                // updated only on Save.
                this.GetViewModel().SMTPPassword = this.smtpPasswordBox.Password;
                this.tokenSource = new CancellationTokenSource();
                // Settings and timeout are read on the UI thread before the task starts, so the
                // task touches no view state.
                var smtpGlobalSettings = this.GetViewModel().Settings;
                var smtpTimeoutMins = AppHost.pl().pj().SmtpTimeoutMins;
                _ = System.Threading.Tasks.Task.Factory.StartNew(() =>
                    NotifyHelper.SendTestEmail(smtpGlobalSettings, smtpTimeoutMins, e.PromptResult, this.tokenSource.Token), this.tokenSource.Token,
                    System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default)
                    .ContinueWith(TestEmailCompleted);
            }
        }

        private void TestEmailCompleted(System.Threading.Tasks.Task task) {
    		// A requested cancellation means the window is closing, so no result is shown.
    		if (!this.tokenSource.IsCancellationRequested) {
    			// The continuation runs off the UI thread, so the view model update and message
    			// boxes are marshalled to the dispatcher. The busy flag is cleared before either
    			// message is shown.
    			System.Windows.Application.Current.Dispatcher?.Invoke(() => {
                    this.GetViewModel().IsTestMessageBeingSent = false;
                    if (task.Exception == null) {
                        MessageBoxHelper.ShowGenericInfo(TextTable.Lookup(-1222817243), false);
                        return;
                    }
                    MessageBoxHelper.ShowGenericError(TextTable.Lookup(-1222817061) + task.Exception.GetFullMessage(), false);
                });
    		}
    	}

        /// <summary>
        /// The order must match the tab control's items, because Window_Loaded uses the numeric
        /// value as SelectedIndex.
        /// </summary>
        public enum SettingsTab
        {
            General = 0,
            HttpProxy = 1,
            AppProtection = 2,
            Timeouts = 3,
            Advanced = 4,
            MailServer = 5,
            Webhooks = 6
        }
    }
}
