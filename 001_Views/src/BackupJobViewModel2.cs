/*
 * Exposes one backup job's settings object to a WPF settings window as bindable properties. Each
 * property reads and writes straight through to the wrapped BackupJobSettings and raises
 * PropertyChanged, sometimes for dependent names as well. Validation runs through the
 * IDataErrorInfo indexer, which combines the small check methods near the end with flags such as
 * NotifyViaEmail and UseImpersonation, so the setters of those flags also notify the fields whose
 * errors depend on them. Export and import move the whole settings object to and from an XML file
 * with DataContractSerializer, and import copies the values it reads into the same instance this
 * view model already wraps. Two lists stay outside the settings object until SaveWebhookSelection
 * runs: the webhook checkbox rows built from global settings in the constructor, and the
 * temp-folder history loaded from and written back to UserSettingsRegistry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using DelegateCommand = Telerik.Windows.Controls.DelegateCommand;


/// <summary>
/// Implements IDataErrorInfo so bindings with error validation query the indexer by property name.
/// The class keeps no error state of its own, so each lookup recomputes its answer from the current
/// settings.
/// </summary>
public sealed class BackupJobViewModel2 : ViewModelBase, IDataErrorInfo
{
    /// <summary>
    /// Almost every member dereferences this field without a null check, so the constructor must
    /// receive a non-null settings object.
    /// </summary>
    private BackupJobSettings _backupJobSettings;
    /// <summary>
    /// Wraps the given settings object directly, so every property setter below writes straight
    /// into it. Import overwrites its values.
    /// </summary>
    public BackupJobViewModel2(BackupJobSettings backupJobSettings)
    {
        // Stored before anything else because every property getter goes through this reference.
        // The commands below only capture methods and touch the settings when they are invoked.
        BackupJobSettings = backupJobSettings;

        // Both commands wrap instance methods and ignore their command parameter.
        _exportJobSettingsCommand = new DelegateCommand(_ => ExportSettings());
        _importJobSettingsCommand = new DelegateCommand(_ => ImportSettings());

        // Replaces the empty history collection with the saved entries. If the load does not
        // complete, the empty collection created with the field stays in place.
        LanguageUtils.IgnoreErrors(LoadTempFolderHistory);

        // Uses the parameter, which is the same object just stored, to mark which global webhooks
        // this job already notifies.
        BindWebhookValues(backupJobSettings);
    }

    /// <summary>
    /// Builds one row per webhook in global settings, sorted by Name. The list is not cleared
    /// first, so a second call would append a second set of rows.
    /// </summary>
    private void BindWebhookValues(BackupJobSettings backupJobSettings)
    {
        foreach (var w in AppHost.GetInstance().GetGlobalSettings().Webhooks.OrderBy(w => w.Name))
        {
            // A row is checked when the job's NotifyWebhookIds contains that webhook's Id. Ids in
            // the job with no matching global webhook get no row, so SaveWebhookSelection later
            // drops them. A null name becomes an empty string, and the URL travels in Tag.
            NotifyWebhooks.Add(new CheckedString()
            {
                IsChecked = backupJobSettings.NotifyWebhookIds.Contains(w.Id),
                Value = w.Id,
                Name = w.Name ?? string.Empty,
                Tag = w.Url
            });
        }
    }

    /// <summary>
    /// The setter swaps the reference without raising PropertyChanged and without rebuilding
    /// NotifyWebhooks, so bindings keep showing values until something notifies them.
    /// </summary>
    public BackupJobSettings BackupJobSettings
    {
        get { return _backupJobSettings; }
        set { _backupJobSettings = value; }
    }

    /// <summary>
    /// Feeds a combo box with every CompressionMethod member, in the order Enum.GetValues returns
    /// them (by underlying value). A new enum member appears here without any change to this class.
    /// </summary>
    public IEnumerable<CompressionMethod> CompressionTypeValues
    {
        get { return Enum.GetValues(typeof(CompressionMethod)).Cast<CompressionMethod>(); }
    }

    /// <summary>
    /// Same pattern for the chain validation choices.
    /// </summary>
    public IEnumerable<BackupChainValidationType> BackupChainValidationTypes
    {
        get { return Enum.GetValues(typeof(BackupChainValidationType)).Cast<BackupChainValidationType>(); }
    }


    /// <summary>
    /// Same pattern for zip levels.
    /// </summary>
    public IEnumerable<ZipCompressionLevel> ZipCompressionLevelValues
    {
        get { return Enum.GetValues(typeof(ZipCompressionLevel)).Cast<ZipCompressionLevel>(); }
    }

    /// <summary>
    /// Compares the enum numerically, so any LicenseType whose underlying value is at least
    /// Professional's passes. It is evaluated on every read and raises no notification.
    /// </summary>
    public bool IsLicenseProfessionalOrBetter
    {
        get { return AppHost.GetInstance().LicenseType >= LicenseType.Professional; }
    }

    private readonly ICommand _exportJobSettingsCommand;

    public ICommand ExportJobSettingsCommand
    {
        get { return _exportJobSettingsCommand; }
    }

    private readonly ICommand _importJobSettingsCommand;

    public ICommand ImportJobSettingsCommand
    {
        get { return _importJobSettingsCommand; }
    }

    /// <summary>
    /// Serialises the whole wrapped object with DataContractSerializer, keyed on its runtime type,
    /// so a derived instance is written as that type. Cancelling the dialog does nothing. Any
    /// exception from the dialog, the file or the serialiser is shown in an error box and is not
    /// rethrown.
    /// </summary>
    public void ExportSettings()
    {
        try
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = Strings.XmlFilesFilter,
                FileName = Strings.JobSettingsFilenameDefault
            };


            if (saveFileDialog.ShowDialog() == true)
            {
                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // handles out while it is written.
                using (FileStream fs = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // CheckCharacters false lets the writer emit characters outside the XML range
                    // instead of throwing. CloseOutput makes disposing the writer close the
                    // stream, which the outer using then disposes again; FileStream allows that.
                    var settings = new XmlWriterSettings()
                    {
                        Indent = true,
                        CheckCharacters = false,
                        CloseOutput = true
                    };
                    using (var writer = XmlWriter.Create(fs, settings))
                    {
                        var ser = new DataContractSerializer(BackupJobSettings.GetType());
                        ser.WriteObject(writer, BackupJobSettings);
                        writer.Flush();
                    }
                }
                
                // Reached only after both usings end, so a write failure goes to the catch without
                // a success message.
                MessageBoxHelper.ShowGenericInfo(Strings.JobSettingsExportSuccess, false);
            }
        }
        catch (Exception ex)
        {
            MessageBoxHelper.ShowGenericError(ex.Message, false);
        }
    }

    /// <summary>
    /// The file must be non-empty and the user must confirm before anything is read; an empty file
    /// ends the method with no message. The values read are copied field by field into the existing
    /// instance, so any other holder of that reference sees them. The webhook rows are not rebuilt
    /// here, so a later SaveWebhookSelection writes the rows' current checks over the imported
    /// NotifyWebhookIds.
    /// </summary>
    public void ImportSettings()
    {
        try
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = Strings.XmlFilesFilter
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var filename = openFileDialog.FileName;
                // FileInfo.Length throws if the file no longer exists, and that goes to the
                // general catch. Example: a 0-byte file fails this test and the method returns
                // silently.
                if (!string.IsNullOrEmpty(filename) && new FileInfo(filename).Length > 0)
                {
                    // Answering No returns before the file is opened.
                    if (MessageBox.Show(Strings.JobSettingsImportWarning, Strings.JobSettingsImport, MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return;
                    }

                    // Mirrors the export settings: characters written unchecked read back without
                    // error, and disposing the reader closes the file it opened.
                    var settings = new XmlReaderSettings()
                    {
                        CheckCharacters = false,
                        CloseInput = true
                    };
                    using (XmlReader reader = XmlReader.Create(filename, settings))
                    {
                        // The serialiser is keyed on the current object's runtime type, so the
                        // file's root element must match that contract. Otherwise ReadObject
                        // throws SerializationException, which is caught below.
                        DataContractSerializer ser = new DataContractSerializer(BackupJobSettings.GetType());
                        // The deserialised values replace the old ones in the settings object the
                        // caller handed in (and saves on OK). Values not present in the file take
                        // whatever DataContractSerializer leaves for missing members, not the
                        // previous values.
                        LanguageUtils.CopyFields((BackupJobSettings)ser.ReadObject(reader), BackupJobSettings);
                    }

                    // Force a rebind for the properties under the current window
                    Rebind();

                    // Reached only after the copy and the rebind; a failure in either skips this
                    // message.
                    MessageBoxHelper.ShowGenericInfo(Strings.JobSettingsImportSuccess, false);
                }
            }
        }
        catch (SerializationException)
        {
            // Thrown when an invalid XML format or an unknown element (tag) is encountered
            MessageBoxHelper.ShowGenericError(Strings.JobSettingsImportErrorInvalidFile, false);
        }
        catch (Exception ex)
        {
            MessageBoxHelper.ShowGenericError(ex.Message, false);
        }
    }

    /// <summary>
    /// Makes two writes. First the temp-folder history is extended and stored through
    /// LanguageUtils.IgnoreErrors. Then NotifyWebhookIds is replaced by the Values of the checked
    /// rows, in the rows' name order. Example: row A checked and row B unchecked gives a list
    /// holding only A's Id.
    /// </summary>
    public void SaveWebhookSelection()
    {
        LanguageUtils.IgnoreErrors(CapTempFolderHistory);
        BackupJobSettings.NotifyWebhookIds = NotifyWebhooks.Where(w => w.IsChecked).Select(w => w.Value).ToList();
    }

    #region History Combos

    /// <summary>
    /// Starts empty so the combo has a collection even if loading the history does not finish.
    /// </summary>
    private ObservableCollection<string> _tempFolderHistory = new ObservableCollection<string>();

    /// <summary>
    /// The setter raises no PropertyChanged, so a replacement made after the view has bound would
    /// not reach the view. LoadTempFolderHistory replaces it only during construction.
    /// </summary>
    public ObservableCollection<string> TempFolderHistory
    {
        get => _tempFolderHistory;
        set => _tempFolderHistory = value;
    }

    /// <summary>
    /// Copies the registry list into a new observable collection.
    /// </summary>
    private void LoadTempFolderHistory()
    {
        TempFolderHistory = new ObservableCollection<string>(UserSettingsRegistry.TempFolderHistory);
    }

    /// <summary>
    /// Appends the trimmed current TempFolder whether or not the list already holds it, then writes
    /// the whole list back. Each call adds one entry and removes none. A null TempFolder makes Trim
    /// throw before anything is written.
    /// </summary>
    private void CapTempFolderHistory()
    {
        TempFolderHistory.Add(TempFolder.Trim());
        UserSettingsRegistry.TempFolderHistory = TempFolderHistory.ToList();
    }

    #endregion

    #region General

    /// <summary>
    /// Compared before writing, so re-entering the same path raises no notification. The path is
    /// stored untrimmed; only the history entry is trimmed.
    /// </summary>
    public string TempFolder
    {
        get { return BackupJobSettings.TempFolder; }
        set
        {
            if (BackupJobSettings.TempFolder != value)
            {
                BackupJobSettings.TempFolder = value;
                OnPropertyChanged("TempFolder");
            }
        }
    }

    /// <summary>
    /// Same guarded pattern, and no validation case in the indexer covers this folder.
    /// </summary>
    public string TempFolderAlt
    {
        get { return BackupJobSettings.TempFolderAlt; }
        set
        {
            if (BackupJobSettings.TempFolderAlt != value)
            {
                BackupJobSettings.TempFolderAlt = value;
                OnPropertyChanged("TempFolderAlt");
            }
        }
    }

    /// <summary>
    /// This group of boolean pass-throughs writes and notifies even when the value is unchanged,
    /// unlike the guarded setters elsewhere.
    /// </summary>
    public bool AutoDeleteOldDiffBackups
    {
        get { return BackupJobSettings.AutoDeleteOldDiffBackups; }
        set { BackupJobSettings.AutoDeleteOldDiffBackups = value; OnPropertyChanged("AutoDeleteOldDiffBackups"); }
    }

    public bool AutoDeleteOldTransBackups
    {
        get { return BackupJobSettings.AutoDeleteOldTransBackups; }
        set { BackupJobSettings.AutoDeleteOldTransBackups = value; OnPropertyChanged("AutoDeleteOldTransBackups"); }
    }

    public bool AutoDeleteRetainMostRecentFull
    {
        get { return BackupJobSettings.AutoDeleteRetainMostRecentFull; }
        set { BackupJobSettings.AutoDeleteRetainMostRecentFull = value; OnPropertyChanged("AutoDeleteRetainMostRecentFull"); }
    }

    public bool SkippingAllBackupsConsideredError
    {
        get { return BackupJobSettings.SkippingAllBackupsConsideredError; }
        set { BackupJobSettings.SkippingAllBackupsConsideredError = value; OnPropertyChanged("SkippingAllBackupsConsideredError"); }
    }

    public bool SkippedDatabaseMinimalLogging
    {
        get { return BackupJobSettings.SkippedDatabaseMinimalLogging; }
        set { BackupJobSettings.SkippedDatabaseMinimalLogging = value; OnPropertyChanged("SkippedDatabaseMinimalLogging"); }
    }

    public bool SkipOfflineDiscoveredDatabases
    {
        get { return BackupJobSettings.SkipOfflineDiscoveredDatabases; }
        set { BackupJobSettings.SkipOfflineDiscoveredDatabases = value; OnPropertyChanged("SkipOfflineDiscoveredDatabases"); }
    }

    public bool SkipReadOnlyDatabases
    {
        get { return BackupJobSettings.SkipReadOnlyDatabases; }
        set { BackupJobSettings.SkipReadOnlyDatabases = value; OnPropertyChanged("SkipReadOnlyDatabases"); }
    }

    public bool SkipLogBackupsForSimpleRecoveryDatabases
    {
        get { return BackupJobSettings.SkipLogBackupsForSimpleRecoveryDatabases; }
        set { BackupJobSettings.SkipLogBackupsForSimpleRecoveryDatabases = value; OnPropertyChanged("SkipLogBackupsForSimpleRecoveryDatabases"); }
    }

    public BackupChainValidationType BackupChainValidationType
    {
        get { return BackupJobSettings.BackupChainValidationType; }
        set { BackupJobSettings.BackupChainValidationType = value; OnPropertyChanged("BackupChainValidationType"); }
    }

    public bool UploadBackupFilesInline
    {
        get { return BackupJobSettings.UploadBackupFilesInline; }
        set { BackupJobSettings.UploadBackupFilesInline = value; OnPropertyChanged("UploadBackupFilesInline"); }
    }

    public bool UseDatabaseFolders
    {
        get { return BackupJobSettings.UseDatabaseFolders; }
        set { BackupJobSettings.UseDatabaseFolders = value; OnPropertyChanged("UseDatabaseFolders"); }
    }

    public bool UseBackupTypeFolders
    {
        get { return BackupJobSettings.UseBackupTypeFolders; }
        set { BackupJobSettings.UseBackupTypeFolders = value; OnPropertyChanged("UseBackupTypeFolders"); }
    }

    public bool EnableFailedUploadRetries
    {
        get { return BackupJobSettings.EnableFailedUploadRetries; }
        set { BackupJobSettings.EnableFailedUploadRetries = value; OnPropertyChanged("EnableFailedUploadRetries"); }
    }

    /// <summary>
    /// Stored after Clamp with bounds 0 and 300. The notification makes the bound box re-read
    /// whatever was stored, so the screen shows the stored number rather than the typed one.
    /// </summary>
    public int FailedUploadRetryWaitSecs
    {
        get { return BackupJobSettings.FailedUploadRetryWaitSecs; }
        set { BackupJobSettings.FailedUploadRetryWaitSecs = value.Clamp(0, 300); OnPropertyChanged("FailedUploadRetryWaitSecs"); }
    }

    public int FailedUploadRetryMaxAttempts
    {
        get { return BackupJobSettings.FailedUploadRetryMaxAttempts; }
        // Same as the wait, with bounds 0 and 99.
        set { BackupJobSettings.FailedUploadRetryMaxAttempts = value.Clamp(0, 99); OnPropertyChanged("FailedUploadRetryMaxAttempts"); }
    }

    /// <summary>
    /// Also notifies RunJobUserAccount because the indexer flags a missing account only while
    /// impersonation is on. The notification makes the binding re-query that error and re-run the
    /// account getter.
    /// </summary>
    public bool UseImpersonation
    {
        get { return BackupJobSettings.UseImpersonation; }
        set
        {
            if (BackupJobSettings.UseImpersonation != value)
            {
                BackupJobSettings.UseImpersonation = value;
                OnPropertyChanged("UseImpersonation");
                OnPropertyChanged("RunJobUserAccount");
            }
        }
    }

    /// <summary>
    /// The getter writes into the settings: when the stored account is null or empty, it first
    /// stores GlobalStrings.SafeCurrentWindowsIdentity and returns that, without raising
    /// PropertyChanged. Any read, including those from HasRunJobAccount and TestAuthentication, can
    /// fill the field this way.
    /// </summary>
    public string RunJobUserAccount
    {
        get
        {
            if (string.IsNullOrEmpty(BackupJobSettings.RunJobUserAccount))
            {
                BackupJobSettings.RunJobUserAccount = GlobalStrings.SafeCurrentWindowsIdentity;
            }
            return BackupJobSettings.RunJobUserAccount;
        }
        set
        {
            if (BackupJobSettings.RunJobUserAccount != value)
            {
                BackupJobSettings.RunJobUserAccount = value;
                OnPropertyChanged("RunJobUserAccount");
            }
        }
    }

    /// <summary>
    /// This property stores only CryptoHelper.EncryptString output, and every read goes back
    /// through DecryptString, so bindings work with plain text while the settings hold the
    /// encrypted form.
    /// </summary>
    public string RunJobPassword
    {
        get
        {
            return CryptoHelper.DecryptString(BackupJobSettings.RunJobPassword);
        }
        set
        {
            if (BackupJobSettings.RunJobPassword != value)
            {
                BackupJobSettings.RunJobPassword = CryptoHelper.EncryptString(value);
                OnPropertyChanged("RunJobPassword");
            }
        }
    }

    private bool _isTestingAuth = false;

    /// <summary>
    /// Raises no PropertyChanged, so a binding sees the flag only when it re-reads on its own.
    /// TestAuthentication sets it and clears it before returning.
    /// </summary>
    public bool IsTestingAuth
    {
        get => _isTestingAuth;
        set => _isTestingAuth = value;
    }

    /// <summary>
    /// Returns true without checking anything when impersonation is off. Otherwise it opens an
    /// impersonation context with the domain and user that BackupJobSettings derives from
    /// RunJobUserAccount and the decrypted RunJobPassword. Any exception, whatever its cause,
    /// becomes false.
    /// </summary>
    public bool TestAuthentication()
    {
        if (UseImpersonation)
        {
            try
            {
                IsTestingAuth = true;

                var userName = BackupJobSettings.GetRunJobUser(RunJobUserAccount);
                var impersonationContext = new WindowsImpersonationContextFacade(
                    BackupJobSettings.GetRunJobDomain(RunJobUserAccount),
                    userName,
                    RunJobPassword);

                // Disposed at once: the only test is whether construction throws, and nothing runs
                // under the impersonated identity.
                impersonationContext.Dispose();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on both the success and the false path, so the flag never stays set after a
                // failure.
                IsTestingAuth = false;
            }
        }

        return true;
    }

    #endregion

    #region Database

    /// <summary>
    /// Notifications use DatabaseTimeout rather than the settings field name, so bindings must use
    /// this name. Unlike the retry values, no range is applied.
    /// </summary>
    public int DatabaseTimeout
    {
        get { return BackupJobSettings.DatabaseTimeoutSecs; }
        set
        {
            if (BackupJobSettings.DatabaseTimeoutSecs != value)
            {
                BackupJobSettings.DatabaseTimeoutSecs = value;
                OnPropertyChanged("DatabaseTimeout");
            }
        }
    }

    public bool DatabaseEnableChecksum
    {
        get { return BackupJobSettings.DatabaseEnableChecksum; }
        set
        {
            if (BackupJobSettings.DatabaseEnableChecksum != value)
            {
                BackupJobSettings.DatabaseEnableChecksum = value;
                OnPropertyChanged("DatabaseEnableChecksum");
            }
        }
    }

    public bool DatabaseVerifyFullBackupsOnly
    {
        get { return BackupJobSettings.DatabaseVerifyFullBackupsOnly; }
        set
        {
            if (BackupJobSettings.DatabaseVerifyFullBackupsOnly != value)
            {
                BackupJobSettings.DatabaseVerifyFullBackupsOnly = value;
                OnPropertyChanged("DatabaseVerifyFullBackupsOnly");
            }
        }
    }

    /// <summary>
    /// Also notifies DatabaseVerifyFullBackupsOnly so a control bound to it re-reads when
    /// verification is switched; that getter does not itself read this flag.
    /// </summary>
    public bool DatabaseVerifyBackup
    {
        get { return BackupJobSettings.DatabaseVerifyBackup; }
        set
        {
            if (BackupJobSettings.DatabaseVerifyBackup != value)
            {
                BackupJobSettings.DatabaseVerifyBackup = value;
                OnPropertyChanged("DatabaseVerifyBackup");
                OnPropertyChanged("DatabaseVerifyFullBackupsOnly");
            }
        }
    }

    public bool DatabaseCopyOnly
    {
        get { return BackupJobSettings.DatabaseCopyOnly; }
        set
        {
            if (BackupJobSettings.DatabaseCopyOnly != value)
            {
                BackupJobSettings.DatabaseCopyOnly = value;
                OnPropertyChanged("DatabaseCopyOnly");
            }
        }
    }

    public bool ApplyBackupCommandParams
    {
        get { return BackupJobSettings.ApplyBackupCommandParams; }
        set
        {
            if (BackupJobSettings.ApplyBackupCommandParams != value)
            {
                BackupJobSettings.ApplyBackupCommandParams = value;
                OnPropertyChanged("ApplyBackupCommandParams");
            }
        }
    }

    /// <summary>
    /// Stored as typed, with no trimming, unlike the notification strings.
    /// </summary>
    public string BackupCommandParams
    {
        get { return BackupJobSettings.BackupCommandParams; }
        set
        {
            if (BackupJobSettings.BackupCommandParams != value)
            {
                BackupJobSettings.BackupCommandParams = value;
                OnPropertyChanged("BackupCommandParams");
            }
        }
    }

    #endregion

    #region Compression

    /// <summary>
    /// True for every compression method except Disabled. It is recomputed on each read and
    /// refreshed only by CompressionType's setter.
    /// </summary>
    public bool IsEncryptionEnabled
    {
        get
        {
            return (CompressionType != CompressionMethod.Disabled);
        }
    }

    public bool IsZipCompressionEnabled
    {
        get
        {
            return CompressionType == CompressionMethod.Zip;
        }
    }

    /// <summary>
    /// Raises the five dependent names because their getters combine stored flags with the
    /// compression type. Example: ZipVerifyAfterAdd stored true with compression Disabled reads
    /// false, and switching to Zip makes it read true again without its stored value changing.
    /// </summary>
    public CompressionMethod CompressionType
    {
        get { return BackupJobSettings.CompressionType; }
        set
        {
            if (BackupJobSettings.CompressionType != value)
            {
                BackupJobSettings.CompressionType = value;
                OnPropertyChanged("CompressionType");
                OnPropertyChanged("IsEncryptionEnabled");
                OnPropertyChanged("IsZipCompressionEnabled");
                OnPropertyChanged("EncryptZipFilesWithAES256");
                OnPropertyChanged("ZipVerifyAfterAdd");
                OnPropertyChanged("ZipCompressionSingleCore");
            }
        }
    }

    public ZipCompressionLevel ZipCompressionLevel
    {
        get { return BackupJobSettings.ZipCompressionLevel; }
        set
        {
            if (BackupJobSettings.ZipCompressionLevel != value)
            {
                BackupJobSettings.ZipCompressionLevel = value;
                OnPropertyChanged("ZipCompressionLevel");
            }
        }
    }

    /// <summary>
    /// The getter hides a stored AES256 choice while compression is Disabled. The setter has no
    /// equality check and maps only to AES256 or None, so clearing the box replaces any other
    /// ZipEncryptionType with None, even while compression is off.
    /// </summary>
    public bool EncryptZipFilesWithAES256
    {
        get
        {
            return BackupJobSettings.ZipEncryptionType == ZipEncryptionType.AES256 && IsEncryptionEnabled;
        }
        set
        {
            BackupJobSettings.ZipEncryptionType = value
                ? ZipEncryptionType.AES256
                : ZipEncryptionType.None;

            OnPropertyChanged("EncryptZipFilesWithAES256");
        }
    }

    /// <summary>
    /// Same encrypted storage as RunJobPassword. The indexer flags an empty decrypted password only
    /// while EncryptZipFilesWithAES256 reads true.
    /// </summary>
    public string ZipPassword
    {
        get
        {
            return CryptoHelper.DecryptString(BackupJobSettings.ZipPassword);
        }
        set
        {
            if (BackupJobSettings.ZipPassword != value)
            {
                BackupJobSettings.ZipPassword = CryptoHelper.EncryptString(value);
                OnPropertyChanged("ZipPassword");
            }
        }
    }

    /// <summary>
    /// The setter compares against the stored flag, not the masked getter, so a write of false
    /// while compression is not Zip still clears a stored true.
    /// </summary>
    public bool ZipVerifyAfterAdd
    {
        get { return BackupJobSettings.ZipVerifyAfterAdd && IsZipCompressionEnabled; }
        set { if (BackupJobSettings.ZipVerifyAfterAdd != value) { BackupJobSettings.ZipVerifyAfterAdd = value; OnPropertyChanged("ZipVerifyAfterAdd"); } }
    }

    public bool ZipCompressionSingleCore
    {
        get { return BackupJobSettings.ZipCompressionSingleCore && IsZipCompressionEnabled; }
        set { if (BackupJobSettings.ZipCompressionSingleCore != value) { BackupJobSettings.ZipCompressionSingleCore = value; OnPropertyChanged("ZipCompressionSingleCore"); } }
    }

    /// <summary>
    /// Independent of CompressionType; no getter here combines the two.
    /// </summary>
    public bool UseSQLServerBackupCompression
    {
        get { return BackupJobSettings.UseSQLServerBackupCompression; }
        set
        {
            if (BackupJobSettings.UseSQLServerBackupCompression != value)
            {
                BackupJobSettings.UseSQLServerBackupCompression = value;
                OnPropertyChanged("UseSQLServerBackupCompression");
            }
        }
    }

    #endregion

    #region Notifications

    /// <summary>
    /// Built in a field initializer with a lambda that uses no instance state; it opens the help
    /// topic named by the fixed string passed to HelpHelper.ShowTopic.
    /// </summary>
    private readonly ICommand _eMailTroubleshootingCommand = new DelegateCommand(_ => HelpHelper.ShowTopic("162"));

    public ICommand EMailTroubleshootingCommand
    {
        get { return _eMailTroubleshootingCommand; }
    }

    /// <summary>
    /// Raises only its own name. The indexer's SMTP checks are skipped while this is true and are
    /// re-queried only when those fields next notify.
    /// </summary>
    public bool NotifyUseGlobalEmailSettings
    {
        get { return BackupJobSettings.NotifyUseGlobalEmailSettings; }
        set { BackupJobSettings.NotifyUseGlobalEmailSettings = value; OnPropertyChanged("NotifyUseGlobalEmailSettings"); }
    }

    /// <summary>
    /// Setting true applies a preset: port 587, that provider's SMTP host and SSL on. Setting false
    /// writes only the flag and leaves server, port and SSL alone. The other email-type flags are
    /// not cleared here.
    /// </summary>
    public bool NotifyEmailTypeGmail
    {
        get { return BackupJobSettings.NotifyEmailTypeGmail; }
        set
        {
            BackupJobSettings.NotifyEmailTypeGmail = value;
            OnPropertyChanged("NotifyEmailTypeGmail");

            if (value)
            {
                // Order trace: the port is set to 587 first. If SSL was off, turning it on runs
                // NotifyEnableSSL's setter, which sets the port to 587 again; that value is
                // already equal, so no second notification follows. If SSL was already on, that
                // setter returns early.
                NotifySMTPPort = 587;
                NotifySMTPServer = "smtp.gmail.com";
                NotifyEnableSSL = true;
            }
        }
    }

    /// <summary>
    /// Same preset pattern with a different host, and the same port and SSL interplay.
    /// </summary>
    public bool NotifyEmailTypeOffice365
    {
        get { return BackupJobSettings.NotifyEmailTypeOffice365; }
        set
        {
            BackupJobSettings.NotifyEmailTypeOffice365 = value;
            OnPropertyChanged("NotifyEmailTypeOffice365");

            if (value)
            {
                NotifySMTPPort = 587;
                NotifySMTPServer = "smtp.office365.com";
                NotifyEnableSSL = true;
            }
        }
    }

    /// <summary>
    /// Records the choice only; server and port stay as they are for the user to fill.
    /// </summary>
    public bool NotifyEmailTypeCustom
    {
        get { return BackupJobSettings.NotifyEmailTypeCustom; }
        set { BackupJobSettings.NotifyEmailTypeCustom = value; OnPropertyChanged("NotifyEmailTypeCustom"); }
    }

    /// <summary>
    /// The six success and failure flags are plain pass-throughs with no dependent notifications.
    /// </summary>
    public bool NotifyFullSuccess
    {
        get { return BackupJobSettings.NotifyFullSuccess; }
        set { BackupJobSettings.NotifyFullSuccess = value; OnPropertyChanged("NotifyFullSuccess"); }
    }

    public bool NotifyFullFailure
    {
        get { return BackupJobSettings.NotifyFullFailure; }
        set { BackupJobSettings.NotifyFullFailure = value; OnPropertyChanged("NotifyFullFailure"); }
    }

    public bool NotifyDiffSuccess
    {
        get { return BackupJobSettings.NotifyDiffSuccess; }
        set { BackupJobSettings.NotifyDiffSuccess = value; OnPropertyChanged("NotifyDiffSuccess"); }
    }

    public bool NotifyDiffFailure
    {
        get { return BackupJobSettings.NotifyDiffFailure; }
        set { BackupJobSettings.NotifyDiffFailure = value; OnPropertyChanged("NotifyDiffFailure"); }
    }

    public bool NotifyTransSuccess
    {
        get { return BackupJobSettings.NotifyTransSuccess; }
        set { BackupJobSettings.NotifyTransSuccess = value; OnPropertyChanged("NotifyTransSuccess"); }
    }

    public bool NotifyTransFailure
    {
        get { return BackupJobSettings.NotifyTransFailure; }
        set { BackupJobSettings.NotifyTransFailure = value; OnPropertyChanged("NotifyTransFailure"); }
    }

    /// <summary>
    /// Guarded, so only an actual change writes and notifies.
    /// </summary>
    public bool NotifyViaDesktop
    {
        get { return BackupJobSettings.NotifyViaDesktop; }
        set { if (BackupJobSettings.NotifyViaDesktop != value) { BackupJobSettings.NotifyViaDesktop = value; OnPropertyChanged("NotifyViaDesktop"); } }
    }

    private List<CheckedString> _notifyWebhooks = new List<CheckedString>();

    /// <summary>
    /// A plain list whose setter raises nothing. Checking a row changes only that CheckedString,
    /// and the job's ids change only when SaveWebhookSelection reads the rows back.
    /// </summary>
    public List<CheckedString> NotifyWebhooks
    {
        get { return _notifyWebhooks; }
        set { _notifyWebhooks = value; }
    }

    /// <summary>
    /// Notifies six dependent names because the indexer checks NotifyViaEmail before reporting
    /// their errors. Re-raising them makes WPF re-query those errors, so they appear or vanish as
    /// email is toggled. NotifySMTPUsername and NotifyFromName have no validation case and are not
    /// raised.
    /// </summary>
    public bool NotifyViaEmail
    {
        get { return BackupJobSettings.NotifyViaEmail; }
        set
        {
            if (BackupJobSettings.NotifyViaEmail != value)
            {
                BackupJobSettings.NotifyViaEmail = value;
                OnPropertyChanged("NotifyViaEmail");
                OnPropertyChanged("NotifyFromAddress");
                OnPropertyChanged("NotifyEmailAddresses");
                OnPropertyChanged("NotifySMTPServer");
                OnPropertyChanged("NotifySMTPPort");
                OnPropertyChanged("NotifyFailuresSeparately");
                OnPropertyChanged("NotifyFailureEmailAddresses");
            }
        }
    }

    /// <summary>
    /// Also notifies NotifyFailureEmailAddresses, whose error depends on this flag; the flag shares
    /// that error case in the indexer.
    /// </summary>
    public bool NotifyFailuresSeparately
    {
        get { return BackupJobSettings.NotifyFailuresSeparately; }
        set
        {
            if (BackupJobSettings.NotifyFailuresSeparately != value)
            {
                BackupJobSettings.NotifyFailuresSeparately = value;
                OnPropertyChanged("NotifyFailuresSeparately");
                OnPropertyChanged("NotifyFailureEmailAddresses");
            }
        }
    }

    public string NotifyFailureEmailAddresses
    {
        get { return BackupJobSettings.NotifyFailureEmailAddresses; }
        set
        {
            if (BackupJobSettings.NotifyFailureEmailAddresses != value)
            {
                BackupJobSettings.NotifyFailureEmailAddresses = value.Trim();

                OnPropertyChanged("NotifyFailureEmailAddresses");
            }
        }
    }

    /// <summary>
    /// Same trim pattern. Only the outer spaces are removed, not the spaces after separators that
    /// AreNotifyEmailsValid later meets.
    /// </summary>
    public string NotifyEmailAddresses
    {
        get { return BackupJobSettings.NotifyEmailAddresses; }
        set
        {
            if (BackupJobSettings.NotifyEmailAddresses != value)
            {
                BackupJobSettings.NotifyEmailAddresses = value.Trim();

                OnPropertyChanged("NotifyEmailAddresses");
            }
        }
    }

    /// <summary>
    /// Trimmed like the address fields, and no validation case exists for it.
    /// </summary>
    public string NotifyFromName
    {
        get { return BackupJobSettings.NotifyFromName; }
        set
        {
            if (BackupJobSettings.NotifyFromName != value)
            {
                BackupJobSettings.NotifyFromName = value.Trim();

                OnPropertyChanged("NotifyFromName");
            }
        }
    }

    /// <summary>
    /// Trimmed, with no validation case.
    /// </summary>
    public string NotifySubjectTemplate
    {
        get { return BackupJobSettings.NotifySubjectTemplate; }
        set
        {
            if (BackupJobSettings.NotifySubjectTemplate != value)
            {
                BackupJobSettings.NotifySubjectTemplate = value.Trim();

                OnPropertyChanged("NotifySubjectTemplate");
            }
        }
    }

    /// <summary>
    /// Trimmed, and validated only when non-empty (see IsFromAddressValid).
    /// </summary>
    public string NotifyFromAddress
    {
        get { return BackupJobSettings.NotifyFromAddress; }
        set
        {
            if (BackupJobSettings.NotifyFromAddress != value)
            {
                BackupJobSettings.NotifyFromAddress = value.Trim();
                OnPropertyChanged("NotifyFromAddress");
            }
        }
    }

    /// <summary>
    /// A host made only of spaces is stored as empty, which HasSmtpServer then rejects.
    /// </summary>
    public string NotifySMTPServer
    {
        get { return BackupJobSettings.NotifySMTPServer; }
        set
        {
            if (BackupJobSettings.NotifySMTPServer != value)
            {
                BackupJobSettings.NotifySMTPServer = value.Trim();
                OnPropertyChanged("NotifySMTPServer");
            }
        }
    }

    /// <summary>
    /// No range check on set. Out-of-range numbers are stored and are reported by the indexer only
    /// while custom settings and email are on.
    /// </summary>
    public int NotifySMTPPort
    {
        get { return BackupJobSettings.NotifySMTPPort; }
        set
        {
            if (BackupJobSettings.NotifySMTPPort != value)
            {
                BackupJobSettings.NotifySMTPPort = value;
                OnPropertyChanged("NotifySMTPPort");
            }
        }
    }

    /// <summary>
    /// Trimmed, with no validation case.
    /// </summary>
    public string NotifySMTPUsername
    {
        get { return BackupJobSettings.NotifySMTPUsername; }
        set
        {
            if (BackupJobSettings.NotifySMTPUsername != value)
            {
                BackupJobSettings.NotifySMTPUsername = value.Trim();
                OnPropertyChanged("NotifySMTPUsername");
            }
        }
    }

    /// <summary>
    /// Same encrypted storage as the other passwords, with no validation case.
    /// </summary>
    public string NotifySMTPPassword
    {
        get { return CryptoHelper.DecryptString(BackupJobSettings.NotifySMTPPassword); }
        set
        {
            if (BackupJobSettings.NotifySMTPPassword != value)
            {
                BackupJobSettings.NotifySMTPPassword = CryptoHelper.EncryptString(value);
                OnPropertyChanged("NotifySMTPPassword");
            }
        }
    }

    /// <summary>
    /// Switching SSL also forces the port: on gives 587 and off gives 25, replacing any custom
    /// port. Example: port 465 with SSL off becomes 587 when SSL is turned on.
    /// </summary>
    public bool NotifyEnableSSL
    {
        get { return BackupJobSettings.NotifyEnableSSL; }
        set
        {
            if (BackupJobSettings.NotifyEnableSSL != value)
            {
                BackupJobSettings.NotifyEnableSSL = value;
                OnPropertyChanged("NotifyEnableSSL");
                NotifySMTPPort = value ? 587 : 25;
            }
        }
    }

    #endregion

    #region Scripting

    /// <summary>
    /// Fixed value exposed to the view; the script setters here do not enforce it.
    /// </summary>
    public int MaxScriptFileChars
    {
        get { return 8192; }
    }

    /// <summary>
    /// The script setters trim and notify with no equality check, and a null value throws in Trim.
    /// </summary>
    public string ScriptBeforeBackup
    {
        get { return BackupJobSettings.ScriptBeforeBackup; }
        set { BackupJobSettings.ScriptBeforeBackup = value.Trim(); OnPropertyChanged("ScriptBeforeBackup"); }
    }

    public string ScriptAfterBackup
    {
        get { return BackupJobSettings.ScriptAfterBackup; }
        set { BackupJobSettings.ScriptAfterBackup = value.Trim(); OnPropertyChanged("ScriptAfterBackup"); }
    }

    public bool ScriptFireOnFullOnly
    {
        get { return BackupJobSettings.ScriptFireOnFullOnly; }
        set { BackupJobSettings.ScriptFireOnFullOnly = value; OnPropertyChanged("ScriptFireOnFullOnly"); }
    }

    public bool ScriptsEnabled
    {
        get { return BackupJobSettings.ScriptsEnabled; }
        set { BackupJobSettings.ScriptsEnabled = value; OnPropertyChanged("ScriptsEnabled"); }
    }

    public string BatchScriptBeforeBackup
    {
        get { return BackupJobSettings.BatchScriptBeforeBackup; }
        set { BackupJobSettings.BatchScriptBeforeBackup = value.Trim(); OnPropertyChanged("BatchScriptBeforeBackup"); }
    }

    public string BatchScriptAfterBackup
    {
        get { return BackupJobSettings.BatchScriptAfterBackup; }
        set { BackupJobSettings.BatchScriptAfterBackup = value.Trim(); OnPropertyChanged("BatchScriptAfterBackup"); }
    }

    public bool BatchScriptFireOnFullOnly
    {
        get { return BackupJobSettings.BatchScriptFireOnFullOnly; }
        set { BackupJobSettings.BatchScriptFireOnFullOnly = value; OnPropertyChanged("BatchScriptFireOnFullOnly"); }
    }

    public bool BatchScriptUsePowerShell
    {
        get { return BackupJobSettings.BatchScriptUsePowerShell; }
        set { BackupJobSettings.BatchScriptUsePowerShell = value; OnPropertyChanged("BatchScriptUsePowerShell"); }
    }

    public bool BatchScriptsEnabled
    {
        get { return BackupJobSettings.BatchScriptsEnabled; }
        set { BackupJobSettings.BatchScriptsEnabled = value; OnPropertyChanged("BatchScriptsEnabled"); }
    }

    #endregion

    #region Fluent Validation

    /// <summary>
    /// False for a null or empty path. Otherwise it asks the file system at call time, so the error
    /// changes if the folder appears or disappears, but shows only when WPF re-queries it.
    /// </summary>
    public bool TempFolderExists()
    {
        return !string.IsNullOrEmpty(TempFolder) && Directory.Exists(TempFolder);
    }


    /// <summary>
    /// An empty address counts as valid.
    /// </summary>
    public bool IsFromAddressValid()
    {
        //  FromAddress is not required, but it must be a valid email address if specified
        if (!string.IsNullOrEmpty(NotifyFromAddress))
        {
            if (!ValidationHelper.IsValidEmail(NotifyFromAddress))
            {
                return false;
            }
        }

        return true;
    }

    public bool AreNotifyEmailsValid()
    {
        string[] toEmails = NotifyEmailAddresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        return toEmails.Length != 0 && toEmails.All(ValidationHelper.IsValidEmail);
    }

    /// <summary>
    /// Same rules applied to the failure list.
    /// </summary>
    public bool AreFailureEmailsValid()
    {
        string[] toEmails = NotifyFailureEmailAddresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        return toEmails.Length != 0 && toEmails.All(ValidationHelper.IsValidEmail);
    }

    public bool HasSmtpServer()
    {
        return !string.IsNullOrEmpty(NotifySMTPServer);
    }

    /// <summary>
    /// Inclusive range, so 0 and 65536 fail while 1 and 65535 pass.
    /// </summary>
    public bool IsSmtpPortValid()
    {
        return NotifySMTPPort >= 1 && NotifySMTPPort <= 65535;
    }

    /// <summary>
    /// Reads the decrypted password, so it tests the plain text.
    /// </summary>
    public bool HasZipPassword()
    {
        return !string.IsNullOrEmpty(ZipPassword);
    }

    /// <summary>
    /// The RunJobUserAccount getter fills in a default when the field is empty, so this returns
    /// false only when that default is itself null or empty.
    /// </summary>
    public bool HasRunJobAccount()
    {
        return !string.IsNullOrEmpty(RunJobUserAccount);
    }

    #endregion

    #region IDataErrorInfo Members

    /// <summary>
    /// WPF calls this with a bound property name. The first switch runs only when the job uses its
    /// own SMTP settings; the second always runs. The cases are disjoint, so at most one sets the
    /// error, and an unknown name returns an empty string, meaning no error.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            string error = string.Empty;

            if (NotifyUseGlobalEmailSettings == false)
            {
                switch (columnName)
                {
                    case "NotifyFromAddress":
                        // Checked only while email notification is on.
                        if (NotifyViaEmail && !IsFromAddressValid())
                            error = Strings.InvalidEmailMissingFrom;
                        break;
                    case "NotifySMTPServer":
                        if (NotifyViaEmail && !HasSmtpServer())
                            error = Strings.InvalidEmailMissingSMTP;
                        break;
                    case "NotifySMTPPort":
                        if (NotifyViaEmail && !IsSmtpPortValid())
                            error = Strings.InvalidSmtpPort;
                        break;
                }
            }

            switch (columnName)
            {
                // Both names share one case, so the error shows on the checkbox and on the address
                // box. It depends on NotifyFailuresSeparately, not on NotifyViaEmail.
                case "NotifyFailureEmailAddresses":
                case "NotifyFailuresSeparately":
                    if (NotifyFailuresSeparately && !AreFailureEmailsValid())
                        error = Strings.InvalidEmailMissingTo;
                    break;
                case "NotifyEmailAddresses":
                    if (NotifyViaEmail && !AreNotifyEmailsValid())
                        error = Strings.InvalidEmailMissingTo;
                    break;
                case "ZipPassword":
                    if (EncryptZipFilesWithAES256 && !HasZipPassword())
                        error = Strings.ZipPasswordMissing;
                    break;
                // Unconditional: a missing or empty temp folder is always an error.
                case "TempFolder":
                    if (!TempFolderExists())
                        error = Strings.ValidationErrorTempFolder;
                    break;
                case "RunJobUserAccount":
                    if (UseImpersonation && !HasRunJobAccount())
                        error = Strings.ValidationErrorMissingCredentials;
                    break;

            }

            // Raised from inside a getter, so every validation query also raises these two
            // notifications, making bindings re-read them.
            OnPropertyChanged("CanSave");
            OnPropertyChanged("IsCredentialsValid");

            return error;
        }
    }

    /// <summary>
    /// Null reports no object-level error; all errors are per property.
    /// </summary>
    public string Error
    {
        get { return null; }
    }

    public bool NotifyEmailEnabledAndValid
    {
        get
        {
            return (NotifyViaEmail && AreNotifyEmailsValid() && !NotifyFailuresSeparately) ||
                   (AreFailureEmailsValid() && HasSmtpServer() && IsSmtpPortValid() && IsFromAddressValid());
        }
    }

    #endregion

    /// <summary>
    /// Constant true, so this property gates nothing on the indexer's errors. The indexer's
    /// notification only makes bindings re-read the same value.
    /// </summary>
    public bool CanSave
    {
        get
        {
            return true;
        }
    }
}
