// Stand-in for nsoftware IPWorks Zip (not the vendor's library). No served .NET package writes 7z, so
// Compress, Scan and Extract hand on to the 7-Zip program (Debian's 7zip or p7zip-full: 7zz or 7z on
// the PATH). A wrong or missing password on extraction is error 105.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

		public int PercentProcessed { get; set; }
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

		public long DecompressedSize { get; set; }
	}

	public class Sevenzip : IDisposable
	{
		private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private volatile bool aborted;

		/// <summary>
		/// RuntimeLicense is only stored in this stub and no licence is ever checked, unlike
		/// IPWorks, which uses it to license the component at run time.
		/// </summary>
		public string RuntimeLicense { get; set; }

		public string Password { get; set; }

		/// <summary>1 (fast) to 4 (maximum); mapped onto 7-Zip's -mx levels.</summary>
		public int CompressionLevel { get; set; } = 2;

		public SevenzipCompressionMethods CompressionMethod { get; set; }

		public List<SevenZipFile> Files { get; } = new List<SevenZipFile>();

		public string ArchiveFile { get; set; }

		public string ExtractToPath { get; set; }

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
			long total = 0;
			var args = new StringBuilder("a -t7z -bsp1 -y");
			args.Append(CompressionMethod == SevenzipCompressionMethods.cmStoreOnly ? " -mx0" : " -mx" + Math.Min(9, Math.Max(1, CompressionLevel * 2 + 1)));
			if(!string.IsNullOrEmpty(Password))
				args.Append(" \"-p" + Password.Replace("\"", "\\\"") + "\"");
			args.Append(" -- \"" + Path.GetFullPath(ArchiveFile) + "\"");
			// CompressedName is never read, so the names inside the archive come from 7-Zip and
			// the local paths, unlike IPWorks, which stores each file under its CompressedName.
			foreach(var file in Files)
			{
				total += new FileInfo(file.DecompressedName).Length;
				args.Append(" \"" + Path.GetFullPath(file.DecompressedName) + "\"");
			}

			Run(args.ToString(), total);
		}

		/// <summary>
		/// Lists the archive's files into Files; Config("AESEncryption") and Config("IsEncrypted")
		/// then read "1" when one of them is encrypted.
		/// </summary>
		public void Scan()
		{
			Files.Clear();
			var encrypted = false;
			using var process = Start("l -slt -y " + PasswordSwitch() + " -- \"" + Path.GetFullPath(ArchiveFile) + "\"");
			var listing = process.StandardOutput.ReadToEnd().Split('\n');
			var error = process.StandardError.ReadToEnd();
			process.WaitForExit();
			if(process.ExitCode != 0)
				throw new IPWorksZipException(error.Contains("password") ? 105 : process.ExitCode, "7-Zip failed: " + error.Trim());
			SevenZipFile file = null;
			var folders = new HashSet<SevenZipFile>();
			foreach(var line in listing.SkipWhile(line => !line.StartsWith("----------")).Select(line => line.Trim()))
			{
				if(line.StartsWith("Path = "))
					Files.Add(file = new SevenZipFile(line.Substring(7), line.Substring(7)));
				else if(line.StartsWith("Size = ") && file != null)
					file.DecompressedSize = long.Parse(line.Substring(7));
				else if((line == "Folder = +" || line.StartsWith("Attributes = D")) && file != null)
					folders.Add(file);
				else if(line == "Encrypted = +")
					encrypted = true;
			}

			Files.RemoveAll(folders.Contains);

			Config("AESEncryption=" + (encrypted ? "1" : "0"));
			Config("IsEncrypted=" + (encrypted ? "1" : "0"));
		}

		/// <summary>Extracts the named file into ExtractToPath.</summary>
		public void Extract(string compressedName)
		{
			Run("e -bsp1 -y " + PasswordSwitch() + " \"-o" + Path.GetFullPath(ExtractToPath) + "\" -- \"" + Path.GetFullPath(ArchiveFile) + "\" \"" + compressedName + "\"",
				Files.Where(file => file.CompressedName == compressedName).Sum(file => file.DecompressedSize));
		}

		/// <summary>Extracts every file below ExtractToPath, keeping the archive's folders.</summary>
		public void ExtractAll()
		{
			Run("x -bsp1 -y " + PasswordSwitch() + " \"-o" + Path.GetFullPath(ExtractToPath) + "\" -- \"" + Path.GetFullPath(ArchiveFile) + "\"", Files.Sum(file => file.DecompressedSize));
		}

		// an empty -p keeps 7-Zip from asking for a password
		private string PasswordSwitch() => "\"-p" + (Password ?? string.Empty).Replace("\"", "\\\"") + "\"";

		private void Run(string arguments, long total)
		{
			long processed = 0;
			using var process = Start(arguments);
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
				OnProgress?.Invoke(this, Progress(Interlocked.Read(ref processed), total));
				if(aborted)
				{
					process.Kill();
					throw new IPWorksZipException(1, "Aborted.");
				}
			}

			reader.Join();
			if(process.ExitCode != 0)
				throw new IPWorksZipException(error.Result.Contains("Wrong password") ? 105 : process.ExitCode, "7-Zip failed: " + error.Result.Trim());
			OnProgress?.Invoke(this, Progress(total, total));
		}

		private static SevenzipProgressEventArgs Progress(long processed, long total) =>
			new SevenzipProgressEventArgs(processed) { PercentProcessed = total > 0 ? (int) (processed * 100 / total) : 100 };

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
