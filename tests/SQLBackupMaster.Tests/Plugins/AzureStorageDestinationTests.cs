using System;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Manager;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The Azure destination needs a Standard licence; no key can be validated here, so a run gets
    /// as far as the plugin manager's licence check, which refuses it before any request is made.
    /// </summary>
    [Collection("Plugins")]
    public class AzureStorageDestinationTests
    {
        [Fact]
        public void TheFreeEditionIsRefusedTheAzureDestination()
        {
            var job = new BackupJob { ID = Guid.NewGuid().ToString(), Name = "Nightly" };
            var dest = new BackupDestination { ID = "AzureStorageDestination", IsEnabled = true };
            job.Destinations.Add(dest);

            var error = Assert.Throws<LicenseException>(() => DestinationPluginController.Instance.ExecuteDestinationBackup(dest, new BackupJobExecutionContext(job, DatabaseBackupType.Full, new GlobalSettings())));
            Assert.StartsWith("Azure Blob Storage destination requires a Standard license", error.Message);
        }
    }
}
