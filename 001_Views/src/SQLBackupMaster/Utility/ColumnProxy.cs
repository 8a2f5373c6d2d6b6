using Telerik.Windows.Controls;

namespace SQLBackupMaster.Utility
{
    /// <summary>
    /// Holds one grid column's layout (name, order, header, width, visibility) as plain data,
    /// separate from the column object, so it can be saved and restored.
    /// </summary>
    public class ColumnProxy
    {

        /// <summary>
        /// Gets or sets the UniqueName
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Gets or sets the DisplayOrder
        /// </summary>
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Gets or sets the Header
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        /// Gets or sets the Width
        /// </summary>
        public GridViewLength Width { get; set; }

        /// <summary>
        /// Gets or sets the IsVisible
        /// </summary>
        public bool IsVisible { get; set; }
    }
}
