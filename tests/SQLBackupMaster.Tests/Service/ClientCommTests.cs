using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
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

            Assert.Throws<LicenseException>(() => service.InstallLicense("AAAA-BBBB-CCCC"));

            using (var file = File.OpenRead(GlobalStrings.GlobalSettingsFile))
            {
                var saved = (GlobalSettings)new DataContractSerializer(typeof(GlobalSettings)).ReadObject(file);
                Assert.Equal((7, string.Empty), (saved.SmtpTimeoutMins, saved.License.LicenseKey));
            }
            Assert.Equal(string.Empty, service.GetGlobalSettings().License.LicenseKey);
        }

        [Fact]
        public void AFailedConnectionTestComesBackAsAServiceFault()
        {
            var fault = Assert.Throws<FaultException<ServiceFault>>(() =>
                new ClientComm().TestDatabaseConnection("Data Source=127.0.0.1,1;Connect Timeout=1;User ID=sa;Password=x", new BackupJob()));

            Assert.Equal(nameof(ClientComm.TestDatabaseConnection), fault.Detail.Operation);
            Assert.False(string.IsNullOrEmpty(fault.Detail.Message));
        }
    }
}
