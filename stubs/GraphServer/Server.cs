// Microsoft Graph and Microsoft sign-in stand-in (stubs/GraphServer), not Microsoft's service. Neither
// can be had on the machines this project is built and tested on; this small HTTP server on 127.0.0.1
// serves the OneDrive calls that SQLBackupMaster.Plugin.OneDriveBase's session makes (drive, item by
// path, upload session, children, content download, delete) over a local folder, the drive's root,
// and a token endpoint that issues tokens for any sign-in code or refresh token (a plain sign-in
// stand-in). Graph calls need a token it issued. A destination points at it through its settings
// GraphUrl (http://127.0.0.1:PORT/v1.0) and TokenUrl (http://127.0.0.1:PORT/common/oauth2/v2.0/token).
//   mono GraphServerStandIn.exe PORT ROOTDIR      (port 0: any free port; it prints the one it took)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GraphServerStandIn
{
    public sealed class Server
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _root;
        readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
        readonly ConcurrentDictionary<string, string> _uploads = new ConcurrentDictionary<string, string>();

        public Server(int port, string root)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint) probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _root = Path.GetFullPath(root);
            Directory.CreateDirectory(_root);
            _listener.Prefixes.Add(Address + "/");
        }

        public int Port { get; }

        public string Address => "http://127.0.0.1:" + Port;

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: GraphServerStandIn.exe PORT ROOTDIR");
                Environment.Exit(2);
            }
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Graph stand-in listening on " + server.Address + " (GraphUrl " + server.Address + "/v1.0, TokenUrl " + server.Address + "/common/oauth2/v2.0/token)");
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
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Serve(context));
                    }
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string[] parts = request.RawUrl.Split(new[] { '?' }, 2);
                string path = Uri.UnescapeDataString(parts[0]);
                var query = (parts.Length > 1 ? parts[1] : string.Empty).Split('&').Where(p => p.Contains('='))
                    .ToDictionary(p => Uri.UnescapeDataString(p.Split('=')[0]), p => Uri.UnescapeDataString(p.Split('=')[1].Replace('+', ' ')));

                // Upload and content URLs need no token, like Graph's pre-authenticated URLs, but
                // here they never expire, even though upload sessions report an expiration a day
                // ahead.
                if (request.HttpMethod == "POST" && path.EndsWith("/oauth2/v2.0/token"))
                    Token(request, response);
                else if (request.HttpMethod == "PUT" && path.StartsWith("/upload/"))
                    Upload(path.Substring(8), request, response);
                else if (request.HttpMethod == "GET" && path.StartsWith("/content/"))
                    Download(FullPath(FromId(path.Substring(9))), response);
                else if (!(request.Headers["Authorization"] ?? string.Empty).StartsWith("Bearer ") || !_tokens.ContainsKey(request.Headers["Authorization"].Substring(7)))
                    Error(response, 401, "InvalidAuthenticationToken", "Access token is empty or was not issued here.");
                else
                    Graph(request.HttpMethod, path.StartsWith("/v1.0/") ? path.Substring(5) : path, query, response);
            }
            catch (Exception ex)
            {
                Error(response, 500, "generalException", ex.Message);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>The sign-in stand-in: every authorization code or refresh token gets a new token pair.</summary>
        void Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            var form = new StreamReader(request.InputStream).ReadToEnd().Split('&').Where(p => p.Contains('='))
                .ToDictionary(p => p.Split('=')[0], p => Uri.UnescapeDataString(p.Split('=')[1].Replace('+', ' ')));
            form.TryGetValue("grant_type", out string grant);
            if (grant != "refresh_token" && grant != "authorization_code")
            {
                Json(response, 400, new Dictionary<string, object> { ["error"] = "unsupported_grant_type" });
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            // Tokens are kept for the server's lifetime and never expire despite the expires_in of
            // 3600. The refresh token is not recorded, so any refresh token is accepted later.
            _tokens[token] = true;
            form.TryGetValue("scope", out string scope);
            Json(response, 200, new Dictionary<string, object> { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = scope ?? string.Empty, ["access_token"] = token, ["refresh_token"] = Guid.NewGuid().ToString("N") });
        }

        void Graph(string method, string path, Dictionary<string, string> query, HttpListenerResponse response)
        {
            // Only id and driveType are returned, with none of the owner or quota fields that
            // Graph sends.
            if (method == "GET" && path == "/me/drive")
            {
                Json(response, 200, new Dictionary<string, object> { ["id"] = "local", ["driveType"] = "personal" });
                return;
            }

            // /drives/{id}/root, /drives/{id}/root:/a/b: [/createUploadSession], /drives/{id}/items/{item}/children
            string[] segments = path.Split(new[] { '/' }, 4);
            if (segments.Length < 4 || segments[1] != "drives")
            {
                Error(response, 400, "invalidRequest", "Not served by the stand-in: " + method + " " + path);
                return;
            }
            // The drive id in the path is not checked, so any id reaches the same folder.
            string rest = segments[3], itemPath;
            if (rest == "root")
                itemPath = string.Empty;
            else if (rest.StartsWith("root:"))
            {
                int end = rest.IndexOf(':', 5);
                itemPath = rest.Substring(5, end - 5).Trim('/');
                if (method == "POST" && rest.Substring(end + 1) == "/createUploadSession")
                {
                    string session = Guid.NewGuid().ToString("N");
                    _uploads[session] = itemPath;
                    File.WriteAllBytes(UploadFile(session), new byte[0]);
                    Json(response, 200, new Dictionary<string, object> { ["uploadUrl"] = Address + "/upload/" + session, ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"), ["nextExpectedRanges"] = new[] { "0-" } });
                    return;
                }
            }
            else if (rest.StartsWith("items/") && rest.EndsWith("/children") && method == "GET")
            {
                string folder = FullPath(FromId(rest.Substring(6, rest.Length - 15)));
                if (!Directory.Exists(folder))
                {
                    Error(response, 404, "itemNotFound", "The resource could not be found.");
                    return;
                }
                int top = query.TryGetValue("$top", out string t) ? int.Parse(t) : 200, skip = query.TryGetValue("$skiptoken", out string s) ? int.Parse(s) : 0;
                var all = Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal).ToList();
                var page = new Dictionary<string, object> { ["value"] = all.Skip(skip).Take(top).Select(e => Item(e, query)).ToList() };
                if (skip + top < all.Count)
                    page["@odata.nextLink"] = Address + "/v1.0" + path + "?$top=" + top + "&$skiptoken=" + (skip + top);
                Json(response, 200, page);
                return;
            }
            else
            {
                Error(response, 400, "invalidRequest", "Not served by the stand-in: " + method + " " + path);
                return;
            }

            string full = FullPath(itemPath);
            if (!File.Exists(full) && !Directory.Exists(full))
                Error(response, 404, "itemNotFound", "The resource could not be found.");
            else if (method == "GET")
                Json(response, 200, Item(full, query));
            else if (method == "DELETE")
            {
                // Deleted items are removed for good, whereas OneDrive moves them to its recycle
                // bin.
                if (Directory.Exists(full)) Directory.Delete(full, true); else File.Delete(full);
                response.StatusCode = 204;
            }
            else
                Error(response, 405, "invalidRequest", method + " is not served on an item.");
        }

        /// <summary>One part of an upload session: Content-Range "bytes FIRST-LAST/TOTAL", parts in order.</summary>
        void Upload(string session, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!_uploads.TryGetValue(session, out string itemPath))
            {
                Error(response, 404, "itemNotFound", "Upload session not found.");
                return;
            }
            // Fragment sizes are not checked here; Graph requires each fragment but the last to be
            // a multiple of 320 KiB.
            long[] range = request.Headers["Content-Range"].Substring(6).Split('-', '/').Select(long.Parse).ToArray();
            using (var file = new FileStream(UploadFile(session), FileMode.Open))
            {
                if (range[0] != file.Length)
                {
                    Error(response, 416, "invalidRange", "Expected the range starting at " + file.Length + ".");
                    return;
                }
                file.Seek(0, SeekOrigin.End);
                request.InputStream.CopyTo(file);
                if (file.Length < range[2])
                {
                    Json(response, 202, new Dictionary<string, object> { ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"), ["nextExpectedRanges"] = new[] { file.Length + "-" } });
                    return;
                }
            }
            string target = FullPath(itemPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // An existing item at the path is always replaced, and no conflict behavior is read
            // from the session request.
            File.Delete(target);
            File.Move(UploadFile(session), target);
            _uploads.TryRemove(session, out _);
            Json(response, 201, Item(target, new Dictionary<string, string>()));
        }

        static void Download(string full, HttpListenerResponse response)
        {
            if (!File.Exists(full))
            {
                Error(response, 404, "itemNotFound", "The resource could not be found.");
                return;
            }
            response.ContentType = "application/octet-stream";
            using (var file = File.OpenRead(full))
            {
                response.ContentLength64 = file.Length;
                file.CopyTo(response.OutputStream);
            }
        }

        /// <summary>A driveItem for a file or folder under the root, cut down to $select when given.</summary>
        Dictionary<string, object> Item(string full, Dictionary<string, string> query)
        {
            string relative = full.Length > _root.Length ? full.Substring(_root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') : string.Empty;
            bool folder = Directory.Exists(full);
            var info = folder ? (FileSystemInfo) new DirectoryInfo(full) : new FileInfo(full);
            var item = new Dictionary<string, object>
            {
                ["id"] = ToId(relative),
                ["name"] = relative.Length == 0 ? "root" : info.Name,
                ["size"] = folder ? Directory.GetFiles(full, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : ((FileInfo) info).Length,
                ["createdDateTime"] = info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["lastModifiedDateTime"] = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            };
            if (folder)
                item["folder"] = new Dictionary<string, object> { ["childCount"] = Directory.GetFileSystemEntries(full).Length };
            else
            {
                item["file"] = new Dictionary<string, object>();
                item["@microsoft.graph.downloadUrl"] = Address + "/content/" + ToId(relative);
            }
            if (query.TryGetValue("$select", out string select))
            {
                var keep = new HashSet<string>(select.Split(',')) { "id" };
                foreach (string key in item.Keys.Where(k => !keep.Contains(k)).ToList())
                    item.Remove(key);
            }
            return item;
        }

        string FullPath(string relative) => relative.Length == 0 ? _root : Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));

        string UploadFile(string session) => Path.Combine(Path.GetTempPath(), "graph-standin-upload-" + session);

        static string ToId(string relative) => relative.Length == 0 ? "root" : string.Concat(Encoding.UTF8.GetBytes(relative).Select(b => b.ToString("x2")));

        static string FromId(string id) => id == "root" ? string.Empty : Encoding.UTF8.GetString(Enumerable.Range(0, id.Length / 2).Select(i => Convert.ToByte(id.Substring(i * 2, 2), 16)).ToArray());

        static void Error(HttpListenerResponse response, int status, string code, string message)
        {
            Json(response, status, new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message } });
        }

        static void Json(HttpListenerResponse response, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
