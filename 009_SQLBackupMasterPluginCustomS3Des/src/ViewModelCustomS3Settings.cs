/*
 * Adapts the shared S3 settings view model to custom endpoints, where a service URL is always
 * required. It stores path style and signature version as booleans in the edit buffer and exposes
 * inverted properties for the opposite choices. The signature flag is also written back when
 * settings are synced to a destination.
 */
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.CustomS3Destination
{
    public class ViewModelCustomS3Settings : ViewModelS3SettingsCommon
    {
        public ViewModelCustomS3Settings(BackupDestination dest)
            : base(dest)
        {
            // Custom endpoints have no fixed region URL, so the service URL field is always
            // enabled.
            SpecifyServiceURL = true;
        }


        public override string AccessKeyWatermark => "Access key for your S3-compatible service";
        public override string SecretKeyWatermark => AccessKeyWatermark;
        public override string BucketWatermark => "Name of the bucket to store files, e.g. 'pri-bucket'";

        /// <summary>
        /// Shows only Bucket; the folder text is fixed wording.
        /// </summary>
        public override string ConfigPreview =>
            $"S3 Backup will be saved in bucket '{Bucket}', folder ServerName/JobName/ Modify options on 'Advanced' tab";

        public override string ServiceUrlWatermark => "URL for the custom destination";

        /// <summary>
        /// Inverts ForcePathStyle; its setter raises its own change notice even when the value
        /// stays the same.
        /// </summary>
        public bool ForceVirtualHostStyle
        {
            get => !ForcePathStyle;
            set
            {
                ForcePathStyle = !value;
                OnPropertyChanged("ForceVirtualHostStyle");
            }
        }

        public override bool ForcePathStyle
        {
            get => _backupDestBuffer.GetSettingOrDefault("ForcePathStyle", true);
            set
            {
                // Guards against repeated notices; the getter falls back to true when the key is
                // missing from the buffer.
                if (value != ForcePathStyle)
                {
                    _backupDestBuffer.Settings["ForcePathStyle"] = value;
                    OnPropertyChanged("ForcePathStyle");
                }
            }
        }

        public bool IsSignatureVersion2
        {
            get => _backupDestBuffer.GetSettingOrDefault("IsSignatureVersion2", true);
            set
            {
                if (value != IsSignatureVersion2)
                {
                    _backupDestBuffer.Settings["IsSignatureVersion2"] = value;
                    OnPropertyChanged("IsSignatureVersion2");
                }
            }
        }

        /// <summary>
        /// The inner setter notifies IsSignatureVersion2 only on an actual change, while this
        /// notice is always raised.
        /// </summary>
        public bool IsSignatureVersion4
        {
            get => !IsSignatureVersion2;
            set
            {
                IsSignatureVersion2 = !value;
                OnPropertyChanged("IsSignatureVersion4");
            }
        }

        public override void SyncSettingsToDestination(BackupDestination dest)
        {
            base.SyncSettingsToDestination(dest);
            // The session reads this key and defaults to true, meaning signature "s3", when it is
            // absent.
            dest.Settings["IsSignatureVersion2"] = IsSignatureVersion2;
        }
    }
}
