/*
 * Parameter class with no members; each ScheduledReport holds one.
 */
namespace SQLBackupMaster.Data.Reporting
{
    public class ReportParameters
    {
    }
}
