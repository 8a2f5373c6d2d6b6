/*
 * Carries one progress report from the copier or mover to OnProgressChanged subscribers as public
 * fields.
 */
namespace SQLBackupMaster.Plugin.FolderDestination.Utility
{
    public class ProgressChangeDelegateArgs
    {
        public ProgressChangeDelegateArgs(double percentage, long total, long transferred)
        {
            TotalBytes = total;
            TransferredBytes = transferred;
            Percentage = percentage;
        }
        /// <summary>
        /// Percent from 0 to 100, unrounded, for example 12.5.
        /// </summary>
        public double Percentage;
        public long TotalBytes;
        public long TransferredBytes;
    }

    public delegate void ProgressChangeDelegate(object sender, ProgressChangeDelegateArgs args);
}
