using System;
using System.Globalization;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.Common
{
    public class BackupFilenameParserTests
    {
        [Fact]
        public void AnUploadedBackupNameParsesBackToItsParts()
        {
            // Named as BackupExecutive.BackupFilenameBuilder does, zipped, then renamed for a
            // destination as RemoteSessionBase does.
            var jobId = Guid.NewGuid().ToString();
            var destinationId = Guid.NewGuid().ToString();
            var stamp = new DateTime(2024, 1, 31, 23, 59, 58);
            var name = $"Sales_2024_{stamp.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}_J{jobId}_{DatabaseBackupType.Diff}.zip";

            var parser = new BackupFilenameParser(name.Replace(jobId, destinationId));

            Assert.Equal("Sales_2024", parser.DatabaseName);
            Assert.Equal(destinationId, parser.DestinationID);
            Assert.Equal(DatabaseBackupType.Diff, (DatabaseBackupType) Enum.Parse(typeof(DatabaseBackupType), parser.BackupType));
            Assert.Equal(stamp, DateTime.ParseExact(parser.DateTime, BackupFilenameParser.DateFormat, CultureInfo.InvariantCulture));
            Assert.Contains(".zip", BackupFilenameParser.BackupExtensions);
        }

        [Theory]
        [InlineData("notes.txt")]
        [InlineData("Sales_2024013123595_J7_Full.zip")]
        public void AnyOtherNameLeavesEveryPartEmpty(string name)
        {
            var parser = new BackupFilenameParser(name);

            Assert.Equal(string.Empty, parser.DatabaseName + parser.DateTime + parser.DestinationID + parser.BackupType);
        }
    }
}
