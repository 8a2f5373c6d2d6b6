/*
 * Holds the settings for one backup job: working folders and cleanup, upload retries, the account
 * to run the job under, SQL backup options, zip compression and encryption, notification channels
 * and recipients, before and after scripts, and SMTP details. The constructor sets every default,
 * and most properties then just read and write a private field. The SMTP properties pass through
 * to a private EmailSettings object that the constructor creates, so they work only on a
 * constructed instance. Two getters do more than read a field: TempFolderResolved creates the
 * folder on disk, and UseImpersonation also checks the account name. After deserialization,
 * OnDeserialized turns the older combined notification flags into per-backup-type success and
 * failure flags.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Data
{
    /// <summary>
    /// Settings object for one job. Any field the constructor does not assign starts at the
    /// language default: false, zero or null.
    /// </summary>
    public class BackupJobSettings
    {
        /// <summary>
        /// Raw switch behind UseImpersonation. Reading the property also needs a non-empty account
        /// name, so this field alone does not turn impersonation on.
        /// </summary>
        private bool _impersonation;
        /// <summary>
        /// Created once in the constructor and never reassigned. Every NotifySMTP* and
        /// NotifyEmailType* property reads and writes through it.
        /// </summary>
        private readonly EmailSettings _emailSettings;

        /// <summary>
        /// Sets the defaults for a new job. Failure notices are on for all three backup types and
        /// success notices stay off. Old differential and log backups are auto-deleted, keeping the
        /// newest full backup. SQL Server compression is used, offline databases are skipped, and
        /// uploads are retried. Fields left out here default to false, such as
        /// SkipReadOnlyDatabases, NotifyViaEmail and BatchScriptUsePowerShell.
        /// </summary>
        public BackupJobSettings()
        {
            _emailSettings = new EmailSettings();
            NotifyFullFailure = true;
            NotifyDiffFailure = true;
            NotifyTransFailure = true;
            AutoDeleteOldDiffBackups = true;
            AutoDeleteOldTransBackups = true;
            AutoDeleteRetainMostRecentFull = true;
            ZipCompressionLevel = ZipCompressionLevel.Normal;
            ZipEncryptionType = ZipEncryptionType.None;
            // Goes through the TempFolder setter. The folder is not created here; that happens on
            // the first read of TempFolderResolved.
            TempFolder = GlobalStrings.BackupTempFolder;
            _tempFolderAlt = String.Empty;
            _verifyBackup = false;
            _enableChecksum = false;
            _copyBackup = false;
            // Backs DatabaseTimeoutSecs, so a new job allows 120 seconds.
            _backupTimeout = 120;
            _notifyFromAddress = String.Empty;
            _notifyFromName = String.Empty;
            _notifyEmailAddresses = String.Empty;
            _notifyFailureEmailAddresses = String.Empty;
            _scriptBeforeBackup = String.Empty;
            _scriptAfterBackup = String.Empty;
            _scriptsEnabled = false;
            _batchScriptBeforeBackup = String.Empty;
            _batchScriptAfterBackup = String.Empty;
            _batchScriptsEnabled = false;
            _runJobUserAccount = String.Empty;
            _runJobPassword = String.Empty;
            _compression = CompressionMethod.Zip;
            _scriptFullOnly = false;
            // Copies the shared template text from Messages into this job. Later edits to this
            // job's template do not change the default.
            _notifySubjectTemplate = DefaultNotifySubjectTemplate;
            _zipCompressionSingleCore = false;
            _skipOfflineDatabases = true;
            _skipLogBackupsForSimpleDatabases = true;
            _useDatabaseFolders = false;
            _useBackupTypeFolders = false;
            _zipVerifyAfterAdd = false;
            _useSQLCompression = true;
            _applyBackupCommandParams = false;
            _backupCommandParams = String.Empty;
            _zipPassword = String.Empty;
            _uploadFilesInline = false;
            // With this default, a run where every database is skipped counts as an error.
            _backupSkip_ConsideredError = true;
            _notifyViaDesktop = true;
            // upload retries:
            _uploadRetriesEnabled = true;
            // Upload retry defaults: wait 10 seconds between tries, and try at most 6 times.
            _failedUploadRetryWaitSecs = 10;
            _failedUploadRetryMaxAttempts = 6;

            NotifyUseGlobalEmailSettings = !String.IsNullOrEmpty(NotifySMTPServer);
            // Starts as an empty list so callers can add webhook ids without a null check. The
            // public setter can still replace it with null.
            NotifyWebhookIds = new List<string>();
            SkippedDatabaseMinimalLogging = false;
            // New jobs warn about backup chain problems by default.
            BackupChainValidationType = BackupChainValidationType.Warn;
        }

        #region folders and alt

        /// <summary>
        /// Path of the working folder. It is set from GlobalStrings.BackupTempFolder in the
        /// constructor and can be changed freely.
        /// </summary>
        private string _tempFolder;
        public string TempFolder
        {
            get { return _tempFolder; }
            set { _tempFolder = value; }
        }

        /// <summary>
        /// Second folder path. It starts empty, and nothing in this class reads it.
        /// </summary>
        private string _tempFolderAlt;
        public string TempFolderAlt
        {
            get { return _tempFolderAlt; }
            set { _tempFolderAlt = value; }
        }

        private bool _autoDeleteOldDiffBackups;
        public bool AutoDeleteOldDiffBackups
        {
            get { return _autoDeleteOldDiffBackups; }
            set { _autoDeleteOldDiffBackups = value; }
        }

        private bool _autoDeleteOldTransBackups;
        public bool AutoDeleteOldTransBackups
        {
            get { return _autoDeleteOldTransBackups; }
            set { _autoDeleteOldTransBackups = value; }
        }

        private bool _autoDeleteRetainMostRecentFull;
        public bool AutoDeleteRetainMostRecentFull
        {
            get { return _autoDeleteRetainMostRecentFull; }
            set { _autoDeleteRetainMostRecentFull = value; }
        }

        /// <summary>
        /// Backs SkippingAllBackupsConsideredError. Its default is true.
        /// </summary>
        private bool _backupSkip_ConsideredError;
        public bool SkippingAllBackupsConsideredError
        {
            get { return _backupSkip_ConsideredError; }
            set { _backupSkip_ConsideredError = value; }
        }

        private bool _skipOfflineDatabases;
        public bool SkipOfflineDiscoveredDatabases
        {
            get { return _skipOfflineDatabases; }
            set { _skipOfflineDatabases = value; }
        }

        /// <summary>
        /// Backs SkipReadOnlyDatabases. The constructor does not set it, so it starts false.
        /// </summary>
        private bool _skipReadWriteDatabases;
        public bool SkipReadOnlyDatabases
        {
            get { return _skipReadWriteDatabases; }
            set { _skipReadWriteDatabases = value; }
        }

        private bool _skipLogBackupsForSimpleDatabases;
        public bool SkipLogBackupsForSimpleRecoveryDatabases
        {
            get { return _skipLogBackupsForSimpleDatabases; }
            set { _skipLogBackupsForSimpleDatabases = value; }
        }

        /// <summary>
        /// Backs SkippedDatabaseMinimalLogging. The constructor sets it to false.
        /// </summary>
        private bool _notifySkippedDatabaseMinimalLogging;
        public bool SkippedDatabaseMinimalLogging
        {
            get { return _notifySkippedDatabaseMinimalLogging; }
            set { _notifySkippedDatabaseMinimalLogging = value; }
        }


        private bool _useDatabaseFolders;
        public bool UseDatabaseFolders
        {
            get { return _useDatabaseFolders; }
            set { _useDatabaseFolders = value; }
        }

        private bool _useBackupTypeFolders;
        public bool UseBackupTypeFolders
        {
            get { return _useBackupTypeFolders; }
            set { _useBackupTypeFolders = value; }
        }


        private bool _uploadFilesInline;
        public bool UploadBackupFilesInline
        {
            get { return _uploadFilesInline; }
            set { _uploadFilesInline = value; }
        }

        /// <summary>
        /// Backs EnableFailedUploadRetries. It works together with the wait and attempt counts
        /// below.
        /// </summary>
        private bool _uploadRetriesEnabled;
        public bool EnableFailedUploadRetries
        {
            get { return _uploadRetriesEnabled; }
            set { _uploadRetriesEnabled = value; }
        }

        /// <summary>
        /// Number of seconds between upload retries. Its default is 10.
        /// </summary>
        private int _failedUploadRetryWaitSecs;
        public int FailedUploadRetryWaitSecs
        {
            get { return _failedUploadRetryWaitSecs; }
            set { _failedUploadRetryWaitSecs = value; }
        }

        /// <summary>
        /// Maximum number of upload tries. Its default is 6.
        /// </summary>
        private int _failedUploadRetryMaxAttempts;
        public int FailedUploadRetryMaxAttempts
        {
            get { return _failedUploadRetryMaxAttempts; }
            set { _failedUploadRetryMaxAttempts = value; }
        }

        #endregion

        #region impersonation

        /// <summary>
        /// This getter has a side effect. If TempFolder does not exist, it creates the folder along
        /// with any missing parent folders, then returns the path unchanged. A null TempFolder
        /// makes Directory.CreateDirectory throw ArgumentNullException, and an empty one makes it
        /// throw ArgumentException.
        /// </summary>
        public string TempFolderResolved
        {
            get
            {
                if (!Directory.Exists(TempFolder))
                {
                    Directory.CreateDirectory(TempFolder);
                }
                return TempFolder;
            }
        }

        /// <summary>
        /// True only when the flag is set and RunJobUserAccount is non-empty. For example, if the
        /// flag is set but the account is "" or null, this returns false. Setting the property only
        /// stores the flag.
        /// </summary>
        public bool UseImpersonation
        {
            get { return _impersonation && !String.IsNullOrEmpty(RunJobUserAccount); }
            set { _impersonation = value; }
        }

        private string _runJobUserAccount;
        public string RunJobUserAccount
        {
            get { return _runJobUserAccount; }
            set { _runJobUserAccount = value; }
        }

        /// <summary>
        /// Password that goes with RunJobUserAccount. It is kept as a plain string and starts
        /// empty.
        /// </summary>
        private string _runJobPassword;
        public string RunJobPassword
        {
            get { return _runJobPassword; }
            set { _runJobPassword = value; }
        }

        /// <summary>
        /// The user part of RunJobUserAccount. CredentialHelper splits the account, and it is
        /// worked out again on every read.
        /// </summary>
        public string RunJobUser
        {
            get { return GetRunJobUser(RunJobUserAccount); }
        }

        /// <summary>
        /// The domain part of RunJobUserAccount. CredentialHelper works it out on every read.
        /// </summary>
        public string RunJobDomain
        {
            get { return GetRunJobDomain(RunJobUserAccount); }
        }

        /// <summary>
        /// Static so that callers can split an account string they have not yet stored in a
        /// settings object. RunJobUser and RunJobDomain use the same helpers, so both paths split
        /// names the same way.
        /// </summary>
        public static string GetRunJobUser(string runJobUserAccount)
        {
            return CredentialHelper.GetAccountUsername(runJobUserAccount);
        }

        public static string GetRunJobDomain(string runJobUserAccount)
        {
            return CredentialHelper.GetAccountDomain(runJobUserAccount);
        }

        #endregion impersonation

        #region sql backup setting

        /// <summary>
        /// Backs DatabaseTimeoutSecs. Its default is 120.
        /// </summary>
        private int _backupTimeout;
        public int DatabaseTimeoutSecs
        {
            get { return _backupTimeout; }
            set { _backupTimeout = value; }
        }

        private bool _enableChecksum;
        public bool DatabaseEnableChecksum
        {
            get { return _enableChecksum; }
            set { _enableChecksum = value; }
        }

        private bool _verifyBackup;
        public bool DatabaseVerifyBackup
        {
            get { return _verifyBackup; }
            set { _verifyBackup = value; }
        }

        /// <summary>
        /// Backs DatabaseVerifyFullBackupsOnly. The constructor does not set it, so it starts
        /// false.
        /// </summary>
        private bool _verifyFullBackupOnly;
        public bool DatabaseVerifyFullBackupsOnly
        {
            get { return _verifyFullBackupOnly; }
            set { _verifyFullBackupOnly = value; }
        }

        private bool _copyBackup;
        public bool DatabaseCopyOnly
        {
            get { return _copyBackup; }
            set { _copyBackup = value; }
        }

        /// <summary>
        /// When this is on, BackupCommandParams holds extra backup command text. It is off by
        /// default, with empty text.
        /// </summary>
        private bool _applyBackupCommandParams;
        public bool ApplyBackupCommandParams
        {
            get { return _applyBackupCommandParams; }
            set { _applyBackupCommandParams = value; }
        }

        private string _backupCommandParams;
        public string BackupCommandParams
        {
            get { return _backupCommandParams; }
            set { _backupCommandParams = value; }
        }

        /// <summary>
        /// How backup chain checks are handled. The default is Warn.
        /// </summary>
        private BackupChainValidationType _validateBackupChainType;
        public BackupChainValidationType BackupChainValidationType
        {
            get { return _validateBackupChainType; }
            set { _validateBackupChainType = value; }
        }

        #endregion sql backup setting

        #region compression / encryption setting

        /// <summary>
        /// Both zip settings start at Normal compression and no encryption.
        /// </summary>
        private ZipCompressionLevel _compLevel;
        public ZipCompressionLevel ZipCompressionLevel
        {
            get { return _compLevel; }
            set { _compLevel = value; }
        }

        private ZipEncryptionType _encryptType;
        public ZipEncryptionType ZipEncryptionType
        {
            get { return _encryptType; }
            set { _encryptType = value; }
        }

        /// <summary>
        /// Password for zip encryption. It starts empty and is kept as a plain string.
        /// </summary>
        private string _zipPassword;
        public string ZipPassword
        {
            get { return _zipPassword; }
            set { _zipPassword = value; }
        }

        /// <summary>
        /// Backs CompressionType. Its default is CompressionMethod.Zip.
        /// </summary>
        private CompressionMethod _compression;
        public CompressionMethod CompressionType
        {
            get { return _compression; }
            set { _compression = value; }
        }

        private bool _zipCompressionSingleCore;
        public bool ZipCompressionSingleCore
        {
            get { return _zipCompressionSingleCore; }
            set { _zipCompressionSingleCore = value; }
        }

        private bool _zipVerifyAfterAdd;
        public bool ZipVerifyAfterAdd
        {
            get { return _zipVerifyAfterAdd; }
            set { _zipVerifyAfterAdd = value; }
        }

        /// <summary>
        /// Backs UseSQLServerBackupCompression. Its default is true.
        /// </summary>
        private bool _useSQLCompression;
        public bool UseSQLServerBackupCompression
        {
            get { return _useSQLCompression; }
            set { _useSQLCompression = value; }
        }

        #endregion compression / encryption setting

        #region notifications setup

        //desktop
        private bool _notifyViaDesktop;
        /// <summary>
        /// Desktop notifications are on by default.
        /// </summary>
        public bool NotifyViaDesktop
        {
            get { return _notifyViaDesktop; }
            set { _notifyViaDesktop = value; }
        }

        //email
        private bool _notifyViaEmail;
        /// <summary>
        /// Email notification switch. The constructor does not set it, so email is off for a new
        /// job.
        /// </summary>
        public bool NotifyViaEmail
        {
            get { return _notifyViaEmail; }
            set { _notifyViaEmail = value; }
        }

        private string _notifyEmailAddresses;
        public string NotifyEmailAddresses
        {
            get { return _notifyEmailAddresses; }
            set { _notifyEmailAddresses = value; }
        }

        /// <summary>
        /// Second list of recipients. NotifyFailuresSeparately, which starts false, sits next to
        /// it.
        /// </summary>
        private string _notifyFailureEmailAddresses;
        public string NotifyFailureEmailAddresses
        {
            get { return _notifyFailureEmailAddresses; }
            set { _notifyFailureEmailAddresses = value; }
        }

        private bool _notifyFailuresSeparately;
        public bool NotifyFailuresSeparately
        {
            get { return _notifyFailuresSeparately; }
            set { _notifyFailuresSeparately = value; }
        }

        private string _notifyFromAddress;
        public string NotifyFromAddress
        {
            get { return _notifyFromAddress; }
            set { _notifyFromAddress = value; }
        }

        private string _notifyFromName;
        public string NotifyFromName
        {
            get { return _notifyFromName; }
            set { _notifyFromName = value; }
        }

        /// <summary>
        /// Starts with the value of DefaultNotifySubjectTemplate.
        /// </summary>
        private string _notifySubjectTemplate;
        public string NotifySubjectTemplate
        {
            get { return _notifySubjectTemplate; }
            set { _notifySubjectTemplate = value; }
        }

        //webhooks
        private List<string> _notifyWebhookIds;
        /// <summary>
        /// The public setter replaces the whole list, so readers cannot assume it is non-null after
        /// outside assignment.
        /// </summary>
        public List<string> NotifyWebhookIds
        {
            get { return _notifyWebhookIds; }
            set { _notifyWebhookIds = value; }
        }

        /// <summary>
        /// Reads the resource text each time it is called. It is shared by all jobs and holds no
        /// state.
        /// </summary>
        public static string DefaultNotifySubjectTemplate
        {
            get { return Messages.EmailDefaultSubjectContent; }
        }

        //obsolete
        private bool _notifySuccess;
        /// <summary>
        /// Older combined flags, kept private. Within this class, OnDeserialized is the only code
        /// that reads them, and it clears the success and failure flags after moving their values.
        /// </summary>
        private bool NotifySuccess
        {
            get { return _notifySuccess; }
            set { _notifySuccess = value; }
        }

        private bool _notifyFailures;
        private bool NotifyFailures
        {
            get { return _notifyFailures; }
            set { _notifyFailures = value; }
        }

        private bool _notifyFull;
        private bool NotifyFull
        {
            get { return _notifyFull; }
            set { _notifyFull = value; }
        }

        private bool _notifyDiff;
        private bool NotifyDiff
        {
            get { return _notifyDiff; }
            set { _notifyDiff = value; }
        }

        private bool _notifyTrans;
        private bool NotifyTrans
        {
            get { return _notifyTrans; }
            set { _notifyTrans = value; }
        }

        /// <summary>
        /// Per-type notification flags. By default the failure flags are true and the success flags
        /// are false. OnDeserialized may overwrite them from the older flags.
        /// </summary>
        private bool _notifyFullSuccess;
        public bool NotifyFullSuccess
        {
            get { return _notifyFullSuccess; }
            set { _notifyFullSuccess = value; }
        }

        private bool _notifyFullFailure;
        public bool NotifyFullFailure
        {
            get { return _notifyFullFailure; }
            set { _notifyFullFailure = value; }
        }

        private bool _notifyDiffSuccess;
        public bool NotifyDiffSuccess
        {
            get { return _notifyDiffSuccess; }
            set { _notifyDiffSuccess = value; }
        }

        private bool _notifyDiffFailure;
        public bool NotifyDiffFailure
        {
            get { return _notifyDiffFailure; }
            set { _notifyDiffFailure = value; }
        }

        private bool _notifyTransSuccess;
        public bool NotifyTransSuccess
        {
            get { return _notifyTransSuccess; }
            set { _notifyTransSuccess = value; }
        }

        private bool _notifyTransFailure;
        public bool NotifyTransFailure
        {
            get { return _notifyTransFailure; }
            set { _notifyTransFailure = value; }
        }

        #endregion

        #region scripts

        //before backup script settings
        private string _scriptBeforeBackup;
        public string ScriptBeforeBackup
        {
            get { return _scriptBeforeBackup; }
            set { _scriptBeforeBackup = value; }
        }

        //after backup script settings
        private string _scriptAfterBackup;
        public string ScriptAfterBackup
        {
            get { return _scriptAfterBackup; }
            set { _scriptAfterBackup = value; }
        }

        //fire only on full backup
        private bool _scriptFullOnly;
        /// <summary>
        /// When this is on, the before and after scripts are meant to run only for full backups. It
        /// starts false.
        /// </summary>
        public bool ScriptFireOnFullOnly
        {
            get { return _scriptFullOnly; }
            set { _scriptFullOnly = value; }
        }

        /// <summary>
        /// Master switch for ScriptBeforeBackup and ScriptAfterBackup. It starts false with both
        /// scripts empty.
        /// </summary>
        private bool _scriptsEnabled;
        public bool ScriptsEnabled
        {
            get { return _scriptsEnabled; }
            set { _scriptsEnabled = value; }
        }

        //before backup BATCH script settings
        private string _batchScriptBeforeBackup;
        /// <summary>
        /// Batch scripts have their own switch, their own full-only flag, and a PowerShell flag.
        /// All three start false.
        /// </summary>
        public string BatchScriptBeforeBackup
        {
            get { return _batchScriptBeforeBackup; }
            set { _batchScriptBeforeBackup = value; }
        }

        //after backup BATCH script settings
        private string _batchScriptAfterBackup;
        public string BatchScriptAfterBackup
        {
            get { return _batchScriptAfterBackup; }
            set { _batchScriptAfterBackup = value; }
        }

        //fire only on full backup
        private bool _batchScriptFullOnly;
        public bool BatchScriptFireOnFullOnly
        {
            get { return _batchScriptFullOnly; }
            set { _batchScriptFullOnly = value; }
        }

        private bool _batchScriptUsePowerShell;
        public bool BatchScriptUsePowerShell
        {
            get { return _batchScriptUsePowerShell; }
            set { _batchScriptUsePowerShell = value; }
        }

        private bool _batchScriptsEnabled;
        public bool BatchScriptsEnabled
        {
            get { return _batchScriptsEnabled; }
            set { _batchScriptsEnabled = value; }
        }
        #endregion scripts

        #region smtp settings

        /// <summary>
        /// Backs NotifyUseGlobalEmailSettings. The constructor sets it from whether the default
        /// SMTP server name is empty.
        /// </summary>
        private bool _useGlobalEmailSettings;
        public bool NotifyUseGlobalEmailSettings
        {
            get { return _useGlobalEmailSettings; }
            set { _useGlobalEmailSettings = value; }
        }

        /// <summary>
        /// The SMTP properties below keep no state of their own. Each one reads or writes the
        /// matching member of _emailSettings.
        /// </summary>
        public string NotifySMTPServer
        {
            get { return _emailSettings.SMTPServer; }
            set { _emailSettings.SMTPServer = value; }
        }
        public int NotifySMTPPort
        {
            get { return _emailSettings.SMTPPort; }
            set { _emailSettings.SMTPPort = value; }
        }
        public string NotifySMTPUsername
        {
            get { return _emailSettings.SMTPUsername; }
            set { _emailSettings.SMTPUsername = value; }
        }
        public string NotifySMTPPassword
        {
            get { return _emailSettings.SMTPPassword; }
            set { _emailSettings.SMTPPassword = value; }
        }
        public bool NotifyEnableSSL
        {
            get { return _emailSettings.SMTPEnableSSL; }
            set { _emailSettings.SMTPEnableSSL = value; }
        }

        /// <summary>
        /// Three email type flags. This class does not keep them mutually exclusive.
        /// </summary>
        public bool NotifyEmailTypeGmail
        {
            get { return _emailSettings.EmailTypeGmail; }
            set { _emailSettings.EmailTypeGmail = value; }
        }

        public bool NotifyEmailTypeOffice365
        {
            get { return _emailSettings.EmailTypeOffice365; }
            set { _emailSettings.EmailTypeOffice365 = value; }
        }

        public bool NotifyEmailTypeCustom
        {
            get { return _emailSettings.EmailTypeCustom; }
            set { _emailSettings.EmailTypeCustom = value; }
        }
        #endregion


        /// <summary>
        /// Runs after an instance is deserialized and migrates the older settings. If either old
        /// flag is set, each new flag becomes the success or failure flag ANDed with that backup
        /// type's flag. For example, Success=true, Failures=false, Full=true, Diff=false and
        /// Trans=true give FullSuccess=true and TransSuccess=true, and all other new flags false.
        /// If neither old flag is set, the new flags keep their deserialized values.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            //migrate from old settings to new (full/diff)
            if (NotifySuccess || NotifyFailures)
            {
                NotifyFullSuccess = NotifySuccess && NotifyFull;
                NotifyFullFailure = NotifyFailures && NotifyFull;
                NotifyDiffSuccess = NotifySuccess && NotifyDiff;
                NotifyDiffFailure = NotifyFailures && NotifyDiff;
                NotifyTransSuccess = NotifySuccess && NotifyTrans;
                NotifyTransFailure = NotifyFailures && NotifyTrans;
                // Must run after the six assignments above, because they read these flags.
                // Clearing them makes the migration happen only once, so a later reload will not
                // overwrite settings the user has changed since.
                NotifySuccess = false;
                NotifyFailures = false;
            }
        }
    }
}
