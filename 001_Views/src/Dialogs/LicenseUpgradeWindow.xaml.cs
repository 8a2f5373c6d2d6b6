/*
 * Code-behind for the license upgrade dialog, bound to a new MainViewModel2. Two links open
 * product web pages, and the other two pass a looked-up code and a LicenseType to ChangeLicense.
 * That method stops with an error box at either of two checks, then asks for confirmation. Only on
 * Yes does it pass the code to MainViewModel2.iz, show an info box, broadcast a notification
 * through the MVVM Light messenger and close the window.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;

namespace Dialogs {
    /// <summary>
    /// Interaction logic for LicenseUpgradeWindow.xaml
    /// </summary>
    public sealed partial class LicenseUpgradeWindow : Window {

        public LicenseUpgradeWindow() {
            InitializeComponent();
            DataContext = new MainViewModel2();
        }

        private MainViewModel2 ViewModel => (MainViewModel2)DataContext;

        private void FeaturesPricesLink_Click(object sender, RoutedEventArgs e) {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
        }

        private void ChangeLicense(string licenseCode, LicenseType licenseType) {
            // Rejects the request when hz() holds and the current LicenseType's enum value is at
            // or above the requested one.
            if (AppContext.hx().hz() && AppContext.hx().LicenseType >= licenseType) {
                MessageBoxHelper.ShowGenericError(StringTable.dt(1409335430), false);
                return;
            }

            if (AppContext.hx().ic(licenseType)) {
                MessageBoxHelper.ShowGenericError(string.Format(StringTable.dt(1409335628), licenseType), false);
                return;
            }

            // On No, the dialog stays open and nothing is changed.
            if (MessageBox.Show(string.Format(StringTable.dt(1409335772), licenseType), StringTable.dt(1409325939), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                MainViewModel2.iz(licenseCode);
                MessageBoxHelper.ShowGenericInfo(StringTable.dt(1409335698), false);
                Messenger.Default.Send(new NotificationMessage(StringTable.dt(1409323623)));
                Close();
            }
        }

        private void ProLicenseLink_Click(object sender, RoutedEventArgs e) {
            ChangeLicense(StringTable.dt(1409335881), LicenseType.Plus);
        }

        private void EnterpriseLicenseLink_Click(object sender, RoutedEventArgs e) {
            ChangeLicense(StringTable.dt(1409335819), LicenseType.Professional);
        }

        private void BuyLink_Click(object sender, RoutedEventArgs e) {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
        }
    }
}
