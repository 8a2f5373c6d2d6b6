// SQL Server stand-in (stubs/SqlServer), not SQL Server. No SQL Server runs on the machines this
// project is built and tested on; this small TDS server on 127.0.0.1 lets System.Data.SqlClient log
// in and runs the statements that SQLBackupMaster.Common.Sql.SQLServerHelper sends (Host.cs), with
// databases kept as files in a data directory.
//   mono SqlServerStandIn.exe PORT DATADIR      (port 0: any free port; it prints the one it took)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>One logged-in connection.</summary>
    class Session
    {
        public int Spid;
        public string Login;
        public string Database;
        public TcpClient Client;
    }

    public sealed class Server
    {
        readonly TcpListener _listener;
        readonly Host _host;
        int _lastSpid = 50;
        internal readonly ConcurrentDictionary<int, Session> Sessions = new ConcurrentDictionary<int, Session>();

        public Server(int port, string dataDirectory)
        {
            _host = new Host(dataDirectory, this);
            // Listens on the loopback address only, unlike SQL Server, which accepts connections
            // on whatever addresses it is configured for.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint) _listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe PORT DATADIR");
                Environment.Exit(2);
            }
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            foreach (var session in Sessions.Values)
                session.Client.Close();
        }

        void Serve(TcpClient client)
        {
            var session = new Session { Spid = Interlocked.Increment(ref _lastSpid), Client = client };
            try
            {
                var tds = new TdsConnection(client.GetStream());
                if (tds.Read(out var payload) != TdsConnection.Prelogin)
                    return;
                tds.AnswerPrelogin(Host.ProductVersion);
                if (tds.Read(out payload) != TdsConnection.Login7)
                    return;
                TdsConnection.ParseLogin(payload, out var user, out var database, out var integrated, out var packetSize);
                tds.PacketSize = Math.Min(Math.Max(packetSize, 512), 32767);
                // An integrated login is taken to be the account this process runs under, with no
                // Windows authentication exchange, unlike SQL Server, which authenticates the
                // client's own account.
                session.Login = integrated ? Environment.UserName : user;
                session.Database = database.Length == 0 ? "master" : database;
                if (!_host.DatabaseExists(session.Database))
                {
                    tds.Message(true, 4060, 11, $"Cannot open database \"{session.Database}\" requested by the login. The login failed.");
                    tds.Message(true, 18456, 14, $"Login failed for user '{session.Login}'.");
                    tds.RequestDone(true);
                    return;
                }
                // No password is checked in this stub: any user name logs in once the database
                // exists, unlike SQL Server, which rejects bad credentials with error 18456.
                _host.Logins[session.Login] = true;
                Sessions[session.Spid] = session;
                tds.LoginAck(session.Database, Host.ProductVersion);

                int type;
                while ((type = tds.Read(out payload)) >= 0)
                {
                    if (type == TdsConnection.Attention)
                    {
                        tds.AttentionDone();
                        continue;
                    }
                    tds.InRpc = type == TdsConnection.Rpc;
                    try
                    {
                        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        if (type == TdsConnection.Batch)
                            _host.Execute(session, TdsConnection.ParseBatch(payload), parameters, tds);
                        else if (type == TdsConnection.Rpc)
                            _host.Execute(session, TdsConnection.ParseRpc(payload, parameters), parameters, tds);
                        else
                            throw new SqlFault(4002, $"TDS message type 0x{type:X2} is not served here.", 20);
                        tds.RequestDone(false);
                    }
                    catch (Cancelled)
                    {
                        tds.AttentionDone();
                    }
                    catch (SqlFault fault)
                    {
                        tds.Message(true, fault.Number, fault.Class, fault.Message);
                        tds.RequestDone(true);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        tds.Message(true, 3634, 16, $"The operating system returned the error '{e.Message}'.");
                        tds.RequestDone(true);
                    }
                }
            }
            catch (Exception)
            {
                // The client went away or the session was killed.
            }
            finally
            {
                Sessions.TryRemove(session.Spid, out _);
                client.Close();
            }
        }
    }
}
