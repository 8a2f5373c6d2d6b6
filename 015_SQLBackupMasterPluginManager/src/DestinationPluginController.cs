/*
 * Loads destination plugins from DLLs in the plugin folder through MEF and sends each backup
 * destination operation to the plugin whose metadata ID matches the destination's ID. The first
 * access to Instance scans the folder and logs each module that failed to load. It then composes
 * the controller so the import list fills with lazy plugin entries. Each operation method demands
 * the plugin's minimum license, then resolves the plugin and forwards the call. An unknown ID
 * throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Windows;

using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.Manager
{
    public class DestinationPluginController: IDisposable
    {
        /// <summary>
        /// Created on the first read of Instance, under instanceLock, and then reused by every
        /// caller.
        /// </summary>
        private static DestinationPluginController instance;
        private static readonly object instanceLock = new object();
        
        /// <summary>
        /// Kept in a field so Dispose can release it; the container built in Initialize is not
        /// kept.
        /// </summary>
        private SafeDirectoryCatalog catalog;

        /// <summary>
        /// Filled by the Compose call in Initialize. Metadata can be read without creating the
        /// plugin, because an object is built only when GetPlugin reads Value.
        /// </summary>
        [ImportMany(typeof(IDestinationPlugin))]
        private readonly List<Lazy<IDestinationPlugin, IQueryMetadata>> plugins = new List<Lazy<IDestinationPlugin, IQueryMetadata>>();

        private DestinationPluginController()
        {
            Initialize();
        }

        public static DestinationPluginController Instance
        {
            get
            {
                // The first access builds the controller, and with it the folder scan and
                // composition in Initialize; jobs running at once must not compose twice.
                lock (instanceLock)
                    return instance ?? (instance = new DestinationPluginController());
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        public void Initialize()
        {
            // Only files whose names end in Destination.dll are scanned; any other DLL in the
            // folder is ignored.
            catalog = new SafeDirectoryCatalog(GlobalStrings.PluginFolder, "*Destination.dll");

            // A failed module is logged and skipped, so the remaining plugins still load.
            foreach ((string fileName, string error) in catalog.ModuleLoadErrors)
            {
                GlobalErrorLog.Instance.WriteString(
                    "Plugin @" + Path.GetFileName(fileName) + " could not load.  Please correct this problem and relaunch SQLBM.  " + error);
            }

            CompositionBatch batch = new CompositionBatch();

            // Adding the controller as a part lets the container fill its own ImportMany field;
            // without it the list stays empty.
            batch.AddPart(this);

            CompositionContainer container = new CompositionContainer(catalog);

            container.Compose(batch);
        }

        public List<IQueryMetadata> GetAllDestinationsMetadata()
        {
            // Example: entries with SortIndex 2 "FTP", 1 "Local" and 1 "Azure" come back as Azure,
            // Local, FTP.
            return (from x in plugins select x.Metadata).OrderBy(y => y.SortIndex).ThenBy(z => z.Description).ToList();
        }

        public IQueryMetadata GetDestinationMetadata(string destID)
        {
            // Returns null when no plugin has the ID. If two plugins share an ID, the first in
            // list order wins.
            return (from x in plugins where destID == x.Metadata.ID select x.Metadata).FirstOrDefault();
        }

        private IDestinationPlugin GetPlugin(BackupDestination backupDestination)
        {
            // Every operation method ends up here, so a destination whose ID has no plugin raises
            // a plain Exception.
            return GetPlugin(backupDestination.ID) ?? throw new System.Exception("No IDestinationPlugin was found that matches the BackupDestinationType type specified.");
        }

        private IDestinationPlugin GetPlugin(string backupDestinationTypeId)
        {
            // Reading Value creates the plugin on first use; later reads return that same object.
            return (from x in plugins where backupDestinationTypeId == x.Metadata.ID select x.Value).FirstOrDefault();
        }

        private void DemandLicense(BackupDestination backupDest, License license)
        {
            IQueryMetadata metadata = GetDestinationMetadata(backupDest.ID);

            // With no matching metadata no license is demanded, and the GetPlugin call that
            // follows throws instead.
            if (metadata != null)
            {
                LicenseManager.DemandMinimumLicenseType(metadata.Description + " destination", license, metadata.MinLicenseType);
            }
        }

        /// <summary>
        /// Returns the plugin's Configure result. The license is taken from the global settings,
        /// while the other operations take it from the execution context.
        /// </summary>
        public bool ConfigureDestination(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider, Window window)
        {
            // The license demand runs before the plugin is resolved, so a license failure stops
            // the call before any plugin code runs.
            DemandLicense(dest, globalSettings.License);

            return GetPlugin(dest).Configure(job, dest, globalSettings, testProvider, window);
        }

        public void ExecuteDestinationTest(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).ExecuteTest(dest, execContext);
        }

        public void ExecuteDestinationBackup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).ExecuteBackup(dest, execContext);
        }

        public void GetDestinationFileListing(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).GetRemoteFiles(dest, execContext, remoteFileList, includeUnowned);
        }

        public void GetDestinationFolderListing(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).GetRemoteFolders(dest, execContext, remoteFileList);
        }

        public void GetDestinationFolderFileListing(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList, bool includeUnowned)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).GetRemoteFoldersAndFiles(dest, execContext, remoteFileList, includeUnowned);
        }

        public void DeleteDestinationFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).DeleteRemoteFiles(dest, execContext, remoteFileList);
        }

        public void RunCleanup(BackupDestination dest, BackupJobExecutionContext execContext)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).ExecuteCleanup(dest, execContext);
        }

        public void DownloadDestinationFiles(BackupDestination dest, BackupJobExecutionContext execContext, List<RemoteFileMetadata> remoteFileList)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).DownloadRemoteFiles(dest, execContext, remoteFileList);
        }

        public void GetDestinationFileMetadata(BackupDestination dest, BackupJobExecutionContext execContext, string fileName, RemoteFileMetadata remoteFileMetadata)
        {
            DemandLicense(dest, execContext.License);

            GetPlugin(dest).GetRemoteFileMetadata(dest, execContext, fileName, remoteFileMetadata);
        }

        /// <summary>
        /// Cleanup runs only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                catalog?.Dispose();

                // Once the list is cleared, every lookup finds nothing, so the forwarding methods
                // on this object throw.
                plugins.Clear();
            }
        }
    }
}
