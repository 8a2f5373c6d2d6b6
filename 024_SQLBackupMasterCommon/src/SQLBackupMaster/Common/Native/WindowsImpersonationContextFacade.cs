using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Common.Native
{
    /// <summary>
    /// Runs the current thread as another Windows account from construction until Dispose. The
    /// constructor logs the account on (advapi32 LogonUser) and throws when the logon fails.
    /// </summary>
    public sealed class WindowsImpersonationContextFacade : IDisposable
    {
        private const int Logon32LogonInteractive = 2;
        private const int Logon32ProviderDefault = 0;

        private readonly IntPtr token;
        private readonly WindowsImpersonationContext context;

        public WindowsImpersonationContextFacade(string domain, string username, string password)
        {
            if (!LogonUser(username, string.IsNullOrEmpty(domain) ? "." : domain, password, Logon32LogonInteractive, Logon32ProviderDefault, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                context = WindowsIdentity.Impersonate(token);
            }
            catch
            {
                CloseHandle(token);
                throw;
            }
        }

        /// <summary>
        /// Impersonates the job's run-as account, or returns null, meaning no impersonation, when
        /// the job names none.
        /// </summary>
        public static WindowsImpersonationContextFacade GetImpersonationContext(BackupJob job)
        {
            var settings = job?.Settings;
            if (settings == null || !settings.UseImpersonation)
                return null;

            return new WindowsImpersonationContextFacade(settings.RunJobDomain, settings.RunJobUser, CryptoHelper.DecryptString(settings.RunJobPassword));
        }

        public void Dispose()
        {
            context.Undo();
            context.Dispose();
            CloseHandle(token);
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
