/*
 * Wraps one connection to an FTP, FTPS or SFTP server for a backup destination, built from that
 * destination's stored settings. Connect builds either an Ftp or an Sftp client, stores it in
 * FtpInterface, then applies proxy, logging and progress handlers before opening the connection.
 * Login must follow Connect, and every file operation first moves into RemoteDir through
 * ChangeDirEnsureExists so it can use bare file names. Progress events are throttled and forwarded
 * to the execution context, and a requested cancellation aborts the running transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SshHostKeyAlgorithm = Rebex.Net.SshHostKeyAlgorithm;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    // a class for interacting with FTP/FTPS/SFTP servers
    public sealed class FTPSession : RemoteSessionBase
    {
        /// <summary>
        /// Stays null until Connect assigns a client; reading FtpInterface before then throws
        /// instead of returning null.
        /// </summary>
        private IFtp? _ftpInterface;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
        /// <summary>
        /// Normalizes RemoteDir once so that later code can prefix it with PathDelimiter.
        /// Backslashes become the delimiter, and leading and trailing delimiters are trimmed. For
        /// example, with '/' as the delimiter, "\backups\db\" becomes "backups/db".
        /// </summary>
        public FTPSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) : base(dest, execContext, loggingEnabled)
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
        {
            RemoteDir = RemoteDir.Replace(@"\", PathDelimiter.ToString());

            // remote folder trim start and end slash
            RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        // ******************************************************************
        public IFtp FtpInterface
        {
            // Throws InvalidOperationException when no client has been assigned yet. This also
            // applies to Disconnect and UploadFile if they are called before Connect.
            get => _ftpInterface ?? throw new InvalidOperationException("FTP client session not initialized");
            set => _ftpInterface = value;
        }

        // ******************************************************************
        private static SslMode GetSslMode(FTPConnectionType fTPConnType)
        {
            // Plain FTP and any unlisted type map to SslMode.None. SFTP never reaches this method,
            // because its Connect call takes no SSL mode.
            return fTPConnType switch
                   {
                       FTPConnectionType.FTPSExplicit => SslMode.Explicit,
                       FTPConnectionType.FTPSImplicit => SslMode.Implicit,
                       _ => SslMode.None
                   };
        }

        // ******************************************************************
        public override void Connect(out bool allowRetry)
        {
            // The out flag is set to true once at the start and never changed, so a failure
            // anywhere below still leaves retry allowed.
            allowRetry = true;

            // The host has a leading backslash prefix stripped and then a leading slash prefix, so
            // a value such as "//ftp.example" reaches Connect as a bare host name.
            int remotePort = Convert.ToInt32(BackupDestination.TryGetRequiredSetting(FTPSettings.Port));
            string remoteHost = ((string)BackupDestination.TryGetRequiredSetting(FTPSettings.Host)).TrimStart(@"\").TrimStart("/");
            bool usePassiveMode = BackupDestination.GetSettingOrDefault(FTPSettings.UsePassiveMode, true);

            FTPProxyType proxyType = BackupDestination.GetSettingOrDefault(FTPSettings.ProxyType, FTPProxyType.NONE);
            string proxyServer = BackupDestination.GetSettingOrDefault(FTPSettings.ProxyServer, string.Empty);
            // The proxy port falls back to 2121. The proxy password is stored encrypted and is
            // decrypted here, even when no proxy is used.
            int proxyPort = BackupDestination.GetSettingOrDefault(FTPSettings.ProxyPort, 2121);
            string proxyPass = CryptoHelper.DecryptString(BackupDestination.GetSettingOrDefault(FTPSettings.ProxyPassword, string.Empty));
            string proxyUser = BackupDestination.GetSettingOrDefault(FTPSettings.ProxyUsername, string.Empty);

            bool ignoreCertErrors = BackupDestination.GetSettingOrDefault(FTPSettings.TlsIgnoreCertificateErrors, false);
            bool logToFile = BackupDestination.GetSettingOrDefault(FTPSettings.EnableFileLogging, false);
            bool useLargeBuffers = BackupDestination.GetSettingOrDefault(FTPSettings.UseLargeBuffers, true);
            bool useKeepAlive = BackupDestination.GetSettingOrDefault(FTPSettings.UseKeepAlive, false);
            bool enableLogging = BackupDestination.TryGetRequiredSetting(FTPSettings.EnableLogging);
            // The timeout is in seconds and defaults to 300. The clients receive Math.Max(timeout,
            // 1) * 1000 milliseconds, so 0 becomes 1000 ms and 300 becomes 300000 ms.
            int timeout = BackupDestination.GetSettingOrDefault(FTPSettings.Timeout, 300);
            // When no setting is stored, SSL 3.0 and TLS 1.0 through 1.2 are all allowed.
            TlsVersion tlsVersions = BackupDestination.GetSettingOrDefault(FTPSettings.TlsVersions, TlsVersion.SSL30 | TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12);
            bool useUTF8 = BackupDestination.GetSettingOrDefault(FTPSettings.UseUTF8, false);

            // do the selection based on the connection type
            switch (GetConnectionType())
            {
                case FTPConnectionType.FTP:
                case FTPConnectionType.FTPSExplicit:
                case FTPConnectionType.FTPSImplicit:
                    {
                        // Plain FTP and both FTPS variants share one Ftp client configuration. The
                        // only difference between them is the SslMode passed at the final Connect.
                        Ftp ftpClient = new()
                                        {
                                            Passive = usePassiveMode,
                                            MaxUploadSpeed = GetSpeedLimit(),
                                            Timeout = Math.Max(timeout, 1) * 1000
                                        };
                        ftpClient.Settings.UseLargeBuffers = useLargeBuffers;

                        ftpClient.Settings.SslAllowedVersions = tlsVersions; // Ftp
                        ftpClient.Settings.SslAcceptAllCertificates = ignoreCertErrors;

                        ftpClient.Settings.KeepAliveDuringTransfer = useKeepAlive;
                        // The keep-alive interval is fixed at 300, whatever the user's timeout is.
                        ftpClient.Settings.KeepAliveDuringTransferInterval = 300;

                        // The client must be assigned here, before MaybeLogHandshake and the proxy
                        // and logging casts below, because they all read it through FtpInterface.
                        FtpInterface = ftpClient;

                        if (useUTF8)
                        {
                            // Replaces the enabled extension set with only UTF8, forcing that
                            // feature on instead of relying on server negotiation.
                            ftpClient.EnabledExtensions = FtpExtensions.UTF8; // force-enable the UTF8 feature
                        }
                        break;
                    }
                case FTPConnectionType.SFTP:
                    {
                        // SFTP has no passive mode, TLS or keep-alive settings. It shares only the
                        // speed limit, timeout and large buffers with the FTP branch.
                        Sftp sftpClient = new()
                                          {
                                              MaxUploadSpeed = GetSpeedLimit(),
                                              Timeout = Math.Max(timeout, 1) * 1000
                                          };
                        sftpClient.Settings.UseLargeBuffers = useLargeBuffers;

                        // Each algorithm property is a bitwise OR of flags, and the client may
                        // negotiate any listed member with the server. RSA is only the preferred
                        // host key, and the other host key types remain acceptable.
                        sftpClient.Settings.SshParameters.PreferredHostKeyAlgorithm = SshHostKeyAlgorithm.RSA;
                        sftpClient.Settings.SshParameters.KeyExchangeAlgorithms = SshKeyExchangeAlgorithm.ECDHSha256 | SshKeyExchangeAlgorithm.ECDHSha384 | SshKeyExchangeAlgorithm.ECDHSha521 |
                                                                                  SshKeyExchangeAlgorithm.GroupExchangeSha256 | SshKeyExchangeAlgorithm.GroupExchangeSha1 |
                                                                                  SshKeyExchangeAlgorithm.Group14Sha1 | SshKeyExchangeAlgorithm.Group16Sha512 |
                                                                                  SshKeyExchangeAlgorithm.Group14Sha256 | SshKeyExchangeAlgorithm.Group18Sha512 |
                                                                                  SshKeyExchangeAlgorithm.Group1Sha1 | SshKeyExchangeAlgorithm.RSA1024Sha1;
                        sftpClient.Settings.SshParameters.HostKeyAlgorithms = SshHostKeyAlgorithm.ECDSANistp256 | SshHostKeyAlgorithm.ECDSANistp384 | SshHostKeyAlgorithm.ECDSANistp521 |
                                                                              SshHostKeyAlgorithm.Ed25519 | SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.RSASHA2256 | SshHostKeyAlgorithm.RSASHA2512;
                        sftpClient.Settings.SshParameters.EncryptionAlgorithms = SshEncryptionAlgorithm.Aes128 | SshEncryptionAlgorithm.Aes256 | SshEncryptionAlgorithm.Blowfish | SshEncryptionAlgorithm.Rijndael |
                                                                                 SshEncryptionAlgorithm.TripleDes | SshEncryptionAlgorithm.ChaCha20Poly1305;
                        sftpClient.Settings.SshParameters.MacAlgorithms = SshMacAlgorithm.HMACSha1 | SshMacAlgorithm.HMACSha256 | SshMacAlgorithm.HMACSha512 | SshMacAlgorithm.HMACMD5;

                        FtpInterface = sftpClient;

                        break;
                    }
                // Reached when the stored connection type parses to a value outside these cases.
                // For example, a numeric string such as "7" still parses successfully as an
                // undefined enum value.
                default:
                    {
                        // bad, something went wrong
                        throw new ArgumentOutOfRangeException();
                    }
            }

            // Attaches TransferProgressChanged whether or not file logging is on. A client is
            // attached only once per Connect, because each Connect builds a new client.
            MaybeLogHandshake(logToFile);

            // possible proxy settings, which would override standard server settings
            if (proxyType != FTPProxyType.NONE && proxyServer != string.Empty)
            {
                // The proxy is applied only when a type is chosen and a server name is set. The
                // settings enum is cast by numeric value into the library's FtpProxyType or
                // ProxyType, so their numeric values must line up.
                switch (GetConnectionType())
                {
                    case FTPConnectionType.FTP:
                    case FTPConnectionType.FTPSExplicit:
                    case FTPConnectionType.FTPSImplicit:
                        {
                            ((Ftp)FtpInterface).Proxy.ProxyType = (FtpProxyType)proxyType;
                            ((Ftp)FtpInterface).Proxy.Host = proxyServer;
                            ((Ftp)FtpInterface).Proxy.Port = proxyPort;
                            ((Ftp)FtpInterface).Proxy.UserName = proxyUser;
                            ((Ftp)FtpInterface).Proxy.Password = proxyPass;
                            break;
                        }
                    case FTPConnectionType.SFTP:
                        {
                            ((Sftp)FtpInterface).Proxy.ProxyType = (ProxyType)proxyType;
                            ((Sftp)FtpInterface).Proxy.Host = proxyServer;
                            ((Sftp)FtpInterface).Proxy.Port = proxyPort;
                            ((Sftp)FtpInterface).Proxy.UserName = proxyUser;
                            ((Sftp)FtpInterface).Proxy.Password = proxyPass;
                            break;
                        }
                }
            }

            // This setting only wires up the events. LogCommand writes a line only when
            // LoggingEnabled is also true.
            if (enableLogging)
            {
                switch (GetConnectionType())
                {
                    case FTPConnectionType.FTP:
                    case FTPConnectionType.FTPSExplicit:
                    case FTPConnectionType.FTPSImplicit:
                        {
                            ((Ftp)FtpInterface).CommandSent += CmdLogger;
                            ((Ftp)FtpInterface).ResponseRead += ReadLogger;
                            break;
                        }
                    case FTPConnectionType.SFTP:
                        {
                            ((Sftp)FtpInterface).CommandSent += CmdLogger;
                            ((Sftp)FtpInterface).ResponseRead += ReadLogger;
                            break;
                        }
                }
            }

            // connection done at the end since we need certain things set on the session prior to connecting
            switch (GetConnectionType())
            {
                // The connection type is read from the settings again, rather than from the
                // client's type. It therefore has to stay unchanged between the switches above and
                // this one.
                case FTPConnectionType.FTP:
                case FTPConnectionType.FTPSExplicit:
                case FTPConnectionType.FTPSImplicit:
                    {
                        ((Ftp)FtpInterface).Connect(remoteHost, remotePort, GetSslMode(GetConnectionType()));
                        break;
                    }
                case FTPConnectionType.SFTP:
                    {
                        ((Sftp)FtpInterface).Connect(remoteHost, remotePort);
                        break;
                    }
            }
        }

        // ******************************************************************
        private FTPConnectionType GetConnectionType()
        {
            // Any stored value that does not parse as a connection type, such as an unknown name,
            // falls back to plain FTP instead of failing.
            FTPConnectionType conn = FTPConnectionType.FTP;
            if (!Enum.TryParse(BackupDestination.Settings[FTPSettings.ConnectionType].ToString(), out conn)) //-V3080 //-V3055
                conn = FTPConnectionType.FTP;

            return conn;
        }

        // ******************************************************************
        private int GetSpeedLimit()
        {
            // Returns 0 when no speed limit is stored or when the stored value matches no case.
            // Enum.Parse throws on a name it does not recognize.
            int result = 0;

            if (BackupDestination.Settings.TryGetValue(FTPSettings.SpeedLimit, out object? speedLimit)) //-V3055
            {
                FTPSpeedLimit speed = (FTPSpeedLimit)Enum.Parse(typeof(FTPSpeedLimit), speedLimit.ToString()!);
                // The KB limits use multiples of 1024, so 128 KB/s gives 128 * 1024 = 131072. The
                // MB limits use 1024 * 1000, so 1 MB/s gives 1024000 and 25 MB/s gives 25600000.
                // Because the switch matches by value, the order of the cases does not matter.
                result = speed switch
                         {
                             FTPSpeedLimit.Limit128KBs => 131072,
                             FTPSpeedLimit.Limit256KBs => 262144,
                             FTPSpeedLimit.Limit512KBs => 524288,
                             FTPSpeedLimit.Limit1MBs => 1024000,
                             FTPSpeedLimit.Limit2MBs => 2048000,
                             FTPSpeedLimit.Limit3MBs => 3072000,
                             FTPSpeedLimit.Limit5MBs => 5120000,
                             FTPSpeedLimit.Limit7MBs => 7168000,
                             FTPSpeedLimit.Limit10MBs => 10240000,
                             FTPSpeedLimit.Limit25MBs => 25600000,
                             FTPSpeedLimit.Limit15MBs => 15360000,
                             FTPSpeedLimit.Limit20MBs => 20480000,
                             _ => result
                         };
            }
            return result;
        }

        // ******************************************************************
        private void MaybeLogHandshake(bool enableLogging)
        {
            if (enableLogging)
            {
                // Any previous FTPPlugin.log is deleted first, so each connection starts a fresh
                // verbose log. Errors from the delete are ignored, and the writer is then created
                // on the same path.
                string logFile = Path.Combine(GlobalStrings.BackupLogsFolder, "FTPPlugin.log");
                if (File.Exists(logFile))
                    LanguageUtils.IgnoreErrors(() => File.Delete(logFile));
                FtpInterface.LogWriter = new FileLogWriter(logFile, LogLevel.Verbose);
            }
            FtpInterface.TransferProgressChanged += TransferProgressChanged;
        }

        // ******************************************************************
        private void LogCommand(string cmd, bool sent)
        {
            // Prefixes the text with "Sent: " or "Received: " so that both directions can share
            // one log stream.
            if (LoggingEnabled)
                Log.Instance.Info(GetType(), ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, (sent ? "Sent: " : "Received: ") + cmd, ExecContext.ContextID);
        }

        // ******************************************************************
        public override void Login(out bool allowRetry)
        {
            // Does nothing when the client is already authenticated, so UploadFile's reconnect
            // path and a normal call sequence do not log in twice.
            allowRetry = true;
            if (!FtpInterface.IsAuthenticated)
            {
                string username = BackupDestination.TryGetRequiredSetting(FTPSettings.Username);
                // The decrypted password serves two purposes. It is the account password for
                // password logins and the key passphrase for key logins.
                string password = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting(FTPSettings.Password));
                string privKeyFile = BackupDestination.GetSettingOrDefault(FTPSettings.PrivateKeyFile, string.Empty);
                FTPAuthType authType = GetAuthType();

                // set up key based auth
                if (authType == FTPAuthType.PrivateKeyFile && !String.IsNullOrEmpty(privKeyFile))
                {
                    // GetAuthType returns PrivateKeyFile only for SFTP connections, so this cast
                    // to Sftp is reached only with an Sftp client. When the key file setting is
                    // empty, the code falls through to a password login instead.
                    SshPrivateKey key = new(privKeyFile, password);
                    ((Sftp)FtpInterface).Login(username, key);
                    return;
                }

                // username/password auth
                FtpInterface.Login(username, password);
            }
        }

        // ******************************************************************
        private FTPAuthType GetAuthType()
        {
            // Defaults to "Password" when nothing is stored, and Enum.Parse throws on an unknown
            // name. Any non-SFTP connection is then forced to Password, whatever was stored.
            object auth = Enum.Parse(typeof(FTPAuthType), BackupDestination.GetSettingOrDefault(FTPSettings.FTPAuthType, FTPAuthType.Password.ToString()));
            // if FTP/S always Username/Password mode regardless of user setting, for backwards compatibility
            if (GetConnectionType() != FTPConnectionType.SFTP)
                auth = FTPAuthType.Password;

            return (FTPAuthType)auth;
        }

        // ******************************************************************
        public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
        {
            // Both out flags are fixed here. The upload never reports a move, and retry stays
            // allowed even when an exception escapes.
            wasMoved = false;
            allowRetry = true;

            // If the connection has dropped, the session rebuilds itself through Disconnect,
            // Connect and Login, and their retry flags are discarded. Connect replaces
            // FtpInterface with a new client, which receives its own handlers.
            if (!FtpInterface.IsConnected)
            {
                if (LoggingEnabled)
                    Log.Instance.Info(GetType(), ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, "Not connected, reconnect", ExecContext.ContextID);

                Disconnect();
                Connect(out _);
                Login(out _);
            }

            // change/create remote folder as needed
            ChangeDirEnsureExists(RemoteDir, true);

            // is this file possibly half uploaded - check and resume
            bool hasResumed = false;
            // Resume compares the remote and local sizes. For a 1000-byte local file with 600
            // bytes already on the server, 400 bytes are sent starting at offset 600 in both
            // files. If the remote file is as large or larger, remainingBytes is 0 or less and a
            // full PutFile runs instead.
            bool useAutoResume = BackupDestination.GetSettingOrDefault(FTPSettings.AutoResume, true);
            if (useAutoResume && FtpInterface.FileExists(fileName))
            {
                long remoteFileSize = FtpInterface.GetFileLength(fileName);
                long localFileSize = new FileInfo(sourcePath).Length;
                long remainingBytes = localFileSize - remoteFileSize;
                if (remainingBytes > 0)
                {
                    if (LoggingEnabled)
                        Log.Instance.Info(GetType(), ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, string.Format("Appending {0} with remaining {1} bytes", fileName, remainingBytes), ExecContext.ContextID);
                    FtpInterface.PutFile(sourcePath, fileName, remoteFileSize, remoteFileSize, remainingBytes);
                    hasResumed = true;
                }
            }

            if (!hasResumed)
                FtpInterface.PutFile(sourcePath, fileName);

            // Cancellation is checked only after the transfer. During the transfer,
            // TransferProgressChanged handles it by aborting.
            CancellationToken ct = ExecContext.CancellationToken;
            ct.ThrowIfCancellationRequested();
        }

        // ******************************************************************
        public override void DeletePath(string fileName)
        {
            // ensure correct remote path
            ChangeDirEnsureExists(RemoteDir, false);
            // The file name is relative to RemoteDir, which is entered first without creating it.
            FtpInterface.DeleteFile(fileName);
        }

        // ******************************************************************
        public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
        {
            ChangeDirEnsureExists(RemoteDir, false);
            FileSystemItemCollection dirList = FtpInterface.GetList();
            // Keeps only file entries. Unless includeUnowned is set, a name must also contain the
            // destination's UniqueID, using a case-sensitive Contains. Results are appended to the
            // caller's list, which is not cleared first.
            remoteFiles.AddRange(dirList.Where(item => item.IsFile && (includeUnowned || item.Name.Contains(BackupDestination.UniqueID))).Select(item => new RemoteFileMetadata(item.Name, item.LastWriteTime, item.Length, false, false))); //-V3110
        }

        // ******************************************************************
        public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
        {
            ChangeDirEnsureExists(RemoteDir, false);
            FileSystemItemCollection dirList = FtpInterface.GetList();
            // Keeps only directory entries, flagged as folders in the metadata. As with files,
            // results are appended to the caller's list.
            remoteFolders.AddRange(dirList.Where(item => item.IsDirectory).Select(item => new RemoteFileMetadata(item.Name, item.LastWriteTime, item.Length, true, false))); //-V3110
        }

        // ******************************************************************
        public override void DownloadFile(string fileName, string targetPath)
        {
            ChangeDirEnsureExists(RemoteDir, false);

            // The file name is resolved inside RemoteDir, and the local target path is passed to
            // the client unchanged.
            FtpInterface.GetFile(fileName, targetPath);
        }

        // ******************************************************************
        public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false)
        {
            ChangeDirEnsureExists(RemoteDir, false);

            // still do list here so we can get the file length info
            if (FtpInterface.FileExists(fileName))
            {
                // With existsOnly, the listing is skipped and only true is returned. Otherwise
                // LastMod comes from a full directory listing and can be null if no matching plain
                // file is found in it.
                if (!existsOnly)
                {
                    FileSystemItemCollection dirList = FtpInterface.GetList();
                    remoteFileMetadata.LastMod = SearchCollectionForFile(dirList, fileName);
                }
                return true;
            }

            return false;
        }

        // ******************************************************************
        private static DateTime? SearchCollectionForFile(IEnumerable<FileSystemItem> dirList, string nameToSearch)
        {
            foreach (FileSystemItem f in dirList)
            {
                // Returns the first non-link file whose name matches case-insensitively. Links and
                // directories are skipped even if their names match.
                if (f.IsFile && !f.IsLink && f.Name.Equals(nameToSearch, StringComparison.OrdinalIgnoreCase))
                {
                    return f.LastWriteTime;
                }
            }

            return null;
        }

        // ******************************************************************
        public override void Disconnect()
        {
            // The disconnect runs only when the client reports a connection. Calling this before
            // Connect still throws, because the FtpInterface getter does.
            if (FtpInterface.IsConnected)
            {
                FtpInterface.Disconnect();
            }
        }

        // ******************************************************************
        public void ChangeDirEnsureExists(string folderPath, bool createIfNeeded)
        {
            // A blank path leaves the current directory unchanged, which suits a RemoteDir that
            // was trimmed down to nothing.
            if (String.IsNullOrWhiteSpace(folderPath))
                return;

            // With createIfNeeded false, nothing is created. If the final absolute check below
            // fails, the current directory is not changed, so later relative operations run
            // wherever the session currently is.
            if (createIfNeeded)
            {
                // When the absolute path is missing, the code walks from the root and creates each
                // missing part. For "backups/db", it goes to "/", creates "backups" if it is
                // missing, enters it, and then does the same for "db".
                if (!FtpInterface.DirectoryExists(PathDelimiter + folderPath))
                {
                    FtpInterface.ChangeDirectory(PathDelimiter.ToString());

                    string[] dirs = folderPath.Split(new[] { PathDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string dirComponent in dirs)
                    {
                        if (!FtpInterface.DirectoryExists(dirComponent))
                        {
                            FtpInterface.CreateDirectory(dirComponent);
                        }
                        // Each component is entered after the existence check, so the next
                        // DirectoryExists and CreateDirectory calls apply to the child folder.
                        FtpInterface.ChangeDirectory(dirComponent);
                    }
                }
            }

            // presumably exists now, regardless if we attempted to create or not
            if (FtpInterface.DirectoryExists(PathDelimiter + folderPath))
                FtpInterface.ChangeDirectory(PathDelimiter + folderPath);
        }

        // ******************************************************************
        private void CmdLogger(object? sender, FtpCommandSentEventArgs e)
        {
            // Ftp and Sftp raise events with different argument types, so each event has an
            // overload for both. All four overloads route into LogCommand.
            LogCommand(e.Command, true);
        }

        // ******************************************************************
        private void ReadLogger(object? sender, FtpResponseReadEventArgs e)
        {
            LogCommand(e.Response, false);
        }

        // ******************************************************************
        private void ReadLogger(object? sender, SftpResponseReadEventArgs e)
        {
            LogCommand(e.Response, false);
        }

        // ******************************************************************
        private void CmdLogger(object? sender, SftpCommandSentEventArgs e)
        {
            LogCommand(e.Command, true);
        }

        // ******************************************************************
        long lastBytesUpdated = 0;

        /// <summary>
        /// lastBytesUpdated holds the byte count at the last forwarded event, and it is shared
        /// across transfers on this session. If the count drops below it, a new transfer has
        /// started and the baseline resets to 0.
        /// </summary>
        private void TransferProgressChanged(object? sender, TransferProgressChangedEventArgs e)
        {
            if (e.BytesTransferred < lastBytesUpdated)
                lastBytesUpdated = 0;

            long bytesDel = e.BytesTransferred - lastBytesUpdated;

            // Forwards an update only after more than 262144 bytes (256 KiB) since the last one. A
            // delta of 0 also forwards, which covers zero-length files and repeated final counts.
            bool fireEvents = bytesDel > 262144
                              || bytesDel == 0; // catch end of transfer when file length is 0

            if (fireEvents)
            {
                ExecContext.FireTransferEvent(e.BytesTotal, e.BytesTransferred, e.TargetPath);
                lastBytesUpdated = e.BytesTransferred;
            }

            // Cancellation aborts the running transfer, except while it is finalizing. The shared
            // FtpInterface is aborted, so whatever transfer is active is the one that stops.
            if (ExecContext.CancellationToken.IsCancellationRequested && e.TransferState != TransferProgressState.Finalizing)
            {
                FtpInterface.Abort();
            }
        }
    }
}
