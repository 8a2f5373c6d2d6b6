/*
 * Five license tiers; Free is 0, so unset fields read as Free.
 */
namespace SQLBackupMaster.Data
{
    public enum LicenseType
    {
        Free,
        Standard,
        Professional,
        Site,
        Enterprise,
    }
}
