/*
 * A drive name with free space in MB and its display form, such as "512 MB".
 */
namespace SQLBackupMaster.Data.Reporting
{
    public class FixedDrive
    {
        public string Drive { get; set; } = string.Empty;

        public int MbFree { get; set; }

        public string MbFreeString => $"{MbFree} MB";
    }
}
