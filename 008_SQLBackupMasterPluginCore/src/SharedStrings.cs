/*
 * Exposes shared UI strings as properties; each read calls Utils_Core.GetString with its
 * StringEnum key.
 */
namespace SQLBackupMaster.Plugin.Core;

public static class SharedStrings
{
    #region UI

    public static string ConfigurationErrorTitle => Utils_Core.GetString(StringEnum.ConfigurationErrorTitle);
    public static string TestResultsTitle => Utils_Core.GetString(StringEnum.TestResultsTitle);
    public static string UnknownUser => Utils_Core.GetString(StringEnum.UnknownUser);

    #endregion
}
