/*
 * Maps each property to a registry value named after it, through typed helpers: booleans as DWORD
 * 0 or 1, strings as text, dates as round-trip text and lists as multi-strings. Every access opens
 * and closes the key, and nothing is cached. Reads go through GetValue, which wraps the lookup in
 * LanguageUtils.IgnoreErrors with null as fallback. Writes create the key when it is absent and
 * let failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// The desktop program's per-user settings, kept under HKEY_CURRENT_USER\Software\{company}\{application}.
    /// A missing or unreadable value reads as its default.
    /// </summary>
    public static class UserSettingsRegistry
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; GlobalStrings.CompanyAppPath supplies the rest of the
        /// path.
        /// </summary>
        private static readonly string KeyPath = @"Software\" + GlobalStrings.CompanyAppPath;

        /// <summary>
        /// Unset, these three read true (GetBool's default); only a saved 0 makes them false.
        /// </summary>
        public static bool MainViewShowCloseNotice { get => GetBool(nameof(MainViewShowCloseNotice)); set => SetBool(nameof(MainViewShowCloseNotice), value); }
        public static bool MainViewShowMajorVersionLicense { get => GetBool(nameof(MainViewShowMajorVersionLicense)); set => SetBool(nameof(MainViewShowMajorVersionLicense), value); }
        public static bool SQLConnectViewShowRemoteWarning { get => GetBool(nameof(SQLConnectViewShowRemoteWarning)); set => SetBool(nameof(SQLConnectViewShowRemoteWarning), value); }
        /// <summary>
        /// Unlike the others, reads false when unset.
        /// </summary>
        public static bool RecoveryExplorerIncludeUnowned { get => GetBool(nameof(RecoveryExplorerIncludeUnowned), false); set => SetBool(nameof(RecoveryExplorerIncludeUnowned), value); }

        /// <summary>
        /// A null is saved as an empty string, so it reads back as "" rather than null.
        /// </summary>
        public static string MainViewJobSortString { get => GetString(nameof(MainViewJobSortString)); set => SetValue(nameof(MainViewJobSortString), value ?? string.Empty, RegistryValueKind.String); }
        /// <summary>
        /// The log window's date range; "Last 7 Days", one the window offers, when none was saved.
        /// </summary>
        public static string LogViewSelectedDateRange { get => GetString(nameof(LogViewSelectedDateRange), "Last 7 Days"); set => SetValue(nameof(LogViewSelectedDateRange), value ?? string.Empty, RegistryValueKind.String); }
        public static string UnzipViewLastInputPath { get => GetString(nameof(UnzipViewLastInputPath)); set => SetValue(nameof(UnzipViewLastInputPath), value ?? string.Empty, RegistryValueKind.String); }
        public static string UnzipViewLastOutputPath { get => GetString(nameof(UnzipViewLastOutputPath)); set => SetValue(nameof(UnzipViewLastOutputPath), value ?? string.Empty, RegistryValueKind.String); }

        /// <summary>
        /// DateTime.MinValue when no date was saved.
        /// </summary>
        public static DateTime LogViewStartDate { get => GetDate(nameof(LogViewStartDate)); set => SetDate(nameof(LogViewStartDate), value); }
        public static DateTime LogViewEndDate { get => GetDate(nameof(LogViewEndDate)); set => SetDate(nameof(LogViewEndDate), value); }

        /// <summary>
        /// Each read builds a new list; changing it saves nothing until it is assigned back, which
        /// rewrites the whole value.
        /// </summary>
        public static List<string> TempFolderHistory { get => GetList(nameof(TempFolderHistory)); set => SetList(nameof(TempFolderHistory), value); }
        public static List<string> UnzipInputHistory { get => GetList(nameof(UnzipInputHistory)); set => SetList(nameof(UnzipInputHistory), value); }
        public static List<string> UnzipOutputHistory { get => GetList(nameof(UnzipOutputHistory)); set => SetList(nameof(UnzipOutputHistory), value); }
        public static List<string> FolderDestinationHistory { get => GetList(nameof(FolderDestinationHistory)); set => SetList(nameof(FolderDestinationHistory), value); }

        private static object GetValue(string name)
        {
            return LanguageUtils.IgnoreErrors(() =>
            {
                // OpenSubKey gives null when the key does not exist yet, which ?. turns into a
                // null value.
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                    return key?.GetValue(name);
            }, null);
        }

        private static void SetValue(string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key writable, creating it on the first save.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(name, value, kind);
        }

        private static bool GetBool(string name, bool defaultValue = true)
        {
            // A DWORD comes back boxed as int; any other kind, such as a string "1", falls back to
            // the default.
            return GetValue(name) is int value ? value != 0 : defaultValue;
        }

        private static void SetBool(string name, bool value)
        {
            SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }

        private static string GetString(string name, string defaultValue = "")
        {
            // A value of another kind, such as a DWORD, also yields the default.
            return GetValue(name) as string ?? defaultValue;
        }

        private static DateTime GetDate(string name)
        {
            // RoundtripKind keeps the Kind written by SetDate's "o" format, so a UTC date reads
            // back as UTC; text that does not parse gives DateTime.MinValue.
            return DateTime.TryParse(GetString(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value) ? value : DateTime.MinValue;
        }

        private static void SetDate(string name, DateTime value)
        {
            SetValue(name, value.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }

        private static List<string> GetList(string name)
        {
            // A value stored as a single string is not a string[], so it reads as an empty list.
            return (GetValue(name) as string[] ?? new string[0]).ToList();
        }

        private static void SetList(string name, List<string> value)
        {
            // A null list is saved as an empty multi-string.
            SetValue(name, (value ?? new List<string>()).ToArray(), RegistryValueKind.MultiString);
        }
    }
}
