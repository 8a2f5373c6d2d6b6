/*
 * View model for the Backblaze settings form, built on the shared S3 settings view model. It
 * supplies Backblaze placeholder text and a preview string, and adds Backblaze-specific bucket
 * name rules to the shared key and URL checks.
 */
using System.Collections.Generic;
using System.Linq;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.BackblazeS3Destination
{
    public class ViewModelBackblazeS3Settings : ViewModelS3SettingsCommon
    {
        public ViewModelBackblazeS3Settings(BackupDestination dest)
            : base(dest)
        {
        }

        public override string AccessKeyWatermark => Resources.TextBox_KeyIDWatermark;
        /// <summary>
        /// The secret-key box shows the same placeholder as the key-ID box.
        /// </summary>
        public override string SecretKeyWatermark => AccessKeyWatermark;
        public override string BucketWatermark => Resources.TextBox_BucketWatermark;
        public override string ServiceUrlWatermark => BackblazeS3Session.DefaultServiceUrl;

        public override string ConfigPreview => string.Format(Resources.Dest_BackblazeS3_Preview, Bucket);

        /// <summary>
        /// All four checks always run so the user sees every problem at once; a failed check with a
        /// null message adds nothing. The result is true only if the list is empty afterwards, so a
        /// list that already holds entries also returns false.
        /// </summary>
        public override bool ValidateInput(List<string> list)
        {
            string sErrMsg;
            if (!ValidateBucketName(out sErrMsg) && sErrMsg != null) list.Add(sErrMsg);
            if (!ValidateAccessKey(out sErrMsg) && sErrMsg != null) list.Add(sErrMsg);
            if (!ValidateSecretKey(out sErrMsg) && sErrMsg != null) list.Add(sErrMsg);
            if (!ValidateServiceURL(out sErrMsg) && sErrMsg != null) list.Add(sErrMsg);

            return list.Count == 0;
        }

        /// <summary>
        /// The rules are checked in order and only the first one broken is reported. For example,
        /// "ab" fails the length rule before any character check, and "my..backups" passes the
        /// length and edge checks and fails the consecutive-dots rule.
        /// </summary>
        protected override bool ValidateBucketName(out string sErrMsg)
        {
            sErrMsg = null;

            // Putting this check first means First() and Last() below are never called on an empty
            // name.
            if (string.IsNullOrWhiteSpace(Bucket))
            {
                sErrMsg = Resources.Error_MissingBucket;
            }
            else if ((Bucket.Length < 6 || Bucket.Length > 63))
            {
                sErrMsg = Resources.Error_InvalidBucketNameLength;
            }
            else if (Bucket.StartsWith("xn--"))
            {
                sErrMsg = Resources.Error_InvalidBucketNamePrefix;
            }
            else if (!char.IsLetterOrDigit(Bucket.First()))
            {
                sErrMsg = Resources.Error_InvalidBucketNameStart;
            }
            else if (!char.IsLetterOrDigit(Bucket.Last()))
            {
                sErrMsg = Resources.Error_InvalidBucketNameEnd;
            }
            else if (Bucket.Contains(".."))
            {
                sErrMsg = Resources.Error_InvalidBucketNameConsecutiveDots;
            }
            else if (Bucket.Contains(".-"))
            {
                sErrMsg = Resources.Error_InvalidBucketNameDotHyphen;
            }
            else if (Bucket.Last() == '-')
            {
                sErrMsg = Resources.Error_InvalidBucketNameEndingDash;
            }

            // A null message means no rule failed.
            return string.IsNullOrEmpty(sErrMsg);
        }
    }
}
