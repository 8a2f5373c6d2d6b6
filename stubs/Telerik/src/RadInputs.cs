// Stand-in for Telerik UI for WPF (not the vendor's library): plain WPF input controls under the
// names the windows use (RadComboBox, RadWatermarkTextBox, RadMenu), and RadDateTimePicker, a text
// box that reads and shows its SelectedValue as a date and time.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadComboBox : ComboBox
    {
    }

    public class RadWatermarkTextBox : TextBox
    {
    }

    public class RadMenu : Menu
    {
        /// <summary>Lays the items out in a StackPanel of this orientation.</summary>
        public Orientation Orientation
        {
            set
            {
                var panel = new FrameworkElementFactory(typeof(StackPanel));
                panel.SetValue(StackPanel.OrientationProperty, value);
                ItemsPanel = new ItemsPanelTemplate(panel);
            }
        }
    }

    public class RadDateTimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(nameof(SelectedValue), typeof(DateTime?), typeof(RadDateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadDateTimePicker)d).Text = ((DateTime?)e.NewValue)?.ToString("g")));

        public DateTime? SelectedValue
        {
            get => (DateTime?)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            SelectedValue = DateTime.TryParse(Text, out var value) ? value : (DateTime?)null;
        }
    }
}
