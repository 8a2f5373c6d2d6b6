/*
 * Supplies the Backblaze-specific parts of an S3 session on top of S3SessionBase. The constructor
 * rewrites the remote directory into an S3 key prefix. GetTransferUtility builds the client from
 * the destination's stored settings, so every transfer uses the endpoint, credentials and
 * concurrency saved with that destination.
 */
using System;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.BackblazeS3Destination
{
    public sealed class BackblazeS3Session : S3SessionBase
    {
        /// <summary>
        /// Used when the destination has no service URL of its own; the settings view model also
        /// shows it as the placeholder text for that field.
        /// </summary>
        public const string DefaultServiceUrl = "https://s3.us-west-000.backblazeb2.com";

        public BackblazeS3Session(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
            : base(dest, execContext, loggingEnabled)
        {
            // Replace our path with forward slash to make sure S3 does not see \ in the key name
            RemoteDir = RemoteDir.Replace(PathUtils.CurrentPlatformSlash, PathDelimiter.ToString());
            // With a backslash as the platform slash, "\sql\daily\" becomes "/sql/daily/" and then
            // "sql/daily", so keys carry no leading or trailing delimiter.
            RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        protected override TransferUtility GetTransferUtility()
        {
            var awsS3Config = new AmazonS3Config
            {
                UseAccelerateEndpoint = false,
                Timeout = HttpClientTimeout,
                ReadWriteTimeout = HttpClientTimeout,
                BufferSize = DefaultBufferSize,
                SignatureVersion = "2",
                ServiceURL = DefaultServiceUrl,
            };

            // A missing or whitespace-only setting keeps the default endpoint; otherwise the
            // stored value is passed through NormalizeServiceUrl before use.
            var serviceUrl = BackupDestination.GetSettingOrDefault(DestSettingName.ServiceUrl, string.Empty);
            if (!string.IsNullOrWhiteSpace(serviceUrl))
            {
                awsS3Config.ServiceURL = NormalizeServiceUrl(serviceUrl);
            }

            // The proxy is applied after the endpoint is chosen, so both default and custom URLs
            // go through the same global proxy settings.
            ApplyGlobalProxyConfig(awsS3Config);

            // The key ID and secret are stored encrypted and are decrypted only here, when the
            // client is built. Upload concurrency comes from the destination setting, or
            // DefaultConcurrentRequests if it is absent.
            return new TransferUtility(new AmazonS3Client(new BasicAWSCredentials(CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting(DestSettingName.AccessKeyId)), CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting(DestSettingName.SecretKey))), awsS3Config), new TransferUtilityConfig
            {
                ConcurrentServiceRequests = BackupDestination.GetSettingOrDefault(DestSettingName.ConcurrentRequestCount, DefaultConcurrentRequests)
            });
        }
    }
}
