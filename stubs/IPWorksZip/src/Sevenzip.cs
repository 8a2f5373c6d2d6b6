// Stand-in for nsoftware IPWorks Zip (not the vendor's library). No served .NET package writes 7z, so
// Compress hands on to the 7-Zip program (Debian's 7zip or p7zip-full: 7zz or 7z on the PATH).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace nsoftware.IPWorksZip
{
	public enum SevenzipCompressionMethods { cmLZMA, cmStoreOnly }

	public class IPWorksZipException : Exception
	{
		public IPWorksZipException(int code, string message) : base(message)
		{
			Code = code;
		}

		public int Code { get; }
	}

	public class SevenzipProgressEventArgs : EventArgs
	{
		public SevenzipProgressEventArgs(long bytesProcessed)
		{
			BytesProcessed = bytesProcessed;
		}

		public long BytesProcessed { get; }
	}

	public class SevenZipFile
	{
		public SevenZipFile(string compressedName, string decompressedName)
		{
			CompressedName = compressedName;
			DecompressedName = decompressedName;
		}

		public string CompressedName { get; }

		public string DecompressedName { get; }
	}

	public class Sevenzip : IDisposable
	{
		private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private volatile bool aborted;

		public string RuntimeLicense { get; set; }

		public string Password { get; set; }

		/// <summary>1 (fast) to 4 (maximum); mapped onto 7-Zip's -mx levels.</summary>
		public int CompressionLevel { get; set; } = 2;

		public SevenzipCompressionMethods CompressionMethod { get; set; }

		public List<SevenZipFile> Files { get; } = new List<SevenZipFile>();

		public string ArchiveFile { get; set; }

		public event EventHandler<SevenzipProgressEventArgs> OnProgress;

		/// <summary>Takes "Name=Value" settings and returns the current value of the name.</summary>
		public string Config(string setting)
		{
			var parts = setting.Split(new[] { '=' }, 2);
			if(parts.Length == 2)
				config[parts[0]] = parts[1];
			return config.TryGetValue(parts[0], out var value) ? value : string.Empty;
		}

		public void Abort()
		{
			aborted = true;
		}

		public void Compress()
		{
			long total = 0, processed = 0;
			var args = new StringBuilder("a -t7z -bsp1 -y");
			args.Append(CompressionMethod == SevenzipCompressionMethods.cmStoreOnly ? " -mx0" : " -mx" + Math.Min(9, Math.Max(1, CompressionLevel * 2 + 1)));
			if(!string.IsNullOrEmpty(Password))
				args.Append(" \"-p" + Password.Replace("\"", "\\\"") + "\"");
			args.Append(" -- \"" + Path.GetFullPath(ArchiveFile) + "\"");
			foreach(var file in Files)
			{
				total += new FileInfo(file.DecompressedName).Length;
				args.Append(" \"" + Path.GetFullPath(file.DecompressedName) + "\"");
			}

			using var process = Start(args.ToString());
			// 7-Zip prints its progress as "NN%" tokens
			var reader = new Thread(() =>
			{
				var digits = new StringBuilder();
				int c;
				while((c = process.StandardOutput.Read()) >= 0)
				{
					if(char.IsDigit((char) c))
						digits.Append((char) c);
					else
					{
						if(c == '%' && digits.Length > 0 && digits.Length < 4)
							Interlocked.Exchange(ref processed, total * int.Parse(digits.ToString()) / 100);
						digits.Clear();
					}
				}
			}) { IsBackground = true };
			reader.Start();
			var error = process.StandardError.ReadToEndAsync();

			while(!process.WaitForExit(250))
			{
				OnProgress?.Invoke(this, new SevenzipProgressEventArgs(Interlocked.Read(ref processed)));
				if(aborted)
				{
					process.Kill();
					throw new IPWorksZipException(1, "Aborted.");
				}
			}

			reader.Join();
			if(process.ExitCode != 0)
				throw new IPWorksZipException(process.ExitCode, "7-Zip failed: " + error.Result.Trim());
			OnProgress?.Invoke(this, new SevenzipProgressEventArgs(total));
		}

		private static Process Start(string arguments)
		{
			foreach(var program in new[] { "7z", "7zz", "7za" })
			{
				try
				{
					return Process.Start(new ProcessStartInfo(program, arguments)
					{
						UseShellExecute = false,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						CreateNoWindow = true
					});
				}
				catch(Win32Exception)
				{
				}
			}

			throw new IPWorksZipException(2, "The 7-Zip program (7z) was not found: install Debian's 7zip or p7zip-full.");
		}

		public void Dispose()
		{
		}
	}
}
