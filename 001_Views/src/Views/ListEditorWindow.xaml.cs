namespace Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using SQLBackupMaster.Common.Utility;

    /// <summary>
    /// Interaction logic for ListEditorWindow.xaml
    /// </summary>
    public sealed partial class ListEditorWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ListEditorWindow"/> class.
        /// </summary>
        /// <param name="items">The entries to edit.</param>
        public ListEditorWindow(List<string> items)
        {
            this.InitializeComponent();
            // The entries are copied into a new collection, so the caller's list stays unchanged.
            // After OK, the caller reads Items.
            this.Items = new ObservableCollection<string>(items);
            // The list box binds directly to this collection instance through {Binding}.
            this.DataContext = this.Items;
        }

        /// <summary>
        /// Gets or sets the edited entries.
        /// </summary>
        public ObservableCollection<string> Items { get; set; }

        /// <summary>
        /// Accepts the changes and closes the window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws if the window was not opened with ShowDialog, so that
            // error is ignored.
            LanguageUtils.IgnoreErrors(() => this.DialogResult = true);
        }

        /// <summary>
        /// Adds the entered text when it is not already in the list.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            string text = this.itemTextBox.Text.Trim();

            // The entry is trimmed first. Blank text and entries that differ only in case from an
            // existing one are not added.
            if (!string.IsNullOrEmpty(text) && !this.Items.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                this.Items.Add(text);
            }
        }

        /// <summary>
        /// Removes the entered text from the list.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // A selection is required, but the entry removed is the one typed in the text box.
            // Selecting an entry copies it there.
            if (this.itemsListBox.SelectedIndex == -1)
            {
                return;
            }

            string text = this.itemTextBox.Text.Trim();

            if (!string.IsNullOrEmpty(text) && this.Items.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                this.Items.Remove(text);
                // After a removal, the selection moves to the first entry, or to none when the
                // list is empty.
                this.itemsListBox.SelectedIndex = this.itemsListBox.Items.Count > 0 ? 0 : -1;
            }
        }

        /// <summary>
        /// Shows the selected entry in the text box.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void ItemsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With nothing selected, the text box is cleared.
            this.itemTextBox.Text = e.AddedItems.Count > 0 ? e.AddedItems[0].ToString() : string.Empty;
        }

        /// <summary>
        /// Replaces the selected entry with the entered text.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.itemsListBox.SelectedItem is string)
            {
                string text = this.itemTextBox.Text.Trim();

                // The new text is compared with every entry, the selected one included, so a
                // rename that only changes letter case is refused.
                if (!string.IsNullOrEmpty(text) && !this.Items.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    // Replacing by index keeps the entry in its original position.
                    this.Items[this.itemsListBox.SelectedIndex] = text;
                }
            }
        }
    }
}
