/*
 * Backup kinds Full, Diff and Log, each with a Description holding its display name.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Data
{
    public enum DatabaseBackupType
    {
        [Description("Full")]
        Full,
        [Description("Differential")]
        Diff,
        [Description("Transaction Log")]
        Log
    }
}
