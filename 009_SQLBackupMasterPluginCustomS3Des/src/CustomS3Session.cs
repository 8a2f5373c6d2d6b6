/*
 * Specializes S3SessionBase for any S3-compatible endpoint by building the TransferUtility from
 * the destination's own settings. The constructor normalizes RemoteDir, and GetTransferUtility
 * decrypts the stored keys and reads the service URL, signature version, path style and
 * concurrency.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.CustomS3Destination
{
      public sealed class CustomS3Session : S3SessionBase
      {
        public CustomS3Session(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled) :
          base(dest, execContext, loggingEnabled)
        {
          // Backslashes become PathDelimiter and every leading and trailing delimiter is trimmed;
          // with '/', "\Srv\Job\" becomes "Srv/Job".
          RemoteDir = RemoteDir.Replace("\\", PathDelimiter.ToString());
          RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        protected override TransferUtility GetTransferUtility()
        {
          // Both keys are stored encrypted and are decrypted only here, right before the client is
          // built.
          var accessKeyId = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("AccessKey"));
          var secretAccessKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("SecretKey"));
          var concurrentRequests = BackupDestination.GetSettingOrDefault("S3ConcurrentRequests", 
            DefaultConcurrentRequests);
          // Both flags default to true when missing, which gives signature "s3" and path-style
          // addressing.
          var isSignatureVersion2 = BackupDestination.GetSettingOrDefault("IsSignatureVersion2", true);
          var forcePathStyle = BackupDestination.GetSettingOrDefault("ForcePathStyle", true);
          
          string url = BackupDestination.TryGetRequiredSetting("ServiceURL").ToString();

          // IsSignatureVersion2 chooses SignatureVersion "s3" when true and "s3v4" otherwise;
          // ServiceURL points the client at the custom endpoint.
          var config = new AmazonS3Config
          {
            UseAccelerateEndpoint = false,
            Timeout = HttpClientTimeout,
            ReadWriteTimeout = HttpClientTimeout,
            BufferSize = DefaultBufferSize,
            SignatureVersion = isSignatureVersion2 ? "s3" : "s3v4",
            ForcePathStyle = forcePathStyle,
            ServiceURL = url
          };

          ApplyGlobalProxyConfig(config);

#pragma warning disable CS0618
          AmazonS3Client client = new AmazonS3Client(new BasicAWSCredentials(accessKeyId, secretAccessKey), config);
#pragma warning restore CS0618

          // ConcurrentServiceRequests uses the destination's setting, or DefaultConcurrentRequests
          // when it is not set.
          return new TransferUtility(client, new TransferUtilityConfig()
          {
            ConcurrentServiceRequests = concurrentRequests
          });
        }
      }
}
