/*
 * Handles events for toolbar elements defined in a WPF resource dictionary. The help button shows
 * help contents, and picking an item in a list box closes the drop-down button that contains it.
 * The check box opens a modal global settings dialog owned by the main window, then tells the main
 * view model to reload settings or to handle too few destinations.
 */
using System;
using System.Collections.Generic;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;

namespace Dialogs
{
    public partial class ToolbarResources : System.Windows.ResourceDictionary
    {
        public ToolbarResources()
        {
        }

        private void HelpButton_MouseUp(object sender, System.Windows.RoutedEventArgs e)
        {
            SQLBackupMaster.Common.Utility.HelpHelper.ShowContents();
        }

        private void RadListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RadListBox listbox = sender as RadListBox;
            if (listbox != null)
            {
                // need to force a click outside the combobox to close a drop down
                RadDropDownButton button = listbox.ParentOfType<RadDropDownButton>();
                if (button != null && button.IsOpen)
                    button.IsOpen = false;
            }

            // Marking the event handled stops the selection change from routing further up to
            // ancestor controls.
            e.Handled = true;
        }

        private void CheckBox_MouseUp(object sender, System.Windows.RoutedEventArgs e)
        {
            // GetValueOrDefault turns a null dialog result, from closing without setting
            // DialogResult, into false, so that case also goes to HandleNotEnoughDestinationsGUI.
            bool? retval = new GlobalSettingsWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog().GetValueOrDefault();

            if (retval == true)
                AppContext.GetMainViewModel().LoadSettingsGUI();
            else
                AppContext.GetMainViewModel().HandleNotEnoughDestinationsGUI();
        }
    }
}
