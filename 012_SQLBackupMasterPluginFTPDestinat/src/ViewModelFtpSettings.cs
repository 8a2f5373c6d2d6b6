using SQLBackupMaster.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using SQLBackupMaster.Data.Utility;
using Rebex.Net;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    /// <summary>
    /// Edits FTP destination settings in _backupDestBuffer. SyncSettingsToDestination copies them
    /// to a BackupDestination, and ValidateInput checks host, user and key path.
    /// </summary>
    public class ViewModelFtpSettings : ViewModelDestSettingsCommon, IValidateInput
    {
        /// <summary>
        /// Creates an instance of this viewmodel
        /// </summary>
        /// <param name="dest">The backup destination this will belong to</param>
        public ViewModelFtpSettings(BackupDestination dest) : base(dest) { }

        #region Backing Stores
        /// <summary>
        /// Which FTP AuthTypes are supported by this destination plugin. May be none, one, or a pluaral of them
        /// </summary>
        public IEnumerable<FTPAuthType> FTPAuthTypes { get { return Enum.GetValues(typeof(FTPAuthType)).Cast<FTPAuthType>(); } }

        /// <summary>
        /// Which FTP ConnectionTypes are supported by this destination plugin. May be none, one, or a pluaral of them
        /// </summary>
        public IEnumerable<FTPConnectionType> FTPConnectionTypes { get { return Enum.GetValues(typeof(FTPConnectionType)).Cast<FTPConnectionType>(); } }

        /// <summary>
        /// Which FTP Speedlimits are supported by this destination plugin. May be none, one, or a pluaral of them
        /// </summary>
        public IEnumerable<FTPSpeedLimit> FTPSpeedLimits { get { return Enum.GetValues(typeof(FTPSpeedLimit)).Cast<FTPSpeedLimit>(); } }

        public IEnumerable<FTPProxyType> FTPProxyTypes
        {
            // The list offered to the UI depends on the enum's declared order. Only proxy types at
            // or below MaxProxyType are included, so it shrinks and grows as ConnectionType
            // changes.
            get { return Enum.GetValues(typeof(FTPProxyType)).Cast<FTPProxyType>().Where(ValidCombinatoinsForConnectionType); }
        }

        /// <summary>
        /// These three flags depend only on ConnectionType, and all are false for SFTP.
        /// </summary>
        public bool IsNonSshConnectionType => ConnectionType != FTPConnectionType.SFTP;
        public bool PassiveModeOptionEnabled => ConnectionType != FTPConnectionType.SFTP;
        public bool ExtendedPassiveModeOptionEnabled => PassiveModeOptionEnabled;
        // FTPDOUBLELOGIN for FTP and SOCKS5 for the other connection types
        public FTPProxyType MaxProxyType => ConnectionType == FTPConnectionType.FTP ? FTPProxyType.FTPDOUBLELOGIN : FTPProxyType.SOCKS5;
        /// <summary>
        /// This is true only for SFTP combined with key-file auth, and the key-path field is meant
        /// to be shown only then.
        /// </summary>
        public bool IsPrivateKeyFileAuthType => AuthType == FTPAuthType.PrivateKeyFile && !IsNonSshConnectionType;

        /// <summary>
        /// A way for a plugin to provide a breif summary of the destinations configuration to show in the destinations overview
        /// </summary>
        public override string ConfigPreview => $"Catalog {HostAddress}";

        public string HostAddress
        {
            get { return _backupDestBuffer.GetSettingOrDefault("Host", string.Empty); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != HostAddress)
                {
                    // Trim throws on null. The stored host is trimmed, and it is trimmed again
                    // when synced.
                    _backupDestBuffer.Settings["Host"] = value.Trim();
                    OnPropertyChanged("Host");
                }
            }
        }

        public int Port
        {
            // The default of 21 matches the default connection type, FTP.
            get { return _backupDestBuffer.GetSettingOrDefault("Port", 21); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != Port)
                {
                    _backupDestBuffer.Settings["Port"] = value;

                    OnPropertyChanged(nameof(Port));
                }
            }
        }

        public bool KeepAliveDuringTransfer
        {
            get { return _backupDestBuffer.GetSettingOrDefault("KeepAliveDuringTransfer", false); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != KeepAliveDuringTransfer)
                {
                    _backupDestBuffer.Settings["KeepAliveDuringTransfer"] = value;

                    OnPropertyChanged(nameof(KeepAliveDuringTransfer));
                }
            }
        }

        public string Username
        {
            get { return _backupDestBuffer.GetSettingOrDefault("Username", string.Empty); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != Username)
                {
                    // Only the trimmed name is stored. Setting " bob" over "bob" still counts as a
                    // change, because the comparison uses the untrimmed value.
                    _backupDestBuffer.Settings["Username"] = value.Trim();
                    OnPropertyChanged(nameof(Username));
                }
            }
        }

        public string Password
        {
            // The buffer holds the encrypted form, and this getter returns plain text. The
            // setter's equality check therefore compares plain text.
            get { return CryptoHelper.DecryptString(_backupDestBuffer.GetSettingOrDefault("Password", string.Empty)); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != Password)
                {
                    // The value is trimmed before encryption, so leading or trailing spaces never
                    // reach the stored password. A null value throws on Trim.
                    _backupDestBuffer.Settings["Password"] = CryptoHelper.EncryptString(value.Trim());

                    OnPropertyChanged(nameof(Password));
                }
            }
        }
        public bool LogFTPSession
        {
            get { return _backupDestBuffer.GetSettingOrDefault("LogFTPSession", false); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != LogFTPSession)
                {
                    _backupDestBuffer.Settings["LogFTPSession"] = value;

                    OnPropertyChanged(nameof(LogFTPSession));
                }
            }
        }

        public bool PassiveMode
        {
            get { return _backupDestBuffer.GetSettingOrDefault("PassiveMode", true); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != PassiveMode)
                {
                    _backupDestBuffer.Settings["PassiveMode"] = value;

                    OnPropertyChanged(nameof(PassiveMode));
                    OnPropertyChanged(nameof(PassiveModeOptionEnabled));
                    OnPropertyChanged(nameof(ExtendedPassiveModeOptionEnabled));
                    // The passive-mode flags and ExtendedPassiveMode are re-announced together so
                    // dependent controls refresh with PassiveMode.
                    OnPropertyChanged(nameof(ExtendedPassiveMode));
                }
            }
        }
        public bool ExtendedPassiveMode
        {
            get { return _backupDestBuffer.GetSettingOrDefault("ExtendedPassiveMode", false); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ExtendedPassiveMode)
                {
                    _backupDestBuffer.Settings["ExtendedPassiveMode"] = value;

                    OnPropertyChanged(nameof(ExtendedPassiveMode));                   
                }
            }
        }
        public bool SslAcceptAllCertificates
        {
            get { return _backupDestBuffer.GetSettingOrDefault("AcceptAllCertificates", false); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != SslAcceptAllCertificates)
                {
                    _backupDestBuffer.Settings["AcceptAllCertificates"] = value;
                    OnPropertyChanged("AcceptAllCertificates");
                }
            }
        }

        /// <summary>
        /// The TlsVerson(s) that are allowed. Bit flaged like other Rebex bit field enums do
        /// </summary>
        /// <returns>TlsVersion</returns>
        private TlsVersion TlsVersionSetting() => _backupDestBuffer.GetSettingOrDefault("AllowedTlsVersions", TlsVersion.SSL30 | TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12);
        /// <summary>
        /// All five Allow* flags share this one stored bit field, so any write raises change for
        /// all of them. The value is stored as an int, the same form SyncSettingsToDestination
        /// writes.
        /// </summary>
        private void TlsVersionSetting(TlsVersion desiredSetting)
        {
            if (desiredSetting != TlsVersionSetting())
            {
                _backupDestBuffer.Settings["AllowedTlsVersions"] = (int)desiredSetting;

                OnPropertyChanged(nameof(AllowSSL30));
                OnPropertyChanged(nameof(AllowTls10));
                OnPropertyChanged(nameof(AllowTls11));
                OnPropertyChanged(nameof(AllowTls12));
                OnPropertyChanged(nameof(AllowTls13));
            }
        }

        public bool AllowSSL30
        {
            // Each Allow* getter tests a single bit, and its setter sets or clears only that bit.
            // With the default SSL30|TLS10|TLS11|TLS12, AllowTls13 reads false and AllowTls12
            // reads true.
            get => ((TlsVersionSetting() & TlsVersion.SSL30) == TlsVersion.SSL30);
            set
            {
                if (value)
                    TlsVersionSetting(TlsVersionSetting() | TlsVersion.SSL30);
                else
                    TlsVersionSetting(TlsVersionSetting() & ~TlsVersion.SSL30);
            }
        }

        public bool AllowTls10
        {
            get => ((TlsVersionSetting() & TlsVersion.TLS10) == TlsVersion.TLS10);
            set
            {
                if (value)
                    TlsVersionSetting(TlsVersionSetting() | TlsVersion.TLS10);
                else
                    TlsVersionSetting(TlsVersionSetting() & ~TlsVersion.TLS10);
            }
        }

        public bool AllowTls11
        {
            get => ((TlsVersionSetting() & TlsVersion.TLS11) == TlsVersion.TLS11);
            set
            {
                if (value)
                    TlsVersionSetting(TlsVersionSetting() | TlsVersion.TLS11);
                else
                    TlsVersionSetting(TlsVersionSetting() & ~TlsVersion.TLS11);
            }
        }

        public bool AllowTls12
        {
            get => ((TlsVersionSetting() & TlsVersion.TLS12) == TlsVersion.TLS12);
            set
            {
                if (value)
                    TlsVersionSetting(TlsVersionSetting() | TlsVersion.TLS12);
                else
                    TlsVersionSetting(TlsVersionSetting() & ~TlsVersion.TLS12);
            }
        }

        public bool AllowTls13
        {
            get => ((TlsVersionSetting() & TlsVersion.TLS13) == TlsVersion.TLS13);
            set
            {
                if (value)
                    TlsVersionSetting(TlsVersionSetting() | TlsVersion.TLS13);
                else
                    TlsVersionSetting(TlsVersionSetting() & ~TlsVersion.TLS13);
            }
        }

        public bool UseLargeBuffers
        {
            get { return _backupDestBuffer.GetSettingOrDefault(nameof(UseLargeBuffers), true); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != UseLargeBuffers)
                {
                    _backupDestBuffer.Settings["UseLargeBuffers"] = value;

                    OnPropertyChanged(nameof(UseLargeBuffers));
                }
            }
        }
        public bool AutoResume
        {
            get { return _backupDestBuffer.GetSettingOrDefault("AutoResume", true); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != AutoResume)
                {
                    _backupDestBuffer.Settings["AutoResume"] = value;
                    OnPropertyChanged(nameof(AutoResume));
                }
            }
        }

        public int Timeout
        {
            // The default is 300 when no value is stored. Convert.ToInt32 accepts a stored value
            // that is not already an int.
            get { return Convert.ToInt32(_backupDestBuffer.GetSettingOrDefault("Timeout", 300)); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != Timeout)
                {
                    _backupDestBuffer.Settings["Timeout"] = Convert.ToInt32(value);

                    OnPropertyChanged(nameof(Timeout));
                }
            }
        }

        public FTPAuthType AuthType
        {
            // AuthType is stored by enum name. Enum.Parse throws if the stored text is not a
            // FTPAuthType name. ConnectionType and SpeedLimit follow the same rule.
            get { return (FTPAuthType)Enum.Parse(typeof(FTPAuthType), _backupDestBuffer.GetSettingOrDefault("AuthType", FTPAuthType.Password.ToString())); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != AuthType)
                {
                    _backupDestBuffer.Settings["AuthType"] = value.ToString();
                    OnPropertyChanged(nameof(AuthType));
                    // The key-path field's visibility and value depend on AuthType, so both are
                    // refreshed here.
                    OnPropertyChanged(nameof(IsPrivateKeyFileAuthType));
                    OnPropertyChanged(nameof(PrivateKeyPath));
                }
            }
        }

        public FTPConnectionType ConnectionType
        {
            get { return (FTPConnectionType)Enum.Parse(typeof(FTPConnectionType), _backupDestBuffer.GetSettingOrDefault("ConnectionType", FTPConnectionType.FTP.ToString())); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ConnectionType)
                {
                    // The new type is stored before anything below runs, because MaxProxyType and
                    // the proxy check read ConnectionType; moving this line lower would compare
                    // against the old type's limit.
                    _backupDestBuffer.Settings["ConnectionType"] = value.ToString();
                    // if moving away from plain FTP, a proxy type that is no longer allowed is reset to none
                    if (value != FTPConnectionType.FTP && ProxyType > MaxProxyType)
                    {
                        ProxyType = FTPProxyType.NONE;
                    }
                    // only SFTP offers key file auth, everything else falls back to password
                    if(value != FTPConnectionType.SFTP)
                    {
                        // Any type other than SFTP forces password auth. The AuthType setter
                        // raises its own notifications, including for PrivateKeyPath.
                        AuthType = FTPAuthType.Password;
                    }

                    // Every change of connection type overwrites Port with that type's default, so
                    // a custom port has to be re-entered after switching. Unknown enum values
                    // throw here.
                    switch (value)
                    {
                        //set the default port of the connection type
                        case FTPConnectionType.FTP:
                        case FTPConnectionType.FTPSExplicit:
                            Port = 21;
                            break;
                        case FTPConnectionType.FTPSImplicit:
                            Port = 990;
                            break;
                        case FTPConnectionType.SFTP:
                            Port = 22;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(value), value, null);
                    }

                    // These notifications come after ProxyType, AuthType and Port have been
                    // written, so bound views re-read a consistent set of values.
                    OnPropertyChanged(nameof(ConnectionType));
                    OnPropertyChanged(nameof(PassiveModeOptionEnabled));
                    OnPropertyChanged(nameof(ExtendedPassiveModeOptionEnabled));
                    OnPropertyChanged(nameof(ExtendedPassiveMode));
                    OnPropertyChanged(nameof(MaxProxyType));
                    OnPropertyChanged(nameof(FTPProxyTypes));
                    OnPropertyChanged(nameof(IsNonSshConnectionType));
                    OnPropertyChanged(nameof(IsPrivateKeyFileAuthType));
                    OnPropertyChanged(nameof(AuthType));
                }
            }
        }
        
        public FTPSpeedLimit SpeedLimit
        {
            get { return (FTPSpeedLimit)Enum.Parse(typeof(FTPSpeedLimit), _backupDestBuffer.GetSettingOrDefault("SpeedLimit", FTPSpeedLimit.LimitNone.ToString())); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != SpeedLimit)
                {
                    _backupDestBuffer.Settings["SpeedLimit"] = value.ToString();

                    OnPropertyChanged(nameof(SpeedLimit));
                }
            }
        }

        public FTPProxyType ProxyType
        {
            get { return _backupDestBuffer.GetSettingOrDefault("BackupProxyType", FTPProxyType.NONE); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ProxyType)
                {
                    // Unlike the name-stored enums, the proxy type is stored as its int value. The
                    // sync step writes it the same way.
                    _backupDestBuffer.Settings["BackupProxyType"] = (int)value;

                    // Choosing NONE leaves ProxyPort as it was. Any other type overwrites
                    // ProxyPort: types ordered at or below SOCKS5 get 1080 and the rest get 2121.
                    // This relies on the declared order of FTPProxyType.
                    if (value != FTPProxyType.NONE)
                    {
                        if (value <= FTPProxyType.SOCKS5)
                            ProxyPort = 1080;
                        else
                            ProxyPort = 2121;
                    }

                    OnPropertyChanged(nameof(ProxyType));
                }
            }
        }

        public string ProxyHost
        {
            get { return _backupDestBuffer.GetSettingOrDefault("BackupProxyHost", string.Empty); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ProxyHost)
                {
                    _backupDestBuffer.Settings["BackupProxyHost"] = value;

                    OnPropertyChanged("BackupProxyHost");
                }
            }
        }

        public int ProxyPort
        {
            // The default of 2121 applies until a proxy type is chosen. Choosing a type sets the
            // port as ProxyType's setter defines.
            get { return _backupDestBuffer.GetSettingOrDefault("BackupProxyPort", 2121); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ProxyPort)
                {
                    _backupDestBuffer.Settings["BackupProxyPort"] = value;

                    OnPropertyChanged(nameof(ProxyPort));
                }
            }
        }

        public string ProxyUser
        {
            get { return _backupDestBuffer.GetSettingOrDefault("BackupProxyUser", string.Empty); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ProxyUser)
                {
                    _backupDestBuffer.Settings["BackupProxyUser"] = value;

                    OnPropertyChanged("BackupProxyUser");
                }
            }
        }

        public string ProxyPwd
        {
            get { return CryptoHelper.DecryptString(_backupDestBuffer.GetSettingOrDefault("BackupProxyPwd", string.Empty)); }
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != ProxyPwd)
                {
                    // Unlike Password, the proxy password is encrypted without trimming.
                    _backupDestBuffer.Settings["BackupProxyPwd"] = CryptoHelper.EncryptString(value);

                    OnPropertyChanged("BackupProxyPwd");
                }
            }
        }

        public string PrivateKeyPath
        {
            get => _backupDestBuffer.GetSettingOrDefault("PrivateKeyPath", string.Empty);
            set
            {
                //if changing, not empty, valid (hopefully) then update and save
                if (value != PrivateKeyPath)
                {
                    _backupDestBuffer.Settings["PrivateKeyPath"] = value;
                    OnPropertyChanged(nameof(PrivateKeyPath));
                }
            }
        }
        #endregion

        #region Sync to destination
        public override void SyncSettingsToDestination(BackupDestination dest)
        {
            // The base class syncs its settings first. The keys below then use the same names and
            // formats as the buffer.
            base.SyncSettingsToDestination(dest);
            //configuration table
            dest.Settings["Host"] = HostAddress.Trim();
            dest.Settings["Port"] = Port;
            dest.Settings["Username"] = Username;
            // Password and ProxyPwd are read decrypted and encrypted again here, so the
            // destination receives the encrypted form, as the buffer does.
            dest.Settings["Password"] = CryptoHelper.EncryptString(Password);
            dest.Settings["LogFTPSession"] = LogFTPSession;
            dest.Settings["PassiveMode"] = PassiveMode ;
            dest.Settings["ExtendedPassiveMode"] = ExtendedPassiveMode;
            dest.Settings["AcceptAllCertificates"] = SslAcceptAllCertificates;
            dest.Settings["AllowedTlsVersions"] = (int)TlsVersionSetting();
            dest.Settings["UseLargeBuffers"] = UseLargeBuffers;
            dest.Settings["Timeout"] = Timeout;
            dest.Settings["AutoResume"] = AutoResume;
            dest.Settings["ConnectionType"] = ConnectionType.ToString();
            dest.Settings["AuthType"] = AuthType.ToString();
            dest.Settings["PrivateKeyPath"] = PrivateKeyPath;
            dest.Settings["SpeedLimit"] = SpeedLimit.ToString();
            dest.Settings["KeepAliveDuringTransfer"] = KeepAliveDuringTransfer;
            dest.Settings["BackupProxyType"] = (int)ProxyType;
            // ProxyHost and ProxyUser are stored untrimmed in the buffer and are trimmed only
            // here.
            dest.Settings["BackupProxyHost"] = ProxyHost.Trim();
            dest.Settings["BackupProxyPort"] = ProxyPort;
            dest.Settings["BackupProxyUser"] = ProxyUser.Trim();
            dest.Settings["BackupProxyPwd"] = CryptoHelper.EncryptString(ProxyPwd);
        }
        #endregion

        # region Validation
        /// <summary>
        /// Basic validiation helper 
        /// </summary>
        /// <param name="list">a list of strings to expand if there are any validation errors</param>
        /// <returns>true if its all valid</returns>
        /// <remarks>
        /// This should be called by the caller on a job save
        /// </remarks>
        public bool ValidateInput(List<string> list)
        {
            //check for validator errors
            string result;

            // Errors are appended to the caller's list, and the result reflects the whole list.
            // Entries already in the list make this return false even when every check here
            // passes.
            if (!ValidateHost(out result) && result != null)
                list.Add(result);

            if (!ValidateUser(out result) && result != null)
                list.Add(result);
            if (!ValidatePrivateKey(out result) && result != null)
                list.Add(result);

            return (list.Count == 0);
        }
        private bool ValidatePrivateKey(out string result)
        {
            result = null;
            // A key path is required only for SFTP with key-file auth. A path of only whitespace
            // counts as missing.
            if (ConnectionType == FTPConnectionType.SFTP && AuthType == FTPAuthType.PrivateKeyFile && string.IsNullOrWhiteSpace(PrivateKeyPath))
            {
                result = "Invalid private key path";
            }
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        /// Validate only the ftp host
        /// </summary>
        /// <param name="result">an error to populate</param>
        /// <returns>true for is OK</returns>
        private bool ValidateHost(out string result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(HostAddress))
            {
                result = "Invalid FTP host address";
            }
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        /// Validate only the ftp username
        /// </summary>
        /// <returns>true for OK.</returns>
        private bool ValidateUser(out string result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(Username))
            {
                result = "Invalid FTP username";
            }
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        /// The UI should know, in advance, which FTP proxy types it should not allow.
        /// </summary>
        /// <param name="ftppt">The FTP Proxy for the UI</param>
        /// <returns>True if the user can pick the proxy based on the current plugin configuration</returns>
        private bool ValidCombinatoinsForConnectionType(FTPProxyType ftppt)
        {
            // This is an ordinal comparison on FTPProxyType. Reordering that enum changes which
            // proxies are offered.
            return ftppt <= MaxProxyType;
        }
        #endregion
    }
}
