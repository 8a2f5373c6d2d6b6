using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.Common
{
    public class LicenseManagerTests
    {
        [Fact]
        public void NoKeyIsTheFreeEditionWhichIsRefusedHigherFeatures()
        {
            var info = LicenseManager.ValidateLicense(new License(), true, true);

            Assert.True(info.IsFreeLicense);
            Assert.False(info.IsTrialLicense);
            Assert.Throws<LicenseException>(() => LicenseManager.DemandMinimumLicenseType("Backup encryption", new License(), LicenseType.Professional));
            LicenseManager.DemandMinimumLicenseType("Reports", LicenseType.Professional, LicenseType.Standard);
            Assert.Throws<LicenseException>(() => LicenseManager.DemandMinimumLicenseType("Reports", LicenseType.Free, LicenseType.Standard));
        }

        [Fact]
        public void AKeyThatCannotBeValidatedIsRefused()
        {
            var license = new License { LicenseKey = "ABCD-1234-EFGH-5678" };

            Assert.Throws<LicenseException>(() => LicenseManager.ValidateLicense(license, true, true));
            Assert.Throws<LicenseException>(() => LicenseManager.DemandMinimumLicenseType("Azure destination", license, LicenseType.Free));
        }

        [Fact]
        public void OnlyTheFreeEditionCapsScheduledJobs()
        {
            Assert.True(LicenseManager.GetMaxScheduledBackupCount(LicenseType.Free) < LicenseManager.GetMaxScheduledBackupCount(LicenseType.Standard));
        }
    }
}
