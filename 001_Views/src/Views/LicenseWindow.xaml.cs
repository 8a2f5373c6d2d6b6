/*
 * Runs the license dialog, which installs or removes a license key or copies the current one. The
 * constructor binds a LicenseViewModel built from the shared application data. Each click handler
 * checks the view model's current and new keys, then lets the view model install or remove the
 * license. A successful install or removal closes the window with DialogResult true, and an empty
 * new key closes it with false. Two buttons open product web pages.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Mindscape.Raygun4Net;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;

namespace Views
{
    /// <summary>
    /// Interaction logic for LicenseWindow.xaml
    /// </summary>
    public sealed partial class LicenseWindow
    {
        /// <summary>
        /// The flag is passed unchanged to the view model, which adjusts the dialog when the main
        /// window opens it as an expiry reminder.
        /// </summary>
        public LicenseWindow(bool isOpenedFromMainWindowForLicenseExpireReminder = false)
        {
            InitializeComponent();
            // The view model wraps the license object held in the shared application data, so
            // installing or removing a key changes that shared state and not a copy made here.
            DataContext = new LicenseViewModel(AppContext.Instance.SqlBackupMasterData.License,
                                               isOpenedFromMainWindowForLicenseExpireReminder);
        }

        private LicenseViewModel ViewModel => (LicenseViewModel)DataContext;

        private void OnInstallLicenseClick(object sender, RoutedEventArgs e)
        {
            LicenseViewModel viewModel = ViewModel;
            // An empty new key counts as a cancel: the dialog closes with false and nothing is
            // installed.
            if (string.IsNullOrEmpty(viewModel.NewLicenseKey))
            {
                // WPF throws when DialogResult is set on a window not shown with ShowDialog, so
                // the assignment goes through IgnoreErrors.
                LanguageUtils.IgnoreErrors(() => DialogResult = false);
                return;
            }
            else if (viewModel.CurrentLicenseKey.Equals(viewModel.NewLicenseKey, StringComparison.OrdinalIgnoreCase))
            {
                MessageBoxHelper.ShowGenericError(LanguageResources.ThisIsTheCurrentlyInstalledLicenseKeyMsg);
                return;
            }

            // When installation reports false, no message is shown here and the window stays open.
            if (viewModel.InstallNewLicense())
            {
                MessageBoxHelper.ShowGenericInfo(LanguageResources.NewLicenseKeySuccessfullyInstalledMsg);
                LanguageUtils.IgnoreErrors(() => DialogResult = true);
            }
        }

        private void OpenFeaturesPricesWebPage(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
        }

        private void OpenProductWebPage(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
        }

        private void CopyLicenseToClipboard(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw if another process holds the clipboard open, so the
                // error text is shown instead of crashing.
                Clipboard.SetData(DataFormats.Text, ViewModel.CurrentLicenseKey);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message);
            }
        }

        private void OnRemoveLicenseClick(object sender, RoutedEventArgs e)
        {
            LicenseViewModel viewModel = ViewModel;
            // A blank or whitespace-only current key means nothing is installed, so the button
            // does nothing and no confirmation is asked.
            if (!string.IsNullOrWhiteSpace(viewModel.CurrentLicenseKey))
            {
                if (MessageBox.Show(LanguageResources.RemoveLicenseQuestion, LanguageResources.ConfirmRemoveTitle,
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    viewModel.RemoveCurrentLicense();
                    LanguageUtils.IgnoreErrors(() => DialogResult = true);
                }
            }
        }
    }
}
