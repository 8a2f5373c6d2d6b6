// Stand-in for Rebex ZIP (not the vendor's library): writes a zip archive through SharpZipLib, with
// AES-256 encryption, progress events and cancellation, for the members the project calls; opened
// (ArchiveOpenMode.Open), it lists and extracts the items, asking for the password through
// PasswordRequired when an encrypted item does not open with the one set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace Rebex.IO
{
	public enum ActionOnExistingFiles { OverwriteAll }
}

namespace Rebex.IO.Compression
{
	public enum ArchiveOpenMode { Create, Open }

	public enum ArchiveSaveAction { Auto }

	/// <summary>
	/// Data: a chunk written while compressing; EntryContent: a chunk extracted (the restore view
	/// model names the same step ItemDecompressStep).
	/// </summary>
	public enum ArchiveOperationStep { Data, EntryContent, ItemDecompressStep = EntryContent }

	public enum ArchiveProblemType { None, ErrorWhileStreaming, IncorrectDataCheck, PasswordRequired }

	public enum EncryptionAlgorithm { None, Aes256 }

	public enum ChecksumVerificationMode { None, ExtractAndCheckChecksums }

	public class ZipException : Exception
	{
		public ZipException(string message, ArchiveProblemType problemType) : base(message)
		{
			ProblemType = problemType;
		}

		public ArchiveProblemType ProblemType { get; }
	}

	public class ZipProgressChangedEventArgs : EventArgs
	{
		public ZipProgressChangedEventArgs(ArchiveOperationStep operationStep, long bytesProcessed, long bytesTotal = 0)
		{
			OperationStep = operationStep;
			BytesProcessed = bytesProcessed;
			BytesTotal = bytesTotal;
		}

		public ArchiveOperationStep OperationStep { get; }

		public long BytesProcessed { get; }

		public long BytesTotal { get; }

		public int ProgressPercentage => BytesTotal > 0 ? (int) (BytesProcessed * 100 / BytesTotal) : 0;
	}

	public class ZipPasswordRequiredEventArgs : EventArgs
	{
		public string Password { get; set; }
	}

	/// <summary>An item of an opened archive.</summary>
	public class ZipItem
	{
		private readonly ZipArchive archive;
		internal readonly ZipEntry Entry;

		internal ZipItem(ZipArchive archive, ZipEntry entry)
		{
			this.archive = archive;
			Entry = entry;
		}

		public string Name => Path.GetFileName(Entry.Name.TrimEnd('/'));

		public void ExtractToFile(string targetPath, ActionOnExistingFiles action)
		{
			archive.Extract(new[] { this }, item => targetPath);
		}
	}

	/// <summary>
	/// Compression runs on one thread here: CompressorCount and CompressorChunkSize are kept but not used.
	/// </summary>
	public class ZipOptions
	{
		public int CompressorChunkSize { get; set; }

		public int CompressorCount { get; set; }

		public ChecksumVerificationMode ChecksumVerificationMode { get; set; }

		public bool RaiseEventsFromCurrentThread { get; set; }

		/// <summary>How many more times PasswordRequired is raised after a password that does not open an item.</summary>
		public int MaxPasswordRetryCount { get; set; } = 3;
	}

	public class ZipArchive : IDisposable
	{
		private readonly string path;
		private ZipOutputStream output;
		private ZipFile input;
		private volatile bool cancelled;

		public ZipArchive(string path, ArchiveOpenMode mode)
		{
			this.path = path;
			if(mode == ArchiveOpenMode.Open)
				input = new ZipFile(path);
			else
				output = new ZipOutputStream(new FileStream(path, FileMode.Create, FileAccess.Write));
		}

		public ZipOptions Options { get; } = new ZipOptions();

		public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

		public string Password { get; set; }

		public int CompressionLevel { get; set; } = 6;

		public event EventHandler<ZipProgressChangedEventArgs> ProgressChanged;

		public event EventHandler<ZipPasswordRequiredEventArgs> PasswordRequired;

		/// <summary>The files of the archive (folders left out).</summary>
		public List<ZipItem> GetItems()
		{
			return input.Cast<ZipEntry>().Where(entry => entry.IsFile).Select(entry => new ZipItem(this, entry)).ToList();
		}

