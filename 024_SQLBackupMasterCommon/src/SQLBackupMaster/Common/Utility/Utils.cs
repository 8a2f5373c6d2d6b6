using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SQLBackupMaster.Common.Utility
{
    public static class Utils
    {
        /// <summary>
        /// True if a process of that name (".exe" may be given) runs in the current user's
        /// session; with excludeCurrentProcess this process does not count.
        /// </summary>
        public static bool IsProcessAlreadyRunningForUser(string processName, bool excludeCurrentProcess)
        {
            var current = Process.GetCurrentProcess();
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName))
                .Any(p => (!excludeCurrentProcess || p.Id != current.Id) && p.SessionId == current.SessionId);
        }

        /// <summary>
        /// True if another process runs under this process's name, for any user.
        /// </summary>
        public static bool IsProcessAlreadyRunning()
        {
            var current = Process.GetCurrentProcess();
            return Process.GetProcessesByName(current.ProcessName).Any(p => p.Id != current.Id);
        }

        /// <summary>
        /// Opens url in the default browser; if that fails, tells the user so and shows the url.
        /// </summary>
        public static void OpenWebLinkOrErrMsg(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("The link could not be opened: " + ex.Message + Environment.NewLine + Environment.NewLine + url,
                    SQLBackupMaster.Data.GlobalStrings.ApplicationName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Collects garbage and, on Windows, hands unused pages of the process back to the system.
        /// </summary>
        public static void TrimWorkingSet()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr) (-1), (IntPtr) (-1));
        }

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);
    }
}
