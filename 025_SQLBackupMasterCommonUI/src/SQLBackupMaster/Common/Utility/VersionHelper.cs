namespace SQLBackupMaster.Common.Utility
{
    public static class VersionHelper
    {
        /// <summary>
        /// The product's major version, taken from the assembly version as the licence check
        /// takes it (LicenseInfo.MajorVersionLicensed).
        /// </summary>
        public static int GetMajorProductVersion()
        {
            return typeof(VersionHelper).Assembly.GetName().Version.Major;
        }
    }
}
