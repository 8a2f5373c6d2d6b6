/*
 * Formats byte counts as text in two ways. FormatByteSize has the Windows Shlwapi
 * StrFormatByteSize function fill a 32-character buffer, while BytesToString, also reached through
 * GetFileSizeString, computes a 1024-based unit in managed code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace SQLBackupMaster.Data.Utility
{
    public class DataFormatHelper
    {
        private static readonly string[] Suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        private static extern long StrFormatByteSize(long fileSize, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferSize);

        public static string FormatByteSize(long size)
        {
            var sb = new StringBuilder(32);
            StrFormatByteSize(size, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string GetFileSizeString(long size)
        {
            return BytesToString(size);
        }

        /// <summary>
        /// Zero is handled first because the logarithm of 0 is negative infinity. Otherwise the
        /// unit index is the floor of log base 1024 of the magnitude, and the value is rounded to
        /// one decimal: 1536 gives index 1 and 1.5KB, and -2048 gives -2KB. Rounding can reach
        /// 1024, as 1048575 gives 1024KB, and long.MinValue makes Math.Abs throw OverflowException.
        /// </summary>
        public static string BytesToString(long byteCount)
        {
            if (byteCount == 0)
            {
                return "0" + Suffix[0];
            }

            
            long bytes = Math.Abs(byteCount);
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            // The number is formatted with the current culture, so the decimal separator follows
            // system settings.
            return string.Format("{0}", Math.Sign(byteCount) * num) + Suffix[place];
        }
    }
}
