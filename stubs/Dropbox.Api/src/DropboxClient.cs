// Stand-in for the Dropbox SDK (Dropbox.Api, not the vendor's library): Dropbox and its sign-in cannot be had
// here. The account is a local folder, named by the environment variable DROPBOX_STANDIN_ROOT (else
// <LocalApplicationData>/DropboxStandIn); a path "/a/b" is that folder's a/b. Sign-in accepts any code and
// issues random tokens, kept in "<folder>.tokens"; a client whose token is not one of them is refused.
// Upload sessions are files in "<folder>.sessions". Only the members the Dropbox destination calls.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api.Files;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
    public enum OAuthResponseType
    {
        Code,
    }

    public class OAuth2Response
    {
        public string AccessToken { get; set; }
    }

    public static class DropboxOAuth2Helper
    {
        /// <summary>No sign-in page here: the redirect page, where any code typed in is accepted.</summary>
        public static Uri GetAuthorizeUri(OAuthResponseType responseType, string clientId, Uri redirectUri) =>
            new Uri(redirectUri, "?response_type=code&client_id=" + Uri.EscapeDataString(clientId));

        /// <summary>
        /// appKey, appSecret and redirectUri are ignored and no request is sent. The SDK posts them
        /// with the code to Dropbox's token endpoint, which refuses a wrong or already used code.
        /// </summary>
        public static async Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string appSecret, string redirectUri)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("No authorization code.", nameof(code));
            var response = new OAuth2Response { AccessToken = Guid.NewGuid().ToString("N") };
            Directory.CreateDirectory(DropboxClient.Root);
            File.AppendAllLines(DropboxClient.Root + ".tokens", new[] { response.AccessToken });
            return response;
        }
    }

    public class DropboxClientConfig
    {
        public DropboxClientConfig(string appName)
        {
        }

        // No network is used: these change nothing.
        public HttpClient HttpClient { get; set; }
        public string UserAgent { get; set; }
        public int MaxRetriesOnError { get; set; }
    }

    public class DropboxClient
    {
        /// <summary>
        /// The token is checked when the client is built, so an unknown token throws
        /// UnauthorizedAccessException here. The SDK's constructor makes no such check, and a bad
        /// token fails only at the first call, with an AuthException.
        /// </summary>
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            string tokens = Root + ".tokens";
            if (string.IsNullOrEmpty(oauth2AccessToken) || !File.Exists(tokens) || !File.ReadAllLines(tokens).Contains(oauth2AccessToken))
                throw new UnauthorizedAccessException("Dropbox stand-in: the access token was not issued by this account.");
            Directory.CreateDirectory(Root);
            Files = new FilesUserRoutes();
            Users = new UsersUserRoutes();
        }

        internal static string Root => Environment.GetEnvironmentVariable("DROPBOX_STANDIN_ROOT") is string root && root.Length > 0
            ? Path.GetFullPath(root)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DropboxStandIn");

        public FilesUserRoutes Files { get; }
        public UsersUserRoutes Users { get; }
    }

    public class ApiException<TError> : Exception
    {
        public ApiException(TError errorResponse, string message) : base(message) => ErrorResponse = errorResponse;
        public TError ErrorResponse { get; }
    }

    /// <summary>Never thrown here: the stand-in has no rate limit.</summary>
    public class RateLimitException : Exception
    {
        public int RetryAfter { get; set; }
    }

    public class DownloadResponse<TResponse>
    {
        private readonly string path;
        internal DownloadResponse(TResponse response, string path)
        {
            Response = response;
            this.path = path;
        }

        public TResponse Response { get; }
        public async Task<Stream> GetContentAsStreamAsync() => File.OpenRead(path);
    }
}

namespace Dropbox.Api.Users
{
    public class Name
    {
        public string DisplayName { get; set; }
    }

    public class FullAccount
    {
        public Name Name { get; set; }
    }

    public class UsersUserRoutes
    {
        /// <summary>The account's name is its folder's name.</summary>
        public async Task<FullAccount> GetCurrentAccountAsync() =>
            new FullAccount { Name = new Name { DisplayName = Path.GetFileName(DropboxClient.Root) } };
    }
}

namespace Dropbox.Api.Files
{
    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class Metadata
    {
        public string Name { get; set; }
        public bool IsFile => this is FileMetadata;
        public bool IsFolder => !IsFile;
        /// <summary>
        /// Always false in this stub, since a listing never includes deleted entries; in the SDK it
        /// is true for DeletedMetadata.
        /// </summary>
        public bool IsDeleted => false;
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        public DateTime ServerModified { get; set; }
        public ulong Size { get; set; }
    }

    public class ListFolderResult
    {
        public Metadata[] Entries { get; set; }
        public bool HasMore { get; set; }
        public string Cursor { get; set; }
    }

    public class UploadSessionStartResult
    {
        public string SessionId { get; set; }
    }

    public class UploadSessionCursor
    {
        public UploadSessionCursor(string sessionId, ulong offset)
        {
            SessionId = sessionId;
            Offset = offset;
        }

        public string SessionId { get; }
        public ulong Offset { get; }
    }

    public class CommitInfo
    {
        /// <summary>
        /// The write mode is dropped, and a commit here always replaces the file at the path. The
        /// SDK keeps the mode, and with add an existing file makes the commit fail unless
        /// autorename is set.
        /// </summary>
        public CommitInfo(string path, WriteMode mode) => Path = path;
        public string Path { get; }
    }

    public class LookupError
    {
        public bool IsNotFound { get; set; }
    }

    public class GetMetadataError
    {
        public bool IsPath => AsPath != null;
        public Path AsPath { get; set; }

        public class Path
        {
            public LookupError Value { get; set; }
        }
    }

