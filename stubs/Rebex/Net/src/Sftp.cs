// Stand-in for Rebex SFTP (paid, not served): SFTP through SSH.NET, password or private key login,
// with only the members FTPSession calls.
using System;
using System.IO;
using System.Linq;
using Renci.SshNet;
using Rebex.IO;

namespace Rebex.Net
{
    /// <summary>Numbered as the FTP destination's FTPProxyType, which is cast to it.</summary>
    public enum ProxyType { None, Socks4, Socks4a, Socks5, HttpConnect }

    [Flags] public enum SshHostKeyAlgorithm { None = 0, RSA = 1, DSS = 2, ECDSANistp256 = 4, ECDSANistp384 = 8, ECDSANistp521 = 16, Ed25519 = 32, RSASHA2256 = 64, RSASHA2512 = 128 }
    [Flags] public enum SshKeyExchangeAlgorithm { None = 0, Group1Sha1 = 1, Group14Sha1 = 2, Group14Sha256 = 4, Group16Sha512 = 8, Group18Sha512 = 16, GroupExchangeSha1 = 32, GroupExchangeSha256 = 64, ECDHSha256 = 128, ECDHSha384 = 256, ECDHSha521 = 512, RSA1024Sha1 = 1024 }
    [Flags] public enum SshEncryptionAlgorithm { None = 0, Aes128 = 1, Aes256 = 2, Blowfish = 4, Rijndael = 8, TripleDes = 16, ChaCha20Poly1305 = 32 }
    [Flags] public enum SshMacAlgorithm { None = 0, HMACSha1 = 1, HMACSha256 = 2, HMACSha512 = 4, HMACMD5 = 8 }

    /// <summary>
    /// The caller's algorithm choices are kept, but SSH.NET negotiates from its own list of
    /// algorithms, so they choose nothing here.
    /// </summary>
    public class SshParameters
    {
        public SshHostKeyAlgorithm PreferredHostKeyAlgorithm { get; set; }
        public SshHostKeyAlgorithm HostKeyAlgorithms { get; set; }
        public SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get; set; }
        public SshEncryptionAlgorithm EncryptionAlgorithms { get; set; }
        public SshMacAlgorithm MacAlgorithms { get; set; }
    }

    public class SftpClientSettings
    {
        public bool UseLargeBuffers { get; set; }
        public SshParameters SshParameters { get; } = new SshParameters();
    }

    /// <summary>A private key file (OpenSSH or PEM), opened with its passphrase.</summary>
    public class SshPrivateKey
    {
        internal readonly PrivateKeyFile Key;

        public SshPrivateKey(string path, string password) => Key = new PrivateKeyFile(path, string.IsNullOrEmpty(password) ? null : password);
    }

    public class SftpCommandSentEventArgs : EventArgs
    {
        public string Command { get; internal set; }
    }

    public class SftpResponseReadEventArgs : EventArgs
    {
        public string Response { get; internal set; }
    }

    public class Sftp : FileTransferClient
    {
        private SftpClient _client;

        public SftpClientSettings Settings { get; } = new SftpClientSettings();
        public ProxySettings<ProxyType> Proxy { get; } = new ProxySettings<ProxyType>();
        /// <summary>Raised with each SFTP request this class sends.</summary>
        public event EventHandler<SftpCommandSentEventArgs> CommandSent;
        /// <summary>SSH.NET does not show the server's replies, so this is never raised.</summary>
        public event EventHandler<SftpResponseReadEventArgs> ResponseRead;

        public override bool IsConnected => _client?.IsConnected == true;
        /// <summary>
        /// There is no state here that is connected but not yet logged in, since connecting happens
        /// inside Login, so IsAuthenticated equals IsConnected; in Rebex the two differ between
        /// Connect and Login.
        /// </summary>
        public override bool IsAuthenticated => IsConnected;
        protected override bool LargeBuffers => Settings.UseLargeBuffers;

        /// <summary>
        /// Only the host and port are stored here, and the SSH connection opens in Login, unlike
        /// Rebex, whose Connect opens the connection before any login.
        /// </summary>
        public void Connect(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public override void Login(string userName, string password) => Login(userName, new PasswordAuthenticationMethod(userName, password));

        public void Login(string userName, SshPrivateKey key) => Login(userName, new PrivateKeyAuthenticationMethod(userName, key.Key));

        private void Login(string userName, AuthenticationMethod method)
        {
            // SOCKS4a has no arm in this switch and throws NotSupportedException, while Rebex
            // offers SOCKS4a as a proxy kind.
            var proxy = Proxy.ProxyType switch
            {
                ProxyType.None => ProxyTypes.None,
                ProxyType.Socks4 => ProxyTypes.Socks4,
                ProxyType.Socks5 => ProxyTypes.Socks5,
                ProxyType.HttpConnect => ProxyTypes.Http,
                _ => throw new NotSupportedException("The SFTP proxy kind " + Proxy.ProxyType + " is not served here.")
            };
            var info = new ConnectionInfo(Host, Port, userName, proxy, Proxy.Host, Proxy.Port, Proxy.UserName, Proxy.Password, method) { Timeout = TimeSpan.FromMilliseconds(Timeout) };
            _client = new SftpClient(info) { OperationTimeout = info.Timeout };
            Send("login " + userName + "@" + Host + ":" + Port, () => _client.Connect());
        }

        public override bool FileExists(string path) => Send("stat " + path, () => _client.Exists(path) && _client.GetAttributes(path).IsRegularFile);
        public override bool DirectoryExists(string path) => Send("stat " + path, () => _client.Exists(path) && _client.GetAttributes(path).IsDirectory);
        public override long GetFileLength(string path) => Send("stat " + path, () => _client.GetAttributes(path).Size);
        public override void ChangeDirectory(string path) => Send("cd " + path, () => _client.ChangeDirectory(path));
        public override void CreateDirectory(string path) => Send("mkdir " + path, () => _client.CreateDirectory(path));
        public override void DeleteFile(string path) => Send("rm " + path, () => _client.DeleteFile(path));
        public override void Disconnect() => _client?.Disconnect();

        public override FileSystemItemCollection GetList()
        {
            var list = new FileSystemItemCollection();
            list.AddRange(Send("ls " + _client.WorkingDirectory, () => _client.ListDirectory(".")).Where(f => f.Name != "." && f.Name != "..").Select(f => new FileSystemItem
            {
                Name = f.Name, IsFile = f.IsRegularFile, IsDirectory = f.IsDirectory, IsLink = f.IsSymbolicLink, LastWriteTime = f.LastWriteTime, Length = f.Length
            }));
            return list;
        }

        protected override Stream OpenWrite(string remotePath, long remoteOffset)
        {
            var stream = Send("put " + remotePath, () => _client.Open(FullPath(remotePath), remoteOffset < 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write));
            if (remoteOffset > 0)
                stream.Seek(remoteOffset, SeekOrigin.Begin);
            return stream;
        }

        protected override Stream OpenRead(string remotePath) => Send("get " + remotePath, () => _client.OpenRead(FullPath(remotePath)));

        /// <summary>SSH.NET opens a relative path from the login folder, not the working directory.</summary>
        private string FullPath(string path) => path.StartsWith("/") ? path : _client.WorkingDirectory.TrimEnd('/') + "/" + path;

        private T Send<T>(string command, Func<T> request)
        {
            Log(command);
            CommandSent?.Invoke(this, new SftpCommandSentEventArgs { Command = command });
            return request();
        }

        private void Send(string command, Action request) => Send(command, () => { request(); return 0; });
    }
}
