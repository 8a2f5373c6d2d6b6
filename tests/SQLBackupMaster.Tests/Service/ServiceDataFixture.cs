using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.Service
{
    /// <summary>
    /// The service keeps its files in GlobalStrings.AppFolderCommon. This creates the folder as the
    /// service's start does, sets the job, settings and scheduled report files aside, and afterwards
    /// puts them back and deletes the files the tests added beside them.
    /// </summary>
    public sealed class ServiceDataFixture : IDisposable
    {
        private readonly bool _createdFolder = !Directory.Exists(GlobalStrings.AppFolderCommon);
        private readonly HashSet<string> _filesBefore;
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();

        public ServiceDataFixture()
        {
            Directory.CreateDirectory(GlobalStrings.AppFolderCommon);
            _filesBefore = new HashSet<string>(Directory.GetFiles(GlobalStrings.AppFolderCommon));
            // The tests start without jobs, settings or reports, whatever the machine holds.
            foreach (var file in new[] { GlobalStrings.BackupJobFile, GlobalStrings.GlobalSettingsFile, GlobalStrings.ScheduledReportJobFile }.Where(File.Exists))
            {
                _saved[file] = File.ReadAllBytes(file);
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            foreach (var file in Directory.GetFiles(GlobalStrings.AppFolderCommon).Where(f => !_filesBefore.Contains(f)))
                File.Delete(file);
            foreach (var saved in _saved)
                File.WriteAllBytes(saved.Key, saved.Value);
            if (_createdFolder && !Directory.EnumerateFileSystemEntries(GlobalStrings.AppFolderCommon).Any())
                Directory.Delete(GlobalStrings.AppFolderCommon);
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceDataFixture>, ICollectionFixture<ServiceHostFixture>
    {
    }
}
