// Stand-in for the Google Drive v3 client (Google.Apis.Drive.v3, not the vendor's library): Google Drive
// cannot be had here. A service of Google.Apis (BaseClientService, its upload and download progress types)
// whose requests run against a drive kept in a local folder, named by the environment variable
// GOOGLEDRIVE_STANDIN_ROOT (else <LocalApplicationData>/GoogleDriveStandIn). "root" is that folder; every
// other id is an item's path below it, in URL-safe base64. Only name, type, size and time are kept, and a
// name is one item per folder (creating a file over another replaces it). The credential the service is
// given is not used: sign-in is Google.Apis.Auth's, which reaches no Google server here. Queries (Q) answer
// the terms the Google Drive destination sends: name, mimeType, trashed (= or !=) and 'id' in parents.
// Only the members the Google Drive destination calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Upload;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public const string FolderMimeType = "application/vnd.google-apps.folder";

        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
            About = new AboutResource(this);
        }

        public class Scope
        {
            public const string Drive = "https://www.googleapis.com/auth/drive";
        }

        public FilesResource Files { get; }
        public AboutResource About { get; }

        public override string Name => "drive";
        public override string BaseUri => new Uri(Root + "/").AbsoluteUri;
        public override string BasePath => string.Empty;
        public override string BatchUri => BaseUri;
        public override string BatchPath => string.Empty;
        public override IList<string> Features => new string[0];

        internal static string Root => Environment.GetEnvironmentVariable("GOOGLEDRIVE_STANDIN_ROOT") is string root && root.Length > 0
            ? Path.GetFullPath(root)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoogleDriveStandIn");

        internal static string PathOf(string id)
        {
            Directory.CreateDirectory(Root);
            if (id == "root")
                return Root;
            string relative = Encoding.UTF8.GetString(Convert.FromBase64String(id.Replace('-', '+').Replace('_', '/')));
            return Path.Combine(Root, relative);
        }

        internal static string IdOf(string path) => path.Length == Root.Length
            ? "root"
            : Convert.ToBase64String(Encoding.UTF8.GetBytes(path.Substring(Root.Length + 1))).Replace('+', '-').Replace('/', '_');

        internal static File Item(string path)
        {
            var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists)
                throw new FileNotFoundException("Google Drive stand-in: no such item.", path);
            // Files always come back as application/octet-stream, whatever MIME type they were
            // created with, and Description is never set; Drive keeps both as given.
            return new File
            {
                Id = IdOf(path),
                Name = info.Name,
                MimeType = info is FileInfo ? "application/octet-stream" : FolderMimeType,
                Size = (info as FileInfo)?.Length,
                ModifiedTimeDateTimeOffset = info.LastWriteTimeUtc,
                Parents = new List<string> { IdOf(Path.GetDirectoryName(path)) },
            };
        }
    }

    public class AboutResource
    {
        internal AboutResource(DriveService service)
        {
        }

        public GetRequest Get() => new GetRequest();

        public class GetRequest
        {
            public string Fields { get; set; }

            /// <summary>The account's name is its folder's name.</summary>
            public Data.About Execute() => new Data.About { User = new Data.User { DisplayName = Path.GetFileName(DriveService.Root) } };
        }
    }

    public class FilesResource
    {
        internal FilesResource(DriveService service)
        {
        }

        public ListRequest List() => new ListRequest();
        public GetRequest Get(string fileId) => new GetRequest(fileId);
        public CreateRequest Create(File body) => new CreateRequest(body);
        public CreateMediaUpload Create(File body, Stream stream, string contentType) => new CreateMediaUpload(body, stream);
        public DeleteRequest Delete(string fileId) => new DeleteRequest(fileId);

        /// <summary>The folder a new file goes to: its first parent, else the root.</summary>
        private static string Target(File body)
        {
            string folder = DriveService.PathOf(body.Parents?.FirstOrDefault() ?? "root");
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Google Drive stand-in: no such folder.");
            return Path.Combine(folder, body.Name);
        }

        public class ListRequest
        {
            private static readonly Regex Term = new Regex(
                @"\G\s*(?:'(?<parent>(?:[^']|'')*)'\s+in\s+parents|(?<field>\w+)\s*(?<op>!?=)\s*(?:'(?<value>(?:[^']|'')*)'|(?<value>\w+)))\s*(?:\band\b|$)");

            /// <summary>
            /// Fields is ignored and every property is filled in, where Drive answers with only the
            /// fields asked for.
            /// </summary>
            public string Fields { get; set; }
            public string Q { get; set; }
            public int? PageSize { get; set; }
            public string PageToken { get; set; }

            /// <summary>One page of the items that match Q, by path; the page token is the next page's offset.</summary>
            public Data.FileList Execute()
            {
                string parent = null;
                var tests = new List<Func<File, bool>>();
                int at = 0;
                for (Match match = Term.Match(Q ?? string.Empty); at < (Q ?? string.Empty).Length; match = match.NextMatch())
                {
                    if (!match.Success || match.Index != at)
                        throw new NotSupportedException("Google Drive stand-in: query not understood at " + at + ": " + Q);
                    at = match.Index + match.Length;
                    if (match.Groups["parent"].Success)
                    {
                        parent = match.Groups["parent"].Value.Replace("''", "'");
                        continue;
                    }
                    string field = match.Groups["field"].Value, value = match.Groups["value"].Value.Replace("''", "'");
                    bool equal = match.Groups["op"].Value == "=";
                    Func<File, string> read = field switch
                    {
                        "name" => f => f.Name,
                        "mimeType" => f => f.MimeType,
                        "trashed" => f => "false",
                        _ => throw new NotSupportedException("Google Drive stand-in: no query field " + field),
                    };
                    tests.Add(f => (read(f) == value) == equal);
                }

                string folder = DriveService.PathOf(parent ?? "root");
                var items = !Directory.Exists(folder) ? new string[0]
                    : Directory.GetFileSystemEntries(folder, "*", parent == null ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                // Items whose names end in .part are left out of every listing, because this
                // stub's uploads write their temporary files with that ending; Drive would list
                // them.
                var found = items.Where(path => !path.EndsWith(".part")).OrderBy(path => path, StringComparer.Ordinal)
                    .Select(DriveService.Item).Where(f => tests.All(test => test(f))).ToList();
                int offset = string.IsNullOrEmpty(PageToken) ? 0 : int.Parse(PageToken), size = PageSize ?? 100;
                return new Data.FileList
                {
                    Files = found.Skip(offset).Take(size).ToList(),
                    NextPageToken = found.Count > offset + size ? (offset + size).ToString() : null,
                };
            }
        }

        public class GetRequest
        {
            private readonly string fileId;
            internal GetRequest(string fileId) => this.fileId = fileId;

            public MediaDownloader MediaDownloader { get; } = new MediaDownloader();

            public IDownloadProgress Download(Stream stream)
            {
                // A missing item throws here, outside Copy's catch, whereas the library's Download
                // reports such an error as a Failed progress.
                using (var file = System.IO.File.OpenRead(DriveService.PathOf(fileId)))
                    return MediaDownloader.Copy(file, stream);
            }
        }

        public class CreateRequest
        {
            private readonly File body;
            internal CreateRequest(File body) => this.body = body;

            public string Fields { get; set; }

            /// <summary>A folder, or an empty file.</summary>
            public File Execute()
            {
                string path = Target(body);
                if (body.MimeType == DriveService.FolderMimeType)
                    Directory.CreateDirectory(path);
                else
                    System.IO.File.WriteAllBytes(path, new byte[0]);
                return DriveService.Item(path);
            }
        }

        public class CreateMediaUpload
        {
            private readonly File body;
            private readonly Stream stream;

            internal CreateMediaUpload(File body, Stream stream)
            {
                this.body = body;
                this.stream = stream;
            }

            /// <summary>
            /// Any size is accepted here, and a size below 1 gives a one-byte buffer, while the
            /// library refuses chunk sizes under its 256 KB minimum.
            /// </summary>
            public int ChunkSize { get; set; } = 10 * 1024 * 1024;
            public string Fields { get; set; }
            public File ResponseBody { get; private set; }

            public event Action<IUploadProgress> ProgressChanged;

            /// <summary>Writes the stream a chunk at a time, with progress after each; a failure comes back in the progress.</summary>
            public IUploadProgress Upload()
            {
                string path = null, part = null;
                long sent = 0;
                try
                {
                    path = Target(body);
                    part = path + "." + Guid.NewGuid().ToString("N") + ".part";
                    var buffer = new byte[Math.Max(ChunkSize, 1)];
                    using (var file = System.IO.File.Create(part))
                    {
                        for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                        {
                            file.Write(buffer, 0, read);
                            sent += read;
                            ProgressChanged?.Invoke(new Progress { Status = UploadStatus.Uploading, BytesSent = sent });
                        }
                    }
                    System.IO.File.Delete(path);
                    System.IO.File.Move(part, path);
                    ResponseBody = DriveService.Item(path);
                    var done = new Progress { Status = UploadStatus.Completed, BytesSent = sent };
                    ProgressChanged?.Invoke(done);
                    return done;
                }
                catch (Exception ex)
                {
                    // The failure is returned without raising ProgressChanged, whereas the library
                    // also reports the Failed progress to its handlers.
                    return new Progress { Status = UploadStatus.Failed, BytesSent = sent, Exception = ex };
                }
                finally
                {
                    if (part != null)
                        System.IO.File.Delete(part);
                }
            }

            private class Progress : IUploadProgress
            {
                public UploadStatus Status { get; set; }
                public long BytesSent { get; set; }
                public Exception Exception { get; set; }
            }
        }

        public class DeleteRequest
        {
            private readonly string fileId;
            internal DeleteRequest(string fileId) => this.fileId = fileId;

            /// <summary>
            /// An unknown id throws FileNotFoundException, and an id that is not URL-safe base64
            /// throws FormatException from PathOf; the library throws GoogleApiException with a 404
            /// status instead.
            /// </summary>
            public string Execute()
            {
                string path = DriveService.PathOf(fileId);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                else
                    throw new FileNotFoundException("Google Drive stand-in: no such item.", path);
                return string.Empty;
            }
        }
    }

    /// <summary>Copies a file's content a chunk at a time, with progress after each.</summary>
    public class MediaDownloader
    {
        public int ChunkSize { get; set; } = 10 * 1024 * 1024;

        public event Action<IDownloadProgress> ProgressChanged;

        internal IDownloadProgress Copy(Stream source, Stream target)
        {
            var progress = new Progress { Status = DownloadStatus.Downloading };
            try
            {
                var buffer = new byte[Math.Max(ChunkSize, 1)];
                for (int read; (read = source.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    target.Write(buffer, 0, read);
                    progress.BytesDownloaded += read;
                    ProgressChanged?.Invoke(progress);
                }
                progress.Status = DownloadStatus.Completed;
            }
            catch (Exception ex)
            {
                progress.Status = DownloadStatus.Failed;
                progress.Exception = ex;
            }
            ProgressChanged?.Invoke(progress);
            return progress;
        }

        private class Progress : IDownloadProgress
        {
            public DownloadStatus Status { get; set; }
            public long BytesDownloaded { get; set; }
            public Exception Exception { get; set; }
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? ModifiedTimeDateTimeOffset { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
        public string NextPageToken { get; set; }
    }

    public class User
    {
        public string DisplayName { get; set; }
    }

    public class About
    {
        public User User { get; set; }
    }
}
