using System.Diagnostics;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Opens the online help in the browser: a topic is a page path under the help root.
    /// </summary>
    public static class HelpHelper
    {
        private static string HelpRoot => GlobalStrings.ProductWebsite + "/help/";

        public static void ShowTopic(string topic)
        {
            Process.Start(HelpRoot + topic);
        }

        public static void ShowContents()
        {
            Process.Start(HelpRoot);
        }

        public static void ShowSearch()
        {
            Process.Start(HelpRoot + "search/");
        }
    }
}
