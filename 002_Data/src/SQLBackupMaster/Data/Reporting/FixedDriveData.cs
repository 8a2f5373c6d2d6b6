/*
 * Groups fixed drives under one instance name in a get-only list filled in place.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System.Collections.Generic;

    public class FixedDriveData
    {
        public string InstanceName { get; set; } = string.Empty;

        public List<FixedDrive> FixedDrives { get; } = new List<FixedDrive>();
    }
}
