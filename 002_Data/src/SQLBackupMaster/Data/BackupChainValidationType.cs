/*
 * Three validation levels, None, Warn and Error, numbered 0 to 2.
 */
namespace SQLBackupMaster.Data
{
    public enum BackupChainValidationType
    {
        None,
        Warn,
        Error
    }
}
