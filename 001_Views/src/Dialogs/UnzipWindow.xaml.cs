/*
 * Lets the user pick a zip file and an output folder, runs the extraction through UnzipViewModel,
 * and answers requests that the view model sends over the MvvmLight Messenger. A password request
 * opens a modal PasswordDialog and sends the typed text back through the message callback. A
 * finish message offers to open the output folder. Closing is refused while work is running;
 * otherwise both paths are written to UserSettingsRegistry and the view model saves. The Messenger
 * registration made in the constructor is removed when the window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using SQLBackupMaster;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;

namespace Dialogs
{
	/// <summary>
	/// Interaction logic for UnzipWindow.xaml
	/// </summary>
    public sealed partial class UnzipWindow 
	{
		public UnzipWindow()
        {
			this.InitializeComponent();

            // Registration happens before DataContext is set, but the handlers read ViewModel only
            // when a message arrives, by which time the view model exists. Notifications other
            // than the two cases below are ignored.
            Messenger.Default.Register<NotificationMessageAction<string>>(this, a =>
                                                                               {
                                                                                   switch (a.Notification)
                                                                                   {
                                                                                       case Constants.MessageRequestTopPassword:
                                                                                           {
																							   // If the window has no Dispatcher, Invoke is skipped
																							   // and the callback gets this empty string.
																							   string password = string.Empty;
	                                                                                           // Dispatcher.Invoke runs the dialog on the UI thread
	                                                                                           // and blocks the sender until it closes, so password
	                                                                                           // is set before a.Execute reads it.
	                                                                                           this.Dispatcher?.Invoke(() =>
		                                                                                           {
																							       var ww = new PasswordDialog() { Owner = this };
																							       ww.ShowDialog();
																							       password = ww.GetPassword();
		                                                                                       });
			                                                                                   // The typed text goes back to whoever sent the
			                                                                                   // request.
			                                                                                   a.Execute(password);

			                                                                                   break;
                                                                                           }
                                                                                       case Constants.MessageSendFinish:
                                                                                           {
                                                                                               // The question runs on the UI thread whatever thread
                                                                                               // sent the finish message.
                                                                                               this.Dispatcher?.Invoke(() =>
                                                                                                                           {
                                                                                                                               if (MessageBox.Show(this, Strings.OpenOutputFolderQuestion, Strings.OpenQuestion, MessageBoxButton.YesNo, MessageBoxImage.Question) 
                                                                                                                                   == MessageBoxResult.Yes)
                                                                                                                           {
                                                                                                                               try
                                                                                                                               {
	                                                                                                                               // Process.Start with a folder path opens it in the
	                                                                                                                               // shell; any failure is reported with its full
	                                                                                                                               // message instead of escaping the handler.
	                                                                                                                               Process.Start(ViewModel.OutputPath);
                                                                                                                               }
                                                                                                                               catch (Exception ex)
                                                                                                                               {
                                                                                                                                   MessageBoxHelper.ShowGenericError(Strings.OpenOutputFolderError + ex.GetFullMessage());
                                                                                                                               }
                                                                                                                           }
                                                                                                                           });
                                                                                               break;
                                                                                           }
                                                                                   }
                                                                               });

            DataContext = new UnzipViewModel();
        }


        private UnzipViewModel ViewModel => (UnzipViewModel)DataContext;


        #region Event Handlers

        private void ButtonFileSel_OnClick(object sender, RoutedEventArgs e)
        {
	        try
	        {
		        // The filter comes from the resource string, which must keep OpenFileDialog's
		        // description|pattern format or ShowDialog fails and the catch below reports it.
		        var ofd = new Microsoft.Win32.OpenFileDialog { Filter = Strings.ZipFileDescription };
		        if (ofd.ShowDialog() == true)
		        {
			        // Only a confirmed choice replaces InputPath; cancelling keeps the old value.
			        ViewModel.InputPath = ofd.FileName;
		        }
	        }
	        catch (Exception ex)
	        {
		        MessageBoxHelper.ShowGenericError(ex.Message);
	        }
        }

        private void ButtonFolderSel_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var fbd = new System.Windows.Forms.FolderBrowserDialog { Description = Strings.FolderSelect };
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Only a confirmed folder replaces OutputPath.
                    ViewModel.OutputPath = fbd.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage());
            }
        }

        private void ButtonBeginUnzip_OnClick(object sender, RoutedEventArgs e)
        {
			// While IsWorking is true, a second click does not start another extraction.
			if (!ViewModel.IsWorking)
				ViewModel.ExtractAsync();
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
	        // The same button cancels a running extraction without closing the window, and closes
	        // the window with a false result when nothing is running.
	        if (ViewModel.IsWorking)
	        {
		        ViewModel.Cancel();
	        }
	        else
	        {
				// As in OK handling elsewhere, setting DialogResult throws unless the window was
				// opened with ShowDialog, so the assignment is wrapped.
				LanguageUtils.IgnoreErrors(() =>
					{
						DialogResult = false;
						return DialogResult;
					});
	        }
        }

        private void UnzipView_OnClosing(object sender, CancelEventArgs e)
        {
            // Setting e.Cancel keeps the window open, so an extraction can't be left running
            // without its window.
            if (ViewModel.IsWorking)
            {
                MessageBoxHelper.ShowGenericError(Strings.CannotCloseWhileWorking);
                e.Cancel = true;
                return;
            }

            // These paths are stored only on a close that goes ahead, so a refused close does not
            // store them.
            UserSettingsRegistry.UnzipViewLastInputPath = ViewModel.InputPath;
            UserSettingsRegistry.UnzipViewLastOutputPath = ViewModel.OutputPath;

            ViewModel.Save();
        }

		private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic(Constants.HelpTopicUnzipView);
        }

        /// <summary>
        /// Removing every registration for this window stops password and finish handlers from
        /// acting on a closed window.
        /// </summary>
        private void UnzipView_OnClosed(object sender, EventArgs e) => Messenger.Default.Unregister(this);

        #endregion
    }
}
