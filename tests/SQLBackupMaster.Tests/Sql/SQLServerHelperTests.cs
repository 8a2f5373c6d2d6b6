/*
 * Runs SQLServerHelper against a live SQL Server reached through the class fixture's connection
 * string. The tests cover master connection strings, full, differential and log backups, a restore
 * under a new name, backup history, the SBM checks on recent backups, errors from a missing
 * database, and the report queries. One fixture and its server are shared by the whole class, so
 * each test that needs a database creates one under a name no other test uses. The Backup helper
 * lets only the database, file name and type vary.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Data;
using Xunit;

namespace SQLBackupMaster.Tests.Sql
{
    /// <summary>
    /// xUnit builds one SqlServerFixture for the class and passes that same instance to every
    /// test's constructor.
    /// </summary>
    public class SQLServerHelperTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture _sql;

        public SQLServerHelperTests(SqlServerFixture sql)
        {
            _sql = sql;
        }

        private string Cs => _sql.ConnectionString;

        private void Backup(string database, string fileName, DatabaseBackupType type)
        {
            // Every argument other than the database, the path and the type is the same on each
            // call, and no progress reporter is given. Tests using this helper therefore differ
            // only in backup type and file name.
            SQLServerHelper.BackupDatabase(Cs, database, Path.Combine(_sql.DataDirectory, fileName), type, true, false, false, false, "", 60, CancellationToken.None, null);
        }

        [Fact]
        public void MasterAdminConnectionStringTargetsMasterWithTheSourcesLogin()
        {
            // The password contains a semicolon, so the assert shows that it survives a round trip
            // through the connection string.
            var sqlLogin = new SqlConnectionStringBuilder(SQLServerHelper.BuildMasterAdminConnString("127.0.0.1,1433", false, "backup", "p;w", 42, true, true));
            // This call asks for Windows login, so the user name and password given here must not
            // appear in the result.
            var windowsLogin = new SqlConnectionStringBuilder(SQLServerHelper.BuildMasterAdminConnString(@".\SQLEXPRESS", true, "backup", "pw", 10, false, false));

            // The catalog is master in both cases, whatever the source, and the fifth argument
            // comes back as ConnectTimeout.
            Assert.Equal(("127.0.0.1,1433", "master", false, "backup", "p;w", 42, true, true),
                (sqlLogin.DataSource, sqlLogin.InitialCatalog, sqlLogin.IntegratedSecurity, sqlLogin.UserID, sqlLogin.Password, sqlLogin.ConnectTimeout, sqlLogin.TrustServerCertificate, sqlLogin.Encrypt));
            Assert.Equal((@".\SQLEXPRESS", "master", true, "", "", 10, false, false),
                (windowsLogin.DataSource, windowsLogin.InitialCatalog, windowsLogin.IntegratedSecurity, windowsLogin.UserID, windowsLogin.Password, windowsLogin.ConnectTimeout, windowsLogin.TrustServerCertificate, windowsLogin.Encrypt));
        }

        [Fact]
        public void AFullBackupRestoresUnderAnotherNameWithTheSameContentAndShowsInTheHistory()
        {
            _sql.CreateDatabase("Sales");
            var dataFile = SQLServerHelper.GetDatabaseFiles(Cs, "Sales").Single(f => f.DbFileType == DatabaseFileType.Data).Path;
            // A fixed seed fills the data file with reproducible content, so the restored copy can
            // be compared byte for byte.
            var content = new byte[300000];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(dataFile, content);
            // The name carries no extension, and the same string is later matched against the
            // history's BackupLocation.
            var backupFile = Path.Combine(_sql.DataDirectory, "Sales_20240102030405_J7_Full");

            SQLServerHelper.BackupDatabase(Cs, "Sales", backupFile, DatabaseBackupType.Full, true, true, false, true, "WITH BUFFERCOUNT = 4", 60, CancellationToken.None, new Progress<SQLServerHelper.BackupProgressEventArgs>());

            var files = SQLServerHelper.GetDatabaseBackupFiles(Cs, backupFile);
            // Each file in the backup is moved to its own path so the copy does not collide with
            // Sales's files. For example, a file named N whose path ends in .ldf becomes
            // DataDirectory\SalesCopy_N.ldf.
            foreach (var file in files)
                file.Path = Path.Combine(_sql.DataDirectory, "SalesCopy_" + file.Name + Path.GetExtension(file.Path));
            SQLServerHelper.RestoreDatabase(Cs, "SalesCopy", backupFile, true, DatabaseBackupType.Full, files, 60, CancellationToken.None);

            var restored = SQLServerHelper.GetDatabaseFiles(Cs, "SalesCopy").Single(f => f.DbFileType == DatabaseFileType.Data).Path;
            // A different path proves that the relocation took effect, while equal bytes prove
            // that the content came through.
            Assert.NotEqual(dataFile, restored);
            Assert.Equal(content, File.ReadAllBytes(restored));
            Assert.True(SQLServerHelper.IsDatabaseOnline(Cs, "SalesCopy"));
            // The history entry's size must equal the bytes written into the data file.
            Assert.Contains(SQLServerHelper.GetBackupHistory(Cs, 1, CancellationToken.None),
                h => h.DatabaseName == "Sales" && h.BackupType == "Full" && h.BackupLocation == backupFile && h.BackupSize == content.Length);
        }

        [Fact]
        public void ADifferentialBuildsOnTheNewestFullWhichMayBeAnotherToolsBackup()
        {
            _sql.CreateDatabase("Orders");
            // Before any backup exists, the latest-backup check has nothing to judge and returns
            // null rather than false.
            Assert.Null(SQLServerHelper.IsLatestBackupSbm(Cs, "Orders", true, CancellationToken.None));
            Assert.False(SQLServerHelper.GetDatabaseFullBackupExists(Cs, "Orders"));
            // A differential needs an earlier full backup, so without one the server rejects it.
            Assert.Throws<SqlException>(() => Backup("Orders", "Orders_20240102030405_J3_Diff", DatabaseBackupType.Diff));

            Backup("Orders", "Orders_20240102030405_J3_Full", DatabaseBackupType.Full);
            Backup("Orders", "Orders_20240102030500_J3_Log", DatabaseBackupType.Log);
            Assert.True(SQLServerHelper.GetDatabaseFullBackupExists(Cs, "Orders"));
            Assert.True(SQLServerHelper.IsLatestBackupSbm(Cs, "Orders", true, CancellationToken.None));

            // This full differs from the first only in its file name, yet it turns the
            // latest-backup check false. The any-full check stays true because the earlier full
            // still counts.
            Backup("Orders", "nightly.bak", DatabaseBackupType.Full);
            Assert.False(SQLServerHelper.IsLatestBackupSbm(Cs, "Orders", true, CancellationToken.None));
            Assert.True(SQLServerHelper.IsAnyFullBackupSbm(Cs, "Orders", CancellationToken.None));
        }

        [Fact]
        public void AnUnknownDatabaseFailsTheBackupAndTheLoginWithSqlErrors()
        {
            var backup = Assert.Throws<SqlException>(() => Backup("Missing", "Missing.bak", DatabaseBackupType.Full));
            var login = Assert.Throws<SqlException>(() => SQLServerHelper.TestSQLServerConnection(new SqlConnectionStringBuilder(Cs) { InitialCatalog = "Missing", ConnectRetryCount = 0 }.ConnectionString));

            Assert.Equal(911, backup.Number);
            Assert.Equal(4060, login.Number);
            // For an unknown database the recovery model comes back as an empty string, not as an
            // exception.
            Assert.Equal(string.Empty, SQLServerHelper.GetDatabaseRecoveryModel(Cs, "Missing"));
        }

        [Fact]
        public void ReportQueriesListADatabaseMadeInTheServer()
        {
            _sql.CreateDatabase("Reports");
            // The model is set in lower case and read back below in upper case.
            SQLServerHelper.SetDatabaseRecoveryModel(Cs, "Reports", "simple");

            Assert.Contains(SQLServerHelper.GetDatabaseRecoveryModels(Cs, CancellationToken.None), m => m.Name == "Reports" && m.Model == "SIMPLE");
            Assert.Contains(SQLServerHelper.GetDatabaseFileSizes(Cs, CancellationToken.None), f => f.Database == "Reports" && Path.GetFileName(f.FilePath) == "Reports.mdf");
            // The database is listed even without any full backup, and its finish date then is
            // DateTime.MinValue.
            Assert.Contains(SQLServerHelper.GetMostRecentFullBackups(Cs, CancellationToken.None), m => m.DatabaseName == "Reports" && m.LastFinishDate == DateTime.MinValue);
        }
    }
}
