using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// File permissions the restore needs: SQL Server reads the backup file under its own account.
    /// </summary>
    public static class SecurityHelper
    {
        public static void SetFileReadableByEveryone(string path)
        {
            var security = File.GetAccessControl(path);
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Read, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }
    }
}
