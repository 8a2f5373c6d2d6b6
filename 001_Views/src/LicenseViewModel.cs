/*
 * Presents a license for display and editing: the constructor derives a LicenseInfo from the given
 * License, the read-only properties format its key, expiry and type, and RemoveLicense and
 * ApplyLicenseKey send changes to the service and then tell the application that settings changed.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;

public sealed class LicenseViewModel : ViewModelBase
{
    private readonly License mLicense;
    private readonly LicenseInfo mLicenseInfo;

    private string mNewLicenseKey = string.Empty;

    public LicenseViewModel(License license, bool safeMode = false)
    {
        mLicense = license;
        try
        {
            mLicenseInfo = new LicenseInfo(mLicense, true, true);
        }
        catch (LicenseException e)
        {
            // On a LicenseException only the info is built from a new empty License; mLicense
            // keeps the given one, so CurrentLicenseKey still shows its key. safeMode only
            // suppresses the error dialog.
            mLicenseInfo = new LicenseInfo(new License(), true, true);  // last resort
            if (!safeMode)
            {
                var message = $"{e.GetFullMessage()}, try to fix it first using License Key tab.";
                Views.ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(message, null, null);
            }
        }
    }


    public string NewLicenseKey
    {
        get { return mNewLicenseKey; }
        set
        {
            // The check compares the untrimmed value, so setting " ABC " while "ABC" is stored
            // passes, stores "ABC" again and raises the change.
            if (mNewLicenseKey != value)
            {
                mNewLicenseKey = value.Trim();
                OnPropertyChanged("NewLicenseKey");
            }
        }
    }

    public string CurrentLicenseKey
    {
        get
        {
            return !string.IsNullOrEmpty(mLicense.LicenseKey)
                ? mLicense.LicenseKey
                : "Unlicensed";
        }
    }

    public string LicenseExpires
    {
        // DateTime.MinValue means no expiry and shows as "None"; other dates use the culture's
        // long date pattern "D".
        get { return mLicenseInfo.ProductExpires != DateTime.MinValue ? 
            mLicenseInfo.ProductExpires.ToString("D") : 
            "None"; 
        }
    }

    public LicenseType LicenseType => mLicenseInfo.LicenseType;

    public bool LicenseKeyActionsAvailable
    {
        get
        {
            // Key actions are offered only for licenses that are neither free nor trial.
            return !mLicenseInfo.IsFreeLicense && !mLicenseInfo.IsTrialLicense;
        }
    }

    public void RemoveLicense()
    {
        if (!string.IsNullOrEmpty(CurrentLicenseKey))
        {
            // The license is removed through the service before the settings-change notice is
            // raised.
            ServiceManager.Instance.RemoveCurrentLicense();
            AppHost.GetInstance().NotifySettingsChanged();
        }
    }

    public bool ApplyLicenseKey()
    {
        try
        {
            // Returns true only when a non-empty key installs without exception; an exception is
            // shown in an error dialog when a dialog service is registered, and false is returned.
            if (!string.IsNullOrEmpty(NewLicenseKey))
            {
                // Actually install the license
                ServiceManager.Instance.InstallLicense(NewLicenseKey);
                AppHost.GetInstance().NotifySettingsChanged();
                return true;
            }
        }
        catch (Exception ex)
        {
            Views.ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(ex, null, null);
        }

        return false;
    }
}
