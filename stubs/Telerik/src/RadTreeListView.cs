// Stand-in for Telerik UI for WPF (not the vendor's library): a WPF TreeView whose rows are
// TreeListViewRow (children from the ItemTemplate, a HierarchicalDataTemplate), with RowActivated
// on a double click or Enter, SelectionChanged carrying the item selected, and expand or collapse
// of every row.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.TreeListView;

namespace Telerik.Windows.Controls
{
    public class RadTreeListView : TreeView
    {
        public event EventHandler<RowEventArgs> RowActivated;

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        protected override DependencyObject GetContainerForItemOverride() => new TreeListViewRow();

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(e.NewValue == null ? new object[0] : new[] { e.NewValue }));
        }

        internal void OnRowActivated(TreeListViewRow row) => RowActivated?.Invoke(this, new RowEventArgs(row));

        public void ExpandAllHierarchyItems() => SetExpanded(this, true);

        public void CollapseAllHierarchyItems() => SetExpanded(this, false);

        private static void SetExpanded(ItemsControl parent, bool expanded)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem row)
                {
                    row.IsExpanded = expanded;
                    row.UpdateLayout();
                    SetExpanded(row, expanded);
                }
            }
        }
    }

    public class SelectionChangeEventArgs : EventArgs
    {
        public SelectionChangeEventArgs(IList addedItems) => AddedItems = addedItems;

        public IList AddedItems { get; }
    }
}

namespace Telerik.Windows.Controls.TreeListView
{
    public class TreeListViewRow : TreeViewItem
    {
        public bool IsExpandable => HasItems;

        protected override DependencyObject GetContainerForItemOverride() => new TreeListViewRow();

        // a double click activates the row (whose handler may expand it) in place of TreeViewItem's own toggle
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && IsSelected)
                Activate(e);
            else
                base.OnMouseLeftButtonDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
                Activate(e);
        }

        private void Activate(RoutedEventArgs e)
        {
            e.Handled = true;
            ItemsControl parent = ItemsControlFromItemContainer(this);
            while (parent != null && !(parent is RadTreeListView))
                parent = ItemsControlFromItemContainer(parent);
            (parent as RadTreeListView)?.OnRowActivated(this);
        }
    }
}
