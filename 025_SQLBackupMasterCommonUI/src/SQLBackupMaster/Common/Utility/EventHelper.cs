using System.Windows.Controls;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Helpers for the views' event handlers.
    /// </summary>
    public static class EventHelper
    {
        /// <summary>
        /// The menu item that raised a Click, or null when the sender is not one.
        /// </summary>
        public static MenuItem GetMenuItemFromEventMenuItem(object sender)
        {
            return sender as MenuItem;
        }
    }
}
