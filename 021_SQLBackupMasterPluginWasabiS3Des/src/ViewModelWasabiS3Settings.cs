/*
 * Supplies the settings view model, reusing the common S3 one and overriding only the input
 * placeholder texts and the path preview.
 */
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.S3Base;

namespace SQLBackupMaster.Plugin.WasabiS3Destination;

public class ViewModelWasabiS3Settings : ViewModelS3SettingsCommon
{
    public ViewModelWasabiS3Settings(BackupDestination dest) : base(dest)
    {
    }

    public override string AccessKeyWatermark => "e.g. aaaaaaaaaaaaaaaaaaaaaaaa";
    public override string SecretKeyWatermark => AccessKeyWatermark;
    public override string BucketWatermark => "e.g. my-wasabi-bucket-name";

    public override string ServiceUrlWatermark => WasabiS3Session.DefaultServiceUrl;

    public override string ConfigPreview => $"In this example, path is configured as:\r\nwasabi://{Bucket}/Full";
}
