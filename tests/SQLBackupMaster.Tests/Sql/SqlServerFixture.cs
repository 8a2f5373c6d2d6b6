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

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            _server.Stop();
            Directory.Delete(DataDirectory, true);
        }
    }
}
