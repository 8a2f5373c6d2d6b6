using System;
using System.Windows;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Places dialogs before they are shown.
    /// </summary>
    public static class DialogHelper
    {
        public static void PrepareDialog(Window window)
        {
            window.ShowInTaskbar = false;
            CentralizeWindowAndCheckScreenBounds(window);
        }

        /// <summary>
        /// Called by the settings window by a hidden name before it shows a dialog; not decoded, it
        /// does nothing.
        /// </summary>
        public static void ft(Window window)
        {
        }

        /// <summary>
        /// Centres the window on its owner (on the screen when it has none) and keeps it inside
        /// the work area.
        /// </summary>
        public static void CentralizeWindowAndCheckScreenBounds(Window window)
        {
            Window owner = window.Owner;
            if (owner == null || double.IsNaN(window.Width) || double.IsNaN(window.Height))
            {
                window.WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
                return;
            }

            Rect area = SystemParameters.WorkArea;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = Math.Max(area.Left, Math.Min(owner.Left + (owner.ActualWidth - window.Width) / 2, area.Right - window.Width));
            window.Top = Math.Max(area.Top, Math.Min(owner.Top + (owner.ActualHeight - window.Height) / 2, area.Bottom - window.Height));
        }
    }
}
