/*
 * Supplies fixed names, file-system paths and web addresses used across the application. Most
 * members are expression-bodied properties evaluated on every read, so paths follow the current
 * assembly location and machine settings. The members declared as public static fields can be
 * reassigned by any code at run time. Paths hang off two roots: AppFolder, the folder of the
 * executing assembly, for plugin content; and AppFolderCommon, a CompanyName and ApplicationName
 * folder under common application data, for job files, settings, logs and temporary backups. Each
 * stored data file has a backup name formed by appending ".old".
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

#endregion

namespace SQLBackupMaster.Data
{
    public static class GlobalStrings
    {
        #region Properties

        public static string WindowsEventLogSourceName = @"SQLBackupMaster.BackupJob";
        public static string MainClientProcessName = @"SQLBackupMaster";

        public static string CompanyName => @"Mellator";
        public static string ApplicationName => @"SQL Backup Master";
        public static string DesktopNotifyApplicationName => ApplicationName + @" - Notifications";
        public static string CompanyAppPath => CompanyName + @"\" + ApplicationName;
        /// <summary>
        /// The version comes from the executing assembly's metadata and prints in dotted form after
        /// the application name, for example 5.2.0.1.
        /// </summary>
        public static string ProductNameAndVersion => string.Format(@"{0} {1}", ApplicationName, Assembly.GetExecutingAssembly().GetName().Version);
        /// <summary>
        /// Key of the crash-report service; none is to be had here and the crash-report client sends
        /// nothing, so it is empty. CompiledProduct names the build in a crash report.
        /// </summary>
        public static string RayGunApikey => string.Empty;
        public static string CompiledProduct => ProductNameAndVersion;
        public static string ProductUserAgent => string.Format(@"{0} {1}.{2}", ApplicationName, Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor);
        /// <summary>
        /// GetDirectoryName can yield null when the location has no directory part. In that case
        /// the property throws rather than handing null to PluginFolder and PluginImagesFolder.
        /// </summary>
        public static string AppFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException(@"Cannot retrieve the location of the current Assembly. Has the application started from AppDomain.CurrentDomain.ExecuteAssembly or a similar method?");
        public static string PluginFolder => AppFolder;
        public static string PluginImagesFolder => Path.Combine(PluginFolder, @"Images");

        /// <summary>
        /// CommonApplicationData is the machine-wide folder shared by all users, not a per-user
        /// profile folder, so every account reads the same job and settings files.
        /// </summary>
        public static string AppFolderCommon =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyName, ApplicationName);

        public static string AppFolderControlState => Path.Combine(AppFolderCommon, @"ControlState");
        public static string BackupJobFile => Path.Combine(AppFolderCommon, @"BackupJobs.dat");
        public static string ScheduledReportJobFile => Path.Combine(AppFolderCommon, @"ScheduledReportJobFile.dat");
        /// <summary>
        /// The backup suffix is appended to the whole file name, for example
        /// ScheduledReportJobFile.dat.old.
        /// </summary>
        public static string ScheduledReportJobFileBackup => ScheduledReportJobFile + @".old";
        public static string BackupJobFileBackup => BackupJobFile + @".old";
        public static string GlobalSettingsFile => Path.Combine(AppFolderCommon, @"GlobalSettings.dat");
        /// <summary>
        /// The trailing separator marks these as folders, so callers can append a file name
        /// directly.
        /// </summary>
        public static string GlobalErrorLogPath => Path.Combine(AppFolderCommon, @"ErrorLogs") + Path.DirectorySeparatorChar;
        public static string GlobalSettingsFileBackup => GlobalSettingsFile + @".old";
        /// <summary>
        /// Also ends in a directory separator, as does BackupTempFolder below.
        /// </summary>
        public static string BackupLogsFolder => Path.Combine(AppFolderCommon, @"JobLogs") + Path.DirectorySeparatorChar;
        public static string BackupTempFolder => Path.Combine(AppFolderCommon, @"BackupTemp") + Path.DirectorySeparatorChar;
        public static string Unspecified => @"Unspecified";
        public static string WindowsTempDir
        {
            get
            {
                // Machine-scope reads take the system-wide values, so a TMP or TEMP set only for
                // the user or for this process is ignored. A value that is empty or only
                // whitespace counts as missing.
                string locationTmp = Environment.GetEnvironmentVariable(@"TMP", EnvironmentVariableTarget.Machine);
                if (locationTmp != null && !string.IsNullOrWhiteSpace(locationTmp))
                    return locationTmp;

                string locationTemp = Environment.GetEnvironmentVariable(@"TEMP", EnvironmentVariableTarget.Machine);
                if (locationTemp != null && !string.IsNullOrWhiteSpace(locationTemp))
                    return locationTemp;

                string locationWinDir = Environment.GetEnvironmentVariable(@"windir");
                if (locationTemp != null && !string.IsNullOrWhiteSpace(locationWinDir))
                    return locationWinDir + @"\Temp";

                // As the last fallback, a Temp subfolder is appended to the Windows folder using a
                // backslash.
                return Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Temp";
            }
        }

        public static string SeldeZaWebsite => @"https://sqlbackupmaster.com";
        public static string ProductWebsite => @"https://sqlbackupmaster.com";
        /// <summary>
        /// Every address from here down is ProductWebsite plus a path, so changing that base moves
        /// them all. The feedback, support request and bug report entries share one target.
        /// </summary>
        public static string VersionCheckApi => ProductWebsite + @"/versioncheck/sbm.php";
        public static string LicenseTrackApi => ProductWebsite + @"/versioncheck-trackinstall/index.php";
        public static string ProductWebsiteSupport => ProductWebsite + @"/support/";
        public static string ProductWebsiteDownload => ProductWebsite + @"/download/sql_server_backup/";
        public static string ProductWebsiteFeaturesPrices => ProductWebsite + @"/features-prices/";
        public static string ProductWebsiteUpgradeLicense => ProductWebsite + @"/upgrade-licences/";
        public static string ProductWebsiteBuy => ProductWebsite + @"/buy/#sql_backup_master";
        public static string ProductWebsiteLostLicense => ProductWebsite + @"/lost-licences/";
        public static string ProductWebsiteSendFeedback => ProductWebsite + @"/support/#submit_tab_form";
        public static string ProductWebsiteSupportRequest => ProductWebsite + @"/support/#submit_tab_form";
        public static string ProductWebsiteReportBug => ProductWebsite + @"/support/#submit_tab_form";

        public static string RebexLicense = @"Use the 'Buy' link to retrieve your free license code.";
        public static string SevenZipRuntimeLicense = @"7-Zip is Copyright (C) 1999-2020 Igor Pavlov. LGPL Licensed.";

        public static string Ready => @"Ready";
        public static string ZipExtension_7Z => @".7z";
        public static string FileOpenDlgFilterBackups => @"Backup files (*.zip;*.7z)|*.zip;*.7z|All files (*.*)|*.*";
        public static string UnzipViewHelpTopic => @"Unzip_Backups.htm";

        public static string Unknown = @"Unknown";
        /// <summary>
        /// Reads the mutable Unknown field on each call and lowercases it using the current
        /// culture's rules.
        /// </summary>
        public static string UnknownLowerCase => Unknown.ToLower();

        /// <summary>
        /// Recovery models as SQL Server names them (sys.databases.recovery_model_desc).
        /// </summary>
        public static string RecoveryModelFull = @"FULL";
        public static string RecoveryModelSimple = @"SIMPLE";

        public static string SafeCurrentWindowsIdentity
        {
            get
            {
                try
                {
                    return WindowsIdentity.GetCurrent().Name;
                }
                catch (Exception)
                {
                    if (!string.IsNullOrEmpty(Environment.UserDomainName))
                        return Environment.UserDomainName + @"\" + Environment.UserName;

                    return Environment.UserName;
                }
            }
        }

        #endregion
    }
}
