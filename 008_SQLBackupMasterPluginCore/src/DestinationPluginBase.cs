/*
 * Defines an abstract base for destination plugins that implements IDestinationPlugin by making
 * every member abstract, so each concrete destination must supply its own test, backup, cleanup,
 * configuration and remote file operations. The base holds no state and imposes no call order, and
 * each operation receives the BackupDestination plus, except for Configure, the job's
 * BackupJobExecutionContext.
 */
using System.Collections.Generic;
using SQLBackupMaster.Data;
using System.Windows;

namespace SQLBackupMaster.Plugin.Core
{
    public abstract class DestinationPluginBase : IDestinationPlugin
    {
        /// <summary>
        /// Protected, so only subclasses can construct it, and it does no work of its own.
        /// </summary>
        protected DestinationPluginBase()
        {

        }

        public abstract void ExecuteTest(BackupDestination dest, BackupJobExecutionContext execContext);
        public abstract void ExecuteBackup(BackupDestination dest, BackupJobExecutionContext execContext);
        public abstract void ExecuteCleanup(BackupDestination dest, BackupJobExecutionContext execContext);
        public abstract bool Configure(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window);
        /// <summary>
        /// Returns void, so remote listings can reach the caller only through the supplied list or
        /// the objects passed in.
        /// </summary>
        public abstract void GetRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned);
        public abstract void GetRemoteFolders(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList);
        public abstract void GetRemoteFoldersAndFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned);
        public abstract void DeleteRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList);
        public abstract void DownloadRemoteFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList);
        public abstract void GetRemoteFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata);
    }
}
