/*
 * Exposes the application's GlobalSettings object to the UI, reading and writing each value
 * directly on that one shared instance. Three timeout settings are passed through
 * LanguageUtils.Clamp before being stored. The log file processing mode is a single enum shown as
 * two booleans. The two password properties keep only CryptoHelper output in the settings and
 * decrypt on every read. Clearing the application protection password also switches protection
 * off.
 */
using System;
using System.Linq;
using System.Windows;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.ViewModels
{
    public class GlobalSettingsViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Readonly reference. The settings object is never replaced, so every setter writes to the
        /// instance the caller passed in.
        /// </summary>
        private readonly GlobalSettings _globalSettings;

        #endregion Members

        #region Constructors

        public GlobalSettingsViewModel(GlobalSettings globalSettings)
        {
            _globalSettings = globalSettings;
        }

        #endregion Constructors

        #region Public Properties

        public bool Expect100ContinueServiceBehavior
        {
            get
            {
                return _globalSettings.Expect100ContinueServiceBehavior;
            }
            set
            {
                if (value != _globalSettings.Expect100ContinueServiceBehavior)
                {
                    _globalSettings.Expect100ContinueServiceBehavior = value;
                    RaisePropertyChanged(() => Expect100ContinueServiceBehavior);
                }
            }
        }

        public int SmtpTimeoutMins
        {
            get { return _globalSettings.SmtpTimeoutMins; }
            set
            {
                // The guard compares the raw incoming value, not the clamped one.
                if (_globalSettings.SmtpTimeoutMins != value)
                {
                    // Passed through LanguageUtils.Clamp with bounds 1 and 999 before storing. The
                    // notice then makes bindings read back the stored value.
                    _globalSettings.SmtpTimeoutMins = LanguageUtils.Clamp(value, 1, 999);
                    RaisePropertyChanged(() => SmtpTimeoutMins);
                }
            }
        }

        public int DbCommandTimeoutMins
        {
            get { return _globalSettings.DbCommandTimeoutMins; }
            set
            {
                if (_globalSettings.DbCommandTimeoutMins != value)
                {
                    // Bounds here are 0 and 99999, as for MaxBatchScriptExecMins.
                    _globalSettings.DbCommandTimeoutMins = LanguageUtils.Clamp(value, 0, 99999);
                    RaisePropertyChanged(() => DbCommandTimeoutMins);
                }
            }
        }

        public int MaxBatchScriptExecMins
        {
            get { return _globalSettings.MaxBatchScriptExecMins; }
            set
            {
                if (_globalSettings.MaxBatchScriptExecMins != value)
                {
                    _globalSettings.MaxBatchScriptExecMins = LanguageUtils.Clamp(value, 0, 99999);
                    RaisePropertyChanged(() => MaxBatchScriptExecMins);
                }
            }
        }

        public bool EnableBackgroundPriority
        {
            get { return _globalSettings.EnableBackgroundPriority; }
            set
            {
                if (_globalSettings.EnableBackgroundPriority != value)
                {
                    _globalSettings.EnableBackgroundPriority = value;
                    RaisePropertyChanged(() => EnableBackgroundPriority);
                }
            }
        }

        public bool EnableAnalytics
        {
            get { return _globalSettings.EnableAnalytics; }
            set
            {
                // Has no equality guard, so every set raises a notice, as do the other unguarded
                // setters below.
                _globalSettings.EnableAnalytics = value;
                RaisePropertyChanged(() => EnableAnalytics);

            }
        }

        public bool EnableAutoUpdateChecks
        {
            get { return _globalSettings.EnableAutoUpdateChecks; }
            set
            {
                _globalSettings.EnableAutoUpdateChecks = value;
                RaisePropertyChanged(() => EnableAutoUpdateChecks);
            }
        }

        public bool EnableLogFileProcessing
        {
            get { return _globalSettings.EnableLogFileProcessing; }
            set
            {
                if (_globalSettings.EnableLogFileProcessing != value)
                {
                    _globalSettings.EnableLogFileProcessing = value;
                    RaisePropertyChanged(() => EnableLogFileProcessing);
                }
            }
        }

        public bool IsLogFileProcessingTypeZip
        {
            get { return (_globalSettings.LogFileProcessingType == LogFileProcessingType.Zip); }
            set
            {
                // The two booleans share one enum field. Setting this to true selects Zip, and
                // setting it to false selects Delete.
                _globalSettings.LogFileProcessingType = (value == true ? LogFileProcessingType.Zip : LogFileProcessingType.Delete);
                RaisePropertyChanged(() => IsLogFileProcessingTypeZip);
            }
        }

        public bool IsLogFileProcessingTypeDelete
        {
            get { return (_globalSettings.LogFileProcessingType == LogFileProcessingType.Delete); }
            set
            {
                // This setter mirrors IsLogFileProcessingTypeZip: true selects Delete, and false
                // selects Zip.
                _globalSettings.LogFileProcessingType = (value == true ? LogFileProcessingType.Delete : LogFileProcessingType.Zip);
                RaisePropertyChanged(() => IsLogFileProcessingTypeDelete);
            }
        }

        public int LogFileProcessingIntervalDaysMax
        {
            // A fixed cap that is applied only when the interval is read.
            get { return 999999; }
        }

        public int LogFileProcessingIntervalDays
        {
            // A stored value above the cap reads back as the cap; for example, 2000000 is shown as
            // 999999. The setter stores whatever it receives without the cap.
            get { return Math.Min(_globalSettings.LogFileProcessingIntervalDays, LogFileProcessingIntervalDaysMax); }
            set
            {
                if (_globalSettings.LogFileProcessingIntervalDays != value)
                {
                    _globalSettings.LogFileProcessingIntervalDays = value;
                    RaisePropertyChanged(() => LogFileProcessingIntervalDays);
                }
            }
        }


        public BackupJobSettings DefaultBackupJobSettings
        {
            get { return _globalSettings.DefaultBackupJobSettings; }
            set
            {
                // Replaces the whole job settings object rather than copying values into the
                // existing one.
                _globalSettings.DefaultBackupJobSettings = value;
                RaisePropertyChanged(() => DefaultBackupJobSettings);
            }
        }

        public bool AutoUpdateUseProxy
        {
            get { return _globalSettings.AutoUpdateUseProxy; }
            set
            {
                _globalSettings.AutoUpdateUseProxy = value;
                RaisePropertyChanged(() => AutoUpdateUseProxy);
            }
        }

        public string AutoUpdateProxyAddress
        {
            get { return _globalSettings.AutoUpdateProxyAddress; }
            set
            {
                _globalSettings.AutoUpdateProxyAddress = value;
                RaisePropertyChanged(() => AutoUpdateProxyAddress);
            }
        }

        public string AutoUpdateProxyLogin
        {
            get { return _globalSettings.AutoUpdateProxyLogin; }
            set
            {
                _globalSettings.AutoUpdateProxyLogin = value;
                RaisePropertyChanged(() => AutoUpdateProxyLogin);
            }
        }

        public string AutoUpdateProxyPassword
        {
            // password is decrypted on get and encrypted on set
            get { return CryptoHelper.DecryptString(_globalSettings.AutoUpdateProxyPassword); }
            set
            {
                _globalSettings.AutoUpdateProxyPassword = CryptoHelper.EncryptString(value);
                RaisePropertyChanged(() => AutoUpdateProxyPassword);
            }
        }

        public int AutoUpdateProxyPort
        {
            get { return _globalSettings.AutoUpdateProxyPort; }
            set
            {
                // Stored as given, with no range check on the port number.
                _globalSettings.AutoUpdateProxyPort = value;
                RaisePropertyChanged(() => AutoUpdateProxyPort);
            }
        }

        public bool EnableHardwareGraphicsRenderingMode
        {
            get { return _globalSettings.EnableHardwareGraphicsRenderingMode; }
            set
            {
                _globalSettings.EnableHardwareGraphicsRenderingMode = value;
                RaisePropertyChanged(() => EnableHardwareGraphicsRenderingMode);
            }
        }

        public bool EnableApplicationProtection
        {
            get { return _globalSettings.EnableApplicationProtection; }
            set
            {
                _globalSettings.EnableApplicationProtection = value;
                RaisePropertyChanged(() => EnableApplicationProtection);
            }
        }

        public string ApplicationProtectionPassword
        {
            get { return CryptoHelper.DecryptString(_globalSettings.ApplicationProtectionPassword); }
            set
            {
                // The encrypted form is stored before the blank check, so a blank password is
                // still written.
                _globalSettings.ApplicationProtectionPassword = CryptoHelper.EncryptString(value);
                RaisePropertyChanged(() => ApplicationProtectionPassword);

                // we need to turn off application password protection if password is blank
                if (string.IsNullOrWhiteSpace(value))
                    EnableApplicationProtection = false;
            }
        }

        #endregion Public Properties

    }
}
