/*
 * Lets the user choose a destination plugin, optionally start from the settings of a destination
 * already saved in a backup job, and then configure it. On load, the plugin metadata fills
 * destinationList. Selecting a plugin refills the saved-destinations combo with each destination,
 * from every job, whose ID matches the plugin's ID. Configure fills the public destination field
 * and passes it to the plugin controller, and the dialog closes with true when the controller
 * reports success. The license warning panel is refreshed on load and again after the upgrade
 * dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Plugin.Core;
using System.Linq;

namespace Dialogs
{
    /// <summary>
    ///     Dialog which allows user to select and configure plugin of a defined type.
    /// </summary>
    public sealed partial class DestinationSettingsWindow
    {
        /// <summary>
        /// Passed unchanged to ConfigureDestination; the constructor's note says the job may not be
        /// saved yet.
        /// </summary>
        private readonly BackupJob _backupJob;

        /// <summary>
        ///     Initializes the dialog
        /// </summary>
        /// <param name="backupJob">backup job which we are *currently* editing (not necessary is already exists)</param>
        public DestinationSettingsWindow(BackupJob backupJob)
        {
            _backupJob = backupJob;
            InitializeComponent();
        }

        /// <summary>
        ///     Stores destination which is selected/configured by user
        /// </summary>
        public BackupDestination destination = new BackupDestination();

        #region Event handlers

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var list = DestinationPluginController.Instance.GetAllDestinationsMetadata();
            // With no plugins the list stays unbound, so nothing can be selected, Configure does
            // nothing, and the combo ends up empty and disabled.
            if (CollectionHelper.HasAny(list))
            {
                destinationList.ItemsSource = list;
            }
            else
            {
                MessageBoxHelper.ShowGenericError("Destination plugins not found.", false);
            }
            fillDestinationTypes();
            UpdateLicenseWarning();
        }

        private void UpdateLicenseWarning()
        {
            // The license type is cast to int: values below 2 show the warning, and 2 and above
            // hide it. Hidden still keeps the panel's layout space.
            licenseWarningPanel.Visibility = (int)AppContext.GetAppState().LicenseType < 2 ? Visibility.Visible : Visibility.Hidden;
        }

        private void fillDestinationTypes()
        {
            // The combo is cleared first, so switching plugins never mixes in saved destinations
            // from the previous plugin.
            savedDestinationsComboBox.Items.Clear();
            var dt = destinationList.SelectedItem as IQueryMetadata;
            if (dt != null)
            {
                foreach (var backupJob in ServiceManager.Instance.GetBackupJobs())
                {
                    // A job that has several destinations with this plugin's ID adds one combo
                    // entry for each of them.
                    foreach (var backupDestination in backupJob.Destinations.Where(a => a.ID == dt.ID))
                    {
                        var d = new DestinationItem();
                        d.SetJob(backupJob);
                        d.SetDestination(backupDestination);
                        savedDestinationsComboBox.Items.Add(d);
                    }
                }
            }
            savedDestinationsComboBox.IsEnabled = savedDestinationsComboBox.Items.Count > 0;
        }


        private void OnLbDestinationsPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            fillDestinationTypes();
        }

        private void OnBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            Configure();
        }

        private void OnDoubleClick(object sender, RoutedEventArgs e)
        {
            Configure();
        }

        private void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            ShowLicenseUpgrade();
        }

        private void OnHelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic(StringTable.Get(1409329516));
        }

        private void ShowLicenseUpgrade()
        {
            // The upgrade dialog is modal and owned by this window; the warning is checked again
            // afterwards because the license type may have changed.
            var frm = new LicenseUpgradeWindow { Owner = this };
            frm.ShowDialog();
            UpdateLicenseWarning();
        }

        private void Configure()
        {
            var dt = destinationList.SelectedItem as IQueryMetadata;
            if (dt != null)
            {
                try
                {
                    // The same destination object is reused across attempts. ID and IsEnabled are
                    // reset each time, but Settings from an earlier attempt remain unless a
                    // selected saved destination replaces them.
                    destination.ID = dt.ID;
                    destination.IsEnabled = true;
                    var dstn = savedDestinationsComboBox.SelectedValue as DestinationItem;
                    if (dstn?.GetDestination() != null)
                    {
                        var prevSettings = dstn.GetDestination().Settings;
                        destination.Settings = prevSettings.DeepCopy();
                    }

                    // An InvalidOperationException from configuration is dropped without a message
                    // and the dialog stays open. A false return also leaves it open, so the user
                    // can choose again.
                    try
                    {
                        var testProvider = new DestinationTestProvider();
                        if (DestinationPluginController.Instance.ConfigureDestination(_backupJob, destination,
                            AppContext.GetAppState().GetLicenseHelper(), testProvider, this))
                        {
                            LanguageUtils.IgnoreErrors(() => DialogResult = true);
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                        //ignore
                    }
                    
                }
                catch (SQLBackupMaster.Common.Licensing.LicenseException lex)
                {
                    // License errors show the limit message, and a true result opens the upgrade
                    // dialog, which then refreshes the warning panel. Any other exception is shown
                    // as a generic error.
                    if (MessageBoxHelper.ShowLicenseLimit(this, lex.Message, true))
                        ShowLicenseUpgrade();
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowGenericError(ex.Message, false);
                }
            }
        }

        #endregion

        /// <summary>
        ///     A previously configured destination of some backup job
        /// </summary>
        private sealed class DestinationItem
        {
            /// <summary>
            /// Pairs a saved destination with the job that owns it, so that a combo entry can
            /// describe both.
            /// </summary>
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

            public void SetDestination(BackupDestination backupDestination)
            {
                _destination = backupDestination;
            }

            public override string ToString()
            {
                // Null-conditional access means a missing destination or job adds an empty part to
                // the text instead of throwing.
                return StringTable.Get(1409329764) + GetDestination()?.ConfigPreview + StringTable.Get(1409329784) + GetJob()?.Name + StringTable.Get(1409329676);
            }
        }
    }
}
