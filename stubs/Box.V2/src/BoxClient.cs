// Stand-in for the Box SDK (Box.V2, not the vendor's library): Box and its sign-in cannot be had here.
// The account is a local folder, named by the environment variable BOX_STANDIN_ROOT (else
// <LocalApplicationData>/BoxStandIn): folder id "0" is that folder, every other id is an item's path
// below it. Sign-in accepts any code and issues random tokens, kept in "<folder>.tokens"; every call
// checks that its access token is one of them. Only the members the Box destination calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Models;

namespace Box.V2.Config
{
    public class BoxConfig
    {
        /// <summary>
        /// clientSecret is not kept in this stub, unlike the Box SDK's BoxConfig, which holds it as
        /// ClientSecret for the token exchange.
        /// </summary>
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
            ClientId = clientId;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }
        public Uri RedirectUri { get; }
        public TimeSpan Timeout { get; set; }

        /// <summary>No sign-in page here: the redirect page, where any code typed in is accepted.</summary>
        public Uri AuthCodeUri => new Uri(RedirectUri, "?response_type=code&client_id=" + Uri.EscapeDataString(ClientId));
    }

    public class BoxConfigBuilder
    {
        private readonly BoxConfig config;

        public BoxConfigBuilder(string clientId, string clientSecret, Uri redirectUri)
        {
            config = new BoxConfig(clientId, clientSecret, redirectUri);
        }

        // No network is used, so the agent and the proxy change nothing.
        public BoxConfigBuilder SetUserAgent(string userAgent) => this;
        public BoxConfigBuilder SetWebProxy(IWebProxy proxy) => this;

        public BoxConfigBuilder SetTimeout(TimeSpan timeout)
        {
            config.Timeout = timeout;
            return this;
        }

        public BoxConfig Build() => config;
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession
    {
        /// <summary>
        /// expiresIn and tokenType are ignored in this stub, unlike the Box SDK's OAuthSession,
        /// which keeps them as ExpiresIn and TokenType.
        /// </summary>
        public OAuthSession(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        public string AccessToken { get; }
        public string RefreshToken { get; }
    }

    public class SessionAuthenticatedEventArgs : EventArgs
    {
        public SessionAuthenticatedEventArgs(OAuthSession session) => Session = session;
        public OAuthSession Session { get; }
    }

    public class AuthRepository
    {
        internal AuthRepository(OAuthSession session) => Session = session;

        public OAuthSession Session { get; private set; }

        /// <summary>Raised when the session changes; tokens issued here do not expire.</summary>
        public event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;

        public async Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            if (string.IsNullOrWhiteSpace(authCode))
                throw new ArgumentException("No authorization code.", nameof(authCode));
            Session = new OAuthSession(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), 43200, "bearer");
            Directory.CreateDirectory(BoxClient.Root);
            File.AppendAllLines(BoxClient.Root + ".tokens", new[] { Session.AccessToken });
            SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(Session));
            return Session;
        }
    }
}

namespace Box.V2
{
    public class BoxClient
    {
        /// <summary>
        /// The config, including its Timeout, and suppressNotifications change nothing in this
        /// stub, unlike the Box SDK, whose client builds its requests from them.
        /// </summary>
        public BoxClient(BoxConfig config, OAuthSession authSession = null, bool suppressNotifications = false)
        {
            Auth = new AuthRepository(authSession);
            FilesManager = new BoxFilesManager(this);
            FoldersManager = new BoxFoldersManager(this);
            UsersManager = new BoxUsersManager(this);
        }

        internal static string Root => Environment.GetEnvironmentVariable("BOX_STANDIN_ROOT") is string root && root.Length > 0
            ? Path.GetFullPath(root)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoxStandIn");

        public AuthRepository Auth { get; }
        public BoxFilesManager FilesManager { get; }
        public BoxFoldersManager FoldersManager { get; }
        public BoxUsersManager UsersManager { get; }

        /// <summary>The full path of an item id, once the access token is found among those issued.</summary>
        internal string PathOf(string id)
        {
            string tokens = Root + ".tokens";
            if (Auth.Session == null || !File.Exists(tokens) || !File.ReadAllLines(tokens).Contains(Auth.Session.AccessToken))
                throw new UnauthorizedAccessException("Box stand-in: the access token was not issued by this account.");
            Directory.CreateDirectory(Root);
            return id == "0" ? Root : Path.Combine(Root, id);
        }

        /// <summary>The path of a new item in folder id; a name is one folder level, without / or \.</summary>
        internal string PathOf(string id, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new ArgumentException("Box stand-in: an item name may not be empty or hold / or \\: " + name);
            return Path.Combine(PathOf(id), name);
        }

