using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Licensing
{
    public static class LicenseManager
    {
        /// <summary>
        /// Jobs with scheduled full backups that the Free edition may have enabled at once.
        /// </summary>
        private const int FreeScheduledBackupCount = 5;

        /// <summary>
        /// The licence's details; throws LicenseException for a key that cannot be validated.
        /// </summary>
        public static LicenseInfo ValidateLicense(License license, bool includeExpiredMonthlyLicense, bool includeRemovedLicense)
        {
            return new LicenseInfo(license, includeExpiredMonthlyLicense, includeRemovedLicense);
        }

        /// <summary>
        /// Throws LicenseException unless the licence is valid and of at least minimumType.
        /// </summary>
        public static void DemandMinimumLicenseType(string feature, License license, LicenseType minimumType)
        {
            DemandMinimumLicenseType(feature, new LicenseInfo(license, false, false).LicenseType, minimumType);
        }

        /// <summary>
        /// Throws LicenseException when licenseType ranks below minimumType, e.g. a Free licence
        /// asked for Standard.
        /// </summary>
        public static void DemandMinimumLicenseType(string feature, LicenseType licenseType, LicenseType minimumType)
        {
            if (licenseType < minimumType)
                throw new LicenseException(feature + " requires a " + minimumType + " license or higher. The current license is " + licenseType + ".");
        }

        public static int GetMaxScheduledBackupCount(LicenseType licenseType)
        {
            return licenseType == LicenseType.Free ? FreeScheduledBackupCount : int.MaxValue;
        }

        public static string GetScheduledJobLimitString(LicenseType licenseType, int maxScheduledBackupCount)
        {
            return "The " + licenseType + " license allows " + maxScheduledBackupCount + " enabled job(s) with scheduled full backups. Disable another scheduled job or upgrade the license to schedule more.";
        }
    }
}
