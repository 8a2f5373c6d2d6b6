/*
 * Wraps a BackupDestination for data binding. The constructor looks up the destination's plugin
 * metadata once by its ID. Name, Description and ImagePath fall back to empty strings when no
 * metadata is found. IsEnabled and ConfigPreview write through to the wrapped destination and
 * raise change notifications only when the value actually differs. IsEnabled also notifies its two
 * derived display properties.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Data;
using SQLBackupMaster.Common.DataAccess;
using SQLBackupMaster.Common.Utility;
using System.Windows.Controls;
using Microsoft.Win32;
using GalaSoft.MvvmLight.Messaging;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Plugin.Manager;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.ViewModels
{
    public class BackupDestinationViewModel : ViewModelBase
    {
        #region Fields (2) 

        /// <summary>
        /// May be null when the plugin controller has no metadata for the destination ID; the
        /// string properties check for this.
        /// </summary>
        private readonly IQueryMetadata m_metadata;
        private BackupDestination m_destination;

        #endregion Fields 

        #region Constructors (1) 

        public BackupDestinationViewModel(BackupDestination dest)
        {
            BackupDestination = dest;
            // dest must be non-null, because its ID is read here.
            m_metadata = DestinationPluginController.Instance.GetDestinationMetadata(dest.ID);
        }

        #endregion Constructors 

        #region Properties (9) 

        public BackupDestination BackupDestination
        {
            get { return m_destination; }
            set { m_destination = value; }
        }

        public int DeleteAfterDays
        {
            get { return (int)BackupDestination.TryGetRequiredSetting("DeleteAfterDays"); }
        }

        public string Name
        {
            // Returns the metadata ID rather than a separate display name.
            get { return m_metadata != null ? m_metadata.ID : string.Empty; }
        }

        public string Description
        {
            get { return m_metadata != null ? m_metadata.Description : string.Empty; }
        }

        public string ImagePath
        {
            get { return m_metadata != null ? m_metadata.ImagePath : string.Empty; }
        }

        public string EnabledDisabledString { get { return IsEnabled ? "Enabled" : "Disabled"; } }

        public System.Windows.Media.Brush EnabledDisabledColor
        {
            get
            {
                // Enabled destinations use the dark accent brush, and disabled ones use the dark
                // validation brush.
                return IsEnabled ? SQLBackupMaster.Common.UI.ThemeHelper.Instance.DarkAccentBrush :
                    SQLBackupMaster.Common.UI.ThemeHelper.Instance.DarkValidationBrush;
            }
        }

        public bool IsEnabled
        {
            get { return BackupDestination.IsEnabled; }
            set
            {
                // The equality check prevents redundant notifications when bindings write back the
                // same value.
                if (BackupDestination.IsEnabled != value)
                {
                    BackupDestination.IsEnabled = value;
                    RaisePropertyChanged(() => IsEnabled);
                    // EnabledDisabledString and EnabledDisabledColor are computed from IsEnabled,
                    // so bound views only refresh them when told here.
                    RaisePropertyChanged(() => EnabledDisabledString);
                    RaisePropertyChanged(() => EnabledDisabledColor);
                }
            }
        }

        public string ConfigPreview
        {
            get { return BackupDestination.ConfigPreview; }
            set
            {
                if (BackupDestination.ConfigPreview != value)
                {
                    BackupDestination.ConfigPreview = value;
                    RaisePropertyChanged(() => ConfigPreview);
                }
            }
        }

        #endregion Properties 
    }
}
