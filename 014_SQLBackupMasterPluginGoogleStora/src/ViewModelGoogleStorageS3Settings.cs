using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.GoogleStorageS3Destination {
    public class ViewModelGoogleStorageS3Settings : ViewModelS3SettingsCommon {

        public ViewModelGoogleStorageS3Settings(BackupDestination dest) : base (dest) { }

        public override string AccessKeyWatermark => "Your Google API access key";

        public override string SecretKeyWatermark => AccessKeyWatermark;

        public override string BucketWatermark => "The name of the bucket; it should be globally unique";

        public override string ServiceUrlWatermark => GoogleStorageS3Session.DefaultServiceUrl;

        public override string ConfigPreview => "gs://" + this.Bucket + "/";

        protected override bool ValidateBucketName(out string sErrMsg) {
            if (base.ValidateBucketName(out sErrMsg)) {
                // These checks run only after the base rules pass. The 'goog' prefix is tested
                // first, so 'google-db' gets the prefix message while 'my-google-db' gets the
                // 'contain' message.
                if (this.Bucket.StartsWith("goog", System.StringComparison.OrdinalIgnoreCase)) {
                    sErrMsg = "Bucket name cannot start with the \"goog\" prefix.";
                }
                else if (this.Bucket.IndexOf("google", System.StringComparison.OrdinalIgnoreCase) != -1) {
                    sErrMsg = "Bucket name cannot contain \"google\".";
                }
            }

            // Success is judged by the message, not by the base result: a message from either step
            // makes this false.
            return string.IsNullOrEmpty(sErrMsg);
        }
    }
}
