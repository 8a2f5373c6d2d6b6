/*
 * Runs real backup jobs end to end. NewJob creates the databases it needs in the SQL Server
 * fixture, builds a job with one Folder destination under a per-test folder and saves it with
 * BackupJobManager. Start hands the job to BackupExecutive as a full backup. Tests then check the
 * job's status, the archives in the destination folder, the job log, and what a finished job sends
 * by mail and webhook to local listeners. ReceiveMail acts as a minimal SMTP server for one
 * message, and Dispose removes the per-test folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Data;
using SQLBackupMaster.Tests.Sql;
using SQLBackupMaster.WCFServiceLib;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// Jobs run through BackupJobManager and BackupExecutive against the SQL Server stand-in, with a
    /// Folder destination.
    /// </summary>
    [Collection("Service")]
    public sealed class BackupExecutiveTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        /// <summary>
        /// Shared by every test of the class; it supplies DataDirectory, CreateDatabase and
        /// SetJobSource.
        /// </summary>
        private readonly SqlServerFixture _sql;
        /// <summary>
        /// A unique folder per test instance holds the temp files and the destination; Dispose
        /// deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "service-test-" + Guid.NewGuid().ToString("N"));

        public BackupExecutiveTests(SqlServerFixture sql)
        {
            _sql = sql;
            // Creating it up front lets Directory.GetFiles on the destination succeed even when a
            // test writes nothing there.
            Directory.CreateDirectory(Destination);
        }

        private string Destination => Path.Combine(_folder, "destination");

        /// <summary>
        /// Databases already created by an earlier test of the class are kept, found by their .mdf
        /// in the fixture's data directory. The job is saved, so ExecuteBackupJobAsync can look it
        /// up by ID.
        /// </summary>
        private BackupJob NewJob(params string[] databases)
        {
            foreach (var database in databases.Where(d => !File.Exists(Path.Combine(_sql.DataDirectory, d + ".mdf"))))
                _sql.CreateDatabase(database);

            // A GUID in the name keeps jobs from different tests apart.
            var job = new BackupJob { Name = "Job " + Guid.NewGuid() };
            _sql.SetJobSource(job, databases);
            job.Settings.TempFolder = Path.Combine(_folder, "temp");
            var destination = new BackupDestination { ID = "FolderDestination", IsEnabled = true };
            destination.Settings["RemoteDir"] = Destination;
            job.Destinations.Add(destination);
            BackupJobManager.Instance.SaveBackupJob(job);
            return job;
        }

        private static Task Start(BackupJob job, GlobalSettings settings = null)
        {
            // Without settings, a fresh GlobalSettings is used.
            return BackupExecutive.Instance.AddExecuteJob(new BackupJobExecutionContext(job, DatabaseBackupType.Full, settings ?? new GlobalSettings()));
        }

        [Fact]
        public async Task AFullBackupArrivesZippedAndEncryptionBelowProfessionalIsLeftOutWithAWarning()
        {
            // The job asks for AES-256 with a password, yet the entry below must come out
            // unencrypted.
            var job = NewJob("Sales");
            job.Settings.ZipEncryptionType = ZipEncryptionType.AES256;
            job.Settings.ZipPassword = "secret";

            await BackupJobManager.Instance.ExecuteBackupJobAsync(job.ID, DatabaseBackupType.Full);

            Assert.Equal(JobStatus.Finished, job.JobStatus);
            Assert.NotNull(job.LastFullBackupSuccess);
            var archive = Directory.GetFiles(Destination).Single();
            using (var zip = new ZipFile(archive))
            {
                var entry = zip.Cast<ZipEntry>().Single();
                // Example entry: "Sales_" plus 14 digits plus "_J" plus the job ID plus
                // "_Full.bak" inside the zip.
                Assert.Matches("^Sales_[0-9]{14}_J" + job.ID + "_Full\\.bak$", entry.Name);
                Assert.False(entry.IsCrypted);
                // TestArchive(true) reads every entry and checks its data, not just the headers.
                Assert.True(zip.TestArchive(true));
            }
            // The temp folder is emptied once the archive is delivered.
            Assert.Empty(Directory.GetFiles(job.Settings.TempFolder));
            var log = new List<LogEntry>();
            // Entries from five minutes either side of now are read, then filtered below by the
            // job's ID.
            new LogReader().GetLogEntries(log, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5), new LogEventSource { SourceID = string.Empty }, out _);
            Assert.Contains(log, e => e.SourceID == job.ID && e.Level == log4net.Core.Level.Warn && e.Message.EndsWith("encryption disabled."));
        }

        [Fact]
        public async Task InlineUploadsThatOneOfTwoDestinationsRefusesFinishWithErrors()
        {
            var job = NewJob("North", "South");
            // Inline uploads send each database's backup as soon as it is made.
            job.Settings.UploadBackupFilesInline = true;
            // The plugin manager refuses Azure below a Standard licence.
            job.Destinations.Add(new BackupDestination { ID = "AzureStorageDestination", IsEnabled = true });

            await Start(job);

            Assert.Equal(JobStatus.FinishedWithErrors, job.JobStatus);
            // The Folder destination still gets both archives, one per database, although Azure
            // refused them.
            Assert.Equal(2, Directory.GetFiles(Destination).Length);
        }

        [Fact]
        public async Task ACancelledJobEndsCancelledWithoutAnArchive()
        {
            var job = NewJob("Orders");
            job.Settings.BatchScriptsEnabled = true;
            // The pre-backup script keeps the job running long enough to cancel it.
            job.Settings.BatchScriptBeforeBackup = "sleep 20";

            var task = Start(job);
            // Waits up to 10 seconds for the job to start before cancelling.
            SpinWait.SpinUntil(() => job.IsRunning, 10000);
            BackupExecutive.Instance.CancelJob(job);

            // The run must finish within 15 seconds, less than the script's 20-second sleep, so
            // cancel has to cut the script short.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(15000)));
            Assert.Equal(JobStatus.Cancelled, job.JobStatus);
            Assert.Empty(Directory.GetFiles(Destination));
        }

        [Fact]
        public async Task AJobWithoutDatabasesFailsOnlyWhenSkippingAllIsAnError()
        {
            // A job with no databases has nothing to back up.
            var job = NewJob();

            await Start(job);
            // With the default setting, skipping every backup counts as failure.
            Assert.Equal(JobStatus.Failed, job.JobStatus);

            job.Settings.SkippingAllBackupsConsideredError = false;
            // The same job object is run again with the setting changed.
            await Start(job);
            Assert.Equal(JobStatus.Finished, job.JobStatus);
            Assert.Empty(Directory.GetFiles(Destination));
        }

        [Fact]
        public async Task AFinishedJobMailsItsOutcomeWithTheLogAndPostsItsWebhooks()
        {
            // Port 0 lets the OS pick a free port; ReceiveMail starts waiting before the job runs,
            // so the mail client finds a server.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            var mail = ReceiveMail(smtp);
            // A listener on port 0 finds a free port, released again for HttpListener to take.
            var http = new TcpListener(IPAddress.Loopback, 0);
            http.Start();
            var webhookPort = ((IPEndPoint)http.LocalEndpoint).Port;
            http.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + webhookPort + "/");
            listener.Start();
            // The request is awaited before the run, so it is caught while the job posts it.
            var webhookRequest = listener.GetContextAsync();

            var settings = new GlobalSettings();
            settings.EmailSettings = new EmailSettings { SMTPServer = "127.0.0.1", SMTPPort = ((IPEndPoint)smtp.LocalEndpoint).Port, SMTPEnableSSL = false, SMTPFromAddress = "backup@example.com" };
            // %JOBNAME% and %STATUS% sit inside a JSON string; CustomHeaders adds "X-Token: abc"
            // to the request.
            settings.Webhooks.Add(new Webhook { Name = "chat", Url = "http://127.0.0.1:" + webhookPort + "/hook", Payload = "{\"text\":\"%JOBNAME% %STATUS%\"}", CustomHeaders = "X-Token: abc" });
            var job = NewJob("Stock");
            // Quotes in the name test escaping in the JSON payload.
            job.Name = "Nightly \"Stock\"";
            job.Settings.NotifyFullSuccess = true;
            job.Settings.NotifyViaEmail = true;
            job.Settings.NotifyUseGlobalEmailSettings = true;
            job.Settings.NotifyEmailAddresses = "ops@example.com; dba@example.com";
            job.Settings.NotifyWebhookIds.Add(settings.Webhooks[0].Id);

            var run = Start(job, settings);
            var context = await webhookRequest;
            using (var reader = new StreamReader(context.Request.InputStream))
                Assert.Equal("{\"text\":\"Nightly \\\"Stock\\\" Finished successfully\"}", reader.ReadToEnd());
            Assert.Equal("abc", context.Request.Headers["X-Token"]);
            // The job's request waits on this response, so it is closed before the run is awaited.
            context.Response.Close();
            await run;
            listener.Stop();

            var message = await mail;
            Assert.Equal(JobStatus.Finished, job.JobStatus);
            // The semicolon-separated address list yields one RCPT TO per recipient.
            Assert.Contains("RCPT TO:<ops@example.com>", message);
            Assert.Contains("RCPT TO:<dba@example.com>", message);
            Assert.Contains("Subject: Backup job Nightly \"Stock\": Finished successfully", message);
            // The mail carries the job log under the name JobLog.txt.
            Assert.Contains("JobLog.txt", message);
        }

        /// <summary>
        /// A loopback SMTP server for one message: returns the whole conversation the client sent.
        /// </summary>
        private static async Task<string> ReceiveMail(TcpListener listener)
        {
            // Accepts a single client; the listener is stopped once that conversation ends.
            using (var client = await listener.AcceptTcpClientAsync())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
            {
                var received = new System.Text.StringBuilder();
                // The greeting must come first; the client waits for it before sending EHLO or
                // HELO.
                await writer.WriteLineAsync("220 localhost");
                string line;
                var inData = false;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Only lines the client sent are kept; the server's replies are not.
                    received.AppendLine(line);
                    if (inData)
                    {
                        // A lone dot ends the message body; every other DATA line is kept without
                        // a reply.
                        if (line == ".")
                        {
                            inData = false;
                            await writer.WriteLineAsync("250 OK");
                        }
                        continue;
                    }
                    // The command is the first space-separated word in upper case, so "EHLO host"
                    // gives EHLO and the reply 250 OK.
                    var command = line.Split(' ')[0].ToUpperInvariant();
                    inData = command == "DATA";
                    await writer.WriteLineAsync(command == "DATA" ? "354 go on" : command == "QUIT" ? "221 bye" : "250 OK");
                    // QUIT ends the loop; a closed connection ends it too, when ReadLineAsync
                    // returns null.
                    if (command == "QUIT")
                        break;
                }
                listener.Stop();
                return received.ToString();
            }
        }

        public void Dispose()
        {
            // Deletes temp files, destination and all, recursively.
            Directory.Delete(_folder, true);
        }
    }
}
