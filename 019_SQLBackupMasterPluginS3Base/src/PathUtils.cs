using System.IO;

namespace SQLBackupMaster.Plugin.S3Base
{
    public static class PathUtils
    {
        /// <summary>
        /// The folder separator of the platform the program runs on, as text.
        /// </summary>
        public static readonly string CurrentPlatformSlash = Path.DirectorySeparatorChar.ToString();
    }
}
