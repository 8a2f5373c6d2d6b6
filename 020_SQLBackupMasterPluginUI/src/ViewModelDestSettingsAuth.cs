/*
 * View model for destinations that need an account connection. It treats the ProfileName setting
 * in the buffered copy as the sole sign of being connected: a non-blank name means authorized. The
 * two visibility properties and the status text are all derived from that one setting. For that
 * reason the ProfileName setter raises change notifications for every dependent property, not just
 * its own. On commit it writes ProfileName to the destination after the base class has synced the
 * common settings.
 */
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.Manager;
using SWM = System.Windows.Media;
using SQLBackupMaster.Common.Extensions;

namespace SQLBackupMaster.Plugin.UI
{
    public class ViewModelDestSettingsAuth : ViewModelDestSettingsCommon
    {
        public ViewModelDestSettingsAuth(BackupDestination dest) : base(dest) { }

        /// <summary>
        /// Shown only when connected; it is the exact inverse of AuthStatusNotConnectedVisibility.
        /// </summary>
        public Visibility AuthStatusConnectedVisibility
        {
            get
            {
                if (!IsAuthorized)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility AuthStatusNotConnectedVisibility
        {
            get
            {
                if (!IsAuthorized)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public string ProfileName
        {
            get
            {
                // The placeholder default is for display only. With no stored name this returns
                // SharedStrings.UnknownUser, while IsAuthorized still reports false.
                return _backupDestBuffer.GetSettingOrDefault(nameof(ProfileName), SharedStrings.UnknownUser);
            }
            set
            {
                // This compares against the getter's result, placeholder included. Assigning the
                // placeholder while no name is stored therefore changes nothing.
                if (value != ProfileName)
                {
                    _backupDestBuffer.Settings[nameof(ProfileName)] = value;
                    OnPropertyChanged(nameof(ProfileName));
                    OnPropertyChanged(nameof(AuthStatusConnectedVisibility));
                    OnPropertyChanged(nameof(AuthStatusNotConnectedVisibility));
                    OnPropertyChanged(nameof(AuthStatusDescription));
                }
            }
        }

        public bool IsAuthorized
        {
            get
            {
                // Uses an empty default rather than the display placeholder, so a missing or
                // whitespace name counts as not authorized.
                return !string.IsNullOrWhiteSpace(_backupDestBuffer.GetSettingOrDefault(nameof(ProfileName), string.Empty));
            }
        }

        public override string ConfigPreview
        {
            get
            {
                // Joins the description and profile name with "; " and ends with "/". For example,
                // description "Cloud" with name "ops" gives "Cloud; ops; /".
                return GetDescription() + "; " + ProfileName + "; " + "/";
            }
        }

        public string AuthStatusDescription
        {
            get
            {
                if (IsAuthorized)
                {
                    return GlobalStrings.ApplicationName + " is connected to the \"" + GetDescription() + "\" account named \"" + ProfileName + "\".";
                }
                else
                {
                    return GlobalStrings.ApplicationName + " is not connected to the \"" + GetDescription() + "\" account. Click the \"Change Account\" button to connect.";
                }
            }
        }

        public override void SyncSettingsToDestination(BackupDestination dest)
        {
            base.SyncSettingsToDestination(dest);

            // Copies the raw stored name with an empty fallback, not the UnknownUser display
            // default.
            dest.Settings[nameof(ProfileName)] = _backupDestBuffer.GetSettingOrDefault(nameof(ProfileName), string.Empty);
        }
    }
}
