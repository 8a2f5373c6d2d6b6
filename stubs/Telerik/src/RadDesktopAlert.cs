// Stand-in for Telerik UI for WPF (not the vendor's library): the settings of one desktop alert,
// which RadDesktopAlertManager shows.
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadDesktopAlert : HeaderedContentControl
    {
        public object Icon { get; set; }
        public double IconColumnWidth { get; set; }
        public Thickness IconMargin { get; set; }
        /// <summary>Milliseconds the alert stays up when CanAutoClose.</summary>
        public int ShowDuration { get; set; }
        public bool CanAutoClose { get; set; }
        public bool CanMove { get; set; }
        public bool ShowCloseButton { get; set; }
        public bool ShowMenuButton { get; set; }
        public SystemSound Sound { get; set; }

        /// <summary>Raised when the user clicks the alert.</summary>
        public event RadRoutedEventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RadRoutedEventArgs(null, this));
        }
    }
}
