using System;
using System.Data.SqlClient;
using System.IO;
using SQLBackupMaster.Common.Sql;

namespace SQLBackupMaster.Tests.Sql
{
    /// <summary>
    /// Runs the SQL Server stand-in (stubs/SqlServer) in this process on a free port of 127.0.0.1,
    /// with a data directory of its own that is deleted afterwards.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly SqlServerStandIn.Server _server;

        public SqlServerFixture()
        {
            _server = new SqlServerStandIn.Server(0, DataDirectory);
            _server.Start();
            ConnectionString = SQLServerHelper.BuildMasterAdminConnString("127.0.0.1," + _server.Port, false, "sa", "secret", 15, false, false);
        }

        public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N"));

        public string ConnectionString { get; }

        public void CreateDatabase(string name)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                new SqlCommand("CREATE DATABASE [" + name + "]", connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Points the job's source at this server, with its SQL login, and names its databases.
        /// </summary>
        public void SetJobSource(SQLBackupMaster.Data.BackupJob job, params string[] databases)
        {
            var server = new SqlConnectionStringBuilder(ConnectionString);
            job.Source.ServerInstance = server.DataSource;
            job.Source.UseWindowsAuth = false;
            job.Source.UserName = server.UserID;
            job.Source.Password = server.Password;
            job.Source.BackupDatabaseNames.AddRange(databases);
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            _server.Stop();
            Directory.Delete(DataDirectory, true);
        }
    }
}
