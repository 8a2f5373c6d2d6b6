/*
 * Sets up and tears down an FTP/FTPS server and an SFTP server for one throwaway system user. The
 * constructor runs in order: it creates folders, adds the user, sets the password and home
 * ownership, then makes the TLS certificate, the host key and the user's passphrase-protected key.
 * It then writes both configs with freshly picked ports and starts each server, waiting until its
 * port answers. Dispose kills both servers, deletes the user and removes Root. Run throws on any
 * non-zero exit, with the tool's stderr.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// Debian's vsftpd (FTP, and FTPS with a self-signed certificate) and openssh-server's sshd
    /// (SFTP) on free ports of 127.0.0.1, each with a config of its own, for a temporary user whose
    /// home is a temp folder; all removed afterwards. Needs root (useradd), as CI runs; .ci/run
    /// installs the servers.
    /// </summary>
    public sealed class FtpServersFixture : IDisposable
    {
        private readonly Process _ftp, _sftp;

        public FtpServersFixture()
        {
            Directory.CreateDirectory(Home);
            // vsftpd's secure_chroot_dir must exist and be empty.
            Directory.CreateDirectory(File("empty"));
            // sshd refuses to start without its privilege-separation directory.
            Directory.CreateDirectory("/run/sshd");
            // -M skips creating a home, since the folder already exists.
            Run("useradd", "-M -d " + Home + " -s /bin/sh " + User);
            // chown lets the user write uploads into the home folder.
            Run("sh", "-c \"echo '" + User + ":" + Password + "' | chpasswd && chown " + User + " " + Home + "\"");
            // -nodes leaves the private key unencrypted so vsftpd can read it at start-up.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 1 -keyout " + File("tls.key") + " -out " + File("tls.crt"));
            Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + File("host.key"));
            // The user's RSA key is protected by Password. Its ".pub" half becomes the authorized
            // key in sshd_config.
            Run("ssh-keygen", "-q -t rsa -b 2048 -N " + Password + " -f " + KeyPath);
            // The ports are assigned inside the interpolation. background=NO keeps vsftpd in the
            // foreground as the started process. Both force_*_ssl=NO settings let plain FTP and
            // FTPS share one port.
            System.IO.File.WriteAllText(File("vsftpd.conf"), $"listen=YES\nlisten_address=127.0.0.1\nlisten_port={FtpPort = FreePort()}\nbackground=NO\nanonymous_enable=NO\nlocal_enable=YES\nwrite_enable=YES\nlocal_umask=022\nseccomp_sandbox=NO\nisolate=NO\nisolate_network=NO\nsecure_chroot_dir={File("empty")}\npam_service_name=vsftpd\nssl_enable=YES\nrsa_cert_file={File("tls.crt")}\nrsa_private_key_file={File("tls.key")}\nforce_local_logins_ssl=NO\nforce_local_data_ssl=NO\nrequire_ssl_reuse=NO\n");
            // StrictModes no stops sshd rejecting keys in the loosely permitted temp folder.
            // internal-sftp serves SFTP without an external binary.
            System.IO.File.WriteAllText(File("sshd_config"), $"ListenAddress 127.0.0.1\nPort {SftpPort = FreePort()}\nHostKey {File("host.key")}\nPidFile none\nUsePAM no\nPasswordAuthentication yes\nStrictModes no\nAuthorizedKeysFile {KeyPath}.pub\nSubsystem sftp internal-sftp\n");
            _ftp = Start("/usr/sbin/vsftpd", File("vsftpd.conf"), FtpPort);
            // -D keeps sshd in the foreground, -e sends its log to stderr, and -f selects the
            // config.
            _sftp = Start("/usr/sbin/sshd", "-D -e -f " + File("sshd_config"), SftpPort);
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Root, Home and User are set
        /// when the constructor uses them.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "sbm-ftp-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Root, "home");
        /// <summary>
        /// Each fixture gets a different user name, "sbm" plus 8 hex characters.
        /// </summary>
        public string User { get; } = "sbm" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Password => "Secret-1";
        /// <summary>The user's private key, with Password as its passphrase.</summary>
        public string KeyPath => File("user.key");
        public int FtpPort { get; private set; }
        public int SftpPort { get; private set; }

        private string File(string name) => Path.Combine(Root, name);

        /// <summary>
        /// Lets the OS pick a free loopback port, then releases it for the server to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Reading stderr to the end before waiting keeps the child from blocking on a full
                // pipe.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " " + arguments + " failed: " + error);
            }
        }

        /// <summary>
        /// Polls the port up to 100 times at 50 ms, about 5 seconds. If the server exits or never
        /// answers, it is killed and its stderr goes into the exception.
        /// </summary>
        private static Process Start(string program, string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true });
            for (int i = 0; i < 100 && !process.HasExited; i++, Thread.Sleep(50))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return process;
                }
                catch (SocketException)
                {
                }
            }
            if (!process.HasExited)
                process.Kill();
            throw new InvalidOperationException(program + " did not start: " + process.StandardError.ReadToEnd());
        }

        public void Dispose()
        {
            foreach (var server in new[] { _ftp, _sftp })
            {
                server.Kill();
                server.WaitForExit();
            }
            // -f removes the user even though processes may still be running as it.
            Run("userdel", "-f " + User);
            Directory.Delete(Root, true);
        }
    }
}
