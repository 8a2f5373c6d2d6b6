/*
 * Backs the settings editor for a folder backup destination. Edits go to the base class's
 * _backupDestBuffer. Each setter trims its input and raises a change notification only when the
 * value differs. SyncSettingsToDestination then copies the buffered values to a real
 * BackupDestination and records the folder in a path history kept in UserSettingsRegistry.
 * ValidateInput checks that a folder was given, and FolderCommand opens the folder or its property
 * pages in the shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.FolderDestination
{
    public class ViewModelFolderSettings : ViewModelDestSettingsCommon, IValidateInput
    {
        private ObservableCollection<string> _pathHistory = new ObservableCollection<string>();

        public ViewModelFolderSettings(BackupDestination dest) : base(dest)
        {
            // Seeds the picker from the saved history. Any error is left to
            // LanguageUtils.IgnoreErrors, and the empty default collection stays.
            LanguageUtils.IgnoreErrors(() =>
                PathHistory = new ObservableCollection<string>(UserSettingsRegistry.FolderDestinationHistory));
        }

        public DelegateCommand FolderCommand
        {
            // Builds a new command on each read, and its parameter picks the action. Nothing
            // happens when the path is empty, when the folder does not exist on this machine, or
            // when the parameter is not one of the three strings.
            get => new DelegateCommand(obj =>
            {
                if (!string.IsNullOrEmpty(RemoteDir) && System.IO.Directory.Exists(RemoteDir))
                {
                    switch (obj as string)
                    {
                        case "open":
                            LanguageUtils.IgnoreErrors(() => PathHelper.OpenFolder(RemoteDir));
                            return;
                        case "properties":
                            LanguageUtils.IgnoreErrors(() => PathHelper.ShowPathProperties(RemoteDir, null));
                            return;
                        case "security":
                            LanguageUtils.IgnoreErrors(() => PathHelper.ShowPathProperties(RemoteDir, "Security"));
                            return;
                    }
                }
            });
        }

        public ObservableCollection<string> PathHistory
        {
            get => _pathHistory;
            set => _pathHistory = value;
        }

        public override string ConfigPreview => "    (Destination folder: " + RemoteDir + ".)\r\n";

        public sealed override string RemoteDir
        {
            get => _backupDestBuffer.GetSettingOrDefault("RemoteDir", string.Empty);
            set
            {
                // Compares the raw value with the stored trimmed one. So typing "D:\Backups " over
                // "D:\Backups" still writes "D:\Backups" and raises a notification.
                if (value != RemoteDir)
                {
                    _backupDestBuffer.Settings["RemoteDir"] = value.Trim();
                    OnPropertyChanged(nameof(RemoteDir));
                }
            }
        }

        public string Username
        {
            get => _backupDestBuffer.GetSettingOrDefault("Username", string.Empty);
            set
            {
                if (value != Username)
                {
                    _backupDestBuffer.Settings["Username"] = value.Trim();
                    OnPropertyChanged(nameof(Username));
                }
            }
        }

        public string Password
        {
            // Stored encrypted and decrypted on each read. The setter compares plain text, then
            // encrypts the trimmed value.
            get => CryptoHelper.DecryptString(_backupDestBuffer.GetSettingOrDefault("Password", string.Empty));
            set
            {
                if (value != Password)
                {
                    _backupDestBuffer.Settings["Password"] = CryptoHelper.EncryptString(value.Trim());
                    OnPropertyChanged(nameof(Password));
                }
            }
        }

        public override void SyncSettingsToDestination(BackupDestination dest)
        {
            base.SyncSettingsToDestination(dest);

            LanguageUtils.IgnoreErrors(() => dest.Settings.Remove("RemoteDir"));

            dest.Settings["RemoteDir"] = RemoteDir.Trim();

            dest.Settings["Username"] = Username.Trim();

            // The decrypted password is encrypted again for the destination, so the buffer's
            // ciphertext is not copied as is.
            dest.Settings["Password"] = CryptoHelper.EncryptString(Password.Trim());

            LanguageUtils.IgnoreErrors(() =>
            {
                // Appends on every sync, even when the path is already listed or empty, then saves
                // the whole list.
                PathHistory.Add(RemoteDir.Trim());

                UserSettingsRegistry.FolderDestinationHistory = PathHistory.ToList();
            });
        }

        public bool ValidateInput(List<string> list)
        {
            // An error is added only when one was produced.
            if (!ValidateInput(out var error) && error != null)
            {
                list.Add(error);
            }

            // Success means the list is empty, so entries added by earlier validators also make
            // this return false.
            return list.Count == 0;
        }

        private bool ValidateInput(out string error)
        {
            error = null;

            // Whitespace-only paths count as missing.
            if (string.IsNullOrWhiteSpace(RemoteDir))
            {
                error = "Destination folder: Folder path is not specified.";
            }

            return string.IsNullOrEmpty(error);
        }
    }
}
