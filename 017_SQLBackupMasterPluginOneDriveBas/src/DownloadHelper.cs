/*
 * Streams an authenticated HTTP download into a local file in fixed-size chunks. Before each read
 * it checks for cancellation, and after each chunk it reports the total size and the bytes written
 * so far.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.OneDriveBase
{
	public class DownloadHelper
	{
		public static void DownloadFileWithProgress(string url, string fileDestPath, IProgress<(long, long)> progress, string accessToken, CancellationToken token, GlobalSettings globalSettings)
		{
			HttpResponseMessage response;

			using var httpClient = RemoteSessionBase.GetHttpClient(globalSettings);

			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

			// ResponseHeadersRead returns once the headers arrive, so the body is read from the
			// stream piece by piece instead of being buffered whole in memory.
			response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).Result;

			if (!response.IsSuccessStatusCode)
			{
				var message = !string.IsNullOrEmpty(response.ReasonPhrase) ? response.ReasonPhrase : "Unknown error downloading file";
				throw new Exception($"Response status code does not indicate success: {response.StatusCode} ({message}).");
			}

			// Without a Content-Length header the size is -1, and no progress is reported for the
			// whole download.
			var fileSize = response.Content.Headers.ContentLength ?? -1L;
			var reportProgress = fileSize != -1 && progress != null;
			// FileMode.Create overwrites any existing file at the destination path.
			using var destStream = new FileStream(fileDestPath, FileMode.Create, FileAccess.Write, FileShare.None);
			using var responseStream = response.Content.ReadAsStreamAsync().Result;
			long totalRead = 0;
			var buffer = new byte[2 << 17]; // 256kb

			bool moreToRead = true;

			do
			{
				token.ThrowIfCancellationRequested();

				// A zero-byte read marks the end of the stream; any other count is written before
				// the next cancellation check.
				var read = responseStream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    moreToRead = false;
                }
				else
				{
					destStream.Write(buffer, 0, read);
					totalRead += read;

					if (reportProgress && progress != null)
						progress.Report((fileSize, totalRead));
				}

			} while (moreToRead);
		}
	}
}
