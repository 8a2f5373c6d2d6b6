/*
 * Groups database file sizes under one instance name in a get-only list.
 */
namespace SQLBackupMaster.Data.Reporting
{
    using System.Collections.Generic;

    public class DbFileSizeData
    {
        public string InstanceName { get; set; } = string.Empty;

        public List<DbFileSize> DbFileSizes { get; } = new List<DbFileSize>();
    }
}
