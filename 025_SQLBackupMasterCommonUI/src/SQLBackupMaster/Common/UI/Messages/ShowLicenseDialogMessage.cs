namespace SQLBackupMaster.Common.UI.Messages
{
    /// <summary>
    /// Asks the main view model to open the licence dialog.
    /// </summary>
    public class ShowLicenseDialogMessage
    {
    }
}
