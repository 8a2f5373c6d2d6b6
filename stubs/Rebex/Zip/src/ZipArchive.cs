// Stand-in for Rebex ZIP (not the vendor's library): writes a zip archive through SharpZipLib, with
// AES-256 encryption, progress events and cancellation, for the members the project calls.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Rebex.IO
{
	public enum ActionOnExistingFiles { OverwriteAll }
}

namespace Rebex.IO.Compression
{
	public enum ArchiveOpenMode { Create }

	public enum ArchiveSaveAction { Auto }

	public enum ArchiveOperationStep { Data }

	public enum ArchiveProblemType { ErrorWhileStreaming, IncorrectDataCheck }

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
		public ZipProgressChangedEventArgs(ArchiveOperationStep operationStep, long bytesProcessed)
		{
			OperationStep = operationStep;
			BytesProcessed = bytesProcessed;
		}

		public ArchiveOperationStep OperationStep { get; }

		public long BytesProcessed { get; }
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
	}

	public class ZipArchive : IDisposable
	{
		private readonly string path;
		private ZipOutputStream output;
		private volatile bool cancelled;

		public ZipArchive(string path, ArchiveOpenMode mode)
		{
			this.path = path;
			output = new ZipOutputStream(new FileStream(path, FileMode.Create, FileAccess.Write));
		}

		public ZipOptions Options { get; } = new ZipOptions();

		public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

		public string Password { get; set; }

		public int CompressionLevel { get; set; } = 6;

		public event EventHandler<ZipProgressChangedEventArgs> ProgressChanged;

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
