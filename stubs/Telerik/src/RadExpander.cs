// Stand-in for Telerik UI for WPF (not the vendor's library): plain WPF Expander and ToggleButton.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    public class RadExpander : Expander
    {
    }

    public class RadToggleButton : ToggleButton
    {
    }
}
