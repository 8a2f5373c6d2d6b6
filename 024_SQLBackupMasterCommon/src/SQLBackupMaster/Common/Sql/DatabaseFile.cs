namespace SQLBackupMaster.Common.Sql
{
    /// <summary>
    /// Kind of a database file, as sys.master_files and RESTORE FILELISTONLY tell it.
    /// </summary>
    public enum DatabaseFileType
    {
        Data,
        Log
    }

    /// <summary>
    /// One file of a database, or of the database held in a backup: its logical name and its
    /// physical path (the restore target when used in RestoreDatabase).
    /// </summary>
    public class DatabaseFile
    {
        public DatabaseFile(string name, string path, DatabaseFileType dbFileType)
        {
            Name = name;
            Path = path;
            DbFileType = dbFileType;
        }

        public string Name { get; }

        public string Path { get; set; }

        public DatabaseFileType DbFileType { get; }
    }
}
