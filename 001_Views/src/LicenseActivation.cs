using System;
using Microsoft.Extensions.DependencyInjection;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using Views;

/// <summary>
/// Static entry point for installing a licence file; it holds no state of its own, and reads the
/// installed licence from the service's settings each time.
/// </summary>
public sealed class LicenseActivation : ViewModelBase
{
    /// <summary>
    /// The installed licence. A key that Common.Licensing cannot validate counts as none, the Free
    /// edition.
    /// </summary>
    public LicenseInfo CurrentLicense
    {
        get
        {
            try
            {
                return new LicenseInfo(AppHost.GetInstance().GetSettings().License, false, false);
            }
            catch (LicenseException)
            {
                return new LicenseInfo(new License(), false, false);
            }
        }
    }

    public bool IsActiveLicenseProOrFree => CurrentLicense.LicenseType == LicenseType.Professional || CurrentLicense.IsFreeLicense;

    /// <summary>
    /// An edition above Professional is only unlocked by an active Professional licence.
    /// </summary>
    public bool IsProductKeyNotUnlocked(LicenseType licenseType)
    {
        return licenseType > LicenseType.Professional && CurrentLicense.LicenseType != LicenseType.Professional;
    }

    public static void ActivateLicense(string licFile)
    {
        try
        {
            // The licence is installed before the licence info is reloaded, so the reload sees the
            // new file.
            ServiceManager.Instance.InstallLicense(licFile);
            AppHost.GetInstance().LoadLicenseInfo();
        }
        catch (Exception ex)
        {
            // Any failure from either step is shown to the user rather than thrown; if no dialog
            // service is registered, the error is dropped silently.
            ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(ex, null, null);
        }
    }
}
