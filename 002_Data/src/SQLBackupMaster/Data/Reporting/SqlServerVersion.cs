/*
 * Version text for one SQL Server instance: major version, product level, edition and full product
 * version. All four are held as strings that start empty, so nothing here parses or compares
 * versions numerically.
 */
namespace SQLBackupMaster.Data.Reporting
{
    public class SqlServerVersion
    {
        private string _majorVersion = string.Empty;

        private string _productLevel = string.Empty;

        private string _edition = string.Empty;

        private string _productVersion = string.Empty;

        public string MajorVersion
        {
            get => _majorVersion;

            set => _majorVersion = value;
        }

        public string ProductLevel
        {
            get => _productLevel;

            set => _productLevel = value;
        }

        public string Edition
        {
            get => _edition;

            set => _edition = value;
        }

        public string ProductVersion
        {
            get => _productVersion;

            set => _productVersion = value;
        }
    }
}
