// Stand-in for Telerik UI for WPF (not the vendor's library): a read-only WPF DataGrid.
// Its rows are GridViewRow, its generated columns GridViewDataColumn; RowActivated on a double
// click, Sorting with the column and its new state, Rebind; ShowGroupPanel is kept only.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public class RadGridView : DataGrid
    {
        public RadGridView()
        {
            IsReadOnly = true;
        }

        public bool ShowGroupPanel { get; set; }

        public event EventHandler<RowEventArgs> RowActivated;

        public new event EventHandler<GridViewSortingEventArgs> Sorting;

        public event EventHandler<VisibilityChangedEventArgs> SearchPanelVisibilityChanged;

        public void Rebind() => Items.Refresh();

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column = new GridViewDataColumn { Header = e.Column.Header, SortMemberPath = e.PropertyName, DataMemberBinding = new Binding(e.PropertyName) };
            base.OnAutoGeneratingColumn(e);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (ContainerFromElement(this, e.OriginalSource as DependencyObject) is GridViewRow row)
                RowActivated?.Invoke(this, new RowEventArgs(row));
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            base.OnSorting(eventArgs);
            if (eventArgs.Column is GridViewColumn column)
                Sorting?.Invoke(this, new GridViewSortingEventArgs { Column = column, NewSortingState = column.SortingState });
        }
    }
}
