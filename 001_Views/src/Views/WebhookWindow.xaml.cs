/*
 * Edits a webhook through a WebhookViewModel built from the given Webhook. It asks the user to
 * confirm deletes and validates the input before closing with a true result. Delete requests
 * arrive as NotificationMessageAction messages, and their callback runs only after the user
 * answers Yes. The messenger registration made in the constructor is removed when the window
 * closes.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using Telerik.Windows;

namespace Views
{
    /// <summary>
    /// Interaction logic for WebhookEditorWindow.xaml
    /// </summary>
    public sealed partial class WebhookEditorWindow
    {
        public WebhookEditorWindow(Webhook webhook)
        {
            InitializeComponent();

            this.DataContext = new WebhookViewModel(webhook);

            WeakReferenceMessenger.Default.Register<NotificationMessageAction>(this, showMessageBoxHandler);
        }

        void showMessageBoxHandler(object recipient, NotificationMessageAction notificationMessageAction)
        {
            // Notifications other than the delete request are ignored.
            if (notificationMessageAction.Notification == UiMessages.REQUEST_DELETE_MESSAGE)
            {
                var result = MessageBox.Show(this, "Delete Webhook configuration?", "Webhooks", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The view model's delete action runs only through this callback, so answering
                    // No leaves the webhook untouched.
                    notificationMessageAction.ExecuteCallback();
                }
            }
        }

        public WebhookViewModel GetViewModel()
        {
            return (WebhookViewModel)this.DataContext;
        }

        private void confirmChangesButton_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order: name, then URL, then JSON payload. The first failure shows
            // an error and keeps the window open.
            if (string.IsNullOrWhiteSpace(this.GetViewModel().Name))
            {
                MessageBoxHelper.ShowGenericError("Name cannot be empty", false);
                return;
            }

            if (!ValidationHelper.IsUrlValid(this.GetViewModel().Url))
            {
                MessageBoxHelper.ShowGenericError("Url is not valid", false);
                return;
            }

            if (!ValidationHelper.IsValidJson(this.GetViewModel().Payload))
            {
                MessageBoxHelper.ShowGenericError("Payload is not a valid JSON", false);
                return;
            }

            // DialogResult is set only after all three checks pass. Any exception from setting it
            // is passed to IgnoreErrors.
            LanguageUtils.IgnoreErrors(() => { this.DialogResult = true; });
        }

        private void QueryPlaceholderHandler(object sender, RadRoutedEventArgs e)
        {
            EventHelper.ProcessQueryIdPlaceholders(sender);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Removing the registration stops a closed editor from answering later delete
            // requests.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }
    }
}
