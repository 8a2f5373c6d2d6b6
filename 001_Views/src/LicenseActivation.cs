using System;
using Microsoft.Extensions.DependencyInjection;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.ServiceClient;
using Views;

/// <summary>
/// Static entry point for installing a licence file; it holds no state of its own.
/// </summary>
public sealed class LicenseActivation : ViewModelBase
{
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
