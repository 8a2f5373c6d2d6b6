/*
 * Lets the user pick a destination plugin for a backup job, optionally seed it from an existing
 * destination's settings, and hand it to the plugin for configuration. On load the plugin metadata
 * is bound, grouped, to the plugin list. Choosing a plugin refills the combo box with every
 * destination of that plugin ID across all backup jobs. ConfigureSelectedPlugin writes the plugin
 * ID, and a deep copy of any chosen existing settings, into the shared Destination object before
 * the plugin controller configures it. The window closes with an OK result when the controller
 * returns true. License errors can open the license dialog, after which the upgrade panel's
 * visibility is recomputed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.ServiceClient;
using Telerik.Windows.Controls;

namespace Views;

public sealed partial class DestinationConfigWindow
{
    /// <summary>
    /// The job being edited; it is only passed on to the plugin controller during configuration.
    /// </summary>
    private readonly BackupJob _job;

    /// <summary>
    /// Destination starts as a new, empty object and is filled in by ConfigureSelectedPlugin;
    /// callers read it after an OK result.
    /// </summary>
    public DestinationConfigWindow(BackupJob job)
    {
        Destination = new BackupDestination();
        _job = job;
        InitializeComponent();
    }

    private void Window_Loaded(object sender,
        RoutedEventArgs e)
    {
        var metadata = DestinationPluginController.Instance
            .GetAllDestinationsMetadata();

        // When metadata exists it is wrapped in a CollectionViewSource grouped by one property, so
        // the list box shows plugins in groups; otherwise a generic error is shown and the list
        // stays unbound.
        if (ListHelpers.HasItems(metadata))
        {
            var collectionViewSource = new CollectionViewSource();

            collectionViewSource.GroupDescriptions.Add(
                new PropertyGroupDescription(
                    TextTable.Lookup(-1222812930)));

            collectionViewSource.Source = metadata;
            PluginListBox.ItemsSource = collectionViewSource.View;
        }
        else
        {
            var message = TextTable.Lookup(-1222813071);
            MessageBoxHelper.ShowGenericError(message, false);
        }

        // With no plugin selected this only clears and disables the combo box.
        ListExistingDestinations();
        EnforceSupportDuration();
    }

    /// <summary>
    /// Public field read by the caller; ConfigureSelectedPlugin mutates this same object in place,
    /// replacing only its Settings when an existing destination is copied.
    /// </summary>
    public BackupDestination Destination;

    private void EnforceSupportDuration()
    {
        // The panel is visible only for license types ordered below Professional; otherwise it is
        // Hidden, which still reserves its layout space.
        var visibility = AppHost.pl().LicenseType < LicenseType.Professional ? Visibility.Visible : Visibility.Hidden;

        UpgradePanel.Visibility = visibility;
    }

    private void ListExistingDestinations()
    {
        DestinationComboBox.Items.Clear();
        var selectedPlugin = PluginListBox.SelectedItem as IQueryMetadata;

        if (selectedPlugin != null)
        {
            // Every job from the service manager is scanned, so each matching destination becomes
            // its own item; a job with two destinations of the same plugin ID contributes two
            // entries.
            foreach (var job in ServiceManager.Instance.GetBackupJobs())
            {
                foreach (var destination in job.Destinations.Where(
                             d => d.ID == selectedPlugin.ID))
                {
                    var item = new DestinationItem();
                    item.SetJob(job);
                    item.SetDestination(destination);

                    DestinationComboBox.Items.Add(item);
                }
            }
        }

        // Enabled only when at least one matching destination was found.
        DestinationComboBox.IsEnabled = DestinationComboBox.Items.Count > 0;
    }

    /// <summary>
    /// The refresh is tied to mouse-up on a plugin item, so the combo box follows clicks in the
    /// plugin list.
    /// </summary>
    private void PluginItem_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ListExistingDestinations();
    }

    private void PluginItem_MouseDoubleClick(object sender,
        RoutedEventArgs e)
    {
        ConfigureSelectedPlugin();
    }

    private void ConfigureButton_Click(object sender, RoutedEventArgs e)
    {
        ConfigureSelectedPlugin();
    }

    private void UpgradeLink_Click(object sender, RoutedEventArgs e)
    {
        EnableCloudDestination();
    }

    private void EnableCloudDestination()
    {
        // ShowDialog blocks until the license dialog closes, so the visibility check that follows
        // sees any license change made there.
        new LicenseDialog { Owner = this }.ShowDialog();
        EnforceSupportDuration();
    }

    private void ConfigureSelectedPlugin()
    {
        var selectedPlugin =
            PluginListBox.SelectedItem as IQueryMetadata;

        if (selectedPlugin != null)
        {
            try
            {
                // Destination persists across attempts, so settings from an earlier attempt remain
                // unless they are replaced by a copy of an existing destination.
                Destination.ID = selectedPlugin.ID;
                Destination.IsEnabled = true;

                if (DestinationComboBox.SelectedValue is
                        DestinationItem existingItem &&
                    existingItem.GetDestination() != null)
                {
                    // Build the config information.
                    // If this is an existing Destination then
                    // clone from it.

                    var settings =
                        existingItem.GetDestination().Settings;

                    // A deep copy keeps the plugin's edits from changing the existing destination,
                    // which still belongs to its own job.
                    Destination.Settings =
                        settings.DeepCopy();

                    // Reset the access and refresh token
                    // so that the plugin doesn't see them

                    if (selectedPlugin.RequiresAuth)
                    {
                        Destination.Settings[TextTable.Lookup(-1222813043)] =
                            string.Empty;
                    }
                }

                try
                {
                    var testProvider = new DestinationTestProvider();

                    // The controller receives the job, the destination to fill, the value of
                    // AppHost.pl().pj(), a test provider, and this window as owner; a true return
                    // means configuration completed.
                    if (DestinationPluginController.Instance
                        .ConfigureDestination(_job, Destination,
                            AppHost.pl().pj(), testProvider, this))
                    {
                        // Setting DialogResult closes the window and throws when the window was
                        // not opened with ShowDialog, so the assignment is wrapped in
                        // LanguageUtils.IgnoreErrors.
                        LanguageUtils.IgnoreErrors(() =>
                        {
                            this.DialogResult = true;
                        });
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
            catch (SQLBackupMaster.Common.Licensing.LicenseException ex)
            {
                // If the user accepts the license-limit prompt, the license dialog opens and the
                // upgrade panel is re-evaluated; configuration is not retried automatically.
                if (MessageBoxHelper.ShowLicenseLimit(this,
                        ex.Message, true))
                {
                    EnableCloudDestination();
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }
    }

    private void HelpCommand_Executed(object sender,
        ExecutedRoutedEventArgs e)
    {
        HelpHelper.ShowTopic(TextTable.Lookup(-1222818472));
    }

    /// <summary>
    /// Combo box entry that pairs an existing destination with the job owning it; its ToString
    /// supplies the displayed text.
    /// </summary>
    private sealed class DestinationItem
    {
        private BackupJob _job;

        private BackupDestination _destination;

        private BackupJob GetJob()
        {
            return _job;
        }

        public void SetJob(BackupJob job)
        {
            _job = job;
        }

        public BackupDestination GetDestination()
        {
            return _destination;
        }

        public void SetDestination(BackupDestination destination)
        {
            _destination = destination;
        }

        public override
            string ToString()
        {
            // A missing destination or job adds nothing to the text, because the null-conditional
            // result is null and string concatenation treats null as empty.
            return TextTable.Lookup(-1222813120) + GetDestination()?.ConfigPreview + TextTable.Lookup(-1222813100) +
                GetJob()?.Name +
                TextTable.Lookup(-1222813064);
        }
    }
}
