/*
 * Checks the Amazon settings screen's validation through its shared base type: with a bucket but
 * no keys it fails with one message for each missing key, access key first, and once EC2 IAM role
 * credentials are chosen it passes with no messages.
 */
using System.Collections.Generic;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.AmazonS3Destination;
using SQLBackupMaster.Plugin.S3Base;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    public class S3SettingsValidationTests
    {
        [Fact]
        public void KeysAreRequiredOnlyWithoutTheEc2IamRole()
        {
            var amazon = new ViewModelAmazonS3Settings(new BackupDestination { ID = "AmazonS3Destination" }) { Bucket = "backups" };
            ViewModelS3SettingsCommon screen = amazon;

            var errors = new List<string>();
            Assert.False(screen.ValidateInput(errors));
            Assert.Equal(new[] { "Access key is not specified.", "Secret key is not specified." }, errors);

            amazon.UseEc2IamRoleCredentials = true;
            errors = new List<string>();
            Assert.True(screen.ValidateInput(errors));
            Assert.Empty(errors);
        }
    }
}
