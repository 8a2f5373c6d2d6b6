/*
 * Builds S3 connections for this destination: the constructor tidies the remote directory from the
 * base session, and GetTransferUtility turns stored settings into a transfer client, using the
 * default service URL unless a custom one is enabled and non-empty.
 */
using System;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.WasabiS3Destination;

public sealed class WasabiS3Session : S3SessionBase
{
    public const string DefaultServiceUrl = "https://s3.wasabisys.com";

    public WasabiS3Session(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
        : base(dest, execContext, loggingEnabled)
    {
        // Normalize separators, then strip every leading and trailing delimiter; with '/' as
        // delimiter, '//daily/Full/' becomes 'daily/Full'.
        RemoteDir = RemoteDir.Replace("/", PathDelimiter.ToString());
        RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
    }

    protected override TransferUtility GetTransferUtility()
    {
        // Keys are stored encrypted and decrypted here when the client is built.
        dynamic accessKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("AccessKey"));
        dynamic secretKey = CryptoHelper.DecryptString(BackupDestination.TryGetRequiredSetting("SecretKey"));
        int concurrentRequests = BackupDestination.GetSettingOrDefault("ConcurrentRequests", DefaultConcurrentRequests);
        dynamic settingOrDefault = BackupDestination.GetSettingOrDefault("SpecifyServiceURL", false);
        var awsConfig = new AmazonS3Config
        {
            UseAccelerateEndpoint = false,
            Timeout = RemoteSessionBase.HttpClientTimeout,
            ReadWriteTimeout = RemoteSessionBase.HttpClientTimeout,
            BufferSize = S3SessionBase.DefaultBufferSize,
            SignatureVersion = "4",
            ServiceURL = DefaultServiceUrl
        };
        // A custom URL is used only when the flag is on and the stored value is non-empty;
        // otherwise DefaultServiceUrl from the initializer stays.
        if (settingOrDefault)
        {
            dynamic serviceUrl = BackupDestination.GetSettingOrDefault("ServiceURL", string.Empty);
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                awsConfig.ServiceURL = NormalizeServiceUrl(serviceUrl);
            }
        }
        // Global proxy settings are applied after the URL is chosen, just before the client is
        // built.
        ApplyGlobalProxyConfig(awsConfig);
        return new TransferUtility(new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), awsConfig), new TransferUtilityConfig()
        {
            ConcurrentServiceRequests = concurrentRequests
        });
    }
}
