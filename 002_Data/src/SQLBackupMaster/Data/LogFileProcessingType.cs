/*
 * Two log file treatments; Archive is 0 and so the default.
 */
namespace SQLBackupMaster.Data
{
    public enum LogFileProcessingType
    {
        Archive,
        Delete
    }
}
