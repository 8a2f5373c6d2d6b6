// Stand-in for Rebex FTP (paid, not served): FTP and FTPS through FluentFTP, with only the members
// FTPSession calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;
using Rebex.IO;

namespace Rebex.Net
{
    public enum SslMode { None, Implicit, Explicit }

    [Flags]
    public enum TlsVersion { None = 0, SSL30 = 1, TLS10 = 2, TLS11 = 4, TLS12 = 8, TLS13 = 16 }

    [Flags]
    public enum FtpExtensions { None = 0, UTF8 = 1 }

    /// <summary>Numbered as the FTP destination's FTPProxyType, which is cast to it.</summary>
    public enum FtpProxyType { None, Socks4, Socks4a, Socks5, HttpConnect, FtpSite, FtpUser, FtpOpen, FtpDoubleLogin }

    public class ProxySettings<TKind>
    {
        public TKind ProxyType { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class FtpClientSettings
    {
        public bool UseLargeBuffers { get; set; }
        public TlsVersion SslAllowedVersions { get; set; } = TlsVersion.TLS12;
        public bool SslAcceptAllCertificates { get; set; }
        /// <summary>NOOP on the control connection while a transfer runs, every ...Interval seconds.</summary>
        public bool KeepAliveDuringTransfer { get; set; }
        public int KeepAliveDuringTransferInterval { get; set; } = 300;
    }

    public class FtpCommandSentEventArgs : EventArgs
    {
        public string Command { get; internal set; }
    }

    public class FtpResponseReadEventArgs : EventArgs
    {
        public string Response { get; internal set; }
    }

    public class Ftp : FileTransferClient
    {
        private FtpClient _client;
        private SslMode _sslMode;

        public bool Passive { get; set; } = true;
        public FtpExtensions EnabledExtensions { get; set; }
        public FtpClientSettings Settings { get; } = new FtpClientSettings();
        public ProxySettings<FtpProxyType> Proxy { get; } = new ProxySettings<FtpProxyType>();
        public event EventHandler<FtpCommandSentEventArgs> CommandSent;
        public event EventHandler<FtpResponseReadEventArgs> ResponseRead;

        public override bool IsConnected => _client?.IsConnected == true;
        public override bool IsAuthenticated => _client?.IsAuthenticated == true;
        protected override bool LargeBuffers => Settings.UseLargeBuffers;

        public void Connect(string host, int port, SslMode mode)
        {
            Host = host;
            Port = port;
            _sslMode = mode;
        }

        public override void Login(string userName, string password)
        {
            var credentials = new NetworkCredential(userName, password);
            var profile = new FtpProxyProfile { ProxyHost = Proxy.Host, ProxyPort = Proxy.Port, ProxyCredentials = new NetworkCredential(Proxy.UserName, Proxy.Password), FtpHost = Host, FtpPort = Port, FtpCredentials = credentials };
            _client = Proxy.ProxyType switch
            {
                FtpProxyType.None => new FtpClient(Host, credentials, Port),
                FtpProxyType.Socks4 => new FtpClientSocks4Proxy(profile),
                FtpProxyType.Socks4a => new FtpClientSocks4aProxy(profile),
                FtpProxyType.Socks5 => new FtpClientSocks5Proxy(profile),
                FtpProxyType.HttpConnect => new FtpClientHttp11Proxy(profile),
                FtpProxyType.FtpUser => new FtpClientUserAtHostProxy(profile),
                _ => throw new NotSupportedException("The FTP proxy kind " + Proxy.ProxyType + " is not served here.")
            };
            var config = _client.Config;
            config.EncryptionMode = _sslMode == SslMode.Implicit ? FtpEncryptionMode.Implicit : _sslMode == SslMode.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            config.SslProtocols = new[] { SslProtocols.Ssl3, SslProtocols.Tls, SslProtocols.Tls11, SslProtocols.Tls12, (SslProtocols)12288 }
                .Where((p, i) => Settings.SslAllowedVersions.HasFlag((TlsVersion)(1 << i))).Aggregate(SslProtocols.None, (all, p) => all | p);
            config.ValidateAnyCertificate = Settings.SslAcceptAllCertificates;
            config.DataConnectionType = Passive ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            config.ConnectTimeout = config.ReadTimeout = config.DataConnectionConnectTimeout = config.DataConnectionReadTimeout = Timeout;
            config.Noop = Settings.KeepAliveDuringTransfer;
            config.NoopInterval = Settings.KeepAliveDuringTransferInterval * 1000;
            if (EnabledExtensions.HasFlag(FtpExtensions.UTF8))
                _client.Encoding = Encoding.UTF8;
            _client.LegacyLogger = (level, message) =>
            {
                Log(message);
                if (message.StartsWith("Command:"))
                    CommandSent?.Invoke(this, new FtpCommandSentEventArgs { Command = message.Substring(8).Trim() });
                else if (message.StartsWith("Response:"))
                    ResponseRead?.Invoke(this, new FtpResponseReadEventArgs { Response = message.Substring(9).Trim() });
            };
            _client.Connect();
        }

        public override bool FileExists(string path) => _client.FileExists(path);
        public override bool DirectoryExists(string path) => _client.DirectoryExists(path);
        /// <summary>
        /// FluentFTP gives -1 when the server will not report a size, so GetFile then copies
        /// nothing; Rebex throws instead.
        /// </summary>
        public override long GetFileLength(string path) => _client.GetFileSize(path);
        public override void ChangeDirectory(string path) => _client.SetWorkingDirectory(path);
        public override void CreateDirectory(string path) => _client.CreateDirectory(path);
        public override void DeleteFile(string path) => _client.DeleteFile(path);
        public override void Disconnect() => _client?.Disconnect();

        public override FileSystemItemCollection GetList()
        {
            var list = new FileSystemItemCollection();
            list.AddRange(_client.GetListing().Select(i => new FileSystemItem
            {
                Name = i.Name, IsFile = i.Type == FtpObjectType.File, IsDirectory = i.Type == FtpObjectType.Directory, IsLink = i.Type == FtpObjectType.Link,
                LastWriteTime = i.Modified == DateTime.MinValue ? (DateTime?)null : i.Modified, Length = i.Size
            }));
            return list;
        }

        /// <summary>A resumed upload appends at the remote file's end, which is remoteOffset.</summary>
        protected override Stream OpenWrite(string remotePath, long remoteOffset) => remoteOffset < 0 ? _client.OpenWrite(remotePath) : _client.OpenAppend(remotePath);
        protected override Stream OpenRead(string remotePath) => _client.OpenRead(remotePath);
    }
}
