// Stand-in for Telerik UI for WPF (not the vendor's library): a WPF ListBox whose rows are
// RadListBoxItem, with ScrollIntoView by row index as its callers use it.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadListBoxItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadListBoxItem;

        public void ScrollIntoView(int index)
        {
            if (index >= 0 && index < Items.Count)
                ScrollIntoView(Items[index]);
        }
    }

    public class RadListBoxItem : ListBoxItem
    {
        /// <summary>The list the row belongs to.</summary>
        public ItemsControl ParentSelector => ItemsControl.ItemsControlFromItemContainer(this);
    }
}
