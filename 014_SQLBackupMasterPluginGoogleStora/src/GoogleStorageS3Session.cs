/*
 * Builds the S3 client used to reach Google Cloud Storage through its S3-compatible interface. The
 * session operations are inherited from S3SessionBase, and this class supplies the client by
 * overriding GetTransferUtility. The constructor normalizes the remote folder. GetTransferUtility
 * reads the encrypted keys, the concurrency setting and an optional custom endpoint from the
 * destination settings each time it is called.
 */
using System;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.GoogleStorageS3Destination {
    /// <summary>
    /// Cloud Storage from Google is similar to the Amazon Simple Storage Service (Amazon S3) and provides a simple programmatic interface to load and retrieve your data. 
    /// https://developers.google.com/storage/
    /// </summary>
    public sealed class GoogleStorageS3Session : S3SessionBase {
        public GoogleStorageS3Session(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) : base(dest, execContext, loggingEnabled) {
            // Every '/' becomes PathDelimiter, and then leading and trailing delimiters are
            // stripped. So a folder entered as '/backups/daily/' ends up with no delimiter at
            // either end.
            this.RemoteDir = this.RemoteDir.Replace("/", PathDelimiter.ToString());
            this.RemoteDir = this.RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        /// <summary>
        /// https://developers.google.com/cloud-storage/docs/interoperability
        /// https://developers.google.com/cloud-storage/docs/migrating
        /// https://developers.google.com/cloud-storage/docs/xml-api/overview#endpoints
        /// </summary>
        public const string DefaultServiceUrl = "https://storage.googleapis.com";

        protected override TransferUtility GetTransferUtility() {
            // Both keys are stored encrypted in the destination settings and are decrypted here,
            // when the client is built.
            var accessKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting(BackupDestinationSettings.S3_Common_AccessKey));
            var secretKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting(BackupDestinationSettings.S3_Common_SecretKey));
            int concurrentRequests = BackupDestination.GetSettingOrDefault(BackupDestinationSettings.S3_Common_ConcurrentRequests, DefaultConcurrentRequests);

            // S3 acceleration stays off below.
            var specifyServiceUrl = BackupDestination.GetSettingOrDefault(BackupDestinationSettings.S3_Common_SpecifyServiceUrl, false);
            var awsEndpoint = new AmazonS3Config() { UseAccelerateEndpoint = false };

            awsEndpoint.Timeout = RemoteSessionBase.HttpClientTimeout;
            awsEndpoint.ReadWriteTimeout = RemoteSessionBase.HttpClientTimeout;
            awsEndpoint.BufferSize = DefaultBufferSize;
            // Requests are signed with signature version 2 instead of the SDK default; changing
            // this changes how every request is authenticated.
            awsEndpoint.SignatureVersion = "2";
            awsEndpoint.ServiceURL = DefaultServiceUrl;

            // The default URL is replaced only when the custom-URL option is on and the URL is not
            // blank, so a blank custom URL falls back to the default.
            if (specifyServiceUrl) {
                var serviceUrl = BackupDestination.GetSettingOrDefault(BackupDestinationSettings.S3_Common_ServiceUrl, string.Empty);
                if (!string.IsNullOrWhiteSpace(serviceUrl)) {
                    awsEndpoint.ServiceURL = NormalizeServiceUrl(serviceUrl);
                }
            }

            // Proxy settings are applied after the endpoint is complete, on the same config object
            // the client is built from.
            ApplyGlobalProxyConfig(awsEndpoint);

            // A part-size threshold of long.MaxValue is never reached, so each file is uploaded in
            // a single request rather than as a multipart upload.
            return new TransferUtility(new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), awsEndpoint),
                new TransferUtilityConfig {
                    ConcurrentServiceRequests = concurrentRequests,
                    MinSizeBeforePartUpload = long.MaxValue
                });
        }
    }
}
