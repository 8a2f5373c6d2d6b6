/*
 * Shows a database recovery dialog whose view model is built from a backup job, a destination and
 * remote file metadata, and which reacts to messages sent through the MvvmLight default Messenger.
 * Transfer progress messages drive the progress bar. Notification messages either ask the user for
 * a folder and return it through the message's callback, or close the dialog with a result. The
 * buttons start recovery after a yes/no confirmation, or close or cancel depending on
 * IsRecoveryInProgress. Dispose unregisters every handler this window added to the Messenger.
 */
namespace Views
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Threading;
    using GalaSoft.MvvmLight.Messaging;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Data;
    using SQLBackupMaster.ViewModels;
    using Telerik.Windows.Controls;

    public sealed class RecoverDatabaseWindow : Window, IDisposable, IComponentConnector
    {
        /// <summary>
        /// Set by InitializeComponent, and by the default case of Connect, so the XAML is loaded
        /// only once.
        /// </summary>
        private bool contentLoaded;
        /// <summary>
        /// Assigned by Connect for connection id 6 when the XAML loads.
        /// </summary>
        internal TextBlock StatusText;
        /// <summary>
        /// Assigned by Connect for connection id 7; OnTransferProgress writes to it.
        /// </summary>
        internal RadProgressBar TransferProgressBar;

        public RecoverDatabaseWindow(BackupJob job, BackupDestination destination, RemoteFileViewModel
    fileMetadata)
        {
            // Runs before the Messenger registrations so that TransferProgressBar exists before
            // any progress message can reach OnTransferProgress.
            this.InitializeComponent();
            Messenger.Default.Register<BackupJobExecutionContext.TransferProgressEventArgs>(this, new Action<BackupJobExecutionContext.TransferProgressEventArgs>(this.OnTransferProgress), false);
            Messenger.Default.Register<NotificationMessageAction<string>>(this, new Action<NotificationMessageAction<string>>(this.OnNotificationMessage), false);
            RecoverDatabaseViewModel model1 = new RecoverDatabaseViewModel(job, destination, fileMetadata);
            // GetViewModel casts DataContext directly, so DataContext must stay a
            // RecoverDatabaseViewModel or every handler that calls it will throw.
            base.DataContext = model1;
        }

        private RecoverDatabaseViewModel GetViewModel()
        {
            return (RecoverDatabaseViewModel) base.DataContext;
        }

        public void Dispose()
        {
            Messenger.Default.Unregister(this);
        }

        private void OnNotificationMessage(NotificationMessageAction<string> a)
        {
            // Captured so the dispatcher delegate can make this window the owner of the path
            // dialog.
            RecoverDatabaseWindow parent = this;
            switch (a.Notification)
            {
                case "DataFiles":
                {
                    string destinationFolderPath = string.Empty;
                    // Invoke blocks until the dialog closes, so destinationFolderPath holds the
                    // chosen path before Execute runs. If Dispatcher is null, Execute receives an
                    // empty string.
                    base.Dispatcher?.Invoke(delegate {
                        PathInputDialog window = new PathInputDialog {
                            Owner = parent
                        };
                        window.ShowDialog();
                        destinationFolderPath = window.GetSelectedPath();
                    });
                    // Returns the chosen folder to the sender through the callback attached to the
                    // message.
                    a.Execute(destinationFolderPath);
                    return;
                }
                case "ProceedWithRecover":
                {
                    Dispatcher dispatcher = base.Dispatcher;
                    if (dispatcher != null)
                    {
                        dispatcher.Invoke(delegate {
                            SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericInfo("do recovery!", false);
                            // Setting DialogResult throws InvalidOperationException when the
                            // window was not opened with ShowDialog, so the assignment is wrapped
                            // in LanguageUtils.IgnoreErrors.
                            LanguageUtils.IgnoreErrors<bool?>(() => (bool?) (base.DialogResult = new bool?(false)), null);
                        });
                    }
                    return;
                }
                case "RecoveryDone":
                {
                    base.Dispatcher?.Invoke(delegate {
                        SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericInfo("Recovery done!", false);
                        // A true DialogResult lets the caller of ShowDialog tell a finished
                        // recovery apart from a cancel.
                        LanguageUtils.IgnoreErrors<bool?>(() => (bool?) (base.DialogResult = new bool?(true)), null);
                    });
                    break;
                }
            }
        }

        private void OnTransferProgress(BackupJobExecutionContext.TransferProgressEventArgs a)
        {
            // Maximum is set before Value so the value is checked against the new range. For
            // example, 1000 total bytes with 250 transferred fills a quarter of the bar.
            this.TransferProgressBar.Maximum = (double) a.BytesTotal;
            this.TransferProgressBar.Value = (double) a.BytesTransferred;
        }

        private void ChangeServerHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.GetViewModel().ChangeSQLServer(this);
            }
            catch (Exception exception)
            {
                // Errors from changing the server are shown to the user instead of escaping the
                // click handler.
                MessageBoxHelper.ShowGenericError(exception.Message, false);
            }
        }

        private void RecoverButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Proceed with recover?", "Restore Database", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Nothing happens if a recovery is already running, so a second confirmed click
                // does not start a second recovery.
                if (!this.GetViewModel().IsRecoveryInProgress)
                {
                    RecoverDatabaseViewModel dataContext = this.DataContext as RecoverDatabaseViewModel;
                    if (dataContext != null)
                    {
                        dataContext.RecoverDatabaseAsync();
                    }
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // When the view model is idle, Cancel closes the dialog with false. While a recovery
            // runs, Cancel stops the current execution context and leaves the window open.
            if (!this.GetViewModel().IsRecoveryInProgress)
            {
                LanguageUtils.IgnoreErrors<bool?>(() => (bool?) (base.DialogResult = new bool?(false)), null);
            }
            else
            {
                this.GetViewModel().CancelCurrentBackupJobExecutionContext();
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("dialog_restore_database");
        }

        private void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("dialog_restore_database");
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Wires XAML connection ids 1 to 5 to event handlers and ids 6 and 7 to the named
            // fields. Any other id marks the content as loaded.
            switch (connectionId)
            {
                case 1:
                    ((CommandBinding) target).Executed += new ExecutedRoutedEventHandler(this.HelpCommand_Executed);
                    break;

                case 2:
                    ((RadButton) target).Click += new RoutedEventHandler(this.HelpButton_Click);
                    break;

                case 3:
                    ((RadButton) target).Click += new RoutedEventHandler(this.RecoverButton_Click);
                    break;

                case 4:
                    ((RadButton) target).Click += new RoutedEventHandler(this.CancelButton_Click);
                    break;

                case 5:
                    ((Hyperlink) target).Click += new RoutedEventHandler(this.ChangeServerHyperlink_Click);
                    break;

                case 6:
                    this.StatusText = (TextBlock) target;
                    break;

                case 7:
                    this.TransferProgressBar = (RadProgressBar) target;
                    break;

                default:
                    this.contentLoaded = true;
                    break;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public void InitializeComponent()
        {
            if (!this.contentLoaded)
            {
                this.contentLoaded = true;
                Uri resourceLocator = new Uri("/SQLBackupMaster;component/recovery/recoverdatabaseview.xaml", UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }
    }
}
