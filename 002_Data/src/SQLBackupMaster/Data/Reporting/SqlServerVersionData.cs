/*
 * Collects SqlServerVersion entries under an instance name; the list is created once and filled
 * through VersionEntries.
 */
using System.Collections.Generic;

namespace SQLBackupMaster.Data.Reporting
{
    public class SqlServerVersionData
    {
        private string _instanceName = string.Empty;

        private readonly List<SqlServerVersion> _versionEntries = new List<SqlServerVersion>();

        public string InstanceName
        {
            get => _instanceName;

            set => _instanceName = value;
        }

        public List<SqlServerVersion> VersionEntries => _versionEntries;
    }
}
