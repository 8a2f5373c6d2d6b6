using System;
using System.Collections.Generic;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using Xunit;

namespace SQLBackupMaster.Tests.Data
{
    public class BackupJobTests
    {
        /// <summary>
        /// The least a job needs to qualify for execution: a server, all non-system databases, one
        /// enabled destination and full backups on. Each test breaks one of these and checks the
        /// result.
        /// </summary>
        private static BackupJob RunnableJob()
        {
            var job = new BackupJob { BackupAllNonSystemDBs = true };
            job.Source.ServerInstance = "127.0.0.1,14330";
            job.Destinations.Add(new BackupDestination { ID = "Folder", IsEnabled = true });
            job.BackupSchedule.FullBackupsEnabled = true;
            return job;
        }

        [Fact]
        public void JobsAreEqualByIdAndACloneIsASeparateJobOnlyAfterRegeneratingIds()
        {
            var job = RunnableJob();
            job.JobStatus = JobStatus.Failed;
            job.LastRun = DateTime.Now;

            // The clone compares equal to its source and hashes the same, so equality goes by ID.
            // The clone starts disabled, named "Clone of " plus the source name, with status
            // NeverRun and no LastRun.
            var clone = BackupJob.CloneBackupJob(job);

            Assert.Equal(job, clone);
            Assert.Equal(job.GetHashCode(), clone.GetHashCode());
            Assert.False(clone.Enabled);
            Assert.Equal("Clone of " + job.Name, clone.Name);
            Assert.Equal(JobStatus.NeverRun, clone.JobStatus);
            Assert.Null(clone.LastRun);
            Assert.Equal(job.Destinations[0], clone.Destinations[0]);

            // Only after regenerating do the job and its destinations get IDs of their own. Until
            // then the clone and its source count as the same job.
            clone.RegenerateBackupIds();

            Assert.NotEqual(job, clone);
            Assert.NotEqual(job.Destinations[0], clone.Destinations[0]);
        }

        [Fact]
        public void SchedulingNeedsASourceAnEnabledDestinationAndAnIdleUnpausedJob()
        {
            var job = RunnableJob();
            Assert.True(job.IsQualifiedForScheduledExec);

            // A running job can still be started by hand but is never picked by the scheduler.
            job.JobStatus = JobStatus.Running;
            Assert.True(job.IsQualifiedForExec);
            Assert.False(job.IsQualifiedForScheduledExec);

            job = RunnableJob();
            job.IsSchedulePaused = true;
            Assert.False(job.IsQualifiedForScheduledExec);

            job = RunnableJob();
            job.Destinations[0].IsEnabled = false;
            Assert.False(job.IsQualifiedForExec);

            job = RunnableJob();
            // Without BackupAllNonSystemDBs, the job needs at least one named database.
            job.BackupAllNonSystemDBs = false;
            Assert.False(job.IsQualifiedForExec);
            job.Source.BackupDatabaseNames.Add("Sales");
            Assert.True(job.IsQualifiedForExec);
        }

        [Fact]
        public void NextRunFollowsTheRetryWaitThenTheSchedule()
        {
            var job = RunnableJob();
            // With no retry pending, NextRun is simply the schedule's Start.
            job.BackupSchedule.Start = DateTime.Now.Date.AddDays(1);

            Assert.Equal(DateTime.Now.Date.AddDays(1), job.NextRun);

            var attempt = DateTime.Now.AddMinutes(-2);
            // In retry state, NextRun is the last attempt plus RetryFailedWaitMins. For example,
            // an attempt 2 minutes ago plus the wait.
            job.IsRetryState = true;
            job.LastScheduledBackupAttempt = attempt;
            Assert.Equal(attempt.AddMinutes(job.BackupSchedule.RetryFailedWaitMins), job.NextRun);

            // Disabling overrides both cases: NextRun becomes DateTime.MaxValue and the text
            // becomes "Disabled".
            job.Enabled = false;
            Assert.Equal(DateTime.MaxValue, job.NextRun);
            Assert.Equal("Disabled", job.NextRunString);
        }

