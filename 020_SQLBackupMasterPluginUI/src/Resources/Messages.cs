namespace SQLBackupMaster.Plugin.UI.Resources
{
    /// <summary>
    /// Message texts of the plugin windows.
    /// </summary>
    internal static class Messages
    {
        public static string ErrorEnterDropboxAccessCode => "Please enter the Dropbox access code.";
    }
}
