using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.Common.Native
{
    /// <summary>
    /// Connections to Windows network shares (mpr.dll), for folder destinations that name a
    /// login.
    /// </summary>
    public static class WindowsNetworking
    {
        private const int ResourceTypeDisk = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Connects to the share that holds remotePath with the given login. Returns null on
        /// success, else the system's error text, with its code in result (e.g. 1219 when the
        /// share is already connected with other credentials).
        /// </summary>
        public static string GetConnectionInfo(string remotePath, string username, string password, out int result)
        {
            result = WNetAddConnection2(new NetResource { Type = ResourceTypeDisk, RemoteName = GetShareRoot(remotePath) }, password, username, 0);
            return result == 0 ? null : new Win32Exception(result).Message;
        }

        /// <summary>
        /// Drops the connection to the share that holds remotePath, even while files are open.
        /// </summary>
        public static void DisconnectRemote(string remotePath)
        {
            WNetCancelConnection2(GetShareRoot(remotePath), 0, true);
        }

        /// <summary>
        /// The share a drive name such as "Z:" is mapped to, or null.
        /// </summary>
        internal static string GetConnection(string localName)
        {
            var remoteName = new StringBuilder(1024);
            int length = remoteName.Capacity;
            return WNetGetConnection(localName, remoteName, ref length) == 0 ? remoteName.ToString() : null;
        }

        /// <summary>
        /// \\server\share of a UNC path; for a mapped drive path, the share of its drive.
        /// </summary>
        private static string GetShareRoot(string path)
        {
            if (FileUtils.IsPathUnc(path))
                return PathHelper.UncPrefix + string.Join(@"\", path.Substring(PathHelper.UncPrefix.Length).Split('\\').Take(2));

            return GetConnection(path.Substring(0, 2)) ?? path;
        }
    }
}
