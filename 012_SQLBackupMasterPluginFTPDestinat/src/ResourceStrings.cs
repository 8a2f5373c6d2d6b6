using System;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    /// <summary>
    /// The lookup for the code's hidden strings. They are not decoded here: every lookup throws.
    /// </summary>
    internal static class ResourceStrings
    {
        public static string ch(int id) => throw new NotSupportedException("Hidden string " + id + " is not decoded.");
    }
}
