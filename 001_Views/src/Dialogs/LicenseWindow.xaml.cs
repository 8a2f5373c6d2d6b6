/*
 * Shows the installed license and lets the user enter a new key, copy the current key or remove
 * it. A LicenseViewModel built from the app state's current license holds both keys. OK does one
 * of three things: it closes with false when the new key is empty, it rejects a key equal to the
 * current one, or it installs the key and closes with true. Removing the license also closes with
 * true. So in this code a true result means that the license was changed.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;

namespace Dialogs
{
    /// <summary>
    /// Window to view and change license
    /// </summary>
    public sealed partial class LicenseWindow
    {
        /// <summary>
        /// Initializes the window
        /// </summary>
        /// <param name="TrialExpired">true if the trial has been expired</param>
        public LicenseWindow( bool TrialExpired = false )
        {
            InitializeComponent();

            DataContext = new LicenseViewModel( AppContext.GetAppState().GetLicenseHelper().License, TrialExpired );
        }

        private LicenseViewModel ViewModel()
        {
            return (LicenseViewModel)DataContext;
        }

        #region Event handlers

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // An empty new key counts as a cancel: the dialog closes with false and nothing is
            // installed.
            if (string.IsNullOrEmpty(ViewModel().NewLicenseKey))
            {
                LanguageUtils.IgnoreErrors(delegate
                {
                    DialogResult = false;
                    return false;
                });
            }
            else if (ViewModel().CurrentLicenseKey.Equals(ViewModel().NewLicenseKey, StringComparison.OrdinalIgnoreCase))
            {
                MessageBoxHelper.ShowGenericError(SQLBackupMaster.Data.GlobalStrings.LicenseKeyBeenUsed, false);
            }
            else if (ViewModel().InstallNewLicense())
            {
                MessageBoxHelper.ShowGenericInfo(SQLBackupMaster.Data.GlobalStrings.LicenseKeyInstalled,
                    false);
                LanguageUtils.IgnoreErrors(delegate
                {
                    DialogResult = true;
                    return true;
                });
            }
        }

        private void OnPricingLinkClick(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteFeaturesPrices);
        }

        private void OnBuyLinkClick(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebLinkOrErrMsg(GlobalStrings.ProductWebsiteBuy);
        }

        private void OnCopyButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard calls can throw when the clipboard cannot be opened, so the error is
                // shown as a message instead of propagating.
                Clipboard.SetData(DataFormats.Text, ViewModel().CurrentLicenseKey);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.Message, false);
            }
        }

        private void OnDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel();
            // There is nothing to remove without a current key, and the user must answer Yes
            // before RemoveCurrentLicense runs.
            if (string.IsNullOrWhiteSpace(vm.CurrentLicenseKey)) return;
            if (
                MessageBox.Show(this, GlobalStrings.LicenseRemoveConfirmation, GlobalStrings.AppTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            vm.RemoveCurrentLicense();

            LanguageUtils.IgnoreErrors(delegate
            {
                DialogResult = true;
                return true;
            });
        }

        #endregion
    }
}
