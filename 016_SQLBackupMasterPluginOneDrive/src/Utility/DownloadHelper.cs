using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SQLBackupMaster.Plugin.OneDrive.Utility
{
    public class DownloadHelper
    {
        public DownloadHelper()
        {
        }

        /// <summary>
        /// Downloads a file via the OneDrive API.
        /// </summary>
        /// <param name="accessToken">OAuth bearer token for authenticating the request</param>
        /// <param name="fileDestPath">Output path where the file will be written</param>
        /// <param name="url">URL of file to download</param>
        /// <param name="progress">Progress reporter for determining completion percentage</param>
        /// <param name="timeout">Maximum amount of time to wait for a response</param>
        /// <param name="token">Cancellation token to cancel the operation</param>
        public static void DownloadFileWithProgress(string url, string fileDestPath, IProgress<(long total, long downloaded)> progress, string accessToken, TimeSpan timeout, CancellationToken token)
        {
            // Disposing the client with each call also closes its connections; the timeout covers
            // the whole request.
            using (var httpClient = new HttpClient() { Timeout = timeout })
            {
                // Add the bearer for authenticating the requests.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", accessToken);

                // ResponseHeadersRead instructs SendAsync to return once the headers are read;
                // the default option is to wait until the entire body is read and return then.
                // Thus, by specifying ResponseHeadersRead, we avoid waiting for completion and
                // can begin processing the body right away.
                using (var response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).Result)
                {
                    // Verify that the request succeeded.
                    if (!response.IsSuccessStatusCode)
                    {
                        // Any non-2xx status becomes a generic exception that includes the status
                        // code and the reason phrase.
                        var reason = !string.IsNullOrEmpty(response.ReasonPhrase) ? response.ReasonPhrase : "No reason provided";
                        throw new Exception($"Received failure status code '{response.StatusCode}' with reason '{reason}'.");
                    }

                    // Read the total size of the download.
                    var total = response.Content.Headers.ContentLength ?? -1;
                    // Without a Content-Length header, or without a reporter, the download still
                    // runs but reports no progress.
                    bool canReportProgress = total != -1 && progress != null;

                    // Open the output and download streams using the 'using' keyword to ensure they are closed when we finish.
                    using (var fileStream = new FileStream(fileDestPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using (var clientStream = response.Content.ReadAsStreamAsync().Result)
                        {
                            long downloaded = 0;   // How many bytes we have downloaded thus far.
                            byte[] buffer = new byte[0x40000];  // Create a buffer for copying the data to the file.

                            do
                            {
                                token.ThrowIfCancellationRequested();

                                // 1. Read a buffer from the _client stream, which is connected to the HTTP response.
                                int read = clientStream.Read(buffer, 0, buffer.Length);
                                // A read of zero bytes is the only way the loop ends normally, and
                                // it means the body is complete.
                                if (read == 0)
                                {
                                    break;
                                }

                                // 2. Write the buffer to the _file stream.
                                fileStream.Write(buffer, 0, read);

                                // 3. Update the progress indicator.
                                downloaded += read;
                                if (canReportProgress)
                                {
                                    progress.Report((total, downloaded));
                                }
                            } while (true);
                        }
                    }
                }
            }
        }
    }
}
