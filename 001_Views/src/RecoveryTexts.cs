using System.Collections.Generic;

/// <summary>
/// Texts and names of the log, remote files, restore and unzip windows and their view models.
/// </summary>
internal static class AppLang
{
    /// <summary>Follows the application name.</summary>
    public const string UnexpectedError = " encountered an unexpected error";
    public const string BackupFilesRemovedSuccess = "{0} backup file(s) removed.";
}

internal static class Constants
{
    public const string Space = " ";
    public const string CustomDateRange = "Custom";
    public const string NoRowsText = "No log entries in the selected date range.";
    public const string NoSelectionText = "Select an event to see its details.";

    /// <summary>Log sources after the jobs; each is its own ID and name.</summary>
    public const string SystemEventSourceId = "System";
    public const string TestDestinationSourceId = "Destination Test";
}

/// <summary>
/// The view commands the log view model sends its window.
/// </summary>
internal static class MenuCommands
{
    public const string CollapseAll = "CollapseAll";
    public const string ExpandAll = "ExpandAll";
}

internal static class XlfStrings
{
    public const string XAML_WindowUnzip_CancelText = "Cancel";
    public const string XAML_WindowUnzip_CloseText = "Close";
    public const string XAML_WindowUnzip_PasswordRequired = "The archive is protected by a password.";
    public const string XAML_WindowUnzip_Success = "The archive was extracted.";
    public const string XamlUnzip_Error = "Error extracting archive: ";
}

/// <summary>
/// The requests the unzip view model sends its window, named by their texts.
/// </summary>
internal static class Messages
{
    public const string DisplayPwdRequestWindow = XlfStrings.XAML_WindowUnzip_PasswordRequired;
    public const string FinshedExtracting = XlfStrings.XAML_WindowUnzip_Success;
}

internal static class LanguageResources
{
    public const string UnzipWindowCannotCloseWhileExtractingMsg = "The archive is being extracted. Cancel the extraction before closing.";
    public const string UnzipWindowSuccessMessageBoxText = "The archive was extracted. Open the output folder?";
    public const string UnzipWindowSuccessMessageBoxCaption = "Unzip";
    public const string ErrorCanNotOpenThisFileAMsgPrefix = "Cannot open the folder: ";
}

/// <summary>
/// Strings shared by the rows of the log window; the window empties it when it closes.
/// </summary>
internal sealed class StringCache
{
    private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

    public static StringCache Instance { get; } = new StringCache();

    public void Clear()
    {
        lock (strings)
            strings.Clear();
    }
}
