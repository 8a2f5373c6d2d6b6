namespace SQLBackupMaster.Common.Sql
{
    /// <summary>
    /// A database offered to a job: selected for backup, or excluded by the job's patterns.
    /// </summary>
    public class DatabaseItem
    {
        public string Name { get; set; }

        public bool Selected { get; set; }

        public bool Excluded { get; set; }
    }
}
