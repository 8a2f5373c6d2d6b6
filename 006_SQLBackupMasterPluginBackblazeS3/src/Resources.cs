/*
 * Keeps the Backblaze B2 (S3) screen's texts as read-only properties that return fixed literals.
 */
namespace SQLBackupMaster.Plugin.BackblazeS3Destination
{
    /// <summary>
    /// Texts of the Backblaze B2 (S3) settings screen. Each error text says what the check that
    /// uses it finds.
    /// </summary>
    internal static class Resources
    {
        public static string TextBox_KeyIDWatermark => "Backblaze application key ID";
        public static string TextBox_BucketWatermark => "Name of the Backblaze bucket, e.g. 'my-backups'";
        /// <summary>
        /// The bucket name goes in at {0}, so 'my-backups' gives "Backblaze B2 (S3) bucket
        /// 'my-backups'".
        /// </summary>
        public static string Dest_BackblazeS3_Preview => "Backblaze B2 (S3) bucket '{0}'";
        public static string Error_MissingBucket => "Bucket name is not specified.";
        /// <summary>
        /// The bounds are inclusive: a 5-character name fails, while 6 and 63 characters pass.
        /// </summary>
        public static string Error_InvalidBucketNameLength => "Bucket name must be 6 to 63 characters long.";
        /// <summary>
        /// "xn--" starts an internationalized (punycode) domain label, which a bucket name may not
        /// begin with.
        /// </summary>
        public static string Error_InvalidBucketNamePrefix => "Bucket name cannot start with \"xn--\".";
        public static string Error_InvalidBucketNameStart => "Bucket name must start with a letter or a digit.";
        public static string Error_InvalidBucketNameEnd => "Bucket name must end with a letter or a digit.";
        public static string Error_InvalidBucketNameConsecutiveDots => "Bucket name cannot contain two periods in a row.";
        public static string Error_InvalidBucketNameDotHyphen => "Bucket name cannot contain a period followed by a hyphen.";
        public static string Error_InvalidBucketNameEndingDash => "Bucket name cannot end with a hyphen.";
    }
}
