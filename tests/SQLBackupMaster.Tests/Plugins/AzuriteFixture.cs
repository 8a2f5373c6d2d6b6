/*
 * Starts azurite's blob service as a child process on a loopback port and waits until that port
 * accepts connections. Data lives in a temp folder that Dispose deletes. The port comes from
 * binding port 0 and releasing it. Endpoint is a path-style URL ending in the account name.
 * Container returns a client for one container, signed with the account's shared key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Azure.Storage;
using Azure.Storage.Blobs;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The npm package azurite's blob service (installed by .ci/run) on a free port of 127.0.0.1,
    /// keeping its blobs in a temp folder that is deleted afterwards. It knows one account, the
    /// emulator's published development account and key.
    /// </summary>
    public sealed class AzuriteFixture : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sbm-azurite-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public AzuriteFixture()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped again so
            // azurite can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Endpoint = "http://127.0.0.1:" + port + "/" + Account;
            // --location keeps the blobs under `_root`. --skipApiVersionCheck lets azurite accept
            // requests from a newer Azure SDK.
            _server = Process.Start(new ProcessStartInfo("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {port} --location {_root} --silent --skipApiVersionCheck") { UseShellExecute = false });
            // Polls up to 200 times at 50 ms, about 10 seconds, and stops early if the process has
            // exited.
            for (int i = 0; i < 200 && !_server.HasExited; i++, Thread.Sleep(50))
            {
                try
                {
                    // The first connection that succeeds returns from the constructor.
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                }
            }
            // If the constructor throws, no fixture object exists for anyone to dispose. So the
            // process and folder are cleaned up here before throwing.
            Dispose();
            throw new InvalidOperationException("azurite-blob did not start");
        }

        public string Account => "devstoreaccount1";
        public string Key => "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        public string Endpoint { get; }

        public BlobContainerClient Container(string name) => new BlobContainerClient(new Uri(Endpoint + "/" + name), new StorageSharedKeyCredential(Account, Key));

        public void Dispose()
        {
            if (!_server.HasExited)
                _server.Kill();
            // Waiting for the exit lets the server release its files before the folder is deleted.
            _server.WaitForExit();
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }
    }
}
