using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.Manager;
using SWM = System.Windows.Media;

namespace SQLBackupMaster.Plugin.UI
{
    /// <summary>
    /// Abstract base for destination settings editors. The constructor keeps a reference to the
    /// destination and deep-copies it into a buffer, plus a separate copy of its backup type list.
    /// Every property setter edits only these copies. Nothing reaches the original until
    /// CommitChanges calls the virtual SyncSettingsToDestination on it. Subclasses override that
    /// method, call the base first, then write their own settings. The description used in titles
    /// and message boxes comes from plugin metadata looked up by the buffer's ID.
    /// </summary>
    public abstract class ViewModelDestSettingsCommon : ViewModelBase
    {
        /// <summary>
        /// In the shown code this is touched only by CommitChanges.
        /// </summary>
        private readonly BackupDestination _backupDest;
        /// <summary>
        /// Protected so subclasses read and write their own keyed settings on the copy, keeping
        /// edits uncommitted.
        /// </summary>
        protected readonly BackupDestination _backupDestBuffer;

        private readonly List<DatabaseBackupType> _backupTypes;

        protected ViewModelDestSettingsCommon(BackupDestination dest)
        {
            _backupDest = dest;
            _backupDestBuffer = dest.DeepCopy();

            // Like the other settings this list is a copy, so backup type changes reach the
            // original only on commit.
            _backupTypes = new List<DatabaseBackupType>(dest.BackupTypes);
        }

        public string WindowTitle
        {
            get
            {
                // With no metadata for the ID this yields just " - ".
                return GetDescription() + " - ";
            }
        }

        /// <summary>
        /// Computed by each subclass from the buffered state and stored on the destination at
        /// commit.
        /// </summary>
        public abstract string ConfigPreview { get; }

        private List<DatabaseBackupType> GetBackupTypes()
        {
            return _backupTypes;
        }

        /// <summary>
        /// Checking adds Full only if it is absent, so no duplicates appear. Unchecking is refused
        /// when Full is the only type. For example, with list {Full}, setting false leaves the
        /// count at 1 and the getter still returns true.
        /// </summary>
        public bool EnableBackupTypeFull
        {
            get
            {
                return GetBackupTypes().Contains(DatabaseBackupType.Full);
            }
            set
            {
                if (value)
                {
                    if (!GetBackupTypes().Contains(DatabaseBackupType.Full))
                    {
                        GetBackupTypes().Add(DatabaseBackupType.Full);
                    }
                }
                else
                {
                    if (GetBackupTypes().Contains(DatabaseBackupType.Full) && GetBackupTypes().Count > 1)
                    {// make sure not to leave with no selection
                        GetBackupTypes().Remove(DatabaseBackupType.Full);
                    }
                }

                // Raised even when the change was refused, so a bound checkbox that was just
                // unchecked refreshes back to checked.
                OnPropertyChanged(nameof(EnableBackupTypeFull));
            }
        }

        /// <summary>
        /// Same add and remove rules as EnableBackupTypeFull, applied to Diff.
        /// </summary>
        public bool EnableBackupTypeDiff
        {
            get
            {
                return GetBackupTypes().Contains(DatabaseBackupType.Diff);
            }
            set
            {
                if (value)
                {
                    if (!GetBackupTypes().Contains(DatabaseBackupType.Diff))
                    {
                        GetBackupTypes().Add(DatabaseBackupType.Diff);
                    }
                }
                else
                {
                    if (GetBackupTypes().Contains(DatabaseBackupType.Diff) && GetBackupTypes().Count > 1)
                    {
                        GetBackupTypes().Remove(DatabaseBackupType.Diff);
                    }
                }

                OnPropertyChanged(nameof(EnableBackupTypeDiff));
            }
        }

        /// <summary>
        /// Same rules for Log: never duplicated, and never removed while it is the last remaining
        /// type.
        /// </summary>
        public bool EnableBackupTypeLog
        {
            get
            {
                return GetBackupTypes().Contains(DatabaseBackupType.Log);
            }
            set
            {
                if (value)
                {
                    if (!GetBackupTypes().Contains(DatabaseBackupType.Log))
                    {
                        GetBackupTypes().Add(DatabaseBackupType.Log);
                    }
                }
                else
                {
                    if(GetBackupTypes().Contains(DatabaseBackupType.Log) && GetBackupTypes().Count > 1)
                    {
                        GetBackupTypes().Remove(DatabaseBackupType.Log);
                    }
                }

                OnPropertyChanged(nameof(EnableBackupTypeLog));
            }
        }

