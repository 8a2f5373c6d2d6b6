using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;

/// <summary>
/// The main program's application state: the service's global settings, fetched once and kept
/// until they are applied or discarded, and the licence type they hold. The current windows call
/// it as AppHost and as LicenseService (an alias in 001).
/// </summary>
public sealed class AppHost
{
    private static readonly AppHost instance = new AppHost();
    private GlobalSettings settings;

    public static AppHost GetInstance() => instance;

    /// <summary>
    /// The global settings; the settings window edits this object in place.
    /// </summary>
    public GlobalSettings GetSettings() => settings ?? (settings = ServiceManager.Instance.GetGlobalSettings());

    public GlobalSettings GetConfiguration() => GetSettings();

    public GlobalSettings GetGlobalSettings() => GetSettings();

    public GlobalSettings GetMainJobSettings() => GetSettings();

    /// <summary>
    /// The installed licence's state (LicenseType), as the settings view model calls it.
    /// </summary>
    public static AppHost GetLicense() => instance;

    /// <summary>
    /// The type of the installed licence. A key that Common.Licensing cannot validate counts as
    /// none, which is the Free edition.
    /// </summary>
    public LicenseType LicenseType
    {
        get
        {
            try
            {
                return new LicenseInfo(GetSettings().License, false, false).LicenseType;
            }
            catch (LicenseException)
            {
                return LicenseType.Free;
            }
        }
    }

    public LicenseType GetLicenseType() => LicenseType;

    /// <summary>
    /// After a licence was installed or removed on the service: the next read fetches the
    /// settings, and the licence they hold, again.
    /// </summary>
    public void LoadLicenseInfo() => DiscardSettings();

    public void NotifySettingsChanged() => DiscardSettings();

    /// <summary>
    /// Saves the edited settings to the service and reads them back.
    /// </summary>
    public void ApplySettings()
    {
        ServiceManager.Instance.SaveGlobalSettings(GetSettings());
        settings = null;
    }

    /// <summary>
    /// Drops unsaved edits; the next read fetches the service's settings again.
    /// </summary>
    public void DiscardSettings()
    {
        settings = null;
    }

    /// <summary>
    /// The names the scheduled report window calls (with SettingsWindow and
    /// DestinationConfigWindow): the instance and its settings.
    /// </summary>
    public static AppHost pl() => GetInstance();

    public GlobalSettings pj() => GetSettings();
}
