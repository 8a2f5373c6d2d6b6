namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Extensions of the files a backup job writes: the SQL Server backup, and the zip or 7z
    /// (encrypted) archive that holds it.
    /// </summary>
    public static class SbmFileUtil
    {
        public const string BackupFileExtension = ".bak";
        public const string ZipBackupFileExtension = ".zip";
        public const string EncryptedBackupFileFilterExtDot = ".7z";
    }
}
