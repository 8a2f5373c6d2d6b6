/*
 * Uploads a file to a resumable session in chunks of at most 2 MiB. CreateUploadSession obtains a
 * session id. WriteToSession sends one Content-Range chunk per call and advances the shared
 * FileStream. DeleteUploadSession closes the session after the last chunk. Every request is a POST
 * that carries the intended verb in X-HTTP-Method, and each one checks that the response echoes
 * that verb. A fresh bearer header is built before each request, so an access token that expires
 * mid-upload is refreshed.
 */
using SQLBackupMaster.Plugin.OneDrive.Utility;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SQLBackupMaster.Plugin.OneDrive.Utility
{
    public static class ChunkedUpload
    {
        public static void UploadChunked(string url, string file, IProgress<(long Length, long Position)> progress, CancellationToken cancellationToken, string destUniqueID, TimeSpan timeout)
        {
            string session = CreateUploadSession(GetAuthorizationHeader(destUniqueID), url, timeout);

            long length = new FileInfo(file).Length;
            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                progress.Report((Length: length, Position: 0));
                // The stream position is the loop state, and each WriteToSession call advances it
                // by exactly one chunk. An empty file skips the loop, so a session is created and
                // deleted with no data sent.
                while (source.Position < source.Length)
                {
                    WriteToSession(GetAuthorizationHeader(destUniqueID), url, session, source, cancellationToken, timeout);
                    // Invoke a call-back.
                    progress.Report((Length: length, Position: source.Position));
                }
            }
            // Reached only when every chunk has succeeded. A cancellation or a failed request
            // throws out of the method before the session is deleted.
            DeleteUploadSession(GetAuthorizationHeader(destUniqueID), url, session, timeout);
        }

        private static string GetAuthorizationHeader(string destUniqueID)
        {
            return $"Bearer {AuthHelper.GetAccessToken(destUniqueID)}";
        }

        private static void SetStandardHeaders(WebRequest request)
        {
            ((HttpWebRequest)request).UserAgent = "ISV|TordaFen Lab|SBM/11.0";  // This is necessary for Live Connect
            // Sets the method to POST for every request; the real verb travels in the X-HTTP-Method
            // header.
            request.Method = "POST";
            // Create and delete send no body. WriteToSession replaces this length after calling
            // here, so that order must be kept.
            request.ContentLength = 0;
        }

        private static void DeleteUploadSession(string auth, string url, string session, TimeSpan timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("Authorization", auth);
            request.Headers.Add("X-HTTP-Method", "DELETE");
            request.Headers.Add("X-Session-Id", session);
            request.Timeout = (int)timeout.TotalMilliseconds;
            SetStandardHeaders(request);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                string httpMethodHeader = response.Headers["X-HTTP-Method"];
                if (httpMethodHeader == null || !httpMethodHeader.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Unexpected response from server when attempting to DELETE.");
                }
            }
        }

        private static string CreateUploadSession(string auth, string url, TimeSpan timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("Authorization", auth);
            request.Headers.Add("X-HTTP-Method", "POST");
            request.Headers.Add("X-Upload-Content-Type", "application/octet-stream");
            request.Timeout = (int)timeout.TotalMilliseconds;
            SetStandardHeaders(request);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                string httpMethodHeader = response.Headers["X-HTTP-Method"];
                if (httpMethodHeader == null || !httpMethodHeader.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Unexpected response from server when attempting to POST.");
                }

                // The session id is what the later PUT and DELETE requests use to address this
                // upload.
                string sessionIdHeader = response.Headers["X-Session-Id"];
                if (sessionIdHeader == null)
                {
                    throw new InvalidOperationException("Missing X-Session-Id header in POST response.");
                }
                return sessionIdHeader;
            }
        }

        private static void WriteToSession(string auth, string url, string session, Stream source, CancellationToken cancellationToken, TimeSpan timeout)
        {
            // 0x200000 is 2,097,152 bytes. For a 5,000,000-byte file the ranges are 0-2097151,
            // 2097152-4194303 and 4194304-4999999, and the last chunk holds 805,696 bytes. The
            // range end is inclusive, hence the minus one.
            long chunkSize = Math.Min(source.Length - source.Position, 0x200000);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("Authorization", auth);
            request.Headers.Add("X-HTTP-Method", "PUT");
            request.Headers.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", source.Position, source.Position + chunkSize - 1, source.Length));
            request.Headers.Add("X-Session-Id", session);
            request.Timeout = (int)timeout.TotalMilliseconds;
            SetStandardHeaders(request);
            request.ContentLength = chunkSize;
            using (Stream output = request.GetRequestStream())
            {
                // Though WebRequest does let us set the ReadWriteTimeout property, it does not expose a way to set the timeout for the write operation.
                // This would result in calls to write timing out at the default 5 minutes just over halfway through the transfer. To get around this,
                // we manually copy a chunk of the stream. This way, each write completes within 5 minutes (assuming the chunk upload is fast enough).
                byte[] buffer = new byte[81920];
                while (chunkSize > 0)
                {
                    // Cancellation is checked before each 80 KiB copy, so it can take effect
                    // mid-chunk as an OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each read is capped at the bytes left in this chunk, so the body matches the
                    // ContentLength set above.
                    int read = source.Read(buffer, 0, (int)Math.Min((long)buffer.Length, chunkSize));
                    output.Write(buffer, 0, read);
                    chunkSize -= read;
                }
            }
            // GetResponse runs only after the request stream is disposed, so the full chunk body
            // has been written before the reply is awaited.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                string httpMethodHeader = response.Headers["X-HTTP-Method"];
                if (httpMethodHeader == null || !httpMethodHeader.Equals("PUT", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Unexpected response from server when attempting to PUT.");
                }
            }
        }
    }
}
