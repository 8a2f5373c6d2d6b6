/*
 * Runs the SQL Server work behind backups, restores and reports. Public methods write a statement,
 * pick its values and pass it to Execute, or to Query when rows come back, together with a mapping
 * delegate. Most database checks read rows through QueryDatabases (sys.databases), and backup
 * checks read them through QueryHistory (msdb backupset joined to backupmediafamily). Execute
 * binds the parameters, hooks up any info-message handler and the cancellation token, opens the
 * connection and runs the delegate. Local-instance detection reads the registry and DNS instead.
 * The class holds no mutable state, only constant SQL text, regexes and lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Reporting;

namespace SQLBackupMaster.Common.Sql
{
    /// <summary>
    /// The database side of backups, restores and reports. Every call opens its own connection
    /// from the connection string it is given; values (database names and file paths too) travel
    /// as parameters.
    /// </summary>
    public static class SQLServerHelper
    {
        /// <summary>
        /// One report per progress message that the server sends while BackupDatabase runs; the
        /// file, database and type are the same in every report of one backup.
        /// </summary>
        public class BackupProgressEventArgs : EventArgs
        {
            /// <summary>
            /// The number the server puts before "percent processed"; with STATS = 10 the server
            /// sends roughly one of these for every ten percent.
            /// </summary>
            public int Percent { get; set; }

            public string FilePath { get; set; }

            public string DatabaseName { get; set; }

            public DatabaseBackupType DatabaseBackupType { get; set; }
        }

        private const string DatabasesSql =
            "SELECT name, state_desc, recovery_model_desc, is_read_only, create_date FROM sys.databases WHERE @db IS NULL OR name = @db ORDER BY name";

        /// <summary>
        /// size counts 8 KB pages. The CAST to bigint comes before the multiplication so that large
        /// files cannot overflow int: 300,000 pages × 8192 gives 2,457,600,000 bytes, which is
        /// above int's maximum. A type of 1 marks a log file.
        /// </summary>
        private const string FilesSql =
            "SELECT DB_NAME(database_id) AS database_name, name, physical_name, type, CAST(size AS bigint) * 8192 AS size_bytes " +
            "FROM sys.master_files WHERE @db IS NULL OR database_id = DB_ID(@db) ORDER BY database_id, file_id";

        // @days = 0 reads the whole history.
        private const string HistorySql =
            "SELECT bs.database_name, bs.name, bs.backup_start_date, bs.backup_finish_date, bs.type, bs.is_copy_only, bs.is_snapshot, bs.backup_size, " +
            "bmf.physical_device_name, bs.database_backup_lsn, bs.checkpoint_lsn, bs.begins_log_chain " +
            "FROM msdb.dbo.backupset bs JOIN msdb.dbo.backupmediafamily bmf ON bmf.media_set_id = bs.media_set_id " +
            "WHERE (@db IS NULL OR bs.database_name = @db) AND (@days = 0 OR bs.backup_start_date >= DATEADD(day, -@days, GETDATE())) " +
            "ORDER BY bs.backup_finish_date DESC";

        /// <summary>
        /// Two result sets, read in this order and by column position in GetSqlServerMemoryData, so
        /// reordering the columns changes what each MemoryData field gets.
        /// </summary>
        private const string MemorySql =
            "SELECT total_physical_memory_kb, available_physical_memory_kb, system_high_memory_signal_state, system_low_memory_signal_state, system_memory_state_desc FROM sys.dm_os_sys_memory; " +
            "SELECT physical_memory_in_use_kb, locked_page_allocations_kb, total_virtual_address_space_kb, process_physical_memory_low, process_virtual_memory_low FROM sys.dm_os_process_memory";

        private const string KillSql =
            "DECLARE @sql nvarchar(max) = N''; SELECT @sql += N'KILL ' + CONVERT(nvarchar(11), session_id) + N';' " +
            "FROM sys.dm_exec_sessions WHERE database_id = DB_ID(@db) AND session_id <> @@SPID; EXEC (@sql)";

        /// <summary>
        /// Under this key each value name is the name of an installed instance.
        /// </summary>
        private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        /// <summary>
        /// Matched case-insensitively by IsSystemDatabase.
        /// </summary>
        private static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

        /// <summary>
        /// The only words SetDatabaseRecoveryModel puts into its SQL text, because the recovery
        /// model is spliced in rather than passed as a parameter.
        /// </summary>
        private static readonly string[] RecoveryModels = { "FULL", "SIMPLE", "BULK_LOGGED" };

        // The names BackupExecutive gives its backup files: {db}_{yyyyMMddHHmmss}_J{jobId}_{type}.
        private static readonly Regex ProgramBackupFileName = new Regex(@"_\d{14}_J\d+_[A-Za-z]+(\.\w+)?$");

        /// <summary>
        /// Anchored at the start of an info message: "30 percent processed." yields 30.
        /// </summary>
        private static readonly Regex PercentProcessed = new Regex(@"^(\d+) percent processed");

        /// <summary>
        /// msdb backupset.type codes for full, differential and log backups; QueryHistory keeps any
        /// other code as the raw letter.
        /// </summary>
        private static readonly Dictionary<string, DatabaseBackupType> HistoryTypes = new Dictionary<string, DatabaseBackupType>
        {
            { "D", DatabaseBackupType.Full }, { "I", DatabaseBackupType.Diff }, { "L", DatabaseBackupType.Log }
        };

        /// <summary>
        /// One row of DatabasesSql, used only inside this class.
        /// </summary>
        private sealed class DatabaseRow
        {
            public string Name;
            public string State;
            public string RecoveryModel;
            public bool ReadOnly;
            /// <summary>
            /// create_date; GetDatabaseFullBackupExists compares backup start dates against it.
            /// </summary>
            public DateTime Created;
        }

        /// <summary>
        /// Always targets master. Building the string through SqlConnectionStringBuilder keeps each
        /// value, including a password that contains ';', as a single key's value.
        /// </summary>
        public static string BuildMasterAdminConnString(string serverInstance, bool useWindowsAuth, string userName, string password,
            int connectionTimeout, bool trustServerCertificate, bool encryptionConnection)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverInstance,
                InitialCatalog = "master",
                IntegratedSecurity = useWindowsAuth,
                ConnectTimeout = connectionTimeout,
                TrustServerCertificate = trustServerCertificate,
                Encrypt = encryptionConnection
            };

            // SQL authentication only: with Windows authentication no user name or password is put
            // in the string, and a null becomes an empty value.
            if (!useWindowsAuth)
            {
                builder.UserID = userName ?? string.Empty;
                builder.Password = password ?? string.Empty;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns normally when a connection opens and closes. Any failure to connect is thrown to
        /// the caller.
        /// </summary>
        public static void TestSQLServerConnection(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
                connection.Open();
        }

        /// <summary>
        /// True for this machine (".", "(local)", localhost, its name or addresses), false for
        /// another host, null when the name cannot be resolved.
        /// </summary>
        public static bool? IsSQLServerInstanceLocal(string serverInstance)
        {
            try
            {
                // Removes a protocol prefix and keeps the text before the first backslash or
                // comma: "tcp:db01\SALES,1433" becomes "db01".
                var host = Regex.Replace(serverInstance ?? string.Empty, @"^\s*(tcp|np|lpc|admin):", string.Empty, RegexOptions.IgnoreCase)
                    .Split('\\', ',')[0].Trim();

                // An empty host and these names count as local without a DNS lookup.
                if (host.Length == 0 || host == "." || new[] { "(local)", "(localdb)", "localhost", Environment.MachineName }.Contains(host, StringComparer.OrdinalIgnoreCase))
                    return true;

                // A failed lookup here, or of the host below, ends in the catch and returns null.
                var localAddresses = Dns.GetHostAddresses(Dns.GetHostName());

                return Dns.GetHostAddresses(host).Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the servers that answer the network enumeration, as server or server\instance,
        /// without case-insensitive duplicates. With includeInstanceNames false, the named
        /// instances of one server collapse into a single entry.
        /// </summary>
        public static List<string> EnumerateSQLServerInstances(bool includeInstanceNames)
        {
            return SqlDataSourceEnumerator.Instance.GetDataSources().Rows.Cast<DataRow>()
                .Select(row => includeInstanceNames && !string.IsNullOrEmpty(row["InstanceName"] as string)
                    ? row["ServerName"] + "\\" + row["InstanceName"]
                    : (string) row["ServerName"])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Instances installed on this machine, as the registry lists them (none where there is no
        /// such registry).
        /// </summary>
        public static List<string> GetLocalSQLServerInstances()
        {
            // MSSQLSERVER is the default instance, which is addressed by the machine name alone;
            // any other name becomes MACHINE\name.
            return GetLocalInstanceNames()
                .Select(name => name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : Environment.MachineName + "\\" + name)
                .ToList();
        }

        public static bool IsExpressInstalledLocally(string instanceName)
        {
            // A null instanceName checks for SQLEXPRESS.
            return GetLocalInstanceNames().Contains(instanceName ?? "SQLEXPRESS", StringComparer.OrdinalIgnoreCase);
        }

        private static string[] GetLocalInstanceNames()
        {
            try
            {
                // Reads the 64-bit registry view so that a 32-bit process also sees the instances
                // of a 64-bit installation; a missing key gives null, so an empty list.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(InstanceNamesKey))
                    return key?.GetValueNames() ?? new string[0];
            }
            catch (Exception)
            {
                // Any error while reading the registry, such as denied access, also gives an empty
                // list.
                return new string[0];
            }
        }

        public static bool IsSystemDatabase(string databaseName)
        {
            return SystemDatabases.Contains(databaseName, StringComparer.OrdinalIgnoreCase);
        }

        public static string GetSqlServerEdition(string connectionString, CancellationToken cancellationToken)
        {
            // GetServerProperties returns its values in the order of the names it is given, so [0]
            // is Edition.
            return GetServerProperties(connectionString, cancellationToken, "Edition")[0];
        }

        public static Version GetSqlServerVersion(string connectionString, CancellationToken cancellationToken)
        {
            // Text such as "15.0.2000.5" parses; a null or malformed value gives null instead of
            // throwing.
            return Version.TryParse(GetServerProperties(connectionString, cancellationToken, "ProductVersion")[0], out var version) ? version : null;
        }

        /// <summary>
        /// Backup compression came with SQL Server 2008 R2 (10.50); Express and Web editions lack it.
        /// </summary>
        public static bool GetSqlServerBackupCompressionSupported(string connectionString)
        {
            // Index 0 holds the Edition and index 1 the ProductVersion, in the order requested.
            var properties = GetServerProperties(connectionString, CancellationToken.None, "Edition", "ProductVersion");
            var edition = properties[0] ?? string.Empty;

            // "10.50.1600.1" passes the version test (10.50 >= 10.50), while "10.0.5500.0" fails
            // it because its minor number is 0. A Standard edition passes, but an edition
            // containing "Express" or starting with "Web" fails.
            return Version.TryParse(properties[1], out var version) && version >= new Version(10, 50)
                && edition.IndexOf("Express", StringComparison.OrdinalIgnoreCase) < 0 && !edition.StartsWith("Web", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives defaultValue instead of throwing, both on any error and when no row or a null
        /// comes back.
        /// </summary>
        public static string GetSQLServerServiceAccountNoFail(string connectionString, string defaultValue, CancellationToken cancellationToken)
        {
            try
            {
                // The pattern matches the engine service, "SQL Server (INSTANCE)", but not "SQL
                // Server Agent (...)", because the character after "SQL Server " must be "(".
                return Execute(connectionString, "SELECT service_account FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server (%'", null,
                    command => command.ExecuteScalar() as string, cancellationToken) ?? defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static bool IsUserSysAdminRoleMember(string connectionString, string loginName)
        {
            // IS_SRVROLEMEMBER gives 1, 0 or NULL; only 1 counts as true.
            return Execute(connectionString, "SELECT IS_SRVROLEMEMBER(N'sysadmin', @login)", new { login = loginName },
                command => command.ExecuteScalar() as int? == 1);
        }

        /// <summary>
        /// Names of the databases with their state; system databases only when asked for.
        /// </summary>
        public static List<Tuple<string, string>> EnumerateDatabases(string connectionString, bool includeSystemDatabases, CancellationToken cancellationToken)
        {
            // Reads every database and then filters in memory; the state is state_desc, such as
            // ONLINE or RESTORING.
            return QueryDatabases(connectionString, null, cancellationToken)
                .Where(d => includeSystemDatabases || !IsSystemDatabase(d.Name))
                .Select(d => Tuple.Create(d.Name, d.State))
                .ToList();
        }

        public static bool IsDatabaseOnline(string connectionString, string databaseName)
        {
            // A database the server lacks yields no rows, so false.
            return QueryDatabases(connectionString, databaseName, CancellationToken.None).Any(d => d.State == "ONLINE");
        }

        /// <summary>
        /// FULL, SIMPLE or BULK_LOGGED; empty for a database the server does not have.
        /// </summary>
        public static string GetDatabaseRecoveryModel(string connectionString, string databaseName)
        {
            return QueryDatabases(connectionString, databaseName, CancellationToken.None).FirstOrDefault()?.RecoveryModel ?? string.Empty;
        }

        /// <summary>
        /// READ_ONLY or READ_WRITE; empty for a database the server does not have.
        /// </summary>
        public static string GetDatabaseUpdateability(string connectionString, string databaseName, CancellationToken cancellationToken)
        {
            var database = QueryDatabases(connectionString, databaseName, cancellationToken).FirstOrDefault();

            return database == null ? string.Empty : database.ReadOnly ? "READ_ONLY" : "READ_WRITE";
        }

        public static void SetDatabaseRecoveryModel(string connectionString, string databaseName, string recoveryModel)
        {
            // Normalises the input first, so "bulk logged" becomes BULK_LOGGED; an unknown model
            // throws ArgumentException before the server is contacted.
            var model = RecoveryModels.FirstOrDefault(m => m.Equals(recoveryModel?.Trim().Replace(' ', '_'), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Unknown recovery model: " + recoveryModel, nameof(recoveryModel));

            // The database name goes through QUOTENAME inside dynamic SQL, so a name with spaces
            // or a ']' stays one bracketed identifier.
            Execute(connectionString, "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET RECOVERY " + model + "'; EXEC (@sql)",
                new { db = databaseName }, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Ends every other session that uses the database, so that a restore can have it alone.
        /// </summary>
        public static void KillDatabaseConnections(string connectionString, string databaseName)
        {
            Execute(connectionString, KillSql, new { db = databaseName }, command => command.ExecuteNonQuery());
        }

        public static List<DatabaseFile> GetDatabaseFiles(string connectionString, string databaseName)
        {
            // Any file type other than 1 counts as Data.
            return Query(connectionString, FilesSql, new { db = databaseName },
                r => new DatabaseFile((string) r["name"], (string) r["physical_name"], Convert.ToInt32(r["type"]) == 1 ? DatabaseFileType.Log : DatabaseFileType.Data));
        }

        /// <summary>
        /// The files of the database held in a backup file, with the paths they had when it was made.
        /// </summary>
        public static List<DatabaseFile> GetDatabaseBackupFiles(string connectionString, string backupFilePath)
        {
            // FILELISTONLY marks log files with Type "L"; every other type counts as Data.
            return Query(connectionString, "RESTORE FILELISTONLY FROM DISK = @file", new { file = backupFilePath },
                r => new DatabaseFile((string) r["LogicalName"], (string) r["PhysicalName"], (string) r["Type"] == "L" ? DatabaseFileType.Log : DatabaseFileType.Data));
        }

        /// <summary>
        /// Turns a job's extra BACKUP options ("BUFFERCOUNT = 50, MAXTRANSFERSIZE = 4194304", with or
        /// without a leading WITH, one a line or comma separated) into text to append after the
        /// WITH options: each option preceded by a comma.
        /// </summary>
        public static string GetDatabaseCommandOptions(string commandParams)
        {
            // "WITH BUFFERCOUNT = 50\r\nMAXTRANSFERSIZE = 4194304" becomes ",BUFFERCOUNT =
            // 50,MAXTRANSFERSIZE = 4194304"; null or blank input gives an empty string.
            return string.Concat(Regex.Replace(commandParams ?? string.Empty, @"^\s*WITH\s+", string.Empty, RegexOptions.IgnoreCase)
                .Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(option => option.Trim())
                .Where(option => option.Length > 0)
                .Select(option => "," + option));
        }

        /// <summary>
        /// Backs the database up to backupFilePath (a Diff or Log needs a full backup before it) and,
        /// when asked, verifies the file. Progress comes from the server's "N percent processed"
        /// messages.
        /// </summary>
        public static void BackupDatabase(string connectionString, string databaseName, string backupFilePath, DatabaseBackupType backupType,
            bool checksum, bool compression, bool copyOnly, bool verify, string extraWithParams, int commandTimeoutSecs,
            CancellationToken cancellationToken, IProgress<BackupProgressEventArgs> progress)
        {
            // The database name and the path go in as parameters, which BACKUP accepts. INIT
            // overwrites the backup sets already in the file, and STATS = 10 makes the server send
            // the progress messages that OnInfo reads. The job's extra options go last.
            var sql = (backupType == DatabaseBackupType.Log ? "BACKUP LOG" : "BACKUP DATABASE") + " @db TO DISK = @file WITH INIT, NAME = @name, STATS = 10"
                + (backupType == DatabaseBackupType.Diff ? ", DIFFERENTIAL" : string.Empty)
                + (checksum ? ", CHECKSUM" : string.Empty)
                + (compression ? ", COMPRESSION" : string.Empty)
                + (copyOnly ? ", COPY_ONLY" : string.Empty)
                + GetDatabaseCommandOptions(extraWithParams);

            // Attached to the connection's InfoMessage. One event can carry several messages, and
            // those that do not match PercentProcessed are ignored.
            void OnInfo(object sender, SqlInfoMessageEventArgs e)
            {
                foreach (SqlError message in e.Errors)
                {
                    var match = PercentProcessed.Match(message.Message);

                    if (match.Success)
                        progress?.Report(new BackupProgressEventArgs
                        {
                            Percent = int.Parse(match.Groups[1].Value),
                            FilePath = backupFilePath,
                            DatabaseName = databaseName,
                            DatabaseBackupType = backupType
                        });
                }
            }

            // The backup set name stored in msdb: the database name, the type's description, then
            // " Database Backup".
            var parameters = new { db = databaseName, file = backupFilePath, name = databaseName + "-" + Enums.GetEnumDescription(backupType) + " Database Backup" };

            // commandTimeoutSecs replaces the 30-second default for the backup command, and 0
            // means no limit in SqlCommand.
            Execute(connectionString, sql, parameters, command => command.ExecuteNonQuery(), cancellationToken, commandTimeoutSecs, OnInfo);

            // The verify step runs on a second connection after the backup has finished, and it
            // checks checksums only when the backup wrote them.
            if (verify)
                Execute(connectionString, "RESTORE VERIFYONLY FROM DISK = @file" + (checksum ? " WITH CHECKSUM" : string.Empty), new { file = backupFilePath },
                    command => command.ExecuteNonQuery(), cancellationToken, commandTimeoutSecs);
        }

        /// <summary>
        /// Restores a Full or Diff backup with RESTORE DATABASE (replacing the database, each file
        /// moved to the path in files), or a Log backup with RESTORE LOG. Without recovery the
        /// database is left restoring, ready for the next backup of the chain.
        /// </summary>
        public static void RestoreDatabase(string connectionString, string databaseName, string backupFilePath, bool withRecovery,
            DatabaseBackupType backupType, List<DatabaseFile> files, int commandTimeoutSecs, CancellationToken cancellationToken)
        {
            // A dictionary rather than an anonymous object, because the MOVE parameter names are
            // built in the loop below.
            var parameters = new Dictionary<string, object> { { "db", databaseName }, { "file", backupFilePath } };
            var sql = backupType == DatabaseBackupType.Log
                ? "RESTORE LOG @db FROM DISK = @file WITH STATS = 10"
                : "RESTORE DATABASE @db FROM DISK = @file WITH REPLACE, STATS = 10";

            if (backupType != DatabaseBackupType.Log)
            {
                // With files null or empty no MOVE clause is added, so each file is restored to
                // the path recorded in the backup.
                for (var i = 0; i < (files?.Count ?? 0); i++)
                {
                    // Two files give ", MOVE @logical0 TO @physical0, MOVE @logical1 TO
                    // @physical1".
                    sql += $", MOVE @logical{i} TO @physical{i}";
                    parameters.Add("logical" + i, files[i].Name);
                    parameters.Add("physical" + i, files[i].Path);
                }
            }

            // RECOVERY brings the database online; NORECOVERY keeps it restoring so that further
            // backups of the chain can be applied.
            sql += withRecovery ? ", RECOVERY" : ", NORECOVERY";

            Execute(connectionString, sql, parameters, command => command.ExecuteNonQuery(), cancellationToken, commandTimeoutSecs);
        }

        /// <summary>
        /// Whether the newest backup that a backup of this kind builds on was made by this program:
        /// the newest full backup for a differential, the newest backup of any kind for a log.
        /// Copy-only backups are left out; null when there is none.
        /// </summary>
        public static bool? IsLatestBackupSbm(string connectionString, string databaseName, bool differential, CancellationToken cancellationToken)
        {
            // The history is sorted newest first by finish date, so the first match is the newest.
            // For a differential only full backups qualify; for a log, any backup that is not
            // copy-only qualifies.
            var latest = QueryHistory(connectionString, databaseName, 0, cancellationToken)
                .FirstOrDefault(h => !h.IsCopyOnly && (!differential || h.BackupType == Enums.GetEnumDescription(DatabaseBackupType.Full)));

            // The answer rests only on whether the device path ends in the file name pattern this
            // program uses.
            return latest == null ? (bool?) null : ProgramBackupFileName.IsMatch(latest.BackupLocation);
        }

        public static bool IsAnyFullBackupSbm(string connectionString, string databaseName, CancellationToken cancellationToken)
        {
            // Unlike IsLatestBackupSbm, this accepts any full backup in the whole history,
            // copy-only ones included.
            return QueryHistory(connectionString, databaseName, 0, cancellationToken)
                .Any(h => h.BackupType == Enums.GetEnumDescription(DatabaseBackupType.Full) && ProgramBackupFileName.IsMatch(h.BackupLocation));
        }

        /// <summary>
        /// Whether the database exists and has a full backup (not copy-only) made since it was
        /// created or restored, on which a Diff or Log backup can build.
        /// </summary>
        public static bool GetDatabaseFullBackupExists(string connectionString, string databaseName)
        {
            // A database the server lacks gives false without reading the history.
            var database = QueryDatabases(connectionString, databaseName, CancellationToken.None).FirstOrDefault();

            // Requiring a start date at or after create_date leaves out full backups of an earlier
            // database of the same name.
            return database != null && QueryHistory(connectionString, databaseName, 0, CancellationToken.None)
                .Any(h => h.BackupType == Enums.GetEnumDescription(DatabaseBackupType.Full) && !h.IsCopyOnly && h.StartDate >= database.Created);
        }

        public static List<DbFileSize> GetDatabaseFileSizes(string connectionString, CancellationToken cancellationToken)
        {
            // A null db makes FilesSql return the files of every database.
            return Query(connectionString, FilesSql, new { db = (string) null }, r => new DbFileSize
            {
                Database = (string) r["database_name"],
                Name = (string) r["name"],
                Size = Convert.ToInt64(r["size_bytes"]),
                FilePath = (string) r["physical_name"]
            }, cancellationToken);
        }

        public static List<FixedDrive> GetFixedDriveSpace(string connectionString, CancellationToken cancellationToken)
        {
            // xp_fixeddrives returns the drive letter and the free megabytes, read here by
            // position.
            return Query(connectionString, "EXEC master.dbo.xp_fixeddrives", null,
                r => new FixedDrive { Drive = Convert.ToString(r[0]), MbFree = Convert.ToInt32(r[1]) }, cancellationToken);
        }

        public static List<SqlServerVersion> GetSqlServerVersionInfo(string connectionString, CancellationToken cancellationToken)
        {
            // Requested in this order, so the indexes below follow it.
            var properties = GetServerProperties(connectionString, cancellationToken, "ProductMajorVersion", "ProductLevel", "Edition", "ProductVersion");

            return new List<SqlServerVersion>
            {
                new SqlServerVersion
                {
                    // A property the server returns as NULL becomes an empty string.
                    MajorVersion = properties[0] ?? string.Empty,
                    ProductLevel = properties[1] ?? string.Empty,
                    Edition = properties[2] ?? string.Empty,
                    ProductVersion = properties[3] ?? string.Empty
                }
            };
        }

        /// <summary>
        /// The newest full backup of each database (tempdb aside); LastFinishDate stays MinValue
        /// for a database never backed up.
        /// </summary>
        public static List<MostRecentFull> GetMostRecentFullBackups(string connectionString, CancellationToken cancellationToken)
        {
            // All full backups of all databases, newest first, read once for the lookup below.
            var fulls = QueryHistory(connectionString, null, 0, cancellationToken)
                .Where(h => h.BackupType == Enums.GetEnumDescription(DatabaseBackupType.Full)).ToList();

            return QueryDatabases(connectionString, null, cancellationToken)
                .Where(d => !d.Name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
                .Select(d =>
                {
                    // The first match is the newest full backup of that database, with names
                    // compared case-insensitively.
                    var full = fulls.FirstOrDefault(h => h.DatabaseName.Equals(d.Name, StringComparison.OrdinalIgnoreCase));

                    return new MostRecentFull
                    {
                        DatabaseName = d.Name,
                        BackupSetName = full?.BackupSetName ?? string.Empty,
                        LastFinishDate = full?.EndDate ?? DateTime.MinValue
                    };
                })
                .ToList();
        }

        public static List<BackupHistory> GetBackupHistory(string connectionString, int days, CancellationToken cancellationToken)
        {
            return QueryHistory(connectionString, null, days, cancellationToken);
        }

        public static List<RecoveryModel> GetDatabaseRecoveryModels(string connectionString, CancellationToken cancellationToken)
        {
            return QueryDatabases(connectionString, null, cancellationToken)
                .Select(d => new RecoveryModel { Name = d.Name, Model = d.RecoveryModel })
                .ToList();
        }

        public static MemoryData GetSqlServerMemoryData(string connectionString, CancellationToken cancellationToken)
        {
            // The values come in KB and the integer division by 1024 gives whole MB: 16,777,216 KB
            // becomes 16,384 MB, and 1,500 KB becomes 1 MB.
            return Execute(connectionString, MemorySql, null, command =>
            {
                using (var r = command.ExecuteReader())
                {
                    // An empty first result set gives null.
                    if (!r.Read())
                        return null;

                    var data = new MemoryData
                    {
                        OSTotalMemoryMB = Convert.ToInt64(r[0]) / 1024,
                        OSAvailableMemoryMB = Convert.ToInt64(r[1]) / 1024,
                        OSMemoryHigh = Convert.ToBoolean(r[2]),
                        OSMemoryLow = Convert.ToBoolean(r[3]),
                        OSMemoryDesc = Convert.ToString(r[4])
                    };

                    // The process-memory fields stay at their defaults when the second result set
                    // has no row.
                    if (r.NextResult() && r.Read())
                    {
                        data.SqlserverMemoryUsedMB = Convert.ToInt64(r[0]) / 1024;
                        data.SqlserverLockedPagesMB = Convert.ToInt64(r[1]) / 1024;
                        data.SqlserverTotalVASMB = Convert.ToInt64(r[2]) / 1024;
                        data.SqlserverPhysicalMemoryLow = Convert.ToBoolean(r[3]);
                        data.SqlserverVirtualMemoryLow = Convert.ToBoolean(r[4]);
                    }

                    return data;
                }
            }, cancellationToken);
        }

        private static string[] GetServerProperties(string connectionString, CancellationToken cancellationToken, params string[] names)
        {
            // The property names are spliced into the SQL text. CONVERT turns SERVERPROPERTY's
            // sql_variant into nvarchar, so an unknown property comes back as NULL and so as a
            // null string. ("Edition", "ProductVersion") gives "SELECT CONVERT(nvarchar(128),
            // SERVERPROPERTY('Edition')), CONVERT(nvarchar(128),
            // SERVERPROPERTY('ProductVersion'))".
            var sql = "SELECT " + string.Join(", ", names.Select(name => "CONVERT(nvarchar(128), SERVERPROPERTY('" + name + "'))"));

            return Execute(connectionString, sql, null, command =>
            {
                using (var r = command.ExecuteReader())
                {
                    // A SELECT without FROM returns exactly one row.
                    r.Read();
                    return names.Select((name, i) => r[i] as string).ToArray();
                }
            }, cancellationToken);
        }

        private static List<DatabaseRow> QueryDatabases(string connectionString, string databaseName, CancellationToken cancellationToken)
        {
            // The columns are cast directly, so a NULL in name, state_desc, recovery_model_desc or
            // create_date would throw here.
            return Query(connectionString, DatabasesSql, new { db = databaseName }, r => new DatabaseRow
            {
                Name = (string) r["name"],
                State = (string) r["state_desc"],
                RecoveryModel = (string) r["recovery_model_desc"],
                ReadOnly = Convert.ToBoolean(r["is_read_only"]),
                Created = (DateTime) r["create_date"]
            }, cancellationToken);
        }

        /// <summary>
        /// msdb's backup history, newest first; BackupType is the description of 002's
        /// DatabaseBackupType for full, differential and log backups, msdb's code otherwise.
        /// </summary>
        private static List<BackupHistory> QueryHistory(string connectionString, string databaseName, int days, CancellationToken cancellationToken)
        {
            // A null db reads every database; days = 0 reads the whole history.
            return Query(connectionString, HistorySql, new { db = databaseName, days }, r => new BackupHistory
            {
                DatabaseName = (string) r["database_name"],
                BackupSetName = r["name"] as string,
                StartDate = (DateTime) r["backup_start_date"],
                EndDate = r["backup_finish_date"] as DateTime? ?? DateTime.MinValue,
                BackupType = HistoryTypes.TryGetValue((string) r["type"], out var type) ? Enums.GetEnumDescription(type) : (string) r["type"],
                IsCopyOnly = r["is_copy_only"] as bool? == true,
                IsSnapshot = r["is_snapshot"] as bool? == true,
                BackupSize = r["backup_size"] as decimal? ?? 0,
                BackupLocation = r["physical_device_name"] as string ?? string.Empty,
                DatabaseBackupLsn = r["database_backup_lsn"] as decimal? ?? 0,
                CheckpointLsn = r["checkpoint_lsn"] as decimal? ?? 0,
                BeginsLogChain = r["begins_log_chain"] as bool? == true
            }, cancellationToken);
        }

        /// <summary>
        /// Reads every row into the list before Execute closes the connection, so callers never see
        /// a live reader.
        /// </summary>
        private static List<T> Query<T>(string connectionString, string sql, object parameters, Func<IDataRecord, T> map,
            CancellationToken cancellationToken = default)
        {
            return Execute(connectionString, sql, parameters, command =>
            {
                var rows = new List<T>();

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(map(reader));

                return rows;
            }, cancellationToken);
        }

        /// <summary>
        /// Runs one command on its own connection. parameters is a dictionary or an object whose
        /// properties name them (null becomes DBNull). Cancelling the token cancels the command and
        /// surfaces as OperationCanceledException.
        /// </summary>
        private static T Execute<T>(string connectionString, string sql, object parameters, Func<SqlCommand, T> run,
            CancellationToken cancellationToken = default, int commandTimeoutSecs = 30, SqlInfoMessageEventHandler onInfo = null)
        {
            // A token that is already cancelled throws before any connection is opened.
            cancellationToken.ThrowIfCancellationRequested();

            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = commandTimeoutSecs })
            {
                // A dictionary is used as it is, and any other object contributes its public
                // properties through reflection, as with the anonymous objects in this class. Each
                // value becomes "@" plus its name, with its SQL type inferred by AddWithValue.
                var values = parameters as IDictionary<string, object>
                    ?? parameters?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(parameters))
                    ?? new Dictionary<string, object>();

                foreach (var value in values)
                    command.Parameters.AddWithValue("@" + value.Key, value.Value ?? DBNull.Value);

                // Attached before Open so that every message of the command reaches the handler.
                if (onInfo != null)
                    connection.InfoMessage += onInfo;

                connection.Open();

                // Cancel is registered only while run executes. The SqlException that a cancelled
                // command raises becomes OperationCanceledException, and any other SqlException
                // passes through unchanged.
                try
                {
                    using (cancellationToken.Register(command.Cancel))
                        return run(command);
                }
                catch (SqlException) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }
    }
}
