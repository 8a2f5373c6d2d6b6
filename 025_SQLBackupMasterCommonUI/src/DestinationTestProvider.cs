/*
 * Implements IDestinationTestProvider by handing the destination and job to the shared
 * ServiceManager instance.
 */
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.ServiceClient;

public sealed class DestinationTestProvider : IDestinationTestProvider
{
    public void TestDestination(BackupDestination destination, BackupJob job)
    {
        ServiceManager.Instance.TestDestination(destination, job);
    }
}
