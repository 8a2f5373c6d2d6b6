/*
 * Writes a Telerik grid's column layout to an XML file named after a key and reads it back.
 * PersistObjectState turns each column into a ColumnProxy and serializes the list.
 * RestoreObjectState deserializes that list and applies order, width and visibility to the grid's
 * columns, matching them by SortMemberPath. The file must exist before RestoreObjectState runs,
 * because File.OpenRead throws when it is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using SQLBackupMaster.Data;
using Telerik.Windows.Controls;

namespace SQLBackupMaster.Utility
{
    /// <summary>
    /// Saves a grid's column layout (one ColumnProxy a column) under a key, as a file in the
    /// ControlState folder, and puts it back on the columns of the same name.
    /// </summary>
    public class GridViewPersistenceHelper
    {
        /// <summary>
        /// One static serializer is shared by every call, since building an XmlSerializer for a
        /// type is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<ColumnProxy>));

        private static string GetPath(string key) => Path.Combine(GlobalStrings.AppFolderControlState, key + ".xml");

        public void PersistObjectState(RadGridView grid, string key)
        {
            var columns = grid.Columns.Select(column => new ColumnProxy
            {
                UniqueName = column.SortMemberPath,
                DisplayOrder = column.DisplayIndex,
                Header = column.Header?.ToString(),
                Width = new GridViewLength(column.ActualWidth),
                IsVisible = column.Visibility == Visibility.Visible
            }).ToList();

            Directory.CreateDirectory(GlobalStrings.AppFolderControlState);
            using (var stream = File.Create(GetPath(key)))
                Serializer.Serialize(stream, columns);
        }

        public void RestoreObjectState(RadGridView grid, string key)
        {
            List<ColumnProxy> columns;
            using (var stream = File.OpenRead(GetPath(key)))
                columns = (List<ColumnProxy>)Serializer.Deserialize(stream);

            // Sorting by DisplayOrder places the columns from left to right; a saved column with
            // no match in the grid is skipped.
            foreach (var proxy in columns.OrderBy(proxy => proxy.DisplayOrder))
            {
                var column = grid.Columns.FirstOrDefault(c => c.SortMemberPath == proxy.UniqueName);
                if (column == null)
                    continue;
                column.DisplayIndex = proxy.DisplayOrder;
                // The saved value is the column's ActualWidth, so it comes back as a fixed pixel
                // width, and a star or auto width is not kept.
                column.Width = new DataGridLength(proxy.Width.Value);
                column.Visibility = proxy.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
