/// <summary>
/// Message texts of the tray notifier.
/// </summary>
internal static class Resources
{
    /// <summary>Follows the application name when the service tells its clients that it stops.</summary>
    public static string MsgServiceShutdownMessage => " service has stopped. The notifications will close now.";
}
