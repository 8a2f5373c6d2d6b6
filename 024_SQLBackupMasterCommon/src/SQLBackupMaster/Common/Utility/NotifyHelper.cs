/*
 * Sends a backup job's notifications by SMTP mail and by webhook HTTP POST, and also sends test
 * mails and scheduled report mails. Each mail path picks an EmailSettings, either the job's own
 * fields or the global ones, and passes it to SendMail, which requires a configured server and
 * decrypts the stored password before sending. Mail subjects and webhook payloads go through
 * Expand, which fills the placeholders and escapes the values for JSON when the text is a payload.
 * Webhooks are posted in parallel tasks, one per ID the job lists, and the caller blocks until all
 * of them finish. IsNotificationWarranted is the check a caller makes before sending, since the
 * send methods never consult it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Job notifications: e-mail (System.Net.Mail) and webhooks (HTTP POST of the webhook's JSON payload).
    /// Subjects and payloads take the placeholders %JOBNAME%, %STATUS%, %DATE% and %BACKUPTYPE%.
    /// </summary>
    public static class NotifyHelper
    {
        /// <summary>
        /// True if the job's settings ask to be told of its last run: the failure setting of the
        /// backup type when the job failed or finished with errors, else its success setting.
        /// </summary>
        public static bool IsNotificationWarranted(DatabaseBackupType backupType, BackupJob job)
        {
            var settings = job.Settings;
            // This flag covers both an outright failure and a run that finished with errors, so
            // either case reads the failure setting of the backup type.
            var failed = job.IsFailedOrFinishedWithErrors;
            // A failed run that the scheduler will retry warrants none while its schedule suppresses
            // intermediate notifications.
            if (failed && job.IsRetryState && job.BackupSchedule.RetrySuppressIntermediateNotifications)
                return false;
            // Full and Diff have their own settings, and any other backup type falls to the Trans
            // settings.
            switch (backupType)
            {
                case DatabaseBackupType.Full:
                    return failed ? settings.NotifyFullFailure : settings.NotifyFullSuccess;
                case DatabaseBackupType.Diff:
                    return failed ? settings.NotifyDiffFailure : settings.NotifyDiffSuccess;
                default:
                    return failed ? settings.NotifyTransFailure : settings.NotifyTransSuccess;
            }
        }

        /// <summary>
        /// Mails the job's outcome, with the log of this run attached, to the job's addresses (failures to
        /// the failure addresses when the job sends them separately).
        /// </summary>
        public static void SendJobStatusEmailNotification(BackupJobExecutionContext execContext, LicenseType licenseType)
        {
            var job = execContext.BackupJob;
            var settings = job.Settings;
            // The failure list is used only when the run failed, the job sends failures separately
            // and that list is not blank; otherwise the normal list applies, so a blank failure
            // list never leaves a failed run unreported.
            var to = job.IsFailedOrFinishedWithErrors && settings.NotifyFailuresSeparately && !string.IsNullOrWhiteSpace(settings.NotifyFailureEmailAddresses)
                ? settings.NotifyFailureEmailAddresses : settings.NotifyEmailAddresses;
            var template = string.IsNullOrWhiteSpace(settings.NotifySubjectTemplate) ? BackupJobSettings.DefaultNotifySubjectTemplate : settings.NotifySubjectTemplate;
            // A job with no recorded last run is dated now, and the same string appears in both
            // the subject and the body.
            var date = LanguageUtils.FormatDateForCurrentCulture(job.LastRun ?? DateTime.Now);
            var subject = Expand(template, job.Name, job.JobStatus, date, execContext.BackupType, false);
            var body = "Backup job: " + job.Name + Environment.NewLine +
                       "Status: " + job.JobStatusString + Environment.NewLine +
                       "Backup type: " + Enums.GetEnumDescription(execContext.BackupType) + Environment.NewLine +
                       "Server: " + job.Source.ServerInstance + Environment.NewLine +
                       "Started: " + date + Environment.NewLine;

            // The log attachment is read from the in-memory buffer kept for this run's context ID.
            using (var log = Attachment.CreateAttachmentFromString(Log.Instance.GetMemoryBufferText(execContext.ContextID), "JobLog.txt"))
            {
                // CancellationToken.None means a job's own notification cannot be cancelled once
                // started; only the SMTP timeout from the global settings limits it.
                SendMail(GetEmailSettings(settings, execContext.GlobalSettings), to, subject, body, log, execContext.GlobalSettings.SmtpTimeoutMins, CancellationToken.None);
            }
        }

        public static void SendTestEmail(GlobalSettings settings, int smtpTimeoutMins, string toAddress, CancellationToken cancellationToken)
        {
            // This overload always uses the global mail settings and never consults any job
            // setting.
            SendMail(settings.EmailSettings, toAddress, GlobalStrings.ApplicationName + ": test message", TestMessageBody, null, smtpTimeoutMins, cancellationToken);
        }

        /// <summary>
        /// Sends a test message through the job's own mail server, to toAddress or else the job's addresses.
        /// </summary>
        public static void SendTestEmail(BackupJobSettings settings, int smtpTimeoutMins = 5, string toAddress = null, CancellationToken cancellationToken = default)
        {
            // Passing null for the global settings makes GetEmailSettings build the settings from
            // the job's own fields, even when the job is set to use the global ones.
            SendMail(GetEmailSettings(settings, null), toAddress ?? settings.NotifyEmailAddresses, GlobalStrings.ApplicationName + ": test message", TestMessageBody, null, smtpTimeoutMins, cancellationToken);
        }

        /// <summary>
        /// Mails a scheduled report's file to the report's recipients through the global mail settings.
        /// </summary>
        public static void SendScheduledReportEmail(GlobalSettings settings, ScheduledReport report, string filePath, CancellationToken cancellationToken)
        {
            using (var attachment = new Attachment(filePath))
            {
                SendMail(settings.EmailSettings, report.RecipientsString, report.EmailSubject, report.ReportTypeString + ": " + Path.GetFileName(filePath),
                    attachment, settings.SmtpTimeoutMins, cancellationToken);
            }
        }

        /// <summary>
        /// Posts to each webhook the job names, at once; failures come back together as an AggregateException.
        /// </summary>
        public static void SendWebhookNotifications(BackupJobExecutionContext execContext, LicenseType licenseType)
        {
            var job = execContext.BackupJob;
            var date = LanguageUtils.FormatDateForCurrentCulture(job.LastRun ?? DateTime.Now);
            // Select is lazy, so ToArray is what starts every task before WaitAll. An unknown ID
            // throws inside its own task, which fails only that webhook and does not stop the
            // others.
            var tasks = job.Settings.NotifyWebhookIds.Select(id => Task.Run(() =>
            {
                var webhook = execContext.GlobalSettings.Webhooks.FirstOrDefault(w => w.Id == id) ?? throw new ArgumentException("No webhook with ID '" + id + "' is defined.");
                SendWebhookNotification(webhook, job.JobStatus, date, execContext.BackupType, execContext.GlobalSettings, CancellationToken.None, licenseType, job.Name);
            })).ToArray();

            // The method waits for every task to end, then throws one AggregateException holding
            // each task's failure.
            Task.WaitAll(tasks);
        }

        /// <summary>
        /// Posts the webhook's payload, placeholders filled, with its custom headers ("Name: value", one a line).
        /// </summary>
        public static void SendWebhookNotification(Webhook webhook, JobStatus status, string date, DatabaseBackupType backupType, GlobalSettings settings,
            CancellationToken cancellationToken, LicenseType licenseType, string jobName = null)
        {
            using (var client = HttpHelper.GetHttpClient(settings))
            using (var request = new HttpRequestMessage(HttpMethod.Post, webhook.Url))
            {
                // This overrides the 30-minute default from HttpHelper, and it must be set before
                // the request is sent.
                client.Timeout = TimeSpan.FromSeconds(settings.WebhookTimeoutSecs);
                request.Content = new StringContent(Expand(webhook.Payload, jobName, status, date, backupType, true), Encoding.UTF8, "application/json");
                // Splitting CRLF text on both characters yields empty entries; the filter drops
                // those and any line with no colon or a leading colon. For example, "X-Key: abc"
                // adds header X-Key with value abc, while a header that belongs to the content is
                // refused by TryAddWithoutValidation and skipped.
                foreach (var line in (webhook.CustomHeaders ?? string.Empty).Split('\r', '\n').Where(l => l.IndexOf(':') > 0))
                    request.Headers.TryAddWithoutValidation(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim());

                // The async send is blocked on synchronously, so this method occupies its thread
                // until a response arrives or the timeout passes.
                using (var response = client.SendAsync(request, cancellationToken).GetAwaiter().GetResult())
                {
                    // Any non-2xx answer becomes an exception carrying the code and reason, e.g.
                    // "404 Not Found".
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("Webhook '" + webhook.Name + "' failed: " + (int)response.StatusCode + " " + response.ReasonPhrase);
                }
            }
        }

        private const string TestMessageBody = "This is a test message. The mail server settings work.";

        private static EmailSettings GetEmailSettings(BackupJobSettings settings, GlobalSettings globalSettings)
        {
            // The job falls back to its own server fields whenever no global settings are passed
            // in, as in the job test mail.
            if (settings.NotifyUseGlobalEmailSettings && globalSettings != null)
                return globalSettings.EmailSettings;

            return new EmailSettings
            {
                SMTPServer = settings.NotifySMTPServer,
                SMTPPort = settings.NotifySMTPPort,
                SMTPUsername = settings.NotifySMTPUsername,
                SMTPPassword = settings.NotifySMTPPassword,
                SMTPEnableSSL = settings.NotifyEnableSSL,
                SMTPFromAddress = settings.NotifyFromAddress,
                SMTPFromName = settings.NotifyFromName
            };
        }

        private static string Expand(string template, string jobName, JobStatus status, string date, DatabaseBackupType backupType, bool json)
        {
            // Null values become empty text; in JSON mode they are also escaped, so a job name
            // with a quote cannot break a payload such as {"job":"%JOBNAME%"}.
            string Value(string value) => json ? Json(value ?? string.Empty) : value ?? string.Empty;
            // A null template gives an empty result. Replace is case-sensitive, so "%jobname%"
            // stays as written.
            return (template ?? string.Empty)
                .Replace("%JOBNAME%", Value(jobName))
                .Replace("%STATUS%", Value(Enums.GetEnumDescription(status)))
                .Replace("%DATE%", Value(date))
                .Replace("%BACKUPTYPE%", Value(Enums.GetEnumDescription(backupType)));
        }

        private static string Json(string value)
        {
            var sb = new StringBuilder();
            foreach (var c in value)
                sb.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Sends one message; the addresses may be separated by ';' or ','. The stored password is encrypted.
        /// </summary>
        private static void SendMail(EmailSettings smtp, string to, string subject, string body, Attachment attachment, int timeoutMins, CancellationToken cancellationToken)
        {
            // This check comes before any MailMessage or SmtpClient is created, so an unconfigured
            // setup fails with a clear message.
            if (!smtp.IsConfigured)
                throw new InvalidOperationException("No mail server is set up for e-mail notifications.");

            using (var message = new MailMessage { From = new MailAddress(smtp.SMTPFromAddress, smtp.SMTPFromName), Subject = subject, Body = body })
            using (var client = new SmtpClient(smtp.SMTPServer, smtp.SMTPPort) { EnableSsl = smtp.SMTPEnableSSL, Timeout = timeoutMins * 60000 })
            {
                foreach (var address in (to ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Where(a => !string.IsNullOrWhiteSpace(a)))
                    message.To.Add(address.Trim());
                if (attachment != null)
                    message.Attachments.Add(attachment);
                if (!string.IsNullOrEmpty(smtp.SMTPUsername))
                    client.Credentials = new NetworkCredential(smtp.SMTPUsername, CryptoHelper.DecryptString(smtp.SMTPPassword));

                // The token is checked only once, here, so a cancellation that arrives after
                // client.Send starts does not stop that send.
                cancellationToken.ThrowIfCancellationRequested();
                client.Send(message);
            }
        }
    }
}
