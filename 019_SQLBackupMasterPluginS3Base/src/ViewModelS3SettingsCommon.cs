/*
 * Binds the S3 settings screen to a destination's settings buffer. Each property reads and writes
 * _backupDestBuffer under its own name, the two keys pass through CryptoHelper on the way in and
 * out, and SyncSettingsToDestination copies the values into the real BackupDestination. Setters
 * trim text and raise change notices only when the value differs. ValidateInput gathers one
 * message per failed check, and subclasses can override the watermarks, ForcePathStyle and each
 * check.
 */
using System.Collections.Generic;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.S3Base
{
    /// <summary>
    /// Settings shared by the S3 destinations' screens (UserControlS3Common). Each value is kept
    /// under its property name, which the sessions read; the keys are stored encrypted.
    /// </summary>
    public abstract class ViewModelS3SettingsCommon : ViewModelDestSettingsCommon, IValidateInput
    {
        protected ViewModelS3SettingsCommon(BackupDestination dest) : base(dest)
        {
        }

        public virtual string AccessKeyWatermark => "Access key ID";
        public virtual string SecretKeyWatermark => "Secret access key";
        public virtual string BucketWatermark => "Name of the bucket";
        public virtual string ServiceUrlWatermark => "Service URL";

        /// <summary>
        /// The getter returns plain text decrypted from the buffer; the setter compares against
        /// that plain text, so entering the same key again neither re-encrypts it nor raises a
        /// change.
        /// </summary>
        public string AccessKey
        {
            get => CryptoHelper.DecryptString(_backupDestBuffer.GetSettingOrDefault(nameof(AccessKey), string.Empty));
            set
            {
                if (value != AccessKey)
                {
                    // Trimmed before encryption, so " abc " is stored as the encryption of "abc"
                    // and reads back without the spaces.
                    _backupDestBuffer.Settings[nameof(AccessKey)] = CryptoHelper.EncryptString(value.Trim());
                    OnPropertyChanged(nameof(AccessKey));
                }
            }
        }

        public string SecretKey
        {
            get => CryptoHelper.DecryptString(_backupDestBuffer.GetSettingOrDefault(nameof(SecretKey), string.Empty));
            set
            {
                if (value != SecretKey)
                {
                    _backupDestBuffer.Settings[nameof(SecretKey)] = CryptoHelper.EncryptString(value.Trim());
                    OnPropertyChanged(nameof(SecretKey));
                }
            }
        }

        public string Bucket
        {
            get => _backupDestBuffer.GetSettingOrDefault(nameof(Bucket), string.Empty);
            set
            {
                if (value != Bucket)
                {
                    _backupDestBuffer.Settings[nameof(Bucket)] = value.Trim();
                    OnPropertyChanged(nameof(Bucket));
                    // ConfigPreview is raised as well, so a view bound to it re-reads after the
                    // bucket changes.
                    OnPropertyChanged(nameof(ConfigPreview));
                }
            }
        }

        /// <summary>
        /// Off by default; while it is off, ValidateServiceURL does not look at ServiceURL.
        /// </summary>
        public bool SpecifyServiceURL
        {
            get => _backupDestBuffer.GetSettingOrDefault(nameof(SpecifyServiceURL), false);
            set
            {
                if (value != SpecifyServiceURL)
                {
                    _backupDestBuffer.Settings[nameof(SpecifyServiceURL)] = value;
                    OnPropertyChanged(nameof(SpecifyServiceURL));
                }
            }
        }

        public string ServiceURL
        {
            get => _backupDestBuffer.GetSettingOrDefault(nameof(ServiceURL), string.Empty);
            set
            {
                if (value != ServiceURL)
                {
                    _backupDestBuffer.Settings[nameof(ServiceURL)] = value.Trim();
                    OnPropertyChanged(nameof(ServiceURL));
                }
            }
        }

        public virtual bool ForcePathStyle
        {
            get => _backupDestBuffer.GetSettingOrDefault(nameof(ForcePathStyle), false);
            set
            {
                if (value != ForcePathStyle)
                {
                    _backupDestBuffer.Settings[nameof(ForcePathStyle)] = value;
                    OnPropertyChanged(nameof(ForcePathStyle));
                }
            }
        }

        public override void SyncSettingsToDestination(BackupDestination dest)
        {
            base.SyncSettingsToDestination(dest);
            // The properties yield decrypted text, so the keys are encrypted again before they go
            // to the destination; the other values are copied as they are.
            dest.Settings[nameof(AccessKey)] = CryptoHelper.EncryptString(AccessKey);
            dest.Settings[nameof(SecretKey)] = CryptoHelper.EncryptString(SecretKey);
            dest.Settings[nameof(Bucket)] = Bucket;
            dest.Settings[nameof(SpecifyServiceURL)] = SpecifyServiceURL;
            dest.Settings[nameof(ServiceURL)] = ServiceURL;
            dest.Settings[nameof(ForcePathStyle)] = ForcePathStyle;
        }

        /// <summary>
        /// Runs every check and adds each message to the list; true when none failed.
        /// </summary>
        public virtual bool ValidateInput(List<string> list)
        {
            // Every check runs even after one fails, so all messages can be shown at once.
            if (!ValidateBucketName(out var sErrMsg)) list.Add(sErrMsg);
            if (!ValidateAccessKey(out sErrMsg)) list.Add(sErrMsg);
            if (!ValidateSecretKey(out sErrMsg)) list.Add(sErrMsg);
            if (!ValidateServiceURL(out sErrMsg)) list.Add(sErrMsg);
            // The result reflects the whole list, so messages already in it on entry also give
            // false.
            return list.Count == 0;
        }

        protected virtual bool ValidateBucketName(out string sErrMsg)
        {
            // A blank or whitespace-only name reports missing; otherwise a 2-character name such
            // as "ab", or a 64-character one, gets the length message, while 3 to 63 characters
            // pass.
            sErrMsg = string.IsNullOrWhiteSpace(Bucket) ? "Bucket name is not specified."
                : Bucket.Length < 3 || Bucket.Length > 63 ? "Bucket name must be 3 to 63 characters long." : null;
            return sErrMsg == null;
        }

        protected virtual bool ValidateAccessKey(out string sErrMsg)
        {
            sErrMsg = string.IsNullOrWhiteSpace(AccessKey) ? "Access key is not specified." : null;
            return sErrMsg == null;
        }

        protected virtual bool ValidateSecretKey(out string sErrMsg)
        {
            sErrMsg = string.IsNullOrWhiteSpace(SecretKey) ? "Secret key is not specified." : null;
            return sErrMsg == null;
        }

        protected virtual bool ValidateServiceURL(out string sErrMsg)
        {
            // With the choice off, an empty ServiceURL passes; with it on, "" or "   " fails.
            sErrMsg = SpecifyServiceURL && string.IsNullOrWhiteSpace(ServiceURL) ? "Service URL is not specified." : null;
            return sErrMsg == null;
        }
    }
}
