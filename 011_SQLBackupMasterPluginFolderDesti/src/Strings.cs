/*
 * Holds the fixed English texts of the folder destination's settings window, including the
 * mapped-drive warning and the question that offers the network path instead.
 */
namespace SQLBackupMaster.Plugin.FolderDestination
{
    /// <summary>
    /// Texts of the folder destination's configuration window.
    /// </summary>
    internal static class Strings
    {
        public static string CHOOSE_FOLDER => "Choose the folder that backups are copied to.";
        public static string YOU_SPECIFIED_LOCAL_PATH => "The folder is on a mapped network drive. The backup service may run under an account that does not see this drive.";
        /// <summary>
        /// This text and NETWORK_INSTEAD_OR_NOT form one question; the trailing and leading spaces
        /// leave room for a path between them.
        /// </summary>
        public static string CONVERT_LOCAL_TO_NETWORK_PATH => "Do you want to use the network path ";
        public static string NETWORK_INSTEAD_OR_NOT => " instead of the mapped drive?";
        public static string TELL_ME_HOW_TO_CONFIGURE => "Click Yes to use the network path, or No to keep the folder as entered.";
        public static string MSGBOX_TITLE_WARNING => "Warning";
    }
}
