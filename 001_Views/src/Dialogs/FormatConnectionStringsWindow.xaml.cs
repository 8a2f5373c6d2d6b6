/*
 * A modal dialog for editing a list of strings. The constructor copies the given list into an
 * observable collection, which also serves as the data context. Selecting an entry copies it into
 * the text box, and the add, remove and replace handlers act on that text. Entries are kept unique
 * ignoring case. OK sets DialogResult to true, and the caller reads the result from Items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Telerik.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    /// String List Editor Window
    /// </summary>
    public partial class StringListEditorWindow : System.Windows.Window
    {
        private ObservableCollection<string> items;

        public StringListEditorWindow(List<string> connStrings)
        {
            this.InitializeComponent();

            // The caller's list is copied, so edits do not change connStrings itself.
            Items = new ObservableCollection<string>(connStrings);
            DataContext = Items;
        }

        public ObservableCollection<string> Items
        {
            get { return items; }
            set { items = value; }
        }

        private void OKButton_Click(Object sender, System.Windows.RoutedEventArgs e)
        {
            SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors<bool?>(() =>
            {
                this.DialogResult = true;
                return true;
            }, null);
        }

        private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string item = ItemTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(item))
            {
                // Duplicates are checked ignoring case, so "Master" is not added when "master" is
                // already present.
                if (!Items.Contains(item, StringComparer.OrdinalIgnoreCase))
                    Items.Add(item);
            }
        }

        private void Modify_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string item = ItemTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(item))
            {
                if (Items.Contains(item, StringComparer.OrdinalIgnoreCase))
                {
                    // Removes the stored entry that matches ignoring case, so typing "MASTER"
                    // removes "master".
                    Items.Remove(Items.First(i => StringComparer.OrdinalIgnoreCase.Equals(i, item)));
                    // Reselects the first entry, which refills the text box through
                    // Find_SelectionChanged. An empty list gets index -1, which clears the text
                    // box.
                    ItemsListBox.SelectedIndex = ItemsListBox.Items.Count > 0 ? 0 : -1;
                }
            }
        }

        private void Find_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clears the text box when the change adds no item, as when the selection is cleared.
            ItemTextBox.Text = e.AddedItems.Count > 0 ? e.AddedItems[0].ToString() : string.Empty;
        }

        private void Change_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ItemsListBox.SelectedItem is string)
            {
                string item = ItemTextBox.Text.Trim();
                if (!string.IsNullOrEmpty(item))
                {
                    // The check also matches the selected entry itself, so changing only the
                    // letter case, such as "a" to "A", is ignored.
                    if (!Items.Contains(item, StringComparer.OrdinalIgnoreCase))
                        Items[ItemsListBox.SelectedIndex] = item;
                }
            }
        }
    }
}
