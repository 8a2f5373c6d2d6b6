/*
 * Window for opening product web pages or activating a higher license tier. Both activation
 * buttons pass a fixed key string and a target tier to one shared helper. That helper checks the
 * current license through the view model, asks for confirmation, activates the key, broadcasts a
 * license-change message and closes the window. The view model is created in the constructor and
 * read back by casting DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Common;
using SQLBackupMaster.Data;
using CommunityToolkit.Mvvm.Messaging;
using SQLBackupMaster.Common.UI.Messages;

namespace Views
{
    /// <summary>
    /// Interaction logic for LicenseDialog.xaml
    /// </summary>
    public sealed partial class LicenseDialog : Window
    {

        /// <summary>
        /// The cast throws InvalidCastException if DataContext holds another type; in this class it
        /// is set only in the constructor.
        /// </summary>
        private LicenseActivation ViewModel => (LicenseActivation)DataContext;

        public LicenseDialog()
        {
            InitializeComponent();

            // Must be at the end, after InitializeComponent.
            DataContext = new LicenseActivation();
        }

        private void viewFeaturesPricing_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
        }


        // BUTTONS ---------------------------------------------------------------------------------------------------------------------

        private void btnChangeLicense(string productKey, LicenseType licenseType)
        {
            // When IsActiveLicenseProOrFree holds, the >= comparison blocks both re-activating the
            // same tier and moving to a lower one, so only a tier ordered strictly higher passes.
            if (ViewModel.IsActiveLicenseProOrFree && ViewModel.CurrentLicense.LicenseType >= licenseType)
            {
                MessageBoxHelper.ShowGenericError("The license you are trying to activate is lower than the version you are currently using. You can only upgrade to a higher license version than your current one, not downgrade! If you really want to change this, please uninstall SSG including the database, reinstall it and activate a new product key.", false);
                return;
            }

            if (ViewModel.IsProductKeyNotUnlocked(licenseType))
            {
                MessageBoxHelper.ShowGenericError($"You cannot activate the license type '{licenseType}'. There must be a properly activated Professional license to upgrade to this version.", false);
                return;
            }

            // Nothing is activated unless the user answers Yes; answering No leaves the dialog
            // open.
            if (MessageBox.Show($"Are you sure you want to activate the license type '{licenseType}'?", "Activate license", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                LicenseActivation.ActivateLicense(productKey);
                MessageBoxHelper.ShowGenericInfo("The license activation is complete. Please restart the software after closing this window.", false);

                // Sent after ActivateLicense, so any recipient that reads the license sees the new
                // state.
                WeakReferenceMessenger.Default.Send<LicenseChangeMessage>(new LicenseChangeMessage());

                Close(); // close window
            }
        }


        private void btn_activateLicenseN2N_Click(object sender, RoutedEventArgs e)
        {
            // The tier, not the key string, is what btnChangeLicense uses for its checks.
            btnChangeLicense("Starter", LicenseType.Professional);
        }

        private void btn_activateLicenseN2F_Click(object sender, RoutedEventArgs e)
        {
            btnChangeLicense("Unlimited", LicenseType.Enterprise);
        }


        private void btnBuy_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
        }
    }
}
