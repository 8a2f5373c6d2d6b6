using System;
using System.IO;
using System.Threading;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Common.Utility
{
    public static class FileUtils
    {
        /// <summary>
        /// Free bytes available to the current user on the drive that holds path.
        /// </summary>
        public static ulong GetDriveFreeBytes(string path)
        {
            return (ulong) new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }

        /// <summary>
        /// Deletes the file, trying up to tries times with a growing delay while it is locked. A
        /// missing file counts as deleted. On failure errorMessage holds the last error.
        /// </summary>
        public static bool TryDeleteWithDelayedRepeat(string path, out string errorMessage, int tries)
        {
            errorMessage = null;
            try
            {
                DeleteWithDelayedRepeat(path, tries);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// As TryDeleteWithDelayedRepeat, but the last failure is thrown.
        /// </summary>
        public static void DeleteWithDelayedRepeat(string path, int tries)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    DeleteFileLong(path);
                    return;
                }
                catch (Exception) when (attempt < tries)
                {
                    Thread.Sleep(250 * attempt);
                }
            }
        }

        public static void DeleteFileLong(string path)
        {
            File.Delete(PathHelper.GetLongPath(path));
        }

        /// <summary>
        /// True for a network path such as \\server\share\folder.
        /// </summary>
        public static bool IsPathUnc(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(PathHelper.UncPrefix) && !path.StartsWith(@"\\?\");
        }

        /// <summary>
        /// True for a path on a drive letter that Windows maps to a network share.
        /// </summary>
        public static bool IsPathMappedDrive(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
                return false;

            return LanguageUtils.IgnoreErrors(() => new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network, false);
        }

        /// <summary>
        /// The share a mapped drive letter points at, e.g. 'Z' gives \\server\share.
        /// </summary>
        public static string GetUncPathFromMappedDrive(char driveLetter)
        {
            return WindowsNetworking.GetConnection(driveLetter + ":");
        }

        public static string GetFileSizeString(long size)
        {
            return DataFormatHelper.GetFileSizeString(size);
        }
    }
}
