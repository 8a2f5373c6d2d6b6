using System;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Licensing
{
    /// <summary>
    /// What a licence grants. No licence, or one with an empty key, is the Free edition. This
    /// program holds no means to validate a key (there is no licence server to ask), so every
    /// non-empty key is refused with a LicenseException; the two flags only widen which valid
    /// keys count and so change nothing here.
    /// </summary>
    public class LicenseInfo
    {
        public LicenseInfo(License license, bool includeExpiredMonthlyLicense, bool includeRemovedLicense)
        {
            if (!string.IsNullOrWhiteSpace(license?.LicenseKey))
                throw new LicenseException("The license key '" + license.LicenseKey.Trim() + "' could not be validated.");

            LicenseType = LicenseType.Free;
            MajorVersionLicensed = typeof(LicenseInfo).Assembly.GetName().Version.Major;
            ProductExpires = DateTime.MinValue;
        }

        public LicenseType LicenseType { get; }

        public bool IsFreeLicense => LicenseType == LicenseType.Free;

        public bool IsTrialLicense => TrialDaysLeft > 0;

        public int TrialDaysLeft { get; }

        public int MajorVersionLicensed { get; }

        /// <summary>
        /// DateTime.MinValue when the licence does not expire.
        /// </summary>
        public DateTime ProductExpires { get; }
    }
}
