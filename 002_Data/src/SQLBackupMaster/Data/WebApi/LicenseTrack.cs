/*
 * Plain record of a host name, license key, license type and major version; LicenseType here is
 * free text, not the LicenseType enum, and the strings start empty while the version starts at 0.
 */
namespace SQLBackupMaster.Data.WebApi
{
    public class LicenseTrack
    {
        private string _hostName = string.Empty;

        private string _licenseKey = string.Empty;

        private string _licenseType = string.Empty;

        public string HostName
        {
            get => _hostName;

            set => _hostName = value;
        }

        public string LicenseKey
        {
            get => _licenseKey;

            set => _licenseKey = value;
        }

        public string LicenseType
        {
            get => _licenseType;

            set => _licenseType = value;
        }

        private int _licenseMajorVer;

        public int LicenseMajorVer
        {
            get => _licenseMajorVer;

            set => _licenseMajorVer = value;
        }
    }
}
