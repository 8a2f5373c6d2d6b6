/*
 * Streams a file from an HTTP URL to disk with a bearer token, reporting progress and honouring
 * cancellation. The response is read in 256 KB chunks and each chunk is written out before the
 * next read. Progress reports go out only when the server sends a content length.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Net.Http.Headers;

namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination.Utility
{
    public class DownloadHelper
    {
        public DownloadHelper()
        {
        }

        public static void DownloadFileWithProgress(string url, string fileDestPath, IProgress<(long contentSizeBytes, long bytesReceived)> progress, string accessToken, TimeSpan timeout, CancellationToken token)
        {
            using (var httpClient = new HttpClient { Timeout = timeout })
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // rather than buffered in memory; .Result blocks the calling thread.
                var httpResponce = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).Result;

                if (!httpResponce.IsSuccessStatusCode)
                {
                    var reason = !string.IsNullOrEmpty(httpResponce.ReasonPhrase) ? httpResponce.ReasonPhrase : "Unknown error";
                    throw new Exception(string.Format("Can't download file from Microsoft OneDrive. HTTP Status: ({0}) - {1}.", httpResponce.StatusCode, reason));
                }

                // With no Content-Length header the size becomes -1 and no progress is reported.
                long contentSizeBytes = httpResponce.Content.Headers.ContentLength ?? -1;
                bool shouldReport = contentSizeBytes != -1 && progress != null;

                // FileMode.Create overwrites any existing file at the destination path.
                using (Stream fileStream = new FileStream(fileDestPath, FileMode.Create, FileAccess.Write, FileShare.None), contentStream = httpResponce.Content.ReadAsStreamAsync().Result)
                {
                    var totalBytesRead = 0L;
                    var buffer = new byte[262144]; // Download in 256Kb parts
                    var isMoreToRead = true;

                    do
                    {
                        // Cancellation is checked before each chunk, so a cancel takes effect
                        // within one read of up to 256 KB.
                        token.ThrowIfCancellationRequested();

                        // Read may return fewer bytes than the buffer holds; only a return of 0
                        // marks the end of the stream.
                        var bytesRead = contentStream.Read(buffer, 0, buffer.Length);

                        if (bytesRead == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            fileStream.Write(buffer, 0, bytesRead);

                            totalBytesRead += bytesRead;

                            // For a 614400-byte file read in full chunks, the reports carry
                            // 262144, 524288 and then 614400 bytes received.
                            if (shouldReport)
                                progress.Report((contentSizeBytes, totalBytesRead));
                        }
                    }
                    while (isMoreToRead);
                }
            }
        }
    }
}