        internal static T Item<T>(string path) where T : BoxItem, new()
        {
            var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists)
                throw new FileNotFoundException("Box stand-in: no such item.", path);
            string id = path.Length == Root.Length ? "0" : path.Substring(Root.Length + 1).Replace('\\', '/');
            return new T
            {
                Id = id,
                Name = info.Name,
                Type = info is FileInfo ? "file" : "folder",
                Size = (info as FileInfo)?.Length ?? 0,
                ModifiedAt = info.LastWriteTime,
                ContentModifiedAt = info.LastWriteTime,
            };
        }
    }

    public class BoxFilesManager
    {
        private readonly BoxClient client;
        internal BoxFilesManager(BoxClient client) => this.client = client;

        /// <summary>Reads the stream to its end into a new file; a name already taken in the folder is refused.</summary>
        public async Task<BoxFile> UploadAsync(BoxFileRequest fileRequest, Stream stream)
        {
            string target = client.PathOf(fileRequest.Parent.Id, fileRequest.Name);
            if (!Directory.Exists(Path.GetDirectoryName(target)))
                throw new DirectoryNotFoundException("Box stand-in: no folder " + fileRequest.Parent.Id);
            string part = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                using (var file = File.Create(part))
                    stream.CopyTo(file);
                File.Move(part, target);
            }
            finally
            {
                File.Delete(part);
            }
            return BoxClient.Item<BoxFile>(target);
        }

        public async Task<BoxFile> GetInformationAsync(string id) => BoxClient.Item<BoxFile>(client.PathOf(id));

        public async Task<bool> DeleteAsync(string id)
        {
            string path = client.PathOf(id);
            if (!File.Exists(path))
                throw new FileNotFoundException("Box stand-in: no such file.", path);
            File.Delete(path);
            return true;
        }

        public async Task<Stream> DownloadAsync(string id) => File.OpenRead(client.PathOf(id));
    }

    public class BoxFoldersManager
    {
        private readonly BoxClient client;
        internal BoxFoldersManager(BoxClient client) => this.client = client;

        public async Task<BoxFolder> CreateAsync(BoxFolderRequest folderRequest, IEnumerable<string> fields)
        {
            string path = client.PathOf(folderRequest.Parent.Id, folderRequest.Name);
            if (File.Exists(path) || Directory.Exists(path))
                throw new IOException("Box stand-in: an item named " + folderRequest.Name + " already exists.");
            Directory.CreateDirectory(path);
            return BoxClient.Item<BoxFolder>(path);
        }

        /// <summary>The folder with the first 100 of its items, as Box returns it.</summary>
        public async Task<BoxFolder> GetInformationAsync(string id)
        {
            var folder = BoxClient.Item<BoxFolder>(client.PathOf(id));
            folder.ItemCollection = await GetFolderItemsAsync(id, 100, 0, null);
            return folder;
        }

        /// <summary>One page of the folder's items, folders then files, each by name.</summary>
        public async Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit, int offset, IEnumerable<string> fields)
        {
            var dir = new DirectoryInfo(client.PathOf(id));
            var items = dir.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal).Select(d => d.FullName)
                .Concat(dir.GetFiles().Where(f => f.Extension != ".part").OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName))
                .ToList();
            return new BoxCollection<BoxItem>
            {
                Entries = items.Skip(offset).Take(limit).Select(BoxClient.Item<BoxItem>).ToList(),
                TotalCount = items.Count,
            };
        }
    }

    public class BoxUsersManager
    {
        private readonly BoxClient client;
        internal BoxUsersManager(BoxClient client) => this.client = client;

        /// <summary>The account's name is its folder's name.</summary>
        public async Task<BoxUser> GetCurrentUserInformationAsync(IEnumerable<string> fields) =>
            new BoxUser { Name = Path.GetFileName(client.PathOf("0")) };
    }
}

namespace Box.V2.Models
{
    public enum BoxType
    {
        file,
        folder,
    }

    public class BoxItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? ModifiedAt { get; set; }
        public DateTimeOffset? ContentModifiedAt { get; set; }
    }

    public class BoxFile : BoxItem
    {
    }

    public class BoxFolder : BoxItem
    {
        public BoxCollection<BoxItem> ItemCollection { get; set; }
    }

    public class BoxCollection<T>
    {
        public List<T> Entries { get; set; }
        public int TotalCount { get; set; }
    }

    public class BoxUser
    {
        public string Name { get; set; }
    }

    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxFileRequest
    {
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
        public BoxType Type { get; set; }
    }

    public class BoxFolderRequest
    {
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
    }
}
