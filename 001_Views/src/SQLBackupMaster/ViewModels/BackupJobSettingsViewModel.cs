/*
 * Adapts one BackupJobSettings object for WPF data binding in the job settings editor. Nearly
 * every property reads and writes straight through to that object and raises a change
 * notification. Some setters also raise notifications for derived or dependent properties, so
 * their bindings and validation run again. Validation follows IDataErrorInfo: WPF asks the indexer
 * about a property name, and the indexer combines the Is...Valid and Are...Valid helpers with the
 * matching enable flags to return an error message or an empty string. The temp folder history is
 * read when the instance is built and written back only when Save is called, while
 * TestImpersonationAuth tries the run-as credentials on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Net;
using System.Windows.Input;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using Telerik.Windows.Controls;

namespace SQLBackupMaster.ViewModels
{
    /// <summary>
    /// The wrapped settings object is the only store for job values. On top of it this class
    /// encrypts passwords, trims text, bounds the retry numbers and derives flags that gate other
    /// options.
    /// </summary>
    public class BackupJobSettingsViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Every pass-through property dereferences this field, so it must be non-null before any
        /// binding reads from the view model.
        /// </summary>
        BackupJobSettings _backupJobSettings;
        /// <summary>
        /// Starts as an empty collection, so TempFolderHistory is not null even if loading the
        /// history throws before its assignment runs.
        /// </summary>
        ObservableCollection<string> mTempFolderHistory = new ObservableCollection<string>();
        /// <summary>
        /// True only while TestImpersonationAuth is running; no change notification is raised when
        /// it flips.
        /// </summary>
        bool _isTestingAuth;
        ICommand _gmailTroubleshootingCommand;

        public BackupJobSettingsViewModel(BackupJobSettings jobSettings)
        {
            // Assigned before anything else because every setting property reads through it;
            // passing null leaves those reads throwing NullReferenceException.
            BackupJobSettings = jobSettings;

            // The command ignores its parameter and opens the same help topic about Gmail
            // notification problems each time it runs.
            GMailTroubleshootingCommand = new DelegateCommand(obj => HelpHelper.ShowTopic("topic/create-jobs/jobs-gmail-problems.htm"));

            // Replaces the empty history with a new collection filled from UserSettingsRegistry.
            // Later edits stay in memory until SaveTempFolderHistory writes the list back.
            LanguageUtils.IgnoreErrors(InitializeTransientProperties);
        }

        /// <summary>
        /// Get the backup job data object
        /// </summary>
        public BackupJobSettings BackupJobSettings
        {
            get { return _backupJobSettings; }
            set { _backupJobSettings = value; }
        }

        /// <summary>
        /// Is the current license Professional or better?
        /// </summary>
        public bool IsLicenseProfessionalOrBetter
        {
            // Works only if LicenseLevel values rise with capability, since the test is a numeric
            // >= against Professional. It is recomputed on each read and never raises a
            // notification.
            get { return AppContext.GetModel().LicenseType >= LicenseLevel.Professional; }
        }

        /// <summary>
        /// Save Temp File Storage and History
        /// </summary>
        public void Save()
        {
            // Only the temp folder history is persisted here; the job values already live in
            // BackupJobSettings, which the setters update immediately.
            LanguageUtils.IgnoreErrors(SaveTempFolderHistory);
        }

        /// <summary>
        /// Replacing the collection raises no change notification, so a control already bound to
        /// the old instance keeps showing it.
        /// </summary>
        public ObservableCollection<string> TempFolderHistory
        {
            get { return mTempFolderHistory; }
            set { mTempFolderHistory = value; }
        }
        
        /// <summary>
        /// Where to write temporary files to when creating backups and performing verifications
        /// </summary>
        public string TempFolder
        {
            get { return BackupJobSettings.TempFolder; }
            set
            {
                // Setters that compare first raise PropertyChanged only on a real change; setters
                // without the comparison raise on every assignment.
                if (BackupJobSettings.TempFolder != value)
                {
                    // Stored as typed, untrimmed; only SaveTempFolderHistory trims the copy it
                    // adds to the history.
                    BackupJobSettings.TempFolder = value;
                    RaisePropertyChanged(() => TempFolder);
                }
            }
        }

        /// <summary>
        /// Automatically Configure Temp File Storage Security
        /// </summary>
        public bool ManageTempFolderSecurity
        {
            get { return BackupJobSettings.ManageTempFolderSecurity; }
            set
            {
                if (BackupJobSettings.ManageTempFolderSecurity != value)
                {
                    BackupJobSettings.ManageTempFolderSecurity = value;
                    RaisePropertyChanged(() => ManageTempFolderSecurity);
                }
            }
        }

        /// <summary>
        /// Alternative Temp File Storage
        /// </summary>
        public string TempFolderAlt
        {
            get { return BackupJobSettings.TempFolderAlt; }
            set
            {
                // Unlike TempFolder, this path is not checked by the IDataErrorInfo indexer.
                if (BackupJobSettings.TempFolderAlt != value)
                {
                    BackupJobSettings.TempFolderAlt = value;
                    RaisePropertyChanged(() => TempFolderAlt);
                }
            }
        }

        /// <summary>
        /// Delete diffs if new full backup uploaded to Cloud
        /// </summary>
        public bool AutoDeleteOldDiffBackups
        {
            get { return BackupJobSettings.AutoDeleteOldDiffBackups; }
            set
            {
                // No equality check here, so assigning the same value still raises PropertyChanged
                // and refreshes every binding on it.
                BackupJobSettings.AutoDeleteOldDiffBackups = value;
                RaisePropertyChanged(() => AutoDeleteOldDiffBackups);
            }
        }

        /// <summary>
        /// Delete trans logs if new full backup uploaded to Cloud
        /// </summary>
        public bool AutoDeleteOldTransBackups
        {
            get { return BackupJobSettings.AutoDeleteOldTransBackups; }
            set
            {
                BackupJobSettings.AutoDeleteOldTransBackups = value;
                RaisePropertyChanged(() => AutoDeleteOldTransBackups);
            }
        }

        /// <summary>
        /// Retain a full backup if there are no other full backups and retention policy would have deleted it
        /// </summary>
        public bool AutoDeleteRetainMostRecentFull
        {
            get { return BackupJobSettings.AutoDeleteRetainMostRecentFull; }
            set
            {
                BackupJobSettings.AutoDeleteRetainMostRecentFull = value;
                RaisePropertyChanged(() => AutoDeleteRetainMostRecentFull);
            }
        }

        /// <summary>
        /// Skipping any or all of the backups of the databases configured for this job will be considered an error; otherwise
        /// it will be considered only a warning
        /// </summary>
        public bool SkippingAllBackupsConsideredError
        {
            get { return BackupJobSettings.SkippingAllBackupsConsideredError; }
            set
            {
                BackupJobSettings.SkippingAllBackupsConsideredError = value;
                RaisePropertyChanged(() => SkippingAllBackupsConsideredError);
            }
        }

        /// <summary>
        /// Skip offline databases discovered using wildcards in backup job
        /// </summary>
        public bool SkipOfflineDiscoveredDatabases
        {
            get { return BackupJobSettings.SkipOfflineDiscoveredDatabases; }
            set
            {
                BackupJobSettings.SkipOfflineDiscoveredDatabases = value;
                RaisePropertyChanged(() => SkipOfflineDiscoveredDatabases);
            }
        }

        /// <summary>
        /// Skip read-only databases
        /// </summary>
        public bool SkipReadOnlyDatabases
        {
            get { return BackupJobSettings.SkipReadOnlyDatabases; }
            set
            {
                BackupJobSettings.SkipReadOnlyDatabases = value;
                RaisePropertyChanged(() => SkipReadOnlyDatabases);
            }
        }

        /// <summary>
        /// Skip Log (transaction log) backups for databases using Simple recovery model
        /// </summary>
        public bool SkipLogBackupsForSimpleRecoveryDatabases
        {
            get { return BackupJobSettings.SkipLogBackupsForSimpleRecoveryDatabases; }
            set
            {
                BackupJobSettings.SkipLogBackupsForSimpleRecoveryDatabases = value;
                RaisePropertyChanged(() => SkipLogBackupsForSimpleRecoveryDatabases);
            }
        }

        /// <summary>
        /// Upload backup files inline as they are made while running a backup server job
        /// </summary>
        public bool UploadBackupFilesInline
        {
            get { return BackupJobSettings.UploadBackupFilesInline; }
            set
            {
                BackupJobSettings.UploadBackupFilesInline = value;
                RaisePropertyChanged(() => UploadBackupFilesInline);
            }
        }

        /// <summary>
        /// Automatically segment uploaded backups by database
        /// </summary>
        public bool UseDatabaseFolders
        {
            get { return BackupJobSettings.UseDatabaseFolders; }
            set
            {
                BackupJobSettings.UseDatabaseFolders = value;
                RaisePropertyChanged(() => UseDatabaseFolders);
            }
        }

        /// <summary>
        /// Automatically segment uploaded backups by backup type
        /// </summary>
        public bool UseBackupTypeFolders
        {
            get { return BackupJobSettings.UseBackupTypeFolders; }
            set
            {
                BackupJobSettings.UseBackupTypeFolders = value;
                RaisePropertyChanged(() => UseBackupTypeFolders);
            }
        }

        /// <summary>
        /// Enable retries for failed cloud uploads if an uploaded file retry workflow has been specified
        /// </summary>
        public bool EnableFailedUploadRetries
        {
            get { return BackupJobSettings.EnableFailedUploadRetries; }
            set
            {
                BackupJobSettings.EnableFailedUploadRetries = value;
                RaisePropertyChanged(() => EnableFailedUploadRetries);
            }
        }

        /// <summary>
        /// Number of seconds to wait before retrying failed uploads
        /// </summary>
        public int FailedUploadRetryWaitSecs
        {
            get { return BackupJobSettings.FailedUploadRetryWaitSecs; }
            set
            {
                // The value goes through Clamp with bounds 0 and 300 before it is stored. The
                // notification is raised unconditionally, so a control still holding what the user
                // typed re-reads the stored value.
                BackupJobSettings.FailedUploadRetryWaitSecs = value.Clamp(0, 300);
                RaisePropertyChanged(() => FailedUploadRetryWaitSecs);
            }
        }

        /// <summary>
        /// Number of attempts that should be made when encountering a cloud upload failure
        /// </summary>
        public int FailedUploadRetryMaxAttempts
        {
            get { return BackupJobSettings.FailedUploadRetryMaxAttempts; }
            set
            {
                // Same pattern as the wait time, with bounds 0 and 99 for the attempt count.
                BackupJobSettings.FailedUploadRetryMaxAttempts = value.Clamp(0, 99);
                RaisePropertyChanged(() => FailedUploadRetryMaxAttempts);
            }
        }

        /// <summary>
        /// Configure SQL Backup Master to use impersonation when running this job.
        /// </summary>
        public bool UseImpersonation
        {
            get { return BackupJobSettings.UseImpersonation; }
            set
            {
                if (BackupJobSettings.UseImpersonation != value)
                {
                    BackupJobSettings.UseImpersonation = value;
                    RaisePropertyChanged(() => UseImpersonation);
                    // Also raised because the indexer reports a RunJobUserAccount error only while
                    // UseImpersonation is true, so toggling impersonation must make WPF validate
                    // that field again.
                    RaisePropertyChanged(() => RunJobUserAccount);
                }
            }
        }

        /// <summary>
        /// Account user name to use to run the Job; include a domain name for domain accounts or local machine name for
        /// local Windows accounts.  Leave it blank to use your own current user account.
        /// </summary>
        public string RunJobUserAccount
        {
            get
            {
                if (string.IsNullOrEmpty(BackupJobSettings.RunJobUserAccount))
                {
                    BackupJobSettings.RunJobUserAccount = Environment.UserDomainName + @"\" + Environment.UserName;
                }
                return BackupJobSettings.RunJobUserAccount;
            }
            set
            {
                if (BackupJobSettings.RunJobUserAccount != value)
                {
                    BackupJobSettings.RunJobUserAccount = value;
                    RaisePropertyChanged(() => RunJobUserAccount);
                }
            }
        }

        /// <summary>
        /// Base64 Encrypted password for the Run Job User, can be empty for "Integrated Security" impersonation
        /// </summary>
        public string RunJobPassword
        {
            // BackupJobSettings holds only the encrypted form; each read returns the plaintext
            // produced by CryptoHelper.DecryptString.
            get { return CryptoHelper.DecryptString(BackupJobSettings.RunJobPassword); }
            set
            {
                if (BackupJobSettings.RunJobPassword != value)
                {
                    // The incoming plaintext is encrypted before it is stored, so
                    // BackupJobSettings.RunJobPassword never holds the text typed in the editor.
                    BackupJobSettings.RunJobPassword = CryptoHelper.EncryptString(value);
                    RaisePropertyChanged(() => RunJobPassword);
                }
            }
        }

        public bool IsTestingAuth
        {
            get { return _isTestingAuth; }
            set { _isTestingAuth = value; }
        }
        /// <summary>
        /// Returns true without touching credentials when impersonation is off. Otherwise it splits
        /// RunJobUserAccount into user and domain with the BackupJobSettings helpers and opens an
        /// impersonation context with the decrypted password. The result depends only on whether
        /// that construction throws; any exception, whatever its cause, yields false.
        /// </summary>
        public bool TestImpersonationAuth()
        {
            var isValid = true;

            if (UseImpersonation)
            {
                try
                {
                    // Set before the attempt and cleared in finally, so it is false again after
                    // both the success path and the exception path.
                    IsTestingAuth = true;

                    string runJobUser = BackupJobSettings.GetRunJobUser(RunJobUserAccount);
                    // Nothing runs inside the block. Only whether constructing the context throws
                    // matters, and the using statement disposes the context as soon as it has been
                    // created.
                    using (var identity = new WindowsImpersonationContextFacade(BackupJobSettings.GetRunJobDomain(RunJobUserAccount), runJobUser, RunJobPassword))
                    {
                    }
                }
                catch (Exception)
                {
                    // Returning from the catch still runs the finally block below, so
                    // IsTestingAuth is reset before the false result reaches the caller.
                    return false;
                }
                finally
                {
                    IsTestingAuth = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Seconds to wait for backup and restore and verify operations to timeout
        /// </summary>
        public int DatabaseTimeout
        {
            // Maps to DatabaseTimeoutSecs unchanged; unlike the retry values, no bounds are
            // applied.
            get { return BackupJobSettings.DatabaseTimeoutSecs; }
            set
            {
                if (BackupJobSettings.DatabaseTimeoutSecs != value)
                {
                    BackupJobSettings.DatabaseTimeoutSecs = value;
                    RaisePropertyChanged(() => DatabaseTimeout);
                }
            }
        }

        /// <summary>
        /// Enable Checksum verification for the backups
        /// </summary>
        public bool DatabaseEnableChecksum
        {
            get { return BackupJobSettings.DatabaseEnableChecksum; }
            set
            {
                if (BackupJobSettings.DatabaseEnableChecksum != value)
                {
                    BackupJobSettings.DatabaseEnableChecksum = value;
                    RaisePropertyChanged(() => DatabaseEnableChecksum);
                }
            }
        }

        /// <summary>
        /// When verifying max backup files found, verify only the LAST full backup file, all other backups (diffs/logs) will also be verified
        /// </summary>
        public bool DatabaseVerifyFullBackupsOnly
        {
            get { return BackupJobSettings.DatabaseVerifyFullBackupsOnly; }
            set
            {
                if (BackupJobSettings.DatabaseVerifyFullBackupsOnly != value)
                {
                    BackupJobSettings.DatabaseVerifyFullBackupsOnly = value;
                    RaisePropertyChanged(() => DatabaseVerifyFullBackupsOnly);
                }
            }
        }

        /// <summary>
        /// Verify the backup using the VERIFY HEADERONLY or RESTORE HEADERONLY; Note that if you do not also select
        /// "Verify only last Full backup" the verify will become a multi-day operation
        /// </summary>
        public bool DatabaseVerifyBackup
        {
            get { return BackupJobSettings.DatabaseVerifyBackup; }
            set
            {
                if (BackupJobSettings.DatabaseVerifyBackup != value)
                {
                    BackupJobSettings.DatabaseVerifyBackup = value;
                    RaisePropertyChanged(() => DatabaseVerifyBackup);
                    // Also raised so that anything bound to the full-backups-only option is
                    // re-read whenever verification is turned on or off.
                    RaisePropertyChanged(() => DatabaseVerifyFullBackupsOnly);
                }
            }
        }

        /// <summary>
        /// Enable backups as COPY ONLY, preventing the backup from affecting the continuity of the differential base and log sequence chains
        /// </summary>
        public bool DatabaseCopyOnly
        {
            get { return BackupJobSettings.DatabaseCopyOnly; }
            set
            {
                if (BackupJobSettings.DatabaseCopyOnly != value)
                {
                    BackupJobSettings.DatabaseCopyOnly = value;
                    RaisePropertyChanged(() => DatabaseCopyOnly);
                }
            }
        }

        /// <summary>
        /// Apply backup command parameters to job (advanced)
        /// </summary>
        public bool ApplyBackupCommandParams
        {
            get { return BackupJobSettings.ApplyBackupCommandParams; }
            set
            {
                if (BackupJobSettings.ApplyBackupCommandParams != value)
                {
                    BackupJobSettings.ApplyBackupCommandParams = value;
                    RaisePropertyChanged(() => ApplyBackupCommandParams);
                }
            }
        }

        /// <summary>
        /// Extra parameters (WITH clause options) added to every BACKUP DATABASE command generated by backup jobs (advanced)
        /// </summary>
        public string BackupCommandParams
        {
            get { return BackupJobSettings.BackupCommandParams; }
            set
            {
                if (BackupJobSettings.BackupCommandParams != value)
                {
                    BackupJobSettings.BackupCommandParams = value;
                    RaisePropertyChanged(() => BackupCommandParams);
                }
            }
        }

        /// <summary>
        /// Property to indicate if encryption is possible with current compression settings
        /// 
        /// Cannot encrypt backups to .SQB
        /// </summary>
        public bool IsEncryptionEnabled
        {
            // SQB is the only compression method for which this reports encryption as unavailable;
            // every other CompressionMethod value enables it.
            get { return CompressionType != CompressionMethod.SQB; }
        }

        /// <summary>
        /// Property to indicate if additional Zip configuration options are available, and that ZIP compression is active
        /// </summary>
        public bool IsZipCompressionEnabled
        {
            get { return CompressionType == CompressionMethod.Zip; }
        }

        public CompressionMethod CompressionType
        {
            get { return BackupJobSettings.CompressionType; }
            set
            {
                if (BackupJobSettings.CompressionType != value)
                {
                    BackupJobSettings.CompressionType = value;
                    RaisePropertyChanged(() => CompressionType);
                    // Each of these getters reads CompressionType, so each is announced again when
                    // it changes. Without this, a checkbox bound to EncryptZipFilesWithAES256
                    // would keep showing true after switching to SQB.
                    RaisePropertyChanged(() => IsEncryptionEnabled);
                    RaisePropertyChanged(() => IsZipCompressionEnabled);
                    RaisePropertyChanged(() => EncryptZipFilesWithAES256);
                    RaisePropertyChanged(() => ZipVerifyAfterAdd);
                    RaisePropertyChanged(() => ZipCompressionSingleCore);
                }
            }
        }
        public IEnumerable<CompressionMethod> CompressionTypeValues
        {
            // Lists every CompressionMethod member for a selection control; Enum.GetValues returns
            // them sorted by underlying value, not by name.
            get { return Enum.GetValues(typeof(CompressionMethod)).Cast<CompressionMethod>(); }
        }

        /// <summary>
        /// In the case of ZIP compression being used this is the level used to compress the database files 
        /// (zero level corresponds to store only, levels 1 to 9 use compression)
        /// </summary>
        public ZipCompressionLevel ZipCompressionLevel
        {
            get { return BackupJobSettings.ZipCompressionLevel; }
            set
            {
                if (BackupJobSettings.ZipCompressionLevel != value)
                {
                    BackupJobSettings.ZipCompressionLevel = value;
                    RaisePropertyChanged(() => ZipCompressionLevel);
                }
            }
        }
        public IEnumerable<ZipCompressionLevel> ZipCompressionLevelValues
        {
            // Same enumeration as CompressionTypeValues, here over ZipCompressionLevel for its
            // selection control.
            get { return Enum.GetValues(typeof(ZipCompressionLevel)).Cast<ZipCompressionLevel>(); }
        }

        /// <summary>
        /// Enable AES 256 encryption for backups stored in ZIP files.
        /// </summary>
        public bool EncryptZipFilesWithAES256
        {
            // The stored type alone does not decide the result. With SQB compression this reads
            // false even when AES_256 is stored, and the stored choice shows again once another
            // compression type is chosen.
            get { return BackupJobSettings.ZipEncryptionType == ZipEncryptionType.AES_256 && IsEncryptionEnabled; }
            set
            {
                // Only None or AES_256 is ever written, so any other ZipEncryptionType value
                // stored earlier is replaced the first time the option is set either way.
                BackupJobSettings.ZipEncryptionType = value ? ZipEncryptionType.AES_256 : ZipEncryptionType.None;
                RaisePropertyChanged(() => EncryptZipFilesWithAES256);
            }
        }

        /// <summary>
        /// Base64 Encrypted Password
        /// </summary>
        public string ZipPassword
        {
            // Stored encrypted like RunJobPassword; IsZipPasswordValid tests the decrypted text
            // returned here.
            get { return CryptoHelper.DecryptString(BackupJobSettings.ZipPassword); }
            set
            {
                if (BackupJobSettings.ZipPassword != value)
                {
                    BackupJobSettings.ZipPassword = CryptoHelper.EncryptString(value);
                    RaisePropertyChanged(() => ZipPassword);
                }
            }
        }

        /// <summary>
        /// Open recently created Zip files to verify contents before marking them as completed.  Any uploaded files will not be deleted until after the 
        /// zip verification completes
        /// </summary>
        public bool ZipVerifyAfterAdd
        {
            // Gated by IsZipCompressionEnabled, so for non-ZIP compression this reads false while
            // the stored flag keeps its last value. The setter compares against the raw stored
            // flag, not the gated result.
            get { return BackupJobSettings.ZipVerifyAfterAdd && IsZipCompressionEnabled; }
            set
            {
                if (BackupJobSettings.ZipVerifyAfterAdd != value)
                {
                    BackupJobSettings.ZipVerifyAfterAdd = value;
                    RaisePropertyChanged(() => ZipVerifyAfterAdd);
                }
            }
        }

        /// <summary>
        /// When enabled, compression will only use one cpu core, this can be very slow depending on filesize and compression level
        /// </summary>
        public bool ZipCompressionSingleCore
        {
            // Same gating as ZipVerifyAfterAdd: it reads false unless ZIP compression is active,
            // whatever the stored flag says.
            get { return BackupJobSettings.ZipCompressionSingleCore && IsZipCompressionEnabled; }
            set
            {
                if (BackupJobSettings.ZipCompressionSingleCore != value)
                {
                    BackupJobSettings.ZipCompressionSingleCore = value;
                    RaisePropertyChanged(() => ZipCompressionSingleCore);
                }
            }
        }

        public ICommand GMailTroubleshootingCommand
        {
            get { return _gmailTroubleshootingCommand; }
            set { _gmailTroubleshootingCommand = value; }
        }

        public bool NotifyEmailTypeGmail
        {
            get { return BackupJobSettings.NotifyEmailTypeGmail; }
            set
            {
                BackupJobSettings.NotifyEmailTypeGmail = value;
                RaisePropertyChanged(() => NotifyEmailTypeGmail);

                // Choosing Gmail overwrites server, port and SSL. Trace with SSL off and port 25:
                // the port becomes 587, the server smtp.gmail.com, and turning SSL on runs
                // NotifyEnableSSL's setter, which assigns 587 again, so the end state is 587 with
                // SSL. Clearing the flag leaves those values as they are.
                if (value)
                {
                    NotifySMTPPort = 587;
                    NotifySMTPServer = "smtp.gmail.com";
                    NotifyEnableSSL = true;
                }

                // These raises also cover the case where the Gmail values were already in place
                // and the individual setters raised nothing, so bindings and validation on the
                // SMTP fields refresh whenever the email type changes.
                RaiseSmtpRelatedProps();
            }
        }

        public bool NotifyEmailTypeCustom
        {
            get { return BackupJobSettings.NotifyEmailTypeCustom; }
            set
            {
                // Unlike the Gmail flag, selecting the custom type changes no server values; it
                // only refreshes the SMTP field bindings.
                BackupJobSettings.NotifyEmailTypeCustom = value;
                RaisePropertyChanged(() => NotifyEmailTypeCustom);

                RaiseSmtpRelatedProps();
            }
        }

        /// <summary>
        /// Shared by both email type setters; it re-announces the three SMTP values without
        /// changing them.
        /// </summary>
        void RaiseSmtpRelatedProps()
        {
            RaisePropertyChanged(() => NotifySMTPServer);
            RaisePropertyChanged(() => NotifySMTPPort);
            RaisePropertyChanged(() => NotifyEnableSSL);
        }
         
        public bool NotifyFullSuccess
        {
            get { return BackupJobSettings.NotifyFullSuccess; }
            set
            {
                BackupJobSettings.NotifyFullSuccess = value;
                RaisePropertyChanged(() => NotifyFullSuccess);
            }
        }

        public bool NotifyFullFailure
        {
            get { return BackupJobSettings.NotifyFullFailure; }
            set
            {
                BackupJobSettings.NotifyFullFailure = value;
                RaisePropertyChanged(() => NotifyFullFailure);
            }
        }

        public bool NotifyDiffSuccess
        {
            get { return BackupJobSettings.NotifyDiffSuccess; }
            set
            {
                BackupJobSettings.NotifyDiffSuccess = value;
                RaisePropertyChanged(() => NotifyDiffSuccess);
            }
        }

        public bool NotifyDiffFailure
        {
            get { return BackupJobSettings.NotifyDiffFailure; }
            set
            {
                BackupJobSettings.NotifyDiffFailure = value;
                RaisePropertyChanged(() => NotifyDiffFailure);
            }
        }

        public bool NotifyTransSuccess
        {
            get { return BackupJobSettings.NotifyTransSuccess; }
            set
            {
                BackupJobSettings.NotifyTransSuccess = value;
                RaisePropertyChanged(() => NotifyTransSuccess);
            }
        }

        public bool NotifyTransFailure
        {
            get { return BackupJobSettings.NotifyTransFailure; }
            set
            {
                BackupJobSettings.NotifyTransFailure = value;
                RaisePropertyChanged(() => NotifyTransFailure);
            }
        }

        public bool NotifyViaDesktopOrEmail
        {
            get
            {
                // Derived only and has no setter, so NotifyViaDesktop and NotifyViaEmail each
                // raise it themselves when they change.
                return NotifyViaDesktop || NotifyViaEmail;
            }
        }

        public bool NotifyViaDesktop
        {
            get { return BackupJobSettings.NotifyViaDesktop; }
            set
            {
                if (BackupJobSettings.NotifyViaDesktop != value)
                {
                    BackupJobSettings.NotifyViaDesktop = value;
                    RaisePropertyChanged(() => NotifyViaDesktop);
                    RaisePropertyChanged(() => NotifyViaDesktopOrEmail);
                }
            }
        }

        public bool NotifyViaEmail
        {
            get { return BackupJobSettings.NotifyViaEmail; }
            set
            {
                if (BackupJobSettings.NotifyViaEmail != value)
                {
                    BackupJobSettings.NotifyViaEmail = value;
                    RaisePropertyChanged(() => NotifyViaEmail);
                    RaisePropertyChanged(() => NotifyViaDesktopOrEmail);
                    // The from address, recipient list, SMTP server and port are checked in the
                    // indexer only while NotifyViaEmail is true. Toggling it therefore makes WPF
                    // re-query them and show or clear their errors.
                    RaisePropertyChanged(() => NotifyFromAddress);
                    RaisePropertyChanged(() => NotifyEmailAddresses);
                    RaisePropertyChanged(() => NotifySMTPServer);
                    RaisePropertyChanged(() => NotifySMTPPort);
                    RaisePropertyChanged(() => NotifyFailuresSeparately);
                    RaisePropertyChanged(() => NotifyFailureEmailAddresses);
                }
            }
        }

        /// <summary>
        /// Send Job Failure Notifications to a different email recipient?
        /// </summary>
        public bool NotifyFailuresSeparately
        {
            get { return BackupJobSettings.NotifyFailuresSeparately; }
            set
            {
                if (BackupJobSettings.NotifyFailuresSeparately != value)
                {
                    BackupJobSettings.NotifyFailuresSeparately = value;
                    RaisePropertyChanged(() => NotifyFailuresSeparately);
                    // The failure-address check applies only while NotifyFailuresSeparately is
                    // true, so that field is validated again whenever the flag flips.
                    RaisePropertyChanged(() => NotifyFailureEmailAddresses);
                }
            }
        }

        /// <summary>
        /// Get or Set the failure notification email addresses list
        /// </summary>
        public string NotifyFailureEmailAddresses
        {
            get { return BackupJobSettings.NotifyFailureEmailAddresses; }
            set
            {
                if (BackupJobSettings.NotifyFailureEmailAddresses != value)
                {
                    BackupJobSettings.NotifyFailureEmailAddresses = value.Trim();
                    RaisePropertyChanged(() => NotifyFailureEmailAddresses);
                }
            }
        }

        /// <summary>
        /// Get or Set the notification email addresses list
        /// </summary>
        public string NotifyEmailAddresses
        {
            get { return BackupJobSettings.NotifyEmailAddresses; }
            set
            {
                if (BackupJobSettings.NotifyEmailAddresses != value)
                {
                    // Trimming removes whitespace only at the two ends; separators and spaces
                    // inside the list are kept for AreRecipientEmailAddressesValid to split.
                    BackupJobSettings.NotifyEmailAddresses = value.Trim();
                    RaisePropertyChanged(() => NotifyEmailAddresses);
                }
            }
        }

        /// <summary>
        /// Source Notification Email Name. Example: "DBA Administrator"
        /// </summary>
        public string NotifyFromName
        {
            get { return BackupJobSettings.NotifyFromName; }
            set
            {
                if (BackupJobSettings.NotifyFromName != value)
                {
                    // Trimmed like the other text fields, so a value of only spaces is stored as
                    // an empty string.
                    BackupJobSettings.NotifyFromName = value.Trim();
                    RaisePropertyChanged(() => NotifyFromName);
                }
            }
        }

        /// <summary>
        /// The notification email subject template
        /// </summary>
        public string NotifySubjectTemplate
        {
            get { return BackupJobSettings.NotifySubjectTemplate; }
            set
            {
                if (BackupJobSettings.NotifySubjectTemplate != value)
                {
                    // Trimmed before storing; the template text inside is kept exactly as entered.
                    BackupJobSettings.NotifySubjectTemplate = value.Trim();
                    RaisePropertyChanged(() => NotifySubjectTemplate);
                }
            }
        }

        /// <summary>
        /// Source Notification Email Address
        /// </summary>
        public string NotifyFromAddress
        {
            get { return BackupJobSettings.NotifyFromAddress; }
            set
            {
                if (BackupJobSettings.NotifyFromAddress != value)
                {
                    // Stored trimmed, so IsFromAddressValid treats a value of only spaces as
                    // blank, which it accepts.
                    BackupJobSettings.NotifyFromAddress = value.Trim();
                    RaisePropertyChanged(() => NotifyFromAddress);
                }
            }
        }

        public string NotifySMTPServer
        {
            get { return BackupJobSettings.NotifySMTPServer; }
            set
            {
                if (BackupJobSettings.NotifySMTPServer != value)
                {
                    // Trimming means a host of only spaces is stored as an empty string, which
                    // IsMailServerSMTPHostValid then reports as missing.
                    BackupJobSettings.NotifySMTPServer = value.Trim();
                    RaisePropertyChanged(() => NotifySMTPServer);
                }
            }
        }

        public int NotifySMTPPort
        {
            get { return BackupJobSettings.NotifySMTPPort; }
            set
            {
                if (BackupJobSettings.NotifySMTPPort != value)
                {
                    // Stored without bounds; the range 1 to 65535 is only checked by
                    // IsMailServerSMTPPortValid during validation.
                    BackupJobSettings.NotifySMTPPort = value;
                    RaisePropertyChanged(() => NotifySMTPPort);
                }
            }
        }

        public string NotifySMTPUsername
        {
            get { return BackupJobSettings.NotifySMTPUsername; }
            set
            {
                if (BackupJobSettings.NotifySMTPUsername != value)
                {
                    // Trimmed like the other text fields before it is stored.
                    BackupJobSettings.NotifySMTPUsername = value.Trim();
                    RaisePropertyChanged(() => NotifySMTPUsername);
                }
            }
        }

        /// <summary>
        /// Base64 Encrypted password
        /// </summary>
        public string NotifySMTPPassword
        {
            get { return CryptoHelper.DecryptString(BackupJobSettings.NotifySMTPPassword); }
            set
            {
                if (BackupJobSettings.NotifySMTPPassword != value)
                {
                    // Encrypted before storing, like the other password properties; the getter
                    // above decrypts on every read.
                    BackupJobSettings.NotifySMTPPassword = CryptoHelper.EncryptString(value);
                    RaisePropertyChanged(() => NotifySMTPPassword);
                }
            }
        }

        public bool NotifyEnableSSL
        {
            get { return BackupJobSettings.NotifyEnableSSL; }
            set
            {
                if (BackupJobSettings.NotifyEnableSSL != value)
                {
                    BackupJobSettings.NotifyEnableSSL = value;
                    RaisePropertyChanged(() => NotifyEnableSSL);

                    // Turning SSL on sets port 587 and turning it off sets 25, replacing any
                    // custom port entered before.
                    NotifySMTPPort = value ? 587 : 25;
                    // The NotifySMTPPort setter raises only when the port actually changes, so
                    // this extra raise refreshes the port binding and its validation even when the
                    // port already had that value.
                    RaisePropertyChanged(() => NotifySMTPPort);
                }
            }
        }

        /// <summary>
        /// Fixed at 8192 and exposed read-only for bindings; the script setters below store text of
        /// any length.
        /// </summary>
        public int MaxScriptFileChars { get { return 8192; } }

        /// <summary>
        /// SQL code entered by user in GUI
        /// </summary>
        public string ScriptBeforeBackup
        {
            get { return BackupJobSettings.ScriptBeforeBackup; }
            set
            {
                // Stored exactly as entered, with no trimming, equality check or length check.
                BackupJobSettings.ScriptBeforeBackup = value;
                RaisePropertyChanged(() => ScriptBeforeBackup);
            }
        }

        /// <summary>
        /// SQL code entered by user in GUI
        /// </summary>
        public string ScriptAfterBackup
        {
            get { return BackupJobSettings.ScriptAfterBackup; }
            set
            {
                BackupJobSettings.ScriptAfterBackup = value;
                RaisePropertyChanged(() => ScriptAfterBackup);
            }
        }

        /// <summary>
        /// Run the specified scripts only for full backups?
        /// </summary>
        public bool ScriptFireOnFullOnly
        {
            get { return BackupJobSettings.ScriptFireOnFullOnly; }
            set
            {
                BackupJobSettings.ScriptFireOnFullOnly = value;
                RaisePropertyChanged(() => ScriptFireOnFullOnly);
            }
        }

        public bool ScriptsEnabled
        {
            get { return BackupJobSettings.ScriptsEnabled; }
            set
            {
                BackupJobSettings.ScriptsEnabled = value; 
                RaisePropertyChanged(() => ScriptsEnabled);
            }
        }

        public string BatchScriptBeforeBackup
        {
            get { return BackupJobSettings.BatchScriptBeforeBackup; }
            set
            {
                // Stored as entered, like the SQL script properties.
                BackupJobSettings.BatchScriptBeforeBackup = value;
                RaisePropertyChanged(() => BatchScriptBeforeBackup);
            }
        }

        public string BatchScriptAfterBackup
        {
            get { return BackupJobSettings.BatchScriptAfterBackup; }
            set
            {
                BackupJobSettings.BatchScriptAfterBackup = value;
                RaisePropertyChanged(() => BatchScriptAfterBackup);
            }
        }

        public bool BatchScriptFireOnFullOnly
        {
            get { return BackupJobSettings.BatchScriptFireOnFullOnly; }
            set
            {
                BackupJobSettings.BatchScriptFireOnFullOnly = value;
                RaisePropertyChanged(() => BatchScriptFireOnFullOnly);
            }
        }

        public bool BatchScriptsEnabled
        {
            get { return BackupJobSettings.BatchScriptsEnabled; }
            set
            {
                BackupJobSettings.BatchScriptsEnabled = value;
                RaisePropertyChanged(() => BatchScriptsEnabled);
            }
        }

        public bool IsTempFolderValid()
        {
            // Needs a non-empty path that exists when the check runs. Directory.Exists returns
            // false for paths the process cannot access as well as for missing ones, and this runs
            // on each validation pass of the TempFolder field.
            return (!string.IsNullOrEmpty(TempFolder) && Directory.Exists(TempFolder));
        }

        public bool IsFromAddressValid()
        {
            // An empty address passes; only a non-empty address must satisfy
            // ValidationHelper.IsValidEmail, which matches the indexer message inviting a blank
            // field.
            if (!string.IsNullOrEmpty(NotifyFromAddress) && !ValidationHelper.IsValidEmail(NotifyFromAddress))
            {
                return false;
            }

            return true;
        }

        public bool AreRecipientEmailAddressesValid()
        {
            string[] emailAddresses = NotifyEmailAddresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (emailAddresses.Length == 0)
                return false;

            // Every entry must pass, so one bad address rejects the whole list.
            return emailAddresses.All(ValidationHelper.IsValidEmail);
        }
        public bool AreFailureRecipientEmailAddressesValid()
        {
            // Same splitting and all-must-pass rules, applied to the separate failure recipients.
            string[] emailAddresses = NotifyFailureEmailAddresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (emailAddresses.Length == 0)
                return false;

            return emailAddresses.All(ValidationHelper.IsValidEmail);
        }

        public bool IsMailServerSMTPHostValid()
        {
            // Checks only that a host is present; the name or IP is not resolved or parsed here.
            return !string.IsNullOrEmpty(NotifySMTPServer);
        }
        public bool IsMailServerSMTPPortValid()
        {
            int port = NotifySMTPPort;
            // IPEndPoint.MaxPort is 65535, so ports 1 through 65535 pass, while 0, negatives and
            // 65536 fail.
            return (port >= 1 && port <= IPEndPoint.MaxPort);
        }

        public bool IsZipPasswordValid()
        {
            // Goes through the ZipPassword getter, so the stored password is decrypted on every
            // call.
            return !string.IsNullOrEmpty(ZipPassword);
        }

        public bool IsRunJobUserValid()
        {
            return !string.IsNullOrEmpty(RunJobUserAccount);
        }

        // IDataErrorInfo members
        public string this[string columnName]
        {
            get
            {
                //
                // Note:  WPF calls this via data binding for every property on this viewmodel whenever anything changes
                //
                string result = string.Empty;
                // Returning an empty string tells WPF the field is valid. Case labels must match
                // property names exactly, and any name not listed here is reported valid.
                switch (columnName)
                {
                    // Both names share one check, so the error shows on whichever of the two
                    // fields WPF is querying.
                    case "NotifyFailuresSeparately":
                    case "NotifyFailureEmailAddresses":
                        if (NotifyFailuresSeparately && !AreFailureRecipientEmailAddressesValid())
                        {
                            result = "Please enter at least one valid email address";
                        }
                        break;
                    case "NotifyEmailAddresses":
                        // Recipient errors appear only while email notification is on; with it
                        // off, an empty or malformed list is accepted.
                        if (NotifyViaEmail && !AreRecipientEmailAddressesValid())
                        {
                            result = "Please enter at least one valid email address";
                        }
                        break;
                    case "NotifyFromAddress":
                        if (NotifyViaEmail && !IsFromAddressValid())
                        {
                            result = "Please enter a valid source email address or leave this field blank";
                        }
                        break;
                    case "NotifySMTPServer":
                        if (NotifyViaEmail && !IsMailServerSMTPHostValid())
                        {
                            result = "Please enter the SMTP server name or IP to use";
                        }
                        break;

                    case "NotifySMTPPort":
                        // Like the host check, this applies only while email notification is
                        // enabled.
                        if (NotifyViaEmail && !IsMailServerSMTPPortValid())
                        {
                            result = "Please enter a valid SMTP Port (usually 25, 465 or 587)";
                        }
                        break;

                    case "ZipPassword":
                        // EncryptZipFilesWithAES256 already includes IsEncryptionEnabled, so with
                        // SQB compression a missing password is not reported.
                        if (EncryptZipFilesWithAES256 && !IsZipPasswordValid())
                        {
                            result = "Please enter a password";
                        }
                        break;

                    case "TempFolder":
                        // The only check here not gated by an enable flag, so an empty or missing
                        // temp folder is reported in every configuration.
                        if (!IsTempFolderValid())
                        {
                            result = "Invalid Temp folder specified";
                        }
                        break;

                    case "RunJobUserAccount":
                        // Checked only while impersonation is on; the UseImpersonation setter
                        // raises this field so the check runs again when the flag changes.
                        if (UseImpersonation && !IsRunJobUserValid())
                        {
                            result = "Enter a valid username, such as CONTOSO\\backupuser";
                        }
                        break;
                }

                //
                // Trigger other INotifyProperty changes only here since this can cause StackOverflow exceptions, since this
                // callback is triggered for the property that is being validated too
                //
                RaisePropertyChanged(() => NotifyEmailEnabledAndValid);
                // Both are raised on every call, whatever property name was asked about, so
                // anything bound to them is re-read as often as WPF validates.
                RaisePropertyChanged(() => CanSave);

                return result;
            }
        }

        public string Error
        {
            // Null means no object-level error, so all error reporting goes through the indexer.
            get { return null; }
        }

        public bool NotifyEmailEnabledAndValid
        {
            get
            {
                return ((NotifyViaEmail && AreRecipientEmailAddressesValid() && !NotifyFailuresSeparately) ||
                        (AreFailureRecipientEmailAddressesValid() && IsMailServerSMTPHostValid() && IsMailServerSMTPPortValid() && IsFromAddressValid()));
            }
        }

        public bool CanSave
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Called once from the constructor; only the temp folder history is loaded here.
        /// </summary>
        void InitializeTransientProperties()
        {
            // Load Data for WPF Controls
            TempFolderHistory = new ObservableCollection<string>(UserSettingsRegistry.TempFolderHistory);
        }

        void SaveTempFolderHistory()
        {
            // Adds the current temp folder, trimmed, to the in-memory list before the whole list
            // is written back. A null TempFolder makes Trim throw before anything is stored.
            TempFolderHistory.Add(TempFolder.Trim());
            // ToList makes a copy, so later changes to TempFolderHistory reach
            // UserSettingsRegistry only when Save runs again.
            UserSettingsRegistry.TempFolderHistory = TempFolderHistory.ToList();
        }
    }
}
