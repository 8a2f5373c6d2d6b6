using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Xunit;

namespace SQLBackupMaster.Tests.GUI
{
    /// <summary>
    /// The job editor's view models as its windows use them, with the service started on this
    /// machine for the "Service" collection (Service/ServiceHostFixture).
    /// </summary>
    [Collection("Service")]
    public class JobEditorTests
    {
        /// <summary>
        /// The job editor opens the job settings window on a copy; on OK the copy becomes the job's
        /// settings, and, when asked, the default for new jobs. Both end in the service's files.
        /// </summary>
        [Fact]
        public void JobSettingsEditedOnACopyAreSavedWithTheJobAndAsTheDefault()
        {
            var webhook = new Webhook { Name = "Chat", Url = "http://localhost/hook", Payload = "{}" };
            AppHost.GetInstance().GetSettings().Webhooks = new List<Webhook> { webhook };
            AppHost.GetInstance().ApplySettings();

            var job = new BackupJobViewModel(new BackupJob { Name = "Nightly" });
            job.StartJobEdit();
            var copy = job.BackupJobSettings.DeepCopy();
            var settings = new BackupJobViewModel2(copy);
            settings.NotifyWebhooks.Single(row => row.Name == "Chat").IsChecked = true;
            settings.SaveWebhookSelection();
            AppHost.GetInstance().GetSettings().DefaultBackupJobSettings = copy.DeepCopy();
            AppHost.GetInstance().ApplySettings();
            job.BackupJobSettings = copy.DeepCopy();
            job.EndJobEdit();

            Assert.Equal(new[] { webhook.Id }, ServiceManager.Instance.GetJobByID(job.ID).Settings.NotifyWebhookIds);
            Assert.Equal(new[] { webhook.Id }, ServiceManager.Instance.GetGlobalSettings().DefaultBackupJobSettings.NotifyWebhookIds);
        }

        /// <summary>
        /// A save the service fails (here its job file cannot be written) ends the job editor's
        /// edit as Cancel does, so the row takes the service's notices again.
        /// </summary>
        [Fact]
        public void AFailedSaveEndsTheEditAndPutsTheJobBack()
        {
            var job = new BackupJob { Name = "Nightly" };
            ServiceManager.Instance.SaveBackupJob(job);
            var row = new BackupJobViewModel(job);
            row.StartJobEdit();
            row.Name = "Renamed";
            var blocked = GlobalStrings.BackupJobFile + ".temp";
            Directory.CreateDirectory(blocked);
            try
            {
                Assert.ThrowsAny<FaultException>(() => row.EndJobEdit());
            }
            finally
            {
                Directory.Delete(blocked);
            }

            Assert.False(row.IsEditing);
            Assert.Equal("Nightly", row.Name);
        }

        /// <summary>
        /// What the job settings window's OK and the job editor's OK refuse: e-mail fields only
        /// while e-mail is on (the mail server only when the job has its own), the zip password only
        /// while encryption is on, and databases that the exclusions leave out.
        /// </summary>
        [Fact]
        public void FieldsAreCheckedOnlyWhileTheyApplyAndExcludedDatabasesDoNotCount()
        {
            var settings = new BackupJobViewModel2(new BackupJobSettings());
            Assert.Empty(settings[nameof(settings.NotifyEmailAddresses)]);
            settings.NotifyViaEmail = true;
            Assert.NotEmpty(settings[nameof(settings.NotifyEmailAddresses)]);
            settings.NotifyEmailAddresses = "ops@example.com; dba@example.com";
            Assert.Empty(settings[nameof(settings.NotifyEmailAddresses)]);
            settings.NotifySMTPPort = 0;
            Assert.NotEmpty(settings[nameof(settings.NotifySMTPServer)]);
            Assert.NotEmpty(settings[nameof(settings.NotifySMTPPort)]);
            settings.NotifyUseGlobalEmailSettings = true;
            Assert.Empty(settings[nameof(settings.NotifySMTPPort)]);

            settings.EncryptZipFilesWithAES256 = true;
            Assert.NotEmpty(settings[nameof(settings.ZipPassword)]);
            settings.CompressionType = CompressionMethod.Disabled;
            Assert.Empty(settings[nameof(settings.ZipPassword)]);

            var job = new BackupJob { ApplyExclusions = true };
            job.Source.BackupDatabaseNames.AddRange(new[] { "Sales", "tmp_import" });
            job.Source.ExcludedDbPatterns.Add("tmp*");
            Assert.Equal(1, new BackupJobViewModel(job).SelectedAvailableDatabaseCount);
        }

        /// <summary>
        /// A plugin's settings window tests its destination through DestinationTestProvider, which
        /// has the service run the test; a failure comes back to the window.
        /// </summary>
        [Fact]
        public void ADestinationTestRunsOnTheServiceAndItsFailureComesBack()
        {
            var root = Path.Combine(Path.GetTempPath(), "sbm-gui-" + Guid.NewGuid().ToString("N"));
            var job = new BackupJob { Name = "Nightly" };
            job.Settings.TempFolder = Path.Combine(root, "Temp");
            var dest = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
            dest.Settings["RemoteDir"] = Path.Combine(root, "Base");
            try
            {
                new DestinationTestProvider().TestDestination(dest, job);
                Assert.True(Directory.Exists(Path.Combine(root, "Base")));

                File.WriteAllText(Path.Combine(root, "file"), string.Empty);
                dest.Settings["RemoteDir"] = Path.Combine(root, "file");
                Assert.ThrowsAny<FaultException>(() => new DestinationTestProvider().TestDestination(dest, job));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The webhook editor's OK: an http(s) address and a JSON payload, placeholders inside its
        /// strings.
        /// </summary>
        [Fact]
        public void AWebhookNeedsAnHttpAddressAndAJsonPayload()
        {
            Assert.True(ValidationHelper.IsUrlValid("https://hooks.example.com/backup"));
            Assert.False(ValidationHelper.IsUrlValid("ftp://example.com/backup"));
            Assert.False(ValidationHelper.IsUrlValid("hooks.example.com"));
            Assert.True(ValidationHelper.IsValidJson("{\"text\": \"%JOBNAME%: %STATUS%\", \"n\": [1, 2]}"));
            Assert.False(ValidationHelper.IsValidJson("{\"text\": %JOBNAME%}"));
            Assert.False(ValidationHelper.IsValidJson(string.Empty));
        }
    }
}
