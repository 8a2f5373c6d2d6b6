namespace SQLBackupMaster.Plugin.S3Base
{
    /// <summary>
    /// Setting names that S3SessionBase reads; each is the key that the settings screens write.
    /// </summary>
    public static class StorageSettingName
    {
        public const string Bucket = "Bucket";
        public const string UseServerSideEncryption = "UseServerSideEncryption";
        public const string UseTransferAcceleration = "UseTransferAcceleration";
        /// <summary>
        /// Read as "MD5 streams enabled" (default true).
        /// </summary>
        public const string EnableMD5Streams = "EnableMD5Streams";
    }

    /// <summary>
    /// Setting names of the Backblaze session, as ViewModelS3SettingsCommon writes them.
    /// </summary>
    public static class DestSettingName
    {
        public const string AccessKeyId = "AccessKey";
        public const string SecretKey = "SecretKey";
        public const string ServiceUrl = "ServiceURL";
        public const string ConcurrentRequestCount = "ConcurrentRequests";
    }

    /// <summary>
    /// Setting names of the Google Cloud (S3) session, as ViewModelS3SettingsCommon writes them.
    /// </summary>
    public static class BackupDestinationSettings
    {
        public const string S3_Common_AccessKey = "AccessKey";
        public const string S3_Common_SecretKey = "SecretKey";
        public const string S3_Common_ConcurrentRequests = "ConcurrentRequests";
        public const string S3_Common_ServiceUrl = "ServiceURL";
        /// <summary>
        /// Whether ServiceUrl replaces the default endpoint: the screen's "specify service URL" choice.
        /// </summary>
        public const string S3_Common_SpecifyServiceUrl = "SpecifyServiceURL";
    }
}
