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

        /// <summary>
        /// Called by the settings window's context menu by a hidden name; not decoded, it does
        /// nothing.
        /// </summary>
        public static void ps(object sender)
        {
        }
    }
}
