/*
 * Exposes an Azure storage destination's settings to the configuration window. Each property reads
 * and writes a key of the same name in the base class's _backupDestBuffer and trims values on
 * write, and the account key is kept there encrypted with CryptoHelper. SyncSettingsToDestination
 * copies all four settings into another destination, as the window's test does with a copy.
 * ValidateInput reports the three settings that may not be blank.
 */
using System.Collections.Generic;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.AzureStorageDestination
{
    /// <summary>
    /// The settings AzureStorageSession reads, kept under their property names; the account key is
    /// stored encrypted.
    /// </summary>
    public class ViewModelAzureStorageSettings : ViewModelDestSettingsCommon, IValidateInput
    {
        public ViewModelAzureStorageSettings(BackupDestination dest) : base(dest)
        {
        }

        public override string ConfigPreview => $"azure://{AccountName}/{Container}/";

        public string AccountName
        {
            get { return _backupDestBuffer.GetSettingOrDefault(nameof(AccountName), string.Empty); }
            set
            {
                // The untrimmed value is compared with the stored one, so " acct" differs from
                // "acct", is stored as "acct" and still raises the change.
                if (value != AccountName)
                {
                    _backupDestBuffer.Settings[nameof(AccountName)] = value.Trim();
                    OnPropertyChanged(nameof(AccountName));
                }
            }
        }

        public string AccountKey
        {
            // Each read decrypts, so the getter and the comparison in the setter each pay for one
            // decryption.
            get { return CryptoHelper.DecryptString(_backupDestBuffer.GetSettingOrDefault(nameof(AccountKey), string.Empty)); }
            set
            {
                if (value != AccountKey)
                {
                    // Trimmed, then encrypted, so the buffer holds only the encrypted form written
                    // here.
                    _backupDestBuffer.Settings[nameof(AccountKey)] = CryptoHelper.EncryptString(value.Trim());
                    OnPropertyChanged(nameof(AccountKey));
                }
            }
        }

        public string Container
        {
            get { return _backupDestBuffer.GetSettingOrDefault(nameof(Container), string.Empty); }
            set
            {
                if (value != Container)
                {
                    _backupDestBuffer.Settings[nameof(Container)] = value.Trim();
                    OnPropertyChanged(nameof(Container));
                }
            }
        }

        /// <summary>
        /// The blob service address; empty is the account's own in Azure.
        /// </summary>
        public string Endpoint
        {
            get { return _backupDestBuffer.GetSettingOrDefault(nameof(Endpoint), string.Empty); }
            set
            {
                if (value != Endpoint)
                {
                    _backupDestBuffer.Settings[nameof(Endpoint)] = value.Trim();
                    OnPropertyChanged(nameof(Endpoint));
                }
            }
        }

        public override void SyncSettingsToDestination(BackupDestination dest)
        {
            base.SyncSettingsToDestination(dest);
            dest.Settings[nameof(AccountName)] = AccountName;
            // AccountKey decrypts on read, so the key is encrypted again before it goes into the
            // target.
            dest.Settings[nameof(AccountKey)] = CryptoHelper.EncryptString(AccountKey);
            dest.Settings[nameof(Container)] = Container;
            dest.Settings[nameof(Endpoint)] = Endpoint;
        }

        /// <summary>
        /// Appends to the caller's list, so the result is also false when the list already held
        /// entries; Endpoint may stay empty.
        /// </summary>
        public bool ValidateInput(List<string> list)
        {
            if (string.IsNullOrWhiteSpace(AccountName))
                list.Add("Invalid storage account name");
            if (string.IsNullOrWhiteSpace(AccountKey))
                list.Add("Invalid storage account key");
            if (string.IsNullOrWhiteSpace(Container))
                list.Add("Invalid container name");
            return list.Count == 0;
        }
    }
}
