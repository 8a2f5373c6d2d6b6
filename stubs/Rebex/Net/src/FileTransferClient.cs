// Stand-in for Rebex FTP/SFTP (paid, not served): the members FTPSession calls that Ftp and Sftp
// share. Transfers run through the copy loop below, which raises progress, keeps to MaxUploadSpeed,
// stops on Abort and writes to LogWriter; FluentFTP and SSH.NET supply the remote streams.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Rebex.IO;

namespace Rebex
{
    public enum LogLevel { Verbose }

    /// <summary>Appends the session's commands and replies to a text file.</summary>
    public class FileLogWriter
    {
        private readonly string _path;

        /// <summary>
        /// The level is ignored and every line passed to Write is appended, whereas the Rebex log
        /// writer filters its entries by level.
        /// </summary>
        public FileLogWriter(string path, LogLevel level)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        public void Write(string line) => File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine);
    }
}

namespace Rebex.IO
{
    public enum TransferProgressState { DataBlockProcessed, Finalizing }

    public class TransferProgressChangedEventArgs : EventArgs
    {
        public long BytesTotal { get; internal set; }
        public long BytesTransferred { get; internal set; }
        public string TargetPath { get; internal set; }
        public TransferProgressState TransferState { get; internal set; }
    }

    public class FileSystemItem
    {
        public string Name { get; internal set; }
        public bool IsFile { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public bool IsLink { get; internal set; }
        public DateTime? LastWriteTime { get; internal set; }
        public long Length { get; internal set; }
    }

    public class FileSystemItemCollection : List<FileSystemItem> { }
}

namespace Rebex.Net
{
    public interface IFtp
    {
        bool IsConnected { get; }
        bool IsAuthenticated { get; }
        FileLogWriter LogWriter { get; set; }
        event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        void Login(string userName, string password);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        long GetFileLength(string path);
        void ChangeDirectory(string path);
        void CreateDirectory(string path);
        void DeleteFile(string path);
        FileSystemItemCollection GetList();
        void PutFile(string localPath, string remotePath);
        void PutFile(string localPath, string remotePath, long remoteOffset, long localOffset, long length);
        void GetFile(string remotePath, string localPath);
        void Abort();
        void Disconnect();
    }

    /// <summary>
    /// The connection opens in Login: FluentFTP and SSH.NET connect and log in as one step, so
    /// Connect only records the server.
    /// </summary>
    public abstract class FileTransferClient : IFtp
    {
        private volatile bool _aborted;
        protected string Host;
        protected int Port;

        /// <summary>Bytes per second; 0 is no limit.</summary>
        public int MaxUploadSpeed { get; set; }
        /// <summary>Milliseconds.</summary>
        public int Timeout { get; set; } = 60000;
        public FileLogWriter LogWriter { get; set; }
        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

        public abstract bool IsConnected { get; }
        public abstract bool IsAuthenticated { get; }
        public abstract void Login(string userName, string password);
        public abstract bool FileExists(string path);
        public abstract bool DirectoryExists(string path);
        public abstract long GetFileLength(string path);
        public abstract void ChangeDirectory(string path);
        public abstract void CreateDirectory(string path);
        public abstract void DeleteFile(string path);
        public abstract FileSystemItemCollection GetList();
        public abstract void Disconnect();
        protected abstract bool LargeBuffers { get; }
        protected abstract Stream OpenWrite(string remotePath, long remoteOffset);
        protected abstract Stream OpenRead(string remotePath);

        public void PutFile(string localPath, string remotePath) => PutFile(localPath, remotePath, -1, 0, -1);

        /// <summary>remoteOffset -1 writes a new file; length -1 sends the rest of the local file.</summary>
        public void PutFile(string localPath, string remotePath, long remoteOffset, long localOffset, long length)
        {
            using (var local = File.OpenRead(localPath))
            {
                local.Position = localOffset;
                Transfer(local, () => OpenWrite(remotePath, remoteOffset), length < 0 ? local.Length - localOffset : length, remotePath, MaxUploadSpeed);
            }
        }

        public void GetFile(string remotePath, string localPath)
        {
            long total = GetFileLength(remotePath);
            using (var local = File.Create(localPath))
                Transfer(local, () => OpenRead(remotePath), total, localPath, 0, download: true);
        }

        public void Abort() => _aborted = true;

        protected void Log(string line) => LogWriter?.Write(line);

        private void Transfer(Stream local, Func<Stream> openRemote, long total, string targetPath, int maxSpeed, bool download = false)
        {
            _aborted = false;
            var e = new TransferProgressChangedEventArgs { BytesTotal = total, TargetPath = targetPath };
            var buffer = new byte[LargeBuffers ? 1 << 20 : 1 << 16];
            var clock = Stopwatch.StartNew();
            using (var remote = openRemote())
            {
                Stream from = download ? remote : local, to = download ? local : remote;
                while (e.BytesTransferred < total)
                {
                    int read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, total - e.BytesTransferred));
                    if (read == 0)
                        break;
                    to.Write(buffer, 0, read);
                    e.BytesTransferred += read;
                    TransferProgressChanged?.Invoke(this, e);
                    if (_aborted)
                        throw new OperationCanceledException("The transfer of " + targetPath + " was aborted.");
                    long due = maxSpeed > 0 ? e.BytesTransferred * 1000 / maxSpeed - clock.ElapsedMilliseconds : 0;
                    if (due > 0)
                        System.Threading.Thread.Sleep((int)due);
                }
                e.TransferState = TransferProgressState.Finalizing;
                TransferProgressChanged?.Invoke(this, e);
            }
        }
    }
}
