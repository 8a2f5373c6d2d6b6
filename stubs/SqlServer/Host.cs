// SQL Server stand-in (stubs/SqlServer), not SQL Server and not a SQL engine: it recognises the
// statements that SQLBackupMaster.Common.Sql.SQLServerHelper sends (and CREATE / ALTER DATABASE, so a
// run can make its own input) and answers them from its data directory, the backups it made and
// this machine. Any other statement gets an error.
// The data directory holds each database's files (name.mdf, name_log.ldf); master.mdf holds the
// catalog (databases, their files, state, recovery model) and MSDBData.mdf the backup history.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SqlServerStandIn
{
    public class DbFile
    {
        public string Name;
        public int Type;
        public string Path;
        public long Length;
        public bool Included;
    }

    public class Database
    {
        public int Id;
        public string Name;
        public string State = "ONLINE";
        public string Recovery = "FULL";
        public bool ReadOnly;
        public DateTime Created = DateTime.Now;
        public decimal DiffBase;
        public bool LogChain;
        public List<DbFile> Files = new List<DbFile>();
    }

    public class Catalog
    {
        public decimal Lsn;
        public List<Database> Databases = new List<Database>();
    }

    public class BackupSet
    {
        public int Id;
        public string Database;
        public string Name;
        public string Type;
        public bool CopyOnly;
        public bool Compressed;
        public string Recovery;
        public bool ReadOnly;
        public DateTime Start;
        public DateTime Finish;
        public decimal Size;
        public string Device;
        public decimal DatabaseBackupLsn;
        public decimal CheckpointLsn;
        public bool BeginsLogChain;
        public List<DbFile> Files;
    }

    class Host
    {
        public static readonly Version ProductVersion = new Version(16, 0, 1000, 6);
        const string V = @"(?:@\w+|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])+\]|\w+)";
        const string Magic = "SQL Server stand-in backup set";
        static readonly string[] BackupOptions = { "INIT", "FORMAT", "NAME", "DESCRIPTION", "STATS", "DIFFERENTIAL", "COPY_ONLY", "CHECKSUM", "NO_CHECKSUM", "COMPRESSION", "NO_COMPRESSION", "BUFFERCOUNT", "MAXTRANSFERSIZE", "BLOCKSIZE" };
        static readonly string[] RestoreOptions = { "REPLACE", "RECOVERY", "NORECOVERY", "STATS", "MOVE", "CHECKSUM", "NO_CHECKSUM", "FILE", "BUFFERCOUNT", "MAXTRANSFERSIZE", "BLOCKSIZE" };

        readonly string _dir;
        readonly Server _server;
        readonly object _sync = new object();
        readonly List<KeyValuePair<Regex, Action<Call>>> _statements = new List<KeyValuePair<Regex, Action<Call>>>();
        readonly Catalog _catalog;
        readonly List<BackupSet> _history;
        public readonly ConcurrentDictionary<string, bool> Logins = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        string MasterFile => Path.Combine(_dir, "master.mdf");
        string MsdbFile => Path.Combine(_dir, "MSDBData.mdf");

        public Host(string dataDirectory, Server server)
        {
            _dir = Path.GetFullPath(dataDirectory);
            _server = server;
            Directory.CreateDirectory(_dir);
            if (File.Exists(MasterFile))
            {
                _catalog = Load<Catalog>(MasterFile);
                _history = Load<List<BackupSet>>(MsdbFile);
            }
            else
            {
                _catalog = new Catalog();
                _history = new List<BackupSet>();
                AddDatabase("master", "master", "mastlog", "master.mdf", "mastlog.ldf", "SIMPLE");
                AddDatabase("tempdb", "tempdev", "templog", "tempdb.mdf", "templog.ldf", "SIMPLE");
                AddDatabase("model", "modeldev", "modellog", "model.mdf", "modellog.ldf", "FULL");
                AddDatabase("msdb", "MSDBData", "MSDBLog", "MSDBData.mdf", "MSDBLog.ldf", "SIMPLE");
                Save();
            }

            On(@"SELECT name, state_desc, recovery_model_desc, is_read_only, create_date FROM sys\.databases WHERE @db IS NULL OR name = @db ORDER BY name", c =>
                c.Tds.Rows(new[] { "name", "state_desc", "recovery_model_desc", "is_read_only", "create_date" }, new[] { Col.NVarChar, Col.NVarChar, Col.NVarChar, Col.Bit, Col.DateTime },
                    _catalog.Databases.Where(d => c.Param("db") == null || Same(d.Name, c.Param("db"))).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(d => new object[] { d.Name, d.State, d.Recovery, d.ReadOnly, d.Created })));

            On(@"SELECT DB_NAME\(database_id\) AS database_name, name, physical_name, type, CAST\(size AS bigint\) \* 8192 AS size_bytes FROM sys\.master_files " +
               @"WHERE @db IS NULL OR database_id = DB_ID\(@db\) ORDER BY database_id, file_id", c =>
                c.Tds.Rows(new[] { "database_name", "name", "physical_name", "type", "size_bytes" }, new[] { Col.NVarChar, Col.NVarChar, Col.NVarChar, Col.Int, Col.BigInt },
                    from d in _catalog.Databases.OrderBy(d => d.Id)
                    where c.Param("db") == null || Same(d.Name, c.Param("db"))
                    from f in d.Files
                    select new object[] { d.Name, f.Name, f.Path, f.Type, Pages(FileLength(f.Path)) * 8192 }));

            On(@"SELECT bs\.database_name, bs\.name, bs\.backup_start_date, bs\.backup_finish_date, bs\.type, bs\.is_copy_only, bs\.is_snapshot, bs\.backup_size, " +
               @"bmf\.physical_device_name, bs\.database_backup_lsn, bs\.checkpoint_lsn, bs\.begins_log_chain " +
               @"FROM msdb\.dbo\.backupset bs JOIN msdb\.dbo\.backupmediafamily bmf ON bmf\.media_set_id = bs\.media_set_id " +
               @"WHERE \(@db IS NULL OR bs\.database_name = @db\) AND \(@days = 0 OR bs\.backup_start_date >= DATEADD\(day, -@days, GETDATE\(\)\)\) " +
               @"ORDER BY bs\.backup_finish_date DESC", c =>
            {
                var days = Convert.ToInt32(c.Param("days") ?? 0);
                c.Tds.Rows(new[] { "database_name", "name", "backup_start_date", "backup_finish_date", "type", "is_copy_only", "is_snapshot", "backup_size",
                        "physical_device_name", "database_backup_lsn", "checkpoint_lsn", "begins_log_chain" },
                    new[] { Col.NVarChar, Col.NVarChar, Col.DateTime, Col.DateTime, Col.NVarChar, Col.Bit, Col.Bit, Col.Decimal, Col.NVarChar, Col.Decimal, Col.Decimal, Col.Bit },
                    _history.Where(b => (c.Param("db") == null || Same(b.Database, c.Param("db"))) && (days == 0 || b.Start >= DateTime.Now.AddDays(-days)))
                        .OrderByDescending(b => b.Finish)
                        .Select(b => new object[] { b.Database, b.Name, b.Start, b.Finish, b.Type, b.CopyOnly, false, b.Size, b.Device, b.DatabaseBackupLsn, b.CheckpointLsn, b.BeginsLogChain }));
            });

            On(@"SELECT (?:CONVERT\(nvarchar\(128\), SERVERPROPERTY\('\w+'\)\)(?:, )?)+", c =>
            {
                var names = Regex.Matches(c.Text, @"SERVERPROPERTY\('(\w+)'\)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                c.Tds.Rows(names.Select(n => "").ToArray(), names.Select(n => Col.NVarChar).ToArray(), new[] { names.Select(ServerProperty).ToArray() });
            });

            // The account this process runs under is returned, where SQL Server returns the
            // account of its own service.
            On(@"SELECT service_account FROM sys\.dm_server_services WHERE servicename LIKE N'SQL Server \(%'", c =>
                c.Tds.Rows(new[] { "service_account" }, new[] { Col.NVarChar }, new[] { new object[] { Environment.UserName } }));

            On(@"SELECT IS_SRVROLEMEMBER\(N'sysadmin', @login\)", c =>
            {
                // Every login this stand-in accepts may do everything: the logins it has seen, sa
                // and the account it runs under are sysadmins; any other name is no login (NULL).
                var login = Convert.ToString(c.Param("login")).Split('\\').Last();
                var known = Logins.ContainsKey(login) || Same(login, "sa") || Same(login, Environment.UserName);
                c.Tds.Rows(new[] { "" }, new[] { Col.Int }, new[] { new object[] { known ? (object) 1 : null } });
            });

            On(@"SELECT total_physical_memory_kb, available_physical_memory_kb, system_high_memory_signal_state, system_low_memory_signal_state, system_memory_state_desc FROM sys\.dm_os_sys_memory; " +
               @"SELECT physical_memory_in_use_kb, locked_page_allocations_kb, total_virtual_address_space_kb, process_physical_memory_low, process_virtual_memory_low FROM sys\.dm_os_process_memory", Memory);

            // The drive column holds DriveInfo.Name, a root path with its separator, where SQL
            // Server's xp_fixeddrives gives the bare drive letter.
            On(@"EXEC master\.dbo\.xp_fixeddrives", c =>
                c.Tds.Rows(new[] { "drive", "MB free" }, new[] { Col.NVarChar, Col.Int },
                    DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                        .Select(d => new object[] { d.Name, (int) Math.Min(int.MaxValue, d.AvailableFreeSpace / (1024 * 1024)) })));

            On(@"DECLARE @sql nvarchar\(max\) = N''; SELECT @sql \+= N'KILL ' \+ CONVERT\(nvarchar\(11\), session_id\) \+ N';' FROM sys\.dm_exec_sessions " +
               @"WHERE database_id = DB_ID\(@db\) AND session_id <> @@SPID; EXEC \(@sql\)", c =>
            {
                foreach (var session in _server.Sessions.Values.Where(s => s != c.Session && Same(s.Database, c.Param("db"))))
                    session.Client.Close();
            });

            // Dynamic SQL built from string literals and QUOTENAME(@parameter): built here, then run.
            On(@"DECLARE @sql nvarchar\(max\) = (?<e>(?:N'(?:[^']|'')*'|QUOTENAME\(@\w+\))(?: \+ (?:N'(?:[^']|'')*'|QUOTENAME\(@\w+\)))*); EXEC \(@sql\)", c =>
                Execute(c.Session, string.Concat(Regex.Matches(c.Group("e"), @"N'((?:[^']|'')*)'|QUOTENAME\((@\w+)\)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : "[" + Convert.ToString(c.Param(m.Groups[2].Value)).Replace("]", "]]") + "]")),
                    c.Parameters, c.Tds));

            On(@"ALTER DATABASE (?<db>" + V + @") SET (?:RECOVERY (?<recovery>FULL|SIMPLE|BULK_LOGGED)|(?<state>ONLINE|OFFLINE)|(?<access>READ_ONLY|READ_WRITE))", c =>
            {
                var db = Find(c.Resolve(c.Group("db"))) ?? throw new SqlFault(5011, $"User does not have permission to alter database '{c.Resolve(c.Group("db"))}', the database does not exist, or the database is not in a state that allows access checks.");
                if (c.Group("recovery") != null)
                {
                    db.Recovery = c.Group("recovery").ToUpperInvariant();
                    db.LogChain &= db.Recovery != "SIMPLE";
                }
                if (c.Group("state") != null)
                    db.State = c.Group("state").ToUpperInvariant();
                if (c.Group("access") != null)
                    db.ReadOnly = Same(c.Group("access"), "READ_ONLY");
                Save();
            });

            On(@"CREATE DATABASE (?<db>" + V + ")", c =>
            {
                var name = c.Resolve(c.Group("db"));
                if (Find(name) != null)
                    throw new SqlFault(1801, $"Database '{name}' already exists. Choose a different database name.");
                foreach (var file in new[] { name + ".mdf", name + "_log.ldf" }.Select(f => Path.Combine(_dir, f)).Where(File.Exists))
                    throw new SqlFault(5170, $"Cannot create file '{file}' because it already exists. Change the file path or the file name, and retry the operation.");
                AddDatabase(name, name, name + "_log", name + ".mdf", name + "_log.ldf", "FULL");
                Save();
            });

            On(@"BACKUP (?<kind>DATABASE|LOG) (?<db>" + V + @") TO DISK = (?<disk>" + V + @")(?: WITH (?<with>.+))?", Backup);

            On(@"RESTORE (?:(?<kind>FILELISTONLY|VERIFYONLY)|(?<kind>DATABASE|LOG) (?<db>" + V + @")) FROM DISK = (?<disk>" + V + @")(?: WITH (?<with>.+))?", Restore);
        }

        void On(string pattern, Action<Call> run) =>
            _statements.Add(new KeyValuePair<Regex, Action<Call>>(new Regex("^" + pattern.Replace(" ", @"\s+") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), run));

        public void Execute(Session session, string sql, Dictionary<string, object> parameters, TdsConnection tds)
        {
            var text = sql.Trim().TrimEnd(';').Trim();
            lock (_sync)
            {
                foreach (var statement in _statements)
                {
                    var match = statement.Key.Match(text);
                    if (match.Success)
                    {
                        statement.Value(new Call { Session = session, Text = text, Match = match, Parameters = parameters, Tds = tds });
                        return;
                    }
                }
            }
            // Any statement outside the registered patterns fails with error 102, even valid T-SQL
            // that SQL Server would run.
            throw new SqlFault(102, "The SQL Server stand-in does not serve this statement: " + (text.Length > 200 ? text.Substring(0, 200) + "..." : text));
        }

        public bool DatabaseExists(string name)
        {
            lock (_sync)
                return Find(name) != null;
        }

        class Call
        {
            public Session Session;
            public string Text;
            public Match Match;
            public Dictionary<string, object> Parameters;
            public TdsConnection Tds;

            public object Param(string name) => Parameters.TryGetValue(name.TrimStart('@'), out var value) ? value : null;

            public string Group(string name) => Match.Groups[name].Success ? Match.Groups[name].Value : null;

            /// <summary>The value a token stands for: a parameter, a string literal or an identifier.</summary>
            public string Resolve(string token)
            {
                if (token.StartsWith("@"))
                    return Parameters.ContainsKey(token.Substring(1)) ? Convert.ToString(Param(token)) : throw new SqlFault(137, $"Must declare the scalar variable \"{token}\".");
                var quote = token.IndexOf('\'');
                if (quote >= 0)
                    return token.Substring(quote + 1, token.Length - quote - 2).Replace("''", "'");
                return token.StartsWith("[") ? token.Substring(1, token.Length - 2).Replace("]]", "]") : token;
            }

            /// <summary>The WITH options: name, then its values (MOVE has two).</summary>
            public List<KeyValuePair<string, string[]>> Options(string statement, string[] known)
            {
                var options = new List<KeyValuePair<string, string[]>>();
                var with = Group("with") ?? string.Empty;
                var at = 0;
                foreach (Match m in Regex.Matches(with, @"\G\s*(?:(?<k>MOVE)\s+(?<a>" + V + @")\s+TO\s+(?<b>" + V + @")|(?<k>\w+)(?:\s*=\s*(?<a>" + V + @"))?)\s*(?:,|$)", RegexOptions.IgnoreCase))
                {
                    var key = m.Groups["k"].Value.ToUpperInvariant();
                    if (!known.Contains(key))
                        throw new SqlFault(155, $"'{m.Groups["k"].Value}' is not a recognized {statement} option.");
                    options.Add(new KeyValuePair<string, string[]>(key, new[] { m.Groups["a"], m.Groups["b"] }.Where(g => g.Success).Select(g => Resolve(g.Value)).ToArray()));
                    at += m.Length;
                }
                if (at != with.Length)
                    throw new SqlFault(102, $"Incorrect syntax near '{with.Substring(at)}'.");
                return options;
            }
        }

        void Backup(Call c)
        {
            var options = c.Options("BACKUP", BackupOptions);
            bool Has(string option) => options.Any(o => o.Key == option);
            var log = Same(c.Group("kind"), "LOG");
            var name = c.Resolve(c.Group("db"));
            var db = Find(name) ?? throw new SqlFault(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            var type = log ? "L" : Has("DIFFERENTIAL") ? "I" : "D";
            var statement = log ? "BACKUP LOG" : "BACKUP DATABASE";
            if (db.State != "ONLINE")
                throw new SqlFault(942, $"Database '{db.Name}' cannot be opened because it is {db.State.ToLowerInvariant()}.");
            if (Same(db.Name, "tempdb"))
                throw new SqlFault(3147, "Backup and restore operations are not allowed on database tempdb.");
            if (type != "D" && Same(db.Name, "master"))
                throw new SqlFault(3024, "You can only perform a full backup of the master database. Use BACKUP DATABASE to back up the entire master database.");
            if (log && db.Recovery == "SIMPLE")
                throw new SqlFault(4208, "The statement BACKUP LOG is not allowed while the recovery model is SIMPLE. Use BACKUP DATABASE or change the recovery model using ALTER DATABASE.");
            if (type != "D" && db.DiffBase == 0)
                throw log
                    ? new SqlFault(4214, "BACKUP LOG cannot be performed because there is no current database backup.")
                    : new SqlFault(3035, $"Cannot perform a differential backup for database \"{db.Name}\", because a current database backup does not exist. Perform a full database backup by reissuing BACKUP DATABASE, omitting the WITH DIFFERENTIAL option.");
            // A relative device path resolves against this process's working directory, while SQL
            // Server places it in its default backup directory.
            var device = Path.GetFullPath(c.Resolve(c.Group("disk")));
            // SQL Server appends a new backup set to an existing file when neither INIT nor FORMAT
            // is given; here that is refused, so each file holds exactly one set.
            if (File.Exists(device) && !Has("INIT") && !Has("FORMAT"))
                throw new SqlFault(3013, $"'{device}' exists and this stand-in keeps one backup set a file: use WITH INIT or FORMAT.");

            // LSNs here are one catalog counter raised by 1000 for each backup, not log positions:
            // the first backup after a fresh catalog gets checkpoint 1000, the next 2000.
            var set = new BackupSet
            {
                Id = _history.Count + 1, Database = db.Name, Name = options.FirstOrDefault(o => o.Key == "NAME").Value?.FirstOrDefault(), Type = type,
                CopyOnly = Has("COPY_ONLY"), Compressed = Has("COMPRESSION"), Recovery = db.Recovery, ReadOnly = db.ReadOnly, Start = DateTime.Now,
                Device = device, DatabaseBackupLsn = db.DiffBase, CheckpointLsn = _catalog.Lsn += 1000, BeginsLogChain = log && !db.LogChain,
                Files = db.Files.Select(f => new DbFile { Name = f.Name, Type = f.Type, Path = f.Path, Length = FileLength(f.Path), Included = !log || f.Type == 1 }).ToList()
            };
            // Included marks every file for full and differential sets and only the log file for
            // log sets, so a differential holds the whole data files and a log backup the whole
            // log file, unlike SQL Server, which writes only changed extents or the log records
            // since the last log backup.
            set.Size = set.Files.Where(f => f.Included).Sum(f => f.Length);

            var watch = Stopwatch.StartNew();
            try
            {
                using (var sha = SHA256.Create())
                using (var file = new FileStream(device, FileMode.Create))
                {
                    var writer = new BinaryWriter(file);
                    writer.Write(Magic);
                    writer.Write(ToXml(set));
                    var hashAt = file.Position;
                    writer.Write(new byte[32]);
                    var progress = new Progress(c.Tds, Stats(options), (long) set.Size);
                    using (var payload = set.Compressed ? new DeflateStream(file, CompressionLevel.Optimal, true) : (Stream) new NonClosing(file))
                        foreach (var f in set.Files.Where(f => f.Included))
                        {
                            using (var source = File.OpenRead(f.Path))
                                Transfer(source, payload, f.Length, sha, progress);
                            c.Tds.Info(4035, $"Processed {Pages(f.Length)} pages for database '{db.Name}', file '{f.Name}' on file 1.");
                        }
                    progress.Finish();
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    file.Position = hashAt;
                    writer.Write(sha.Hash);
                }
            }
            catch (Exception)
            {
                File.Delete(device);
                throw;
            }

            set.Finish = DateTime.Now;
            _history.Add(set);
            if (type == "D" && !set.CopyOnly)
                db.DiffBase = set.CheckpointLsn;
            db.LogChain |= log;
            Save();
            c.Tds.Info(3014, $"{statement} successfully processed {Pages((long) set.Size)} pages in {watch.Elapsed.TotalSeconds:0.000} seconds ({(double) set.Size / 1048576 / Math.Max(watch.Elapsed.TotalSeconds, 0.001):0.000} MB/sec).");
        }

        void Restore(Call c)
        {
            var options = c.Options("RESTORE", RestoreOptions);
            var kind = c.Group("kind").ToUpperInvariant();
            var device = Path.GetFullPath(c.Resolve(c.Group("disk")));
            if (!File.Exists(device))
                throw new SqlFault(3201, $"Cannot open backup device '{device}'. Operating system error 2(The system cannot find the file specified.).");

            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(device))
            {
                var reader = new BinaryReader(file);
                BackupSet set;
                byte[] hash;
                try
                {
                    if (reader.ReadString() != Magic)
                        throw new InvalidDataException();
                    set = FromXml<BackupSet>(reader.ReadString());
                    hash = reader.ReadBytes(32);
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException)
                {
                    throw new SqlFault(3241, $"The media family on device '{device}' is incorrectly formed. SQL Server cannot process this media family.");
                }

                if (kind == "FILELISTONLY")
                {
                    // FILELISTONLY returns only these six columns, where SQL Server returns many
                    // more, such as the create and drop LSNs and the file group id.
                    c.Tds.Rows(new[] { "LogicalName", "PhysicalName", "Type", "FileGroupName", "Size", "FileId" }, new[] { Col.NVarChar, Col.NVarChar, Col.NVarChar, Col.NVarChar, Col.Decimal, Col.BigInt },
                        set.Files.Select((f, i) => new object[] { f.Name, f.Path, f.Type == 1 ? "L" : "D", f.Type == 1 ? null : "PRIMARY", f.Length, i + 1 }));
                    return;
                }

                // Where each file held in the backup goes: nowhere for VERIFYONLY; else the path
                // the database keeps for it, the MOVE target, or the path it had.
                var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var name = c.Group("db") == null ? null : c.Resolve(c.Group("db"));
                var db = Find(name);
                if (kind != "VERIFYONLY")
                {
                    // master and msdb are refused outright here, while SQL Server restores msdb
                    // normally and master in single-user mode; tempdb cannot be restored in SQL
                    // Server either.
                    if (new[] { "master", "msdb", "tempdb" }.Any(s => Same(s, name)))
                        throw new SqlFault(3108, $"The stand-in keeps its own state in {name}; it cannot be restored here.");
                    if ((kind == "LOG") != (set.Type == "L"))
                        throw new SqlFault(3013, $"The backup set holds a {(set.Type == "L" ? "log" : "database")} backup: use RESTORE {(set.Type == "L" ? "LOG" : "DATABASE")}.");
                    if (db != null && _server.Sessions.Values.Any(s => s != c.Session && Same(s.Database, db.Name)))
                        throw new SqlFault(3101, "Exclusive access could not be obtained because the database is in use.");
                    if (set.Type == "D")
                    {
                        if (db != null && db.State != "RESTORING" && !options.Any(o => o.Key == "REPLACE"))
                            throw new SqlFault(3159, $"The tail of the log for the database \"{db.Name}\" has not been backed up. Use the WITH REPLACE clause of the RESTORE statement to just overwrite the contents of the log.");
                        foreach (var f in set.Files)
                        {
                            var move = options.FirstOrDefault(o => o.Key == "MOVE" && Same(o.Value[0], f.Name)).Value;
                            targets[f.Name] = move != null ? Path.GetFullPath(move[1]) : f.Path;
                            var owner = _catalog.Databases.FirstOrDefault(d => d != db && d.Files.Any(x => x.Path == targets[f.Name]));
                            if (owner != null)
                                throw new SqlFault(1834, $"The file '{targets[f.Name]}' cannot be overwritten.  It is being used by database '{owner.Name}'.");
                        }
                    }
                    else
                    {
                        // A log backup is accepted whenever the database is RESTORING; unlike SQL
                        // Server, no check is made that its LSNs continue the sets already
                        // restored, so log sets can be applied out of order or twice.
                        if (db == null || db.State != "RESTORING")
                            throw new SqlFault(3117, "The log or differential backup cannot be restored because no files are ready to rollforward.");
                        if (set.Type == "I" && set.DatabaseBackupLsn != db.DiffBase)
                            throw new SqlFault(3136, "This differential backup cannot be restored because the database has not been restored to the correct earlier state.");
                        foreach (var f in db.Files)
                            targets[f.Name] = f.Path;
                    }
                }

                var watch = Stopwatch.StartNew();
                var progress = new Progress(c.Tds, Stats(options), (long) set.Size);
                using (var payload = set.Compressed ? new DeflateStream(file, CompressionMode.Decompress, true) : (Stream) new NonClosing(file))
                    foreach (var f in set.Files.Where(f => f.Included))
                        using (var target = targets.TryGetValue(f.Name, out var path) ? new FileStream(path, FileMode.Create) : Stream.Null)
                            Transfer(payload, target, f.Length, sha, progress);
                progress.Finish();
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (!sha.Hash.SequenceEqual(hash))
                    throw new SqlFault(3189, "Damage to the backup set was detected.");
                if (kind == "VERIFYONLY")
                {
                    c.Tds.Info(3262, "The backup set on file 1 is valid.");
                    return;
                }

                if (set.Type == "D")
                {
                    if (db == null)
                        _catalog.Databases.Add(db = new Database { Id = _catalog.Databases.Max(d => d.Id) + 1, Name = name });
                    db.Files = set.Files.Select(f => new DbFile { Name = f.Name, Type = f.Type, Path = targets[f.Name] }).ToList();
                    db.Recovery = set.Recovery;
                    db.ReadOnly = set.ReadOnly;
                    db.Created = DateTime.Now;
                    db.DiffBase = set.CheckpointLsn;
                    db.LogChain = false;
                }
                db.State = options.Any(o => o.Key == "NORECOVERY") ? "RESTORING" : "ONLINE";
                Save();
                c.Tds.Info(3014, $"RESTORE {kind} successfully processed {Pages((long) set.Size)} pages in {watch.Elapsed.TotalSeconds:0.000} seconds.");
            }
        }

        void Memory(Call c)
        {
            // Memory figures come from the machine's /proc/meminfo, so this statement works only
            // where that file exists, and the signal states are fixed fractions of MemTotal rather
            // than the signals SQL Server reports: with 16,000,000 kB total, under 800,000 kB
            // available is low and over 4,000,000 kB is high.
            var info = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(a => a[0], a => long.Parse(a[1].Trim().Split(' ')[0]));
            long total = info["MemTotal"], available = info["MemAvailable"];
            bool low = available < total / 20, high = available > total / 4;
            c.Tds.Rows(new[] { "total_physical_memory_kb", "available_physical_memory_kb", "system_high_memory_signal_state", "system_low_memory_signal_state", "system_memory_state_desc" },
                new[] { Col.BigInt, Col.BigInt, Col.Bit, Col.Bit, Col.NVarChar },
                new[] { new object[] { total, available, high, low, low ? "Available physical memory is low" : high ? "Available physical memory is high" : "Physical memory usage is steady" } });
            var process = Process.GetCurrentProcess();
            // The virtual address space is a fixed 2^47 bytes (128 TB) on a 64-bit process and 3
            // GB otherwise, and locked page allocations are always 0, rather than measured as in
            // SQL Server.
            var addressSpaceKb = (Environment.Is64BitProcess ? 1L << 47 : 3L << 30) / 1024;
            c.Tds.Rows(new[] { "physical_memory_in_use_kb", "locked_page_allocations_kb", "total_virtual_address_space_kb", "process_physical_memory_low", "process_virtual_memory_low" },
                new[] { Col.BigInt, Col.BigInt, Col.BigInt, Col.Bit, Col.Bit },
                new[] { new object[] { process.WorkingSet64 / 1024, 0L, addressSpaceKb, low, process.VirtualMemorySize64 / 1024 > addressSpaceKb / 10 * 9 } });
        }

        static object ServerProperty(string name)
        {
            switch (name.ToUpperInvariant())
            {
                // The edition and product level are fixed strings and the version is the fixed
                // ProductVersion, not the values of an installed server.
                case "EDITION": return "Stand-in Edition (" + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ")";
                case "PRODUCTVERSION": return ProductVersion.ToString();
                case "PRODUCTMAJORVERSION": return ProductVersion.Major.ToString();
                case "PRODUCTLEVEL": return "RTM";
                case "MACHINENAME": case "SERVERNAME": return Environment.MachineName;
                default: return null;
            }
        }

        /// <summary>Reports "N percent processed." every STATS percent of the bytes moved.</summary>
        class Progress
        {
            readonly TdsConnection _tds;
            readonly int _step;
            long _total;
            long _done;
            int _next;

            public Progress(TdsConnection tds, int step, long total)
            {
                _tds = tds;
                _next = _step = step;
                _total = total;
            }

            public void Add(long bytes)
            {
                _done += bytes;
                for (; _step > 0 && _next <= 100 && _total > 0 && _done * 100 >= _total * _next; _next += _step)
                {
                    _tds.Info(3211, $"{_next} percent processed.");
                    _tds.Flush(false);
                }
                if (_tds.AttentionArrived())
                    throw new Cancelled();
            }

            public void Finish()
            {
                _done = _total = Math.Max(_total, 1);
                Add(0);
            }
        }

        static int Stats(List<KeyValuePair<string, string[]>> options)
        {
            var stats = options.FirstOrDefault(o => o.Key == "STATS").Value;
            return stats == null ? 0 : stats.Length == 0 ? 10 : int.Parse(stats[0]);
        }

        static void Transfer(Stream from, Stream to, long count, HashAlgorithm hash, Progress progress)
        {
            var buffer = new byte[81920];
            for (int n; count > 0; count -= n)
            {
                n = from.Read(buffer, 0, (int) Math.Min(buffer.Length, count));
                if (n <= 0)
                    throw new SqlFault(3203, "Read on the backup device failed: the backup set ends early.");
                hash.TransformBlock(buffer, 0, n, null, 0);
                to.Write(buffer, 0, n);
                progress.Add(n);
            }
        }

        /// <summary>Lets a stream be disposed without closing the file under it.</summary>
        class NonClosing : Stream
        {
            readonly Stream _inner;
            public NonClosing(Stream inner) { _inner = inner; }
            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
        }

        void AddDatabase(string name, string dataName, string logName, string dataFile, string logFile, string recovery)
        {
            var db = new Database { Id = _catalog.Databases.Count == 0 ? 1 : _catalog.Databases.Max(d => d.Id) + 1, Name = name, Recovery = recovery };
            db.Files.Add(new DbFile { Name = dataName, Type = 0, Path = Path.Combine(_dir, dataFile) });
            db.Files.Add(new DbFile { Name = logName, Type = 1, Path = Path.Combine(_dir, logFile) });
            foreach (var f in db.Files)
                File.Open(f.Path, FileMode.OpenOrCreate).Dispose();
            _catalog.Databases.Add(db);
        }

        Database Find(string name) => _catalog.Databases.FirstOrDefault(d => Same(d.Name, name));

        void Save()
        {
            File.WriteAllText(MasterFile, ToXml(_catalog));
            File.WriteAllText(MsdbFile, ToXml(_history));
        }

        static bool Same(object a, object b) => string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);

        static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

        static long Pages(long bytes) => (bytes + 8191) / 8192;

        static string ToXml<T>(T value)
        {
            var text = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(text, value);
            return text.ToString();
        }

        static T FromXml<T>(string xml) => (T) new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));

        static T Load<T>(string path) => FromXml<T>(File.ReadAllText(path));
    }
}
