/*
 * Presents the installed license to the UI and runs install and remove requests. The constructor
 * reads details from the given license; if it is rejected, the details fall back to a new default
 * License, and an error is shown unless that is suppressed. The license and its details are
 * readonly, so after Reload a fresh view model is needed to show the new state. Install and remove
 * go through ServiceManager and then reload the application context.
 */
using System;
using System.Linq;
using SQLBackupMaster.Common.UI.ViewModel;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Views;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Command;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;

namespace SQLBackupMaster.ViewModels
{
    public class LicenseViewModel : ViewModelBase
    {
        #region Members

        private readonly License _license;
        private readonly LicenseInfo _licenseInformation;
        private string _newLicenseKey = string.Empty;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Only LicenseException is caught; any other exception from LicenseInfo propagates out of
        /// the constructor.
        /// </summary>
        public LicenseViewModel(License license, bool suppressLicenseMessages = false)
        {
            _license = license;

            try
            {
                // check key and load license information
                _licenseInformation = new LicenseInfo(_license, true, true);
            }
            catch (LicenseException lEx)
            {
                // if license key is not valid, use the default license (free)
                _licenseInformation = new LicenseInfo(new License(), true, true);

                if (!suppressLicenseMessages)
                {
                    var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                    // The error text is the exception's full message with
                    // Literals.AppRuntimeEdition appended.
                    var msg = lEx.GetFullMessage() + Literals.AppRuntimeEdition;
                    dialogService.ShowError(msg, null, null, null);
                }
            }
        }

        #endregion Constructors

        #region Public Properties

        public string NewLicenseKey
        {
            get { return _newLicenseKey; }
            set
            {
                // The guard compares the untrimmed input. For example, " ABC " over a stored "ABC"
                // passes, stores "ABC" and raises a notice. A null value would throw at Trim.
                if (_newLicenseKey != value)
                {
                    _newLicenseKey = value.Trim();	// trim any extraneous whitespace from the key
                    RaisePropertyChanged(() => NewLicenseKey);
                }
            }
        }

        public string CurrentLicenseKey
        {
            get 
            {
                // A null or empty key is shown as the free-edition literal rather than as blank.
                if (!string.IsNullOrEmpty(_license.LicenseKey))
                {
                    return _license.LicenseKey;
                }
                else
                {
                    return Literals.AppRuntimeEditionFreeEdition;
                }
            }
        }

        public string LicenseExpires
        {
            get
            {
                // DateTime.MinValue marks a license with no expiry date, which is shown as not
                // applicable.
                if (_licenseInformation.ProductExpires != DateTime.MinValue)
                {
                    return _licenseInformation.ProductExpires.ToString(Literals.DateFormat);
                }
                else
                {
                    return Literals.NotApplicable;
                }
            }
        }

        public LicenseType LicenseType
        {
            get
            {
                return _licenseInformation.LicenseType;
            }
        }

        public bool LicenseKeyActionsAvailable
        {
            get
            {
                // True only when the license is neither free nor trial.
                return !(_licenseInformation.IsFreeLicense || _licenseInformation.IsTrialLicense);
            }
        }

        #endregion Public Properties

        #region Public Methods

        public void RemoveCurrentLicense()
        {
            if (!string.IsNullOrEmpty(CurrentLicenseKey))
            {
                // The request goes to the service, and then Reload refreshes the application
                // context. This instance's readonly license fields keep their old values.
                ServiceManager.Instance.RemoveCurrentLicense();

                // reload license and global settings
                AppContext.GetCurrent().Reload();
            }
        }

        /// <summary>
        /// Returns true only when a non-empty key was installed and Reload finished without
        /// throwing. An empty key returns false with no message. Any exception from the install or
        /// the reload is shown in a dialog, and the method then returns false.
        /// </summary>
        public bool InstallNewLicense()
        {
            try
            {
                if (!string.IsNullOrEmpty(NewLicenseKey))
                {
                    ServiceManager.Instance.InstallLicense(NewLicenseKey);

                    // reload license and global settings
                    AppContext.GetCurrent().Reload();

                    return true;
                }
            }
            catch (Exception exception)
            {
                var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                dialogService.ShowError(exception, null, null, null);
            }

            return false;
        }

        #endregion Public Methods
    }
}
