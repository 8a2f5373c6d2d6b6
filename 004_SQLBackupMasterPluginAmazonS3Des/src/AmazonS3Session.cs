/*
 * Configures Amazon S3 access for a backup destination, based on its stored settings and on the
 * shared session plumbing of S3SessionBase. The constructor normalizes the remote folder path.
 * GetTransferUtility decrypts the keys and builds the client config from the settings. It then
 * picks either static keys or ambient EC2 role credentials. In plain cases it may re-target the
 * client to the bucket's actual region before wrapping it in a TransferUtility.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.S3Base;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.Plugin.AmazonS3Destination
{
    public sealed class AmazonS3Session : S3SessionBase
    {
        public AmazonS3Session(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) : base(dest, execContext, loggingEnabled)
        {
            // For example, if PathDelimiter is '/', "\backups\db\" becomes "/backups/db/" and then
            // "backups/db" after the trim, so keys never start or end with a delimiter.
            RemoteDir = RemoteDir.Replace("\\", PathDelimiter.ToString());
            RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }
        protected override TransferUtility GetTransferUtility()
        {
            dynamic accessKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("AccessKey"));
            dynamic secretKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("SecretKey"));
            var useauth = BackupDestination.GetSettingOrDefault("UseEc2IamRoleCredentials", false);
            var concurrentReqs = BackupDestination.GetSettingOrDefault("ConcurrentRequests", DefaultConcurrentRequests);
            var govCloud = BackupDestination.GetSettingOrDefault("GovCloudAccount", false);
            var forcePathStyle = BackupDestination.GetSettingOrDefault("ForcePathStyle", false);
            var s3ConfigV4 = BackupDestination.GetSettingOrDefault("S3_SIGNATURE_VERSION_4", false);

            // Create config
            var clientConfig = new AmazonS3Config() { UseAccelerateEndpoint = _useTransferAcceleration };
            // Starts from a fixed region; for standard accounts, EditClient may later replace it
            // with the region the bucket reports.
            clientConfig.RegionEndpoint = govCloud ? RegionEndpoint.USGovCloudWest1 : RegionEndpoint.USEast1;
            clientConfig.Timeout = HttpClientTimeout;
            clientConfig.ReadWriteTimeout = HttpClientTimeout;
            clientConfig.BufferSize = DefaultBufferSize;
            clientConfig.ForcePathStyle = forcePathStyle;
            // When v4 is off, an empty string is assigned rather than leaving the SDK's value
            // untouched.
            clientConfig.SignatureVersion = s3ConfigV4 ? "v4" : "";
            if (s3ConfigV4)
            {
                var customURL = BackupDestination.GetSettingOrDefault("S3_URL", string.Empty);
                if (!string.IsNullOrEmpty(customURL))
                {
                    clientConfig.ServiceURL = NormalizeServiceUrl(customURL);
                }
            }

            // Global proxy settings for Amazon SDK
            ApplyGlobalProxyConfig(clientConfig);

            AmazonS3Client awsClient; 
            // With the EC2 role option on, the decrypted keys are not passed to the client.
            if (!useauth)
                awsClient = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), clientConfig);
            else
                awsClient = new AmazonS3Client(clientConfig);

            // The region lookup runs only for standard-account, non-v4, key-based clients, so
            // GovCloud and custom endpoints keep their configured region.
            if (!govCloud && !s3ConfigV4 && !useauth)
            {
                awsClient = EditClient(awsClient, clientConfig, accessKey, secretKey);
            }

            return new TransferUtility(awsClient, new TransferUtilityConfig { ConcurrentServiceRequests = concurrentReqs });
        }

        private AmazonS3Client EditClient(AmazonS3Client awsClient,AmazonS3Config clientConfig, dynamic accessKey, dynamic secretKey)
        {
            // The lambda captures awsClient, so a replacement made inside is what gets returned.
            // If the lookup does not reach that assignment, the client passed in is returned
            // unchanged.
            LanguageUtils.IgnoreErrors(() => 
            {
                var res = awsClient.GetBucketLocation(new GetBucketLocationRequest() { BucketName = _bucket });
                if (!string.IsNullOrEmpty(res.Location?.Value))
                {
                    clientConfig.RegionEndpoint = RegionEndpoint.GetBySystemName(res.Location.Value);
                    // The client is rebuilt because the new RegionEndpoint is set on the shared
                    // config after the first client was created.
                    awsClient = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), clientConfig);
                }
            });
            return awsClient;
        }
        protected override S3StorageClass GetStorageClass()
        {
            // A missing StorageClass setting falls back to the name of the Standard class.
            return new S3StorageClass(BackupDestination.GetSettingOrDefault("StorageClass", S3StorageClass.Standard.ToString()));
        }
    }
}
