// Stand-in for Telerik UI for WPF (not the vendor's library): the RadGridView's rows and columns
// (GridViewRow, GridViewColumn with a CellTemplate, GridViewDataColumn with DataMemberBinding), its
// row and sorting events, the search panel's names (the stand-in grid has no search panel), and
// the tree helpers ChildrenOfType and ParentOfType.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public enum SortingState
    {
        None,
        Ascending,
        Descending
    }

    public class GridViewColumn : DataGridBoundColumn
    {
        public DataTemplate CellTemplate { get; set; }

        public SortingState SortingState
        {
            get => SortDirection == null ? SortingState.None : SortDirection == System.ComponentModel.ListSortDirection.Ascending ? SortingState.Ascending : SortingState.Descending;
            set => SortDirection = value == SortingState.None ? (System.ComponentModel.ListSortDirection?)null
                : value == SortingState.Ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null)
                return new ContentPresenter { Content = dataItem, ContentTemplate = CellTemplate };
            var text = new TextBlock();
            if (Binding != null)
                BindingOperations.SetBinding(text, TextBlock.TextProperty, Binding);
            return text;
        }

        /// <summary>
        /// Editing shows the same element as display, so a cell has no editor in this stub, unlike
        /// Telerik's data column, which edits its value in a text box.
        /// </summary>
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
    }

    public class GridViewDataColumn : GridViewColumn
    {
        public BindingBase DataMemberBinding
        {
            get => Binding;
            set => Binding = value;
        }
    }

    public class GridViewSortingEventArgs : EventArgs
    {
        public GridViewColumn Column { get; set; }

        public SortingState NewSortingState { get; set; }
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>
        /// The elements of type T below the element in the visual tree.
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T found)
                    yield return found;
                foreach (var below in child.ChildrenOfType<T>())
                    yield return below;
            }
        }
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest element of type T above the element in the logical (else visual) tree.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var parent = GetParent(element); parent != null; parent = GetParent(parent))
            {
                if (parent is T found)
                    return found;
            }
            return null;
        }

        private static DependencyObject GetParent(DependencyObject element) =>
            LogicalTreeHelper.GetParent(element) ?? (element is Visual ? VisualTreeHelper.GetParent(element) : null);
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRow : DataGridRow
    {
    }

    public class RowEventArgs : EventArgs
    {
        public RowEventArgs(FrameworkElement row) => Row = row;

        public FrameworkElement Row { get; }
    }

    public class VisibilityChangedEventArgs : EventArgs
    {
        public Visibility NewVisibility { get; set; }
    }
}

namespace Telerik.Windows.Controls.GridView.SearchPanel
{
    public class GridViewSearchPanel : Control
    {
    }

    public static class GridViewSearchPanelCommands
    {
        /// <summary>
        /// Nothing handles this command in this stub, while in Telerik it clears the search panel's
        /// text.
        /// </summary>
        public static ICommand ClearSearchValue { get; } = new RoutedUICommand();
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>A column width in pixels.</summary>
    public struct GridViewLength
    {
        /// <summary>
        /// Only a pixel value is kept here, while Telerik's GridViewLength also has Auto, star and
        /// size-to-cells units.
        /// </summary>
        public GridViewLength(double value) => Value = value;

        public double Value { get; set; }
    }
}
