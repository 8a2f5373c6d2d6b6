/*
 * Maps the StringEnum keys of the shared plugin texts to their English wording through one switch
 * in GetString.
 */
namespace SQLBackupMaster.Plugin.Core;

/// <summary>
/// Keys of the texts the plugins share (SharedStrings).
/// </summary>
public enum StringEnum
{
    ConfigurationErrorTitle,
    TestResultsTitle,
    UnknownUser
}

public static class Utils_Core
{
    public static string GetString(StringEnum key)
    {
        switch (key)
        {
            case StringEnum.ConfigurationErrorTitle:
                return "Configuration Error";
            case StringEnum.TestResultsTitle:
                return "Test Results";
            // UnknownUser and any value outside the enum both land here.
            default:
                return "Unknown user";
        }
    }
}
