/*
 * Event handlers for the settings resource markup. A mouse-up sends a ViewCommandMessage through
 * the weak messenger naming SettingsTab.General, and another mouse-up opens the help contents.
 * Picking an item in a location list closes the drop-down button that contains the list.
 */
namespace Views {
    using CommunityToolkit.Mvvm.Messaging;
    using SQLBackupMaster.Common.UI.Messages;
    using SQLBackupMaster.Common.Utility;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Telerik.Windows.Controls;
    
    public sealed partial class SettingsResources
    {
    	public SettingsResources() {
    	    InitializeComponent();
    	}

        private void BackupSettingsMouseUp(object sender, MouseButtonEventArgs e)
        {
            WeakReferenceMessenger.Default.Send<ViewCommandMessage>(new ViewCommandMessage(TextTable.Lookup(-1222833754), SettingsWindow.SettingsTab.General));
        }
        
        private void SettingsGlobalSettingsAdvancedMouseUp(object sender, MouseButtonEventArgs e) => HelpHelper.ShowContents();

        private void LstLocationsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a RadListBox placed inside an open RadDropDownButton is affected, and picking
            // an item closes that drop-down.
            if (sender is RadListBox listBox) {
                var parentOfType = listBox.ParentOfType<RadDropDownButton>();
                if (parentOfType != null && parentOfType.IsOpen) {
                    parentOfType.IsOpen = false;
                }
            }
            // The event is marked handled even when nothing was closed, so the selection change
            // does not bubble on to ancestor handlers.
            e.Handled = true;
        }
    }
}
