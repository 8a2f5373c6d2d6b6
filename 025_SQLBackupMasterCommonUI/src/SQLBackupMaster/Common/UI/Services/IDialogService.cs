using System;

namespace SQLBackupMaster.Common.UI.Services
{
    /// <summary>
    /// Lets view models report errors and messages without naming a window.
    /// </summary>
    public interface IDialogService
    {
        void ShowError(string message, string title = null, string buttonText = null);

        void ShowError(Exception error, string title = null, string buttonText = null);

        void ShowMessage(string message, string title = null);
    }
}