    public class UploadSessionLookupError
    {
        public bool IsIncorrectOffset => AsIncorrectOffset != null;
        public IncorrectOffset AsIncorrectOffset { get; set; }

        public class IncorrectOffset
        {
            public UploadSessionOffsetError Value { get; set; }
        }
    }

    public class UploadSessionOffsetError
    {
        public ulong CorrectOffset { get; set; }
    }

    public class FilesUserRoutes
    {
        /// <summary>Entries per page of a folder listing.</summary>
        private const int PageSize = 500;

        private static string Local(string path) => System.IO.Path.Combine(DropboxClient.Root, path.TrimStart('/'));

        private static string Session(string sessionId) => System.IO.Path.Combine(DropboxClient.Root + ".sessions", sessionId);

        /// <summary>The entry at path, or a not-found error when there is none.</summary>
        private static Metadata Entry(string path)
        {
            string local = Local(path);
            if (Directory.Exists(local))
                return new Metadata { Name = System.IO.Path.GetFileName(local.TrimEnd('/')) };
            var file = new FileInfo(local);
            if (!file.Exists)
                throw new ApiException<GetMetadataError>(new GetMetadataError { AsPath = new GetMetadataError.Path { Value = new LookupError { IsNotFound = true } } },
                    "path/not_found/: " + path);
            return new FileMetadata { Name = file.Name, ServerModified = file.LastWriteTimeUtc, Size = (ulong)file.Length };
        }

        /// <summary>
        /// autorename is ignored, and an existing folder throws IOException rather than the SDK's
        /// ApiException&lt;CreateFolderError&gt;.
        /// </summary>
        public async Task CreateFolderV2Async(string path, bool autorename)
        {
            if (Directory.Exists(Local(path)))
                throw new IOException("Dropbox stand-in: path/conflict/folder: " + path);
            Directory.CreateDirectory(Local(path));
        }

        public async Task<Metadata> GetMetadataAsync(string path) => Entry(path);

        /// <summary>
        /// mode, autorename, clientModified and the other options are ignored, and the upload
        /// always replaces any file at the path.
        /// </summary>
        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode, bool autorename, DateTime? clientModified, bool mute,
            object propertyGroups, bool strictConflict, string contentHash, Stream body)
        {
            string session = (await UploadSessionStartAsync(true, null, null, body)).SessionId;
            return Commit(session, path);
        }

        public async Task<UploadSessionStartResult> UploadSessionStartAsync(bool close, object sessionType, string contentHash, Stream body)
        {
            var result = new UploadSessionStartResult { SessionId = Guid.NewGuid().ToString("N") };
            Directory.CreateDirectory(DropboxClient.Root + ".sessions");
            using (var file = File.Create(Session(result.SessionId)))
                body.CopyTo(file);
            return result;
        }

        /// <summary>Appends body where the session's upload stands; a cursor at another offset is refused.</summary>
        public async Task UploadSessionAppendV2Async(UploadSessionCursor cursor, bool close, string contentHash, Stream body)
        {
            var file = new FileInfo(Session(cursor.SessionId));
            if (!file.Exists)
                throw new IOException("Dropbox stand-in: upload_session/not_found: " + cursor.SessionId);
            if ((ulong)file.Length != cursor.Offset)
                throw new ApiException<UploadSessionLookupError>(new UploadSessionLookupError
                {
                    AsIncorrectOffset = new UploadSessionLookupError.IncorrectOffset { Value = new UploadSessionOffsetError { CorrectOffset = (ulong)file.Length } },
                }, "incorrect_offset/");
            using (var stream = file.Open(FileMode.Append))
                body.CopyTo(stream);
        }

        public async Task<FileMetadata> UploadSessionFinishAsync(UploadSessionCursor cursor, CommitInfo commit, string contentHash, Stream body)
        {
            await UploadSessionAppendV2Async(cursor, true, contentHash, body);
            return Commit(cursor.SessionId, commit.Path);
        }

        /// <summary>Moves the session's upload to path, in place of any file there, making the folders above it.</summary>
        private static FileMetadata Commit(string sessionId, string path)
        {
            string local = Local(path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            File.Delete(local);
            File.Move(Session(sessionId), local);
            return (FileMetadata)Entry(path);
        }

        public async Task DeleteV2Async(string path)
        {
            var entry = Entry(path);
            if (entry.IsFile)
                File.Delete(Local(path));
            else
                Directory.Delete(Local(path), true);
        }

        public async Task<DownloadResponse<FileMetadata>> DownloadAsync(string path) =>
            Entry(path) is FileMetadata file ? new DownloadResponse<FileMetadata>(file, Local(path)) : throw new IOException("Dropbox stand-in: path/not_file: " + path);

        /// <summary>First page of the folder's entries, folders then files, each by name; "" is the root.</summary>
        public async Task<ListFolderResult> ListFolderAsync(string path)
        {
            if (Entry(path.Length == 0 ? "/" : path).IsFile)
                throw new IOException("Dropbox stand-in: path/not_folder: " + path);
            return Page(path, 0);
        }

        /// <summary>The cursor is the next page's offset and the folder's path.</summary>
        public async Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            int colon = cursor.IndexOf(':');
            return Page(cursor.Substring(colon + 1), int.Parse(cursor.Substring(0, colon)));
        }

        private static ListFolderResult Page(string path, int offset)
        {
            var dir = new DirectoryInfo(Local(path));
            var entries = dir.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal).Select(d => path + "/" + d.Name)
                .Concat(dir.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => path + "/" + f.Name))
                .ToList();
            return new ListFolderResult
            {
                Entries = entries.Skip(offset).Take(PageSize).Select(Entry).ToArray(),
                HasMore = entries.Count > offset + PageSize,
                Cursor = (offset + PageSize) + ":" + path,
            };
        }
    }
}
