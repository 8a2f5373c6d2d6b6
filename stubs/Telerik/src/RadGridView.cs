// Stand-in for Telerik UI for WPF (not the vendor's library): a read-only WPF DataGrid.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadGridView : DataGrid
    {
        public RadGridView()
        {
            IsReadOnly = true;
        }
    }
}
