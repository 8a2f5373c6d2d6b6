// Stand-in for Telerik UI for WPF (not the vendor's library): while IsBusy, its content is
// disabled and shows the wait cursor.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator),
            new PropertyMetadata(false, (d, e) =>
            {
                var indicator = (RadBusyIndicator)d;
                indicator.IsEnabled = !(bool)e.NewValue;
                indicator.Cursor = (bool)e.NewValue ? Cursors.Wait : null;
            }));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        /// <summary>Kept only: the stand-in shows no progress.</summary>
        public bool IsIndeterminate { get; set; }

        public double ProgressValue { get; set; }
    }
}