		/// <summary>Extracts every file below the folder, keeping the archive's folders; Cancel stops it.</summary>
		public void ExtractAll(string targetFolder)
		{
			Extract(GetItems(), item => Path.Combine(targetFolder, item.Entry.Name.Replace('/', Path.DirectorySeparatorChar)));
		}

		internal void Extract(IList<ZipItem> items, Func<ZipItem, string> target)
		{
			long total = items.Sum(item => item.Entry.Size), processed = 0;
			foreach(var item in items)
			{
				var targetPath = target(item);
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath)));
				using(var source = OpenItem(item.Entry))
				using(var destination = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
				{
					var buffer = new byte[81920];
					int read;
					while((read = source.Read(buffer, 0, buffer.Length)) > 0)
					{
						destination.Write(buffer, 0, read);
						processed += read;
						ProgressChanged?.Invoke(this, new ZipProgressChangedEventArgs(ArchiveOperationStep.EntryContent, processed, total));
						// a cancelled extraction ends quietly, the caller checks its own cancel flag
						if(cancelled)
							return;
					}
				}
			}
		}

		/// <summary>
		/// Opens the item with the archive's password; when it does not open an encrypted item,
		/// PasswordRequired is raised (at most 1 + MaxPasswordRetryCount times) for another, which
		/// the handler sets on the event data or on the archive.
		/// </summary>
		private Stream OpenItem(ZipEntry entry)
		{
			for(var asked = 0; ; asked++)
			{
				input.Password = Password;
				try
				{
					return input.GetInputStream(entry);
				}
				catch(ICSharpCode.SharpZipLib.Zip.ZipException) when(entry.IsCrypted)
				{
					if(asked > Options.MaxPasswordRetryCount || PasswordRequired == null)
						throw new ZipException("The password of '" + entry.Name + "' is missing or wrong.", ArchiveProblemType.PasswordRequired);
				}

				var before = Password;
				var args = new ZipPasswordRequiredEventArgs { Password = before };
				PasswordRequired(this, args);
				if(args.Password != before)
					Password = args.Password;
				if(string.IsNullOrEmpty(Password))
					throw new ZipException("No password was given for '" + entry.Name + "'.", ArchiveProblemType.PasswordRequired);
			}
		}

		public void Cancel()
		{
			cancelled = true;
		}

		public void AddFile(string sourcePath, string archivePath, ActionOnExistingFiles action)
		{
			var encrypt = EncryptionAlgorithm == EncryptionAlgorithm.Aes256 && !string.IsNullOrEmpty(Password);
			output.SetLevel(CompressionLevel);
			output.Password = encrypt ? Password : null;
			var entry = new ZipEntry(ZipEntry.CleanName(archivePath)) { DateTime = File.GetLastWriteTime(sourcePath) };
			if(encrypt)
				entry.AESKeySize = 256;
			output.PutNextEntry(entry);

			using(var source = File.OpenRead(sourcePath))
			{
				var buffer = new byte[81920];
				long processed = 0;
				int read;
				while((read = source.Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, read);
					processed += read;
					ProgressChanged?.Invoke(this, new ZipProgressChangedEventArgs(ArchiveOperationStep.Data, processed));
					if(cancelled)
						throw new OperationCanceledException("The zip operation was cancelled.");
				}
			}

			output.CloseEntry();
		}

		public void Close(ArchiveSaveAction action)
		{
			input?.Close();
			input = null;
			if(output == null)
				return;
			try
			{
				// after a cancel the half-written archive is left for the caller to delete
				if(!cancelled)
					output.Finish();
			}
			finally
			{
				output.Dispose();
				output = null;
			}

			if(!cancelled && Options.ChecksumVerificationMode == ChecksumVerificationMode.ExtractAndCheckChecksums)
			{
				using var check = new ZipFile(path) { Password = Password };
				if(!check.TestArchive(true))
					throw new ZipException("Archive verification failed: '" + path + "'.", ArchiveProblemType.IncorrectDataCheck);
			}
		}

		public void Dispose()
		{
			Close(ArchiveSaveAction.Auto);
		}
	}
}
