using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
        /// Records a click on a control (its name) as a usage event.
        /// </summary>
        public static void LogUIClickedEvent(object sender)
        {
            Telemetry.TrackEvent("UI::Clicked=" + ((sender as FrameworkElement)?.Name ?? sender?.GetType().Name));
        }

        /// <summary>
        /// Puts the placeholder a menu item stands for (its header, e.g. %JOBNAME%) into the text
        /// box that has the focus in the item's window, at the caret.
        /// </summary>
        public static void ProcessQueryIdPlaceholders(object sender)
        {
            if (sender is MenuItem item && Window.GetWindow(item) is Window window && FocusManager.GetFocusedElement(window) is TextBox box)
                box.SelectedText = item.Header?.ToString() ?? string.Empty;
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