        [Fact]
        public void DestinationSettingsLookups()
        {
            var dest = new BackupDestination { ID = "Folder", ConfigPreview = "Local folder" };
            dest.Settings["RemoteDir"] = "/backups";
            // A key set to null counts as missing. GetSettingOrDefault gives the default, and
            // TryGetRequiredSetting throws as it does for an absent key.
            dest.Settings["Port"] = null;

            // RemoteDir reads Settings["RemoteDir"].
            Assert.Equal("/backups", dest.RemoteDir);
            dest.RemoteDir = "jobs";
            Assert.Equal("jobs", dest.RemoteDir);

            Assert.Equal(21, dest.GetSettingOrDefault("Port", 21));
            Assert.Equal(21, dest.GetSettingOrDefault("Missing", 21));
            var missing = Assert.Throws<InvalidOperationException>(() => dest.TryGetRequiredSetting("Missing"));
            // The error carries ConfigPreview, so it says which destination lacks the setting.
            Assert.Contains("Local folder", missing.Message);
            Assert.Throws<InvalidOperationException>(() => dest.TryGetRequiredSetting("Port"));
        }

        [Fact]
        public void DestinationSettingsComeBackAsTheTypeTheCallerUses()
        {
            var dest = new BackupDestination();
            dest.Settings["Host"] = "ftp.local";
            dest.Settings["PassiveMode"] = false;
            // After the DataContract round trip, values are converted to the type of the default
            // asked for. The long 2121 comes back as an int, and the int 2 comes back as
            // DatabaseBackupType.Log.
            dest.Settings["Port"] = 2121L;
            dest.Settings["BackupProxyType"] = 2;
            // Kept the way the program stores them: DataContract-serialized as object.
            dest = dest.DeepCopy();

            Assert.Equal("ftp.local", dest.GetSettingOrDefault("Host", string.Empty));
            Assert.False(dest.GetSettingOrDefault("PassiveMode", true));
            Assert.Equal(2121, dest.GetSettingOrDefault("Port", 21));
            Assert.Equal(DatabaseBackupType.Log, dest.GetSettingOrDefault("BackupProxyType", DatabaseBackupType.Full));
            // The result converts implicitly to whatever type it is assigned to, here string and
            // bool.
            string host = dest.TryGetRequiredSetting("Host");
            bool passive = dest.TryGetRequiredSetting("PassiveMode");
            Assert.Equal("ftp.local", host);
            Assert.False(passive);
        }

        [Fact]
        public void SourceSummaryNamesTheServerOrSaysUnspecified()
        {
            var source = new BackupSource { BackupDatabaseNames = new List<string> { "a", "b" } };

            // The summary gives the database count. Without ServerInstance it ends with " to " and
            // GlobalStrings.Unspecified.
            Assert.Contains("2", source.GetSummary(false));
            Assert.EndsWith(" to " + GlobalStrings.Unspecified, source.GetSummary(true));
            source.ServerInstance = "db1";
            Assert.Contains(" on db1", source.GetSummary(false));
            // A source with two databases and an empty one must not summarise alike.
            Assert.NotEqual(source.GetSummary(true, false), new BackupSource().GetSummary(true, false));
        }

        [Fact]
        public void StoredSecretsRoundTripAndCredentialsSplitAtTheDomain()
        {
            // The ciphertext differs from the plaintext and decrypts back to it.
            string cipher = CryptoHelper.EncryptString("p@ss word");

            Assert.NotEqual("p@ss word", cipher);
            Assert.Equal("p@ss word", CryptoHelper.DecryptString(cipher));
            // Input that is not ciphertext is returned unchanged by DecryptString instead of
            // throwing.
            Assert.Equal("not base64!", CryptoHelper.DecryptString("not base64!"));
            Assert.Equal("CORP", CredentialHelper.GetAccountDomain(@"CORP\svc"));
            Assert.Equal("svc", CredentialHelper.GetAccountUsername(@"CORP\svc"));
            // A name without a backslash has an empty domain, and the whole string is the
            // username.
            Assert.Equal("", CredentialHelper.GetAccountDomain("svc"));
            Assert.Equal("svc", CredentialHelper.GetAccountUsername("svc"));
        }
    }
}
