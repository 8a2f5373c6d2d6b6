using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SQLBackupMaster.Common.Utility
{
    public static class PathHelper
    {
        public const string UncPrefix = @"\\";

        private const string LongPathPrefix = @"\\?\";

        /// <summary>
        /// Joins folder and fileName with delimiter; an empty folder gives the bare file name.
        /// </summary>
        public static string CombinePath(string folder, string fileName, char delimiter)
        {
            if (string.IsNullOrEmpty(folder))
                return fileName;

            return folder.TrimEnd(delimiter) + delimiter + fileName.TrimStart(delimiter);
        }

        /// <summary>
        /// True if a file or a folder exists at path, including paths past MAX_PATH.
        /// </summary>
        public static bool GetFileExistsLong(string path)
        {
            string longPath = GetLongPath(path);
            return File.Exists(longPath) || Directory.Exists(longPath);
        }

        /// <summary>
        /// Looks for the path up to tries times, a second apart, for shares that are slow to show
        /// new files.
        /// </summary>
        public static bool GetFileExistsTimedRetry(string path, int tries)
        {
            for (int attempt = 1; ; attempt++)
            {
                if (GetFileExistsLong(path))
                    return true;
                if (attempt >= tries)
                    return false;
                Thread.Sleep(1000);
            }
        }

        public static DateTime GetLastWriteTime(string path)
        {
            return File.GetLastWriteTime(GetLongPath(path));
        }

        /// <summary>
        /// On Windows, the \\?\ form of a full path, which lifts the MAX_PATH limit; elsewhere
        /// the path unchanged.
        /// </summary>
        public static string GetLongPath(string path)
        {
            if (Path.DirectorySeparatorChar != '\\' || string.IsNullOrEmpty(path) || path.StartsWith(LongPathPrefix))
                return path;

            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(UncPrefix)
                ? LongPathPrefix + @"UNC\" + fullPath.Substring(UncPrefix.Length)
                : LongPathPrefix + fullPath;
        }

        /// <summary>
        /// Opens the folder in the desktop's file manager.
        /// </summary>
        public static void OpenFolder(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Shows the Windows properties sheet of path, on the named tab (e.g. "Security") or the
        /// first tab when tab is null.
        /// </summary>
        public static void ShowPathProperties(string path, string tab)
        {
            if (!SHObjectProperties(IntPtr.Zero, ShopFilePath, path, tab))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        private const uint ShopFilePath = 0x2;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SHObjectProperties(IntPtr hwnd, uint shopObjectType, string pszObjectName, string pszPropertyPage);
    }
}
