// Stand-in for Telerik UI for WPF (not the vendor's library): a plain WPF ContextMenu.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadContextMenu : ContextMenu
    {
    }
}
