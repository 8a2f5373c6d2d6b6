/*
 * Edits a Google Drive backup destination in a WPF dialog bound to a view model built from that
 * destination. An OAuth authorization runs in the background, and on success the encrypted refresh
 * token is stored on the destination and the user's display name is fetched. Closing with OK
 * requires authorization and then commits the view-model changes. Any other close cancels a
 * pending authorization through the shared cancellation source. Tests run against a deep copy
 * filled with the current settings.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.GoogleDriveDestination.Utility;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.GoogleDriveDestination
{
   public partial class ConfigurationWindow : Window
   {
      private readonly BackupDestination destination;
      private readonly BackupJob job;
      private readonly GlobalSettings globalSettings;
      private readonly IDestinationTestProvider testProvider;
      /// <summary>
      /// Replaced on each authorize click. The authorization task, its continuations, the session
      /// context and Window_Closing all share it.
      /// </summary>
      private CancellationTokenSource cancellationTokenSource;

      public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider)
      {
         this.job = job;
         destination = dest;
         this.globalSettings = globalSettings;
         this.testProvider = testProvider;

         InitializeComponent();

         DataContext = new ViewModelDestSettingsAuth(destination);
      }

      public ViewModelDestSettingsAuth ViewModelDestSettingsCommon => (ViewModelDestSettingsAuth)DataContext;

      private void Window_Closing(object sender, CancelEventArgs e)
      {
         if (DialogResult == true)
         {
            if (!ViewModelDestSettingsCommon.IsAuthorized)
            {
               ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
               e.Cancel = true;
            }

            // Commit only when the close was not vetoed above, so an unauthorized OK leaves the
            // destination untouched.
            if (!e.Cancel)
               ViewModelDestSettingsCommon.CommitChanges();
         }
         else
         {
            // Stop a pending authorization when the dialog is dismissed
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
               cancellationTokenSource.Cancel();
         }
      }

      private void UserControlAuthorize_AuthButtonClick(object sender, RoutedEventArgs e)
      {
         try
         {
            cancellationTokenSource = new CancellationTokenSource();

            // OnAuthorizationFaulted runs on the UI context only if OnAuthorizationCompleted
            // threw. A failed authorization also gets there, because reading authTask.Result
            // rethrows. Cancelling the token prevents it from running at all.
            AuthHelper.RequestUserAuthorizationAsync(cancellationTokenSource.Token)
               .ContinueWith(OnAuthorizationCompleted)
               .ContinueWith(OnAuthorizationFaulted, cancellationTokenSource.Token, TaskContinuationOptions.OnlyOnFaulted,
                  TaskScheduler.FromCurrentSynchronizationContext());
         }
         catch (Exception ex)
         {
            // Catches only failures raised while starting the request, not failures from the
            // asynchronous task.
            ViewModelDestSettingsCommon.ShowAuthorizationErrorMessageBox(this, ex);
         }
      }

      private void ButtonTest_Click(object sender, RoutedEventArgs e)
      {
         if (!ViewModelDestSettingsCommon.IsAuthorized)
         {
            ViewModelDestSettingsCommon.ShowUnauthorizedMessageBox(this);
            return;
         }

         try
         {
            // Test against a copy so that uncommitted settings don't alter the destination
            var testDestination = destination.DeepCopy();
            // The copy receives the unsaved view-model values, so the test reflects what the user
            // sees.
            ViewModelDestSettingsCommon.SyncSettingsToDestination(testDestination);

            using (new WaitCursor())
            {
               testProvider.TestDestination(testDestination, job);
            }

            ViewModelDestSettingsCommon.ShowTestSucceededMessageBox(this);
         }
         catch (Exception ex)
         {
            ViewModelDestSettingsCommon.ShowTestFailedMessageBox(this, ex);
         }
      }

      private void ButtonOK_Click(object sender, RoutedEventArgs e)
      {
         // Setting DialogResult closes the window, which raises Window_Closing where validation
         // and commit happen.
         LanguageUtils.IgnoreErrors(() => DialogResult = true);
      }

      private void ButtonCancel_Click(object sender, RoutedEventArgs e)
      {
         LanguageUtils.IgnoreErrors(() => DialogResult = false);
      }

      private void OnAuthorizationCompleted(Task<UserCredential> authTask)
      {
         // Skips all writes when the dialog was dismissed while authorization was still pending.
         if (authTask.IsCanceled || cancellationTokenSource.IsCancellationRequested)
            return;

         // The refresh token is stored with the destination, so the local token store is not needed
         LanguageUtils.IgnoreErrors(() => authTask.Result.Flow.DataStore.ClearAsync().Wait());

         var token = authTask.Result.Token;
         if (!string.IsNullOrEmpty(token.RefreshToken))
         {
            // Written straight onto the live destination, outside the view-model commit. Connect
            // reads the credential from here, so this must come first.
            destination.Settings["RefreshToken"] = CryptoHelper.EncryptString(token.RefreshToken);

            // A throwaway job with an empty name only gives the session its global settings and
            // cancellation source.
            var execContext = new BackupJobExecutionContext(new BackupJob {Name = string.Empty}, DatabaseBackupType.Full,
               globalSettings, false, cancellationTokenSource);
            var session = new GoogleDriveSession(destination, execContext, true);
            session.Connect(out _);

            var user = session.GetUserInfo();
            // This continuation runs off the UI thread, so the bound property is set through the
            // dispatcher.
            Application.Current.Dispatcher.Invoke(() => ViewModelDestSettingsCommon.ProfileName = user.DisplayName);
         }
      }

      private void OnAuthorizationFaulted(Task task)
      {
         // task.Exception is an AggregateException wrapping the failure from the continuation.
         if (!task.IsCanceled && task.Exception != null)
            ViewModelDestSettingsCommon.ShowAuthorizationErrorMessageBox(this, task.Exception);
      }
   }
}
