using System;
using System.Globalization;
using Microsoft.Win32;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Values under HKEY_LOCAL_MACHINE\keyPath, shared by the service and the desktop programs.
    /// </summary>
    public static class WinRegistryMachine
    {
        public static bool KeyExists(string keyPath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                return key != null;
        }

        public static string GetString(string keyPath, string name, string defaultValue = null)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                return key?.GetValue(name) as string ?? defaultValue;
        }

        public static void SetString(string keyPath, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
        }

        /// <summary>
        /// A date stored by SetEncodedDate, or defaultValue when it is missing or unreadable.
        /// </summary>
        public static DateTime GetEncodedDate(string keyPath, string name, DateTime defaultValue = default)
        {
            return long.TryParse(GetString(keyPath, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long binary)
                ? DateTime.FromBinary(binary)
                : defaultValue;
        }

        /// <summary>
        /// Stores the date with its kind as the text of DateTime.ToBinary, the same on every culture.
        /// </summary>
        public static void SetEncodedDate(string keyPath, string name, DateTime value)
        {
            SetString(keyPath, name, value.ToBinary().ToString(CultureInfo.InvariantCulture));
        }

        public static bool TryDeleteValue(string keyPath, string name)
        {
            return LanguageUtils.IgnoreErrors(() =>
            {
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                    key.DeleteValue(name);
                return true;
            }, false);
        }
    }
}
