using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// A local S3 server for the S3 destinations: the machine's moto_server on a free port of
    /// 127.0.0.1 (with the flask_cors stand-in copied beside the tests), stopped afterwards.
    /// </summary>
    public sealed class S3ServerFixture : IDisposable
    {
        private readonly Process _server;
        private readonly HttpClient _http = new HttpClient();

        public S3ServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            // moto answers anonymous reads with 403 and checks no signature: any access key will do.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "AWS test:unsigned");

            var start = new ProcessStartInfo("moto_server", "-H 127.0.0.1 -p " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["PYTHONPATH"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flask_cors");
            _server = Process.Start(start);
            _server.OutputDataReceived += (s, e) => { };
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException) when (i < 100 && !_server.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string Url { get; }

        public void CreateBucket(string bucket) => _http.PutAsync(Url + "/" + bucket, new ByteArrayContent(new byte[0])).Result.EnsureSuccessStatusCode();

        public void Put(string bucket, string key, string text) => _http.PutAsync(Url + "/" + bucket + "/" + key, new StringContent(text)).Result.EnsureSuccessStatusCode();

        public string List(string bucket) => _http.GetStringAsync(Url + "/" + bucket).Result;

        /// <summary>
        /// The object's text, or null when the server has no such object.
        /// </summary>
        public string Get(string bucket, string key)
        {
            var response = _http.GetAsync(Url + "/" + bucket + "/" + key).Result;
            return response.StatusCode == HttpStatusCode.NotFound ? null : response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            _http.Dispose();
            if (!_server.HasExited)
                _server.Kill();
            _server.Dispose();
        }
    }
}
