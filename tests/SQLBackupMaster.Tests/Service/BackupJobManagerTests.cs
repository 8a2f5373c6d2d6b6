/*
 * Saves a job through BackupJobManager, copies the saved job file and imports the copy in both
 * modes, then imports a file that is no job list. Import with true restores the same job ids,
 * destination ids and last run, and turns an interrupted run into a queued one. Import with false
 * gives new ids and clears the run history. A bad file throws and leaves both the loaded jobs and
 * the saved file as they were.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SQLBackupMaster.Data;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    [Collection("Service")]
    public class BackupJobManagerTests
    {
        /// <summary>
        /// Import with true deletes the file it reads, so each import gets a fresh copy of the
        /// saved job file.
        /// </summary>
        private static string ExportJobFile()
        {
            var export = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            File.Copy(GlobalStrings.BackupJobFile, export);
            return export;
        }

        [Fact]
        public void SavedJobsLoadBackByImportAndACopiedConfigStartsAfresh()
        {
            var manager = BackupJobManager.Instance;
            // Running, with a last run set, is the state that a run cut short leaves behind.
            var job = new BackupJob { Name = "RoundTrip " + Guid.NewGuid(), JobStatus = JobStatus.Running, LastRun = DateTime.Now };
            job.Settings.ZipEncryptionType = ZipEncryptionType.AES256;
            job.Destinations.Add(new BackupDestination());
            var destinationId = job.Destinations[0].UniqueID;
            manager.SaveBackupJob(job);

            // moved: the same jobs on this machine; a run cut short is queued to run again
            var export = ExportJobFile();
            manager.Import(export, true);
            var loaded = manager.GetBackupJobByID(job.ID);
            Assert.NotSame(job, loaded);
            Assert.False(File.Exists(export));
            Assert.Equal((JobStatus.Queued, ZipEncryptionType.AES256, destinationId, job.LastRun),
                (loaded.JobStatus, loaded.Settings.ZipEncryptionType, loaded.Destinations.Single().UniqueID, loaded.LastRun));

            // copied from elsewhere: new identities, no run history
            manager.Import(ExportJobFile(), false);
            var copy = manager.BackupJobList.Single(j => j.Name == job.Name);
            Assert.NotEqual(job.ID, copy.ID);
            Assert.NotEqual(destinationId, copy.Destinations.Single().UniqueID);
            Assert.Equal((JobStatus.NeverRun, (DateTime?)null), (copy.JobStatus, copy.LastRun));

            // a file that is no job list is refused and the current jobs stay, on disk too
            var broken = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            File.WriteAllText(broken, "not a job list");
            Assert.Throws<SerializationException>(() => manager.Import(broken, true));
            Assert.Contains(manager.BackupJobList, j => j.ID == copy.ID);
            Assert.Contains(copy.ID, File.ReadAllText(GlobalStrings.BackupJobFile));
        }
    }
}
