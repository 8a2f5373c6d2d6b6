/*
 * Checks that switching ViewModelFtpSettings to SFTP drops the FTP-only proxy type FTPDOUBLELOGIN
 * and raises PropertyChanged for the proxy list and IsNonSshConnectionType.
 */
using System.Collections.Generic;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.FTPDestination;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    public class FtpSettingsTests
    {
        [Fact]
        public void SwitchingToSftpRefreshesTheProxyListAndTheTlsOptions()
        {
            var screen = new ViewModelFtpSettings(new BackupDestination { ID = "FTPDestination" });
            var changed = new List<string>();
            // Records every PropertyChanged name so the test can see which bound properties the
            // switch announced.
            screen.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            Assert.Contains(FTPProxyType.FTPDOUBLELOGIN, screen.FTPProxyTypes);

            screen.ConnectionType = FTPConnectionType.SFTP;

            Assert.Contains(nameof(screen.FTPProxyTypes), changed);
            Assert.Contains(nameof(screen.IsNonSshConnectionType), changed);
            // The proxy list is rebuilt for SFTP without the FTP-only double-login type.
            Assert.DoesNotContain(FTPProxyType.FTPDOUBLELOGIN, screen.FTPProxyTypes);
            Assert.False(screen.IsNonSshConnectionType);
        }
    }
}