        /// <summary>
        /// Virtual so subclasses can change how the directory is read or stored. The buffer keeps
        /// the text untrimmed; trimming happens only when syncing.
        /// </summary>
        public virtual string RemoteDir
        {
            get
            {
                return _backupDestBuffer.GetSettingOrDefault(nameof(RemoteDir), string.Empty);
            }
            set
            {
                if (value != RemoteDir)
                {
                    _backupDestBuffer.Settings[nameof(RemoteDir)] = value;
                    OnPropertyChanged(nameof(RemoteDir));
                }
            }
        }

        public TimeSpan DeleteAfter
        {
            get
            {
                return _backupDestBuffer.DeleteAfter;
            }
            set
            {
                if (value != DeleteAfter)
                {
                    _backupDestBuffer.DeleteAfter = value;
                    OnPropertyChanged(nameof(DeleteAfter));
                }
            }
        }

        public bool IsEmergencyDestination
        {
            get
            {
                return _backupDestBuffer.IsEmergencyDestination;
            }
            set
            {
                if (value != IsEmergencyDestination)
                {
                    _backupDestBuffer.IsEmergencyDestination = value;
                    OnPropertyChanged(nameof(IsEmergencyDestination));
                }
            }
        }

        /// <summary>
        /// The path that writes edits back to the original destination; before it runs, the
        /// original is untouched.
        /// </summary>
        public void CommitChanges()
        {
            SyncSettingsToDestination(_backupDest);
        }

        public virtual void SyncSettingsToDestination(BackupDestination dest)
        {
            // The subclass's ConfigPreview is read here, so it reflects the buffered edits.
            dest.ConfigPreview = ConfigPreview;
            // Leading and trailing spaces are removed only at sync time. For example, " /backups "
            // is stored as "/backups".
            dest.Settings[nameof(RemoteDir)] = RemoteDir.Trim();
            dest.DeleteAfter = DeleteAfter;
            dest.IsEmergencyDestination = IsEmergencyDestination;
            // Assigns the view model's working list as the destination's backup types.
            dest.BackupTypes = GetBackupTypes();
        }

        private IQueryMetadata GetMetadata()
        {
            // Looked up on every call, using the ID carried over into the buffer.
            return DestinationPluginController.Instance.GetDestinationMetadata(_backupDestBuffer.ID);
        }

        public string GetDescription()
        {
            var metadata = GetMetadata();
            // Missing metadata gives an empty description, so titles and messages still build
            // without it.
            if(metadata == null)
            {
                return string.Empty;
            }

            return metadata.Description;
        }

        public void ShowAuthorizationErrorMessageBox(Window window, Exception ex)
        {
            // Blank lines separate the lead-in sentence from the exception text produced by
            // GetFullMessage.
            MessageBox.Show(window, 
                "An error occurred while attempting to authorize your " + GetDescription() + " account: " + "\r\n\r\n" + ex.GetFullMessage(),
                "Authorization Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowTestSucceededMessageBox(Window window)
        {
            MessageBox.Show(window, GetDescription() + " directory is configured correctly.", SharedStrings.TestResultsTitle, MessageBoxButton.OK);
        }

        public void ShowTestFailedMessageBox(Window window, Exception ex)
        {
            MessageBox.Show(window, GetDescription() + " is not configured correctly" + ":\n\n" + ex.GetFullMessage(), SharedStrings.TestResultsTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowUnauthorizedMessageBox(Window window)
        {
            // Shown when testing is attempted without a connected account, pointing the user to
            // the Change Account button.
            MessageBox.Show(window, GlobalStrings.ApplicationName + " is not connected to the " + GetDescription() + " account. Please click the \"Change Account\" button to connect to an account before testing the destination.", SharedStrings.ConfigurationErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
