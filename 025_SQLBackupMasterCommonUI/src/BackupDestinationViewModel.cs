using SQLBackupMaster.Common;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Manager;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Wraps one backup destination for display; name, description and image come from plugin metadata,
/// while enabled state and config preview read and write the model directly.
/// </summary>
public sealed class BackupDestinationViewModel : ViewModelBase
{
    /// <summary>
    /// QueryMetadata provides access to plugin metadata
    /// </summary>
    private readonly IQueryMetadata query;

    private BackupDestination model;
    /// <summary>
    /// Constructor sets up dependencies
    /// </summary>
    public BackupDestinationViewModel(BackupDestination model)
    {
        BackupDestination = model;
        // The metadata lookup runs once, at construction; if it returns null, Name, Description
        // and ImagePath stay empty for the life of this instance.
        query = DestinationPluginController.Instance.GetDestinationMetadata(model.ID);
    }

    /// <summary>
    /// Data Model
    /// </summary>
    public BackupDestination BackupDestination
    {
        get { return model; }
        set { model = value; }
    }

    /// <summary>
    /// Return the name of the plugin if loaded
    /// </summary>
    public string Name
    {
        get
        {
            // A null query means no metadata for this destination ID, so the bound text shows
            // empty rather than throwing.
            if (query != null)
                return query.ID;
            return string.Empty;
        }
    }
    /// <summary>
    /// Return the description of the plugin if loaded
    /// </summary>
    public string Description
    {
        get
        {
            if (query != null)
                return query.Description;
            return string.Empty;
        }
    }

    /// <summary>
    /// Return path to an image if loaded from plugin
    /// </summary>
    public string ImagePath
    {
        get
        {
            if (query != null)
                return query.ImagePath;
            return string.Empty;
        }
    }

    /// <summary>
    /// String version of boolean is used
    /// </summary>
    public string EnabledDisabledString
    {
        get
        {
            if (!IsEnabled)
                return "Disabled";
            else
                return "Enabled";
        }
    }

    /// <summary>
    /// Bool toggles accent/validation brush for enabled
    /// </summary>
    public Brush EnabledDisabledColor
    {
        get
        {
            // Disabled uses the validation brush and enabled uses the accent brush; each picks the
            // light variant on a dark theme so it contrasts with the background.
            if (!IsEnabled)
            {
                //If current theme is Dark, apply the light theme color
                if (ThemeHelper.Instance.IsDark)
                    return ThemeHelper.Instance.LightValidationBrush;
                return ThemeHelper.Instance.DarkValidationBrush;
            }
            //If current theme is Dark, apply the light theme color
            if (ThemeHelper.Instance.IsDark)
                return ThemeHelper.Instance.LightAccentBrush;
            return ThemeHelper.Instance.DarkAccentBrush;
        }
    }

    /// <summary>
    /// Toggle Enabled status of this destination
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            return BackupDestination.IsEnabled;
        }
        set
        {
            // Only an actual change raises events, and the string and colour are raised too
            // because both are computed from IsEnabled and have no setters of their own.
            if (BackupDestination.IsEnabled != value)
            {
                BackupDestination.IsEnabled = value;
                OnPropertyChanged("IsEnabled");
                OnPropertyChanged("EnabledDisabledString");
                OnPropertyChanged("EnabledDisabledColor");
            }
        }
    }

    /// <summary>
    /// Stored Configuration Preview shown in main window
    /// </summary>
    public string ConfigPreview
    {
        get
        {
            return BackupDestination.ConfigPreview;
        }
        set
        {
            // Notifies only when the text differs, so rebinding the same value causes no refresh.
            if (BackupDestination.ConfigPreview != value)
            {
                BackupDestination.ConfigPreview = value;
                OnPropertyChanged("ConfigPreview");
            }
        }
    }
}
