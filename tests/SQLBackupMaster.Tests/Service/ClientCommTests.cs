/*
 * Tests the service's client-facing operations in process and through ServiceManager: saving
 * global settings and refusing a licence key, the faults from a failed connection test, and the
 * ConnectionFailure event when the configured endpoint has nothing listening. The last test
 * rewrites the shared client endpoint address in the loaded configuration and restores it in
 * finally, since every later client in the collection reads that address.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    [Collection("Service")]
    public class ClientCommTests
    {
        [Fact]
        public void SettingsAreSavedToTheirFileAndAKeyThatCannotBeValidatedIsRefused()
        {
            var service = new ClientComm();
            var settings = service.GetGlobalSettings();
            settings.SmtpTimeoutMins = 7;
            service.SaveGlobalSettings(settings);

            // The refused key is not stored: both the settings file and a fresh read keep an empty
            // key beside the saved timeout of 7.
            Assert.Throws<LicenseException>(() => service.InstallLicense("AAAA-BBBB-CCCC"));

            using (var file = File.OpenRead(GlobalStrings.GlobalSettingsFile))
            {
                var saved = (GlobalSettings)new DataContractSerializer(typeof(GlobalSettings)).ReadObject(file);
                Assert.Equal((7, string.Empty), (saved.SmtpTimeoutMins, saved.License.LicenseKey));
            }
            Assert.Equal(string.Empty, service.GetGlobalSettings().License.LicenseKey);
        }

        /// <summary>
        /// The SQL Server dialog's connection test through the service: the fault reaches the client,
        /// with the reason the dialog explains when the server refuses the login.
        /// </summary>
        [Fact]
        public void AFailedConnectionTestComesBackAsAServiceFault()
        {
            // Port 1 on the loopback address with a one-second timeout: nothing answers, and the
            // fault carries the unreachable-server reason.
            var fault = Assert.Throws<FaultException<ServiceFault>>(() =>
                ServiceManager.Instance.TestDatabaseConnection("Data Source=127.0.0.1,1;Connect Timeout=1;User ID=sa;Password=x", new BackupJob()));

            Assert.Equal(nameof(ClientComm.TestDatabaseConnection), fault.Detail.Operation);
            Assert.Equal("Unable to connect to SQL Server", fault.Detail.Reason);
            Assert.False(string.IsNullOrEmpty(fault.Detail.Message));

            using (var sql = new SqlServerFixture())
            {
                // The real server with a database that does not exist: the login is refused, and
                // the fault reports that as AccessDenied.
                var missing = new SqlConnectionStringBuilder(sql.ConnectionString) { InitialCatalog = "Missing" }.ConnectionString;
                fault = Assert.Throws<FaultException<ServiceFault>>(() => ServiceManager.Instance.TestDatabaseConnection(missing, new BackupJob()));
            }
            Assert.Equal("AccessDenied", fault.Detail.Reason);
        }

        /// <summary>
        /// The tray's reconnect: a client whose service refuses the connection raises ConnectionFailure.
        /// </summary>
        [Fact]
        public void ARefusedConnectionRaisesConnectionFailure()
        {
            var endpoint = ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints[0];
            var address = endpoint.Address;
            var manager = new ServiceManager();
            var failures = 0;
            manager.ConnectionFailure += (sender, e) => failures++;
            // A port where nothing listens; the original address is put back even if the assertion
            // fails.
            endpoint.Address = new Uri("net.tcp://127.0.0.1:1/SQLBackupMaster/ClientComm");
            try
            {
                Assert.ThrowsAny<Exception>(() => manager.RegisterClientCallback(new ServiceHostFixture.Callbacks()));
            }
            finally
            {
                endpoint.Address = address;
            }
            // One failed registration raises the event exactly once.
            Assert.Equal(1, failures);
        }
    }
}
