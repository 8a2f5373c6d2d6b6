namespace SQLBackupMaster.Plugin.BoxDestination
{
    /// <summary>
    /// Messages of the Box destination.
    /// </summary>
    internal static class Strings
    {
        public static string AUTH_AccessTokenNotFound => "No Box access token is stored for this destination. Please authorize the Box account again.";
    }
}
