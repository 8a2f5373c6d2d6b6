/*
 * Runs the window that extracts a compressed backup file into an output folder. The view model
 * does the extraction and talks back through messenger notifications. This window answers password
 * requests and the finished signal by showing dialogs on its UI thread. Closing is refused while
 * extraction runs; otherwise the chosen paths are written to the registry and the view model is
 * saved. Dispose unregisters the window from the messenger.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Mindscape.Raygun4Net;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;

namespace Views
{
    /// <summary>
    /// Interaction logic for UnzipWindow.xaml
    /// </summary>
    public sealed partial class UnzipWindow : IDisposable
    {
        public UnzipWindow()
        {
            InitializeComponent();

            // The window registers as recipient, and Dispose removes that registration.
            Messenger.Default.Register<NotificationMessageAction<string>>(this, LaunchBackupFilePasswordWindow);

            DataContext = new UnzipViewModel();
        }

        private UnzipViewModel ViewModel => (UnzipViewModel)DataContext;

        public void Dispose()
        {
            Messenger.Default.Unregister(this);
        }

        /// <summary>
        /// Handles notifications from the view model, which may arrive while extraction is running.
        /// Any UI work is marshalled to the dispatcher thread.
        /// </summary>
        private void LaunchBackupFilePasswordWindow(NotificationMessageAction<string> msg)
        {
            switch (msg.Notification)
            {
                case Messages.DisplayPwdRequestWindow:
                    {
                        string original = string.Empty;
                        // Dispatcher.Invoke blocks until the delegate returns, so the entered
                        // password is in place before it is handed back through msg.Execute.
                        Dispatcher?.Invoke(
                                           delegate
                                           {
                                               var dlg = new PasswordDialog { Owner = this };
                                               dlg.ShowDialog();
                                               original = dlg.GetPassword();
                                           });
                        // The password goes back to the requester through the message's callback.
                        // If no dialog ran, the empty default is passed.
                        msg.Execute(original);
                    }
                    break;
                case Messages.FinshedExtracting:
                    // The success prompt runs on the UI thread because MessageBox and
                    // Process.Start are called from it.
                    Dispatcher?.Invoke(DisplayExtractingSuccessDialog);
                    break;
            }
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // While extraction runs, closing is cancelled and nothing is saved.
            if (ViewModel.IsWorking)
            {
                MessageBoxHelper.ShowGenericError(LanguageResources.UnzipWindowCannotCloseWhileExtractingMsg);
                e.Cancel = true;
                return;
            }

            // The last input and output paths are written to the registry before the view model
            // saves, and only on a close that was not cancelled.
            UserSettingsRegistry.UnzipViewLastInputPath = ViewModel.InputPath;
            UserSettingsRegistry.UnzipViewLastOutputPath = ViewModel.OutputPath;
            ViewModel.Save();
        }

        private void OnSelectInputFileClick(object sender, RoutedEventArgs e)
        {
            const bool dialogResultOk = true;

            var dlg = new Telerik.Windows.Controls.RadOpenFileDialog { Filter = GlobalStrings.FileOpenDlgFilterBackups, LoadDrivesInBackground = true, Owner = this };
            // Only an explicit true result replaces the input path; a cancelled dialog leaves it
            // as it was.
            bool? result = dlg.ShowDialog();
            if (result == dialogResultOk)
            {
                ViewModel.InputPath = dlg.FileName;
            }
        }

        private void OnSelectOutputFolderClick(object sender, RoutedEventArgs e)
        {
            const bool dialogResultOk = true;
            const bool doNotSelectMultipleFolders = false;

            try
            {
                // With multiselect off, FileName holds the single chosen folder.
                var dlg = new Telerik.Windows.Controls.RadOpenFolderDialog
                {
                    Multiselect = doNotSelectMultipleFolders,
                    LoadDrivesInBackground = true,
                    Owner = this
                };
                bool? result = dlg.ShowDialog();
                if (result == dialogResultOk)
                {
                    ViewModel.OutputPath = dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                // Dialog failures are caught and shown with the full message of the exception
                // chain.
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage());
            }
        }

        private void OnStartExtractingClick(object sender, RoutedEventArgs e)
        {
            // The IsWorking check keeps a second extraction from starting while one runs.
            // ExtractAsync is started and not awaited.
            if (!ViewModel.IsWorking)
            {
                ViewModel.ExtractAsync();
            }
        }

        private void OnStopExtractingClick(object sender, RoutedEventArgs e)
        {
            // The same button cancels a running extraction or, when idle, closes the window with
            // DialogResult false.
            if (ViewModel.IsWorking)
            {
                ViewModel.Cancel();
            }
            else
            {
                // WPF throws when DialogResult is set on a window not shown with ShowDialog, so
                // the assignment goes through IgnoreErrors.
                LanguageUtils.IgnoreErrors(() => DialogResult = false);
            }
        }

        private void ShowHelp(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic(GlobalStrings.UnzipViewHelpTopic);
        }

        private void DisplayExtractingSuccessDialog()
        {
            if (MessageBox.Show(LanguageResources.UnzipWindowSuccessMessageBoxText,
                                LanguageResources.UnzipWindowSuccessMessageBoxCaption,
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    // On Yes, the output folder path is handed to Process.Start to open it. A
                    // failure is reported with a prefixed full message.
                    Process.Start(ViewModel.OutputPath);
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowGenericError(LanguageResources
                                                          .ErrorCanNotOpenThisFileAMsgPrefix + ex.GetFullMessage());
                }
            }
        }
    }
}
