// Stand-in for Telerik UI for WPF (not the vendor's library): shows each desktop alert in a small
// topmost window at the bottom right of the work area, above the alerts still open, plays its
// sound and closes it after its ShowDuration. No animations, menu button or dragging.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Telerik.Windows.Controls
{
    public class RadDesktopAlertManager
    {
        private const double AlertWidth = 360;
        private readonly List<Window> openAlerts = new List<Window>();

        /// <summary>Space between stacked alerts and from the screen edge.</summary>
        public double AlertsDistance { get; set; }

        /// <summary>
        /// useAnimation is ignored here, while Telerik animates the alert in when it is true.
        /// </summary>
        public void ShowAlert(RadDesktopAlert alert, bool useAnimation)
        {
            var closeButton = new Button { Content = "X", VerticalAlignment = VerticalAlignment.Top,
                Visibility = alert.ShowCloseButton ? Visibility.Visible : Visibility.Collapsed };
            var icon = new ContentControl { Content = alert.Icon, Width = alert.IconColumnWidth, Margin = alert.IconMargin };
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = Convert.ToString(alert.Header), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = Convert.ToString(alert.Content), TextWrapping = TextWrapping.Wrap });
            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(closeButton, Dock.Right);
            DockPanel.SetDock(icon, Dock.Left);
            panel.Children.Add(closeButton);
            panel.Children.Add(icon);
            panel.Children.Add(text);

            var area = SystemParameters.WorkArea;
            var bottom = area.Bottom - AlertsDistance - openAlerts.Sum(a => a.ActualHeight + AlertsDistance);
            var window = new Window
            {
                Content = panel, Width = AlertWidth, SizeToContent = SizeToContent.Height, Left = area.Right - AlertWidth - AlertsDistance,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            };
            window.Loaded += (s, e) => window.Top = bottom - window.ActualHeight;
            window.MouseLeftButtonUp += (s, e) => alert.RaiseClick();
            window.Closed += (s, e) => openAlerts.Remove(window);
            closeButton.Click += (s, e) => window.Close();
            if (alert.CanAutoClose)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(alert.ShowDuration) };
                timer.Tick += (s, e) => { timer.Stop(); window.Close(); };
                timer.Start();
            }
            openAlerts.Add(window);
            window.Show();
            alert.Sound?.Play();
        }

        /// <summary>
        /// useAnimation is ignored here too, so every open alert window closes at once, with no
        /// closing animation as in Telerik.
        /// </summary>
        public void CloseAllAlerts(bool useAnimation)
        {
            foreach (var window in openAlerts.ToList())
            {
                window.Close();
            }
        }
    }
}
