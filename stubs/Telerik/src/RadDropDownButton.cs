// Stand-in for Telerik UI for WPF (not the vendor's library): a WPF Button that opens its
// DropDownContent below itself when clicked; a context menu opens as itself, other content in a
// popup (a logical child of the button, so ParentOfType finds the button from the content).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    public class RadDropDownButton : Button
    {
        private Popup popup;

        public object DropDownContent { get; set; }

        public bool IsOpen
        {
            get => (DropDownContent as ContextMenu)?.IsOpen ?? popup?.IsOpen ?? false;
            set
            {
                if (DropDownContent is ContextMenu menu)
                    menu.IsOpen = value;
                else if (popup != null)
                    popup.IsOpen = value;
            }
        }

        protected override void OnClick()
        {
            base.OnClick();
            if (DropDownContent is ContextMenu menu)
            {
                menu.PlacementTarget = this;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            }
            else if (DropDownContent != null)
            {
                if (popup == null)
                    AddLogicalChild(popup = new Popup
                {
                    PlacementTarget = this,
                    StaysOpen = false,
                    Child = new Border
                    {
                        Background = SystemColors.WindowBrush,
                        BorderBrush = SystemColors.ActiveBorderBrush,
                        BorderThickness = new Thickness(1),
                        Child = new ContentPresenter { Content = DropDownContent }
                    }
                });
                popup.IsOpen = true;
            }
        }
    }
}
