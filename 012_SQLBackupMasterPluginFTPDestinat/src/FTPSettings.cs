namespace SQLBackupMaster.Plugin.FTPDestination
{
    /// <summary>
    /// Names of the destination settings FTPSession reads; each is the key ViewModelFtpSettings
    /// writes for it.
    /// </summary>
    public static class FTPSettings
    {
        public const string Host = "Host";
        public const string Port = "Port";
        public const string Username = "Username";
        public const string Password = "Password";
        public const string ConnectionType = "ConnectionType";
        public const string FTPAuthType = "AuthType";
        public const string PrivateKeyFile = "PrivateKeyPath";
        public const string UsePassiveMode = "PassiveMode";
        public const string TlsVersions = "AllowedTlsVersions";
        public const string TlsIgnoreCertificateErrors = "AcceptAllCertificates";
        public const string Timeout = "Timeout";
        public const string SpeedLimit = "SpeedLimit";
        public const string UseLargeBuffers = "UseLargeBuffers";
        public const string UseKeepAlive = "KeepAliveDuringTransfer";
        /// <summary>Resume a partly uploaded file rather than send it again.</summary>
        public const string AutoResume = "AutoResume";
        /// <summary>The screen's one logging option turns on both the job log lines and the session log file.</summary>
        public const string EnableLogging = "LogFTPSession";
        public const string EnableFileLogging = "LogFTPSession";
        /// <summary>No screen sets it: off unless set in the job file.</summary>
        public const string UseUTF8 = "UseUTF8";
        public const string ProxyType = "BackupProxyType";
        public const string ProxyServer = "BackupProxyHost";
        public const string ProxyPort = "BackupProxyPort";
        public const string ProxyUsername = "BackupProxyUser";
        public const string ProxyPassword = "BackupProxyPwd";
    }
}
