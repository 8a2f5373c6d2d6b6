/*
 * Turns the IDialogService calls into modal OK message boxes; every overload ends in Show, which
 * picks the icon, the title and the owner.
 */
using System;
using System.Windows;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.UI.Services
{
    /// <summary>
    /// Shows the messages as message boxes over the application's main window, titled with the
    /// application name unless a title is given.
    /// </summary>
    public class DialogService : IDialogService
    {
        public void ShowError(string message, string title = null, string buttonText = null)
        {
            Show(message, title, MessageBoxImage.Error);
        }

        public void ShowError(Exception error, string title = null, string buttonText = null)
        {
            // The exception becomes text through the GetFullMessage extension before the string
            // overload shows it.
            ShowError(error.GetFullMessage(), title, buttonText);
        }

        public void ShowMessage(string message, string title = null)
        {
            Show(message, title, MessageBoxImage.Information);
        }

        private static void Show(string message, string title, MessageBoxImage image)
        {
            Window owner = Application.Current?.MainWindow;
            // Only null takes the application name; an empty title is kept.
            title = title ?? GlobalStrings.ApplicationName;
            // The box is owned by the main window only once that window is loaded; at startup or
            // with no Application it shows unowned.
            if (owner != null && owner.IsLoaded)
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, image);
            else
                MessageBox.Show(message, title, MessageBoxButton.OK, image);
        }
    }
}
