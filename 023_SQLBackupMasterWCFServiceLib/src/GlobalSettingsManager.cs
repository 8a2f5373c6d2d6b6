/*
 * Keeps one GlobalSettings object for the service. It is read from GlobalSettings.dat when the
 * singleton is first created and written back by SaveGlobalSettings, which writes a temp file,
 * swaps it into place, and only then replaces the object in memory.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.WCFServiceLib
{
    /// <summary>
    /// Holds the service's GlobalSettings, kept in GlobalSettings.dat.
    /// </summary>
    public class GlobalSettingsManager
    {
        private static readonly object SyncInstance = new object();
        private static GlobalSettingsManager instance;
        private readonly object oSerializeToFileLock = new object();
        private GlobalSettings globalSettings = new GlobalSettings();

        private GlobalSettingsManager()
        {
            // A missing or unreadable file leaves the defaults.
            LanguageUtils.IgnoreErrors(Load);
        }

        public static GlobalSettingsManager Instance
        {
            get
            {
                // Creation happens under the lock, so concurrent first calls build and load only
                // one instance.
                lock (SyncInstance)
                    return instance ?? (instance = new GlobalSettingsManager());
            }
        }

        public GlobalSettings GlobalSettings
        {
            // Returns the live object, not a copy; callers that change it change the service's
            // settings.
            get { return globalSettings; }
        }

        public void SaveGlobalSettings(GlobalSettings settings)
        {
            lock (oSerializeToFileLock)
            {
                // Written to a temp file first, so a failed write never truncates the live file.
                Directory.CreateDirectory(Path.GetDirectoryName(GlobalStrings.GlobalSettingsFile));
                string tempFile = GlobalStrings.GlobalSettingsFile + ".temp";
                using (FileStream outstream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (XmlWriter writer = XmlWriter.Create(outstream, new XmlWriterSettings { Indent = true, CheckCharacters = false }))
                {
                    // The writer's CheckCharacters is off, so characters not allowed in XML do not
                    // stop the save; Load turns the same check off so it can read them back.
                    new DataContractSerializer(typeof(GlobalSettings)).WriteObject(writer, settings);
                }

                LanguageUtils.InvokeWithRetry(() =>
                {
                    // An existing file is replaced, and its previous content is kept as
                    // GlobalSettingsFileBackup; on the first save there is nothing to replace, so
                    // the temp file is moved.
                    if (File.Exists(GlobalStrings.GlobalSettingsFile))
                        File.Replace(tempFile, GlobalStrings.GlobalSettingsFile, GlobalStrings.GlobalSettingsFileBackup);
                    else
                        File.Move(tempFile, GlobalStrings.GlobalSettingsFile);
                }, 4, 125);

                // Set only after the swap succeeds, so a failed save leaves the field pointing at
                // the previous object.
                globalSettings = settings;
            }
        }

        private void Load()
        {
            // A zero-length file is skipped like a missing one, which keeps the defaults.
            if (File.Exists(GlobalStrings.GlobalSettingsFile) && new FileInfo(GlobalStrings.GlobalSettingsFile).Length > 0)
            {
                using (XmlReader reader = XmlReader.Create(GlobalStrings.GlobalSettingsFile, new XmlReaderSettings { CheckCharacters = false }))
                {
                    globalSettings = (GlobalSettings)new DataContractSerializer(typeof(GlobalSettings)).ReadObject(reader);
                }
            }
        }
    }
}
