/*
 * Downloads one backup file from a backup destination, unpacks it if it is a .zip or .7z archive,
 * and restores it into a chosen database on a SQL Server instance. A dialog drives it in two
 * steps: PrepareAsync fetches the file and fills RestoreFiles with the physical path each logical
 * file will take, then RecoverDatabase runs the restore from the path stored in
 * _tempBackupFilePath. Both steps run on background tasks that share one BackupJobExecutionContext
 * for cancellation, the command timeout and download progress. Progress, errors and requests to
 * close the dialog or collect a password go to the window through the MVVM Light messenger on the
 * UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonServiceLocator;
using Dialogs;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using log4net;
using nsoftware.IPWorksZip;
using Rebex.IO;
using Rebex.IO.Compression;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core.Restore;
using SQLBackupMaster.Plugin.Manager;
using ExceptionExtensions = SQLBackupMaster.Common.Extensions.ExceptionExtensions;
namespace SQLBackupMaster.ViewModels;

/// <summary>
/// Restore dialog state plus the download, extract and restore workflow for one remote backup file.
/// </summary>
public class RecoverDatabaseViewModel : ViewModelBase
{
	/// <summary>
	/// Destination the remote file is downloaded from; used only by DownloadDatabaseBackupFile.
	/// </summary>
	private readonly BackupDestination _backupDestination;

	private readonly BackupJob _job;

	/// <summary>
	/// Created once per dialog, so its cancellation token source is shared by the download, the
	/// extraction and the restore.
	/// </summary>
	private readonly BackupJobExecutionContext _jobExecutionContext;

	private bool _progressIsInDeterminate;

	private bool _isRecoveryInProgress;

	private bool _isCancelable = true;

	private bool _restoreWithRecovery = true;

	private bool _restoreWithNoRecovery;

	private string _targetDatabase;

	private bool _isDownloadInProgress;

	private RemoteFileViewModel _remoteFileViewModel;

	private RangeObservableCollection<string> _availDatabases;

	private RangeObservableCollection<DatabaseFile> _restoreFiles;

	private string _statusMessage = Resources.STATUS_Prepared;

	/// <summary>
	/// Empty until PrepareAsync sets it; once set, TargetDatabase changes rebuild RestoreFiles from
	/// this file and IsPreparedToRestore depends on it.
	/// </summary>
	private string _tempBackupFilePath = string.Empty;

	public RemoteFileViewModel RemoteFileViewModel
	{
		get{
			return _remoteFileViewModel;
		}
		set{
			_remoteFileViewModel = value;
		}
	}

	public RangeObservableCollection<string> AvailDatabases
	{
		get{
			return _availDatabases;
		}
		set{
			_availDatabases = value;
		}
	}

	public RangeObservableCollection<DatabaseFile> RestoreFiles
	{
		get{
			return _restoreFiles;
		}
		set{
			_restoreFiles = value;
		}
	}

	/// <summary>
	/// Shown when a full backup is prepared but no file mapping was produced;
	/// FileLocationsHintVisibilty covers the same empty case for non-full backups.
	/// </summary>
	public Visibility EmptyHintVisibility
	{
		get
		{
			if (RestoreFiles.Count == 0 && FileLocationsEnabled)
			{
				return Visibility.Visible;
			}
			return Visibility.Collapsed;
		}
	}

	public Visibility FileLocationsHintVisibilty
	{
		get
		{
			if (RestoreFiles.Count == 0 && !FileLocationsEnabled)
			{
				return Visibility.Visible;
			}
			return Visibility.Collapsed;
		}
	}

	/// <summary>
	/// True only while the prepared file exists on disk, so deleting it after a restore or a
	/// failure turns this off again.
	/// </summary>
	public bool IsPreparedToRestore
	{
		get
		{
			if (!string.IsNullOrEmpty(_tempBackupFilePath))
			{
				return File.Exists(_tempBackupFilePath);
			}
			return false;
		}
	}

	public bool IsNotPreparedToRestore => !IsPreparedToRestore;

	public bool IsBusy => IsDownloadInProgress || IsRecoveryInProgress;

	/// <summary>
	/// File relocation applies only to full backups; other backup types keep the target database's
	/// current files.
	/// </summary>
	public bool FileLocationsEnabled
	{
		get
		{
			if (RemoteFileViewModel.BackupType == DatabaseBackupType.Full)
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Rebuilt on every read from the current BackupSource, so settings changed in ChangeSQLServer
	/// apply to the next call without further steps.
	/// </summary>
	private string ConnectionString
	{
		get
		{
			return SQLServerHelper.BuildMasterAdminConnString(RemoteFileViewModel.BackupSource.ServerInstance, RemoteFileViewModel.BackupSource.UseWindowsAuth, RemoteFileViewModel.BackupSource.UserName, RemoteFileViewModel.BackupSource.Password, 15, RemoteFileViewModel.BackupSource.TrustServerCertificate, RemoteFileViewModel.BackupSource.EncryptionConnection);
		}
	}

	public bool RestoreWithRecovery
	{
		get
		{
			return _restoreWithRecovery;
		}
		set
		{
			_restoreWithRecovery = value;
			RaisePropertyChanged(() => RestoreWithRecovery);
		}
	}

	public bool RestoreWithNoRecovery
	{
		get
		{
			return _restoreWithNoRecovery;
		}
		set
		{
			_restoreWithNoRecovery = value;
			RaisePropertyChanged(() => RestoreWithNoRecovery);
		}
	}

	/// <summary>
	/// Setting a different name reloads RestoreFiles because the file mapping depends on which
	/// database already exists on the server.
	/// </summary>
	public string TargetDatabase
	{
		get
		{
			return _targetDatabase;
		}
		set
		{
			if (_targetDatabase != value)
			{
				_targetDatabase = value;
				RaisePropertyChanged(() => TargetDatabase);
				RaisePropertyChanged(() => EnableRecoverButton);
				// Before a backup is prepared there is no file to read, so the list is left as it
				// is.
				if (!string.IsNullOrEmpty(_tempBackupFilePath))
				{
					RestoreFiles.Clear();
					RestoreFiles.AddRange(GetBackupFilesForRestore(_tempBackupFilePath), false);
				}
			}
		}
	}

	/// <summary>
	/// Needs a target name and no running download or restore.
	/// </summary>
	public bool EnableRecoverButton
	{
		get
		{
			if (!string.IsNullOrEmpty(TargetDatabase) && IsRecoveryNotInProgress)
			{
				return !IsDownloadInProgress;
			}
			return false;
		}
	}

	public bool ProgressIsIndeterminate
	{
		get
		{
			return _progressIsInDeterminate;
		}
		set
		{
			_progressIsInDeterminate = value;
			RaisePropertyChanged(() => ProgressIsIndeterminate);
		}
	}

	public string StatusMessage
	{
		get
		{
			return _statusMessage;
		}
		set
		{
			_statusMessage = value;
			RaisePropertyChanged(() => StatusMessage);
		}
	}

	/// <summary>
	/// Also raises the properties that derive from it, so bound controls refresh when the
	/// background task flips it.
	/// </summary>
	public bool IsDownloadInProgress
	{
		get
		{
			return _isDownloadInProgress;
		}
		set
		{
			_isDownloadInProgress = value;
			RaisePropertyChanged(() => IsDownloadInProgress);
			RaisePropertyChanged(() => EnableRecoverButton);
			RaisePropertyChanged(() => IsBusy);
			RaisePropertyChanged(() => FileLocationsHintVisibilty);
		}
	}

	public bool IsRecoveryInProgress
	{
		get
		{
			return _isRecoveryInProgress;
		}
		set
		{
			_isRecoveryInProgress = value;
			RaisePropertyChanged(() => IsRecoveryInProgress);
			RaisePropertyChanged(() => IsRecoveryNotInProgress);
			RaisePropertyChanged(() => EnableRecoverButton);
			RaisePropertyChanged(() => IsBusy);
		}
	}

	public bool IsRecoveryNotInProgress => !IsRecoveryInProgress;

	public bool IsCancelable
	{
		get
		{
			return _isCancelable;
		}
		set
		{
			_isCancelable = value;
			RaisePropertyChanged(() => IsCancelable);
		}
	}

	/// <summary>
	/// The refresh runs with errors ignored so the dialog still opens when the server cannot be
	/// reached.
	/// </summary>
	public RecoverDatabaseViewModel(BackupJob job, BackupDestination dest, RemoteFileViewModel vm)
	{
		_job = job;
		_backupDestination = dest;
		RemoteFileViewModel = vm;
		_jobExecutionContext = new BackupJobExecutionContext(_job, vm.BackupType, AppContext.GetInstance().GetGlobalSettings(), false, null);
		AvailDatabases = new RangeObservableCollection<string>();
		RestoreFiles = new RangeObservableCollection<DatabaseFile>();
		LanguageUtils.IgnoreErrors(delegate
		{
			RefreshTargetDatabases();
		});
		// Set through the field after the refresh, which clears TargetDatabase through the setter,
		// so the remote file's own database name ends up preselected without reloading
		// RestoreFiles.
		_targetDatabase = vm.Database;
	}

	/// <summary>
	/// Lists database names from the server behind a wait cursor, then clears the selection, which
	/// makes the user pick a target again.
	/// </summary>
	public void RefreshTargetDatabases()
	{
		AvailDatabases.Clear();
		using (new WaitCursor())
		{
			AvailDatabases.AddRange(from c in SQLServerHelper.EnumerateDatabases(ConnectionString, true, default(CancellationToken))
				select c.Item1, true);
		}
		TargetDatabase = string.Empty;
	}

	/// <summary>
	/// Cancels the shared token; the download, the extraction progress handlers and the restore
	/// each check it.
	/// </summary>
	public void CancelCurrentBackupJobExecutionContext()
	{
		_jobExecutionContext.CancellationTokenSource.Cancel();
	}

	/// <summary>
	/// After the user confirms the connection dialog, the remote file view is rebound and the
	/// target list reloaded; a connection failure is shown as an error, not thrown.
	/// </summary>
	public void ChangeSQLServer(Window owner)
	{
		bool? flag = new SqlConnectionWindow(RemoteFileViewModel.BackupSource)
		{
			Owner = owner
		}.ShowDialog();
		if (flag == true)
		{
			RemoteFileViewModel.Rebind();
			try
			{
				RefreshTargetDatabases();
			}
			catch (Exception ex)
			{
				ServiceLocator.Current.GetInstance<IDialogService>().ShowError(Resources.STATUS_CannotConnect + ExceptionExtensions.GetFullMessage(ex), null, null, null);
			}
		}
	}

	/// <summary>
	/// Runs the restore on a long-running task; if the shared token is already cancelled, the task
	/// does not start.
	/// </summary>
	public void RecoverDatabase()
	{
		Task.Factory.StartNew((Action)delegate
		{
			try
			{
				ProgressIsIndeterminate = true;
				IsRecoveryInProgress = true;
				// Cancel is turned off for the whole restore and turned back on in finally.
				IsCancelable = false;
				StatusMessage = Resources.STATUS_RecoveringDatabaseInSQLServer;
				// Closing other sessions on the target lets the restore take the database; if this
				// fails, the restore still runs.
				LanguageUtils.IgnoreErrors(delegate
				{
					SQLServerHelper.KillDatabaseConnections(ConnectionString, TargetDatabase);
				});
				// Only RestoreWithRecovery is passed; the timeout converts minutes to seconds, so
				// a setting of 30 gives 1800.
				SQLServerHelper.RestoreDatabase(ConnectionString, TargetDatabase, _tempBackupFilePath, RestoreWithRecovery, RemoteFileViewModel.BackupType, RestoreFiles.ToList(), _jobExecutionContext.GlobalSettings.DbCommandTimeoutMins * 60, _jobExecutionContext.CancellationToken);
				// After a successful restore the temporary backup is removed and the dialog is
				// told to close.
				DeleteBackupFile();
				Application.Current.Dispatcher?.Invoke((Action)delegate
				{
					GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new NotificationMessageAction<string>(this, "CloseDialogNotification", delegate(string _)
					{
					}));
				});
			}
			catch (Exception exception)
			{
				// Failures are shown on the UI thread with the full exception message; the flags
				// are reset in finally either way.
				Application.Current.Dispatcher?.Invoke((Action)delegate
				{
					string message = Resources.STATUS_DatabaseRecoveryFailed + ExceptionExtensions.GetFullMessage(exception);
					ServiceLocator.Current.GetInstance<IDialogService>().ShowError(message, null, null, null);
				});
			}
			finally
			{
				IsRecoveryInProgress = false;
				ProgressIsIndeterminate = false;
				IsCancelable = true;
			}
		}, _jobExecutionContext.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
	}

	/// <summary>
	/// Removes any file from an earlier preparation before a new download, so only one temporary
	/// backup is kept.
	/// </summary>
	public void PrepareAsync()
	{
		DeleteBackupFile();
		RestoreFiles.Clear();
		Task.Factory.StartNew((Action)delegate
		{
			string text = null;
			// TempFolderAlt, when not blank, supplies the folder part of the path used for the
			// restore instead of the local download folder.
			string database = _job.Settings.TempFolderAlt;
			string tempSourceFileInRestore = string.Empty;
			try
			{
				IsDownloadInProgress = true;
				// Subscribed only for this download and removed in finally, so repeated calls do
				// not stack handlers.
				_jobExecutionContext.TransferProgress += OnTransferProgress;
				FileInfo fileInfo = DownloadDatabaseBackupFile();
				string extension = Path.GetExtension(fileInfo.Name);
				// Archives are unpacked and recorded in tempSourceFileInRestore so they are
				// deleted afterwards; any other file is restored as downloaded.
				if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) || extension.Equals(".7z", StringComparison.OrdinalIgnoreCase))
				{
					tempSourceFileInRestore = fileInfo.FullName;
					text = ExtractBackupFile(fileInfo);
					// Combining with a null file name would be meaningless, so a null there stops
					// the preparation with a not-found error.
					_tempBackupFilePath = ((!string.IsNullOrWhiteSpace(database)) ? Path.Combine(database, Path.GetFileName(text) ?? throw new Exception(Resources.STATUS_ExtractedBackupFileNotFound)) : text);
				}
				else
				{
					_tempBackupFilePath = ((!string.IsNullOrWhiteSpace(database)) ? Path.Combine(database, fileInfo.Name) : fileInfo.FullName);
				}
				LanguageUtils.IgnoreErrors(delegate
				{
					SecurityHelper.SetFileReadableByEveryone(_tempBackupFilePath);
				});
				// Checked after download and extraction so a cancel made meanwhile skips building
				// the file list.
				_jobExecutionContext.CancellationToken.ThrowIfCancellationRequested();
				// RestoreFiles is bound to the view, so it is filled and its hint properties
				// raised on the dispatcher thread.
				Application.Current.Dispatcher?.Invoke((Action)delegate
				{
					RestoreFiles.AddRange(GetBackupFilesForRestore(_tempBackupFilePath), false);
					RaisePropertyChanged(() => EmptyHintVisibility);
					RaisePropertyChanged(() => IsPreparedToRestore);
					RaisePropertyChanged(() => IsNotPreparedToRestore);
				});
			}
			catch (Exception exception)
			{
				// Any failure, cancel included, deletes the partly prepared file; a cancel closes
				// the dialog quietly while other errors are shown.
				DeleteBackupFile();
				Application.Current.Dispatcher?.Invoke((Action)delegate
				{
					if (exception is OperationCanceledException)
					{
						GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new NotificationMessageAction<string>(this, "CloseDialogNotification", delegate(string _)
						{
						}));
					}
					else
					{
						string message = Resources.STATUS_DatabaseRecoveryFailed + ExceptionExtensions.GetFullMessage(exception);
						ServiceLocator.Current.GetInstance<IDialogService>().ShowError(message, null, null, null);
					}
				});
			}
			finally
			{
				_jobExecutionContext.TransferProgress -= OnTransferProgress;
				IsDownloadInProgress = false;
				// The downloaded archive is deleted only after extraction, with errors ignored,
				// since the restore uses the extracted file.
				if (!string.IsNullOrEmpty(tempSourceFileInRestore))
				{
					LanguageUtils.IgnoreErrors(() => FileUtils.TryDeleteWithDelayedRepeat(tempSourceFileInRestore, out var _, 8), false);
				}
			}
		}, _jobExecutionContext.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
	}

	/// <summary>
	/// Deletes only an existing file and leaves the path set, so IsPreparedToRestore becomes false.
	/// </summary>
	public void DeleteBackupFile()
	{
		if (!string.IsNullOrEmpty(_tempBackupFilePath) && File.Exists(_tempBackupFilePath))
		{
			File.Delete(_tempBackupFilePath);
		}
	}

	/// <summary>
	/// A total of -1 means the size is unknown, so the bar switches to indeterminate; known sizes
	/// go to the window as progress messages.
	/// </summary>
	private void OnTransferProgress(object sender, BackupJobExecutionContext.TransferProgressEventArgs args)
	{
		if (args.BytesTotal == -1)
		{
			ProgressIsIndeterminate = true;
		}
		else
		{
			Application.Current.Dispatcher?.Invoke((Action)delegate
			{
				GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<BackupJobExecutionContext.TransferProgressEventArgs, RecoverDatabaseWindow>(args);
			});
		}
	}

	/// <summary>
	/// The list is cleared first so First() returns the file from this download, not one left by an
	/// earlier run.
	/// </summary>
	private FileInfo DownloadDatabaseBackupFile()
	{
		_jobExecutionContext.TempBackupFiles.Clear();
		try
		{
			StatusMessage = Resources.STATUS_RecoveringDatabaseBackupFiles;
			List<RemoteFileMetadata> remoteFileMetadatas = new List<RemoteFileMetadata> { RemoteFileViewModel.RemoteFileMetaData };
			DestinationPluginController.Instance.DownloadDestinationFiles(_backupDestination, _jobExecutionContext, remoteFileMetadatas);
			_jobExecutionContext.CancellationToken.ThrowIfCancellationRequested();
			// A finished download that produced no file is reported as a failure rather than
			// returning null.
			if (_jobExecutionContext.TempBackupFiles.Count == 0)
			{
				throw new Exception(Resources.STATUS_FailedToRecoverDatabase + GlobalStrings.ApplicationName + Resources.STATUS_NotFoundEntryInJobHistory);
			}
			return _jobExecutionContext.TempBackupFiles.First();
		}
		finally
		{
			// Resets the indeterminate state that OnTransferProgress may have set, whether the
			// download succeeded or threw.
			if (ProgressIsIndeterminate)
			{
				ProgressIsIndeterminate = false;
			}
		}
	}

	/// <summary>
	/// Maps each logical file in the backup to a physical path for the restore, preferring the
	/// target database's current files and otherwise building new names in the server's master data
	/// folder.
	/// </summary>
	private IEnumerable<DatabaseFile> GetBackupFilesForRestore(string backupFilePath)
	{
		List<DatabaseFile> source = new List<DatabaseFile>();
		List<DatabaseFile> list = SQLServerHelper.GetDatabaseFiles(ConnectionString, TargetDatabase);
		// For non-full backups an existing target keeps its files, so its current list is returned
		// unchanged.
		if (list.Count > 0 && RemoteFileViewModel.BackupType != DatabaseBackupType.Full)
		{
			return list;
		}
		List<DatabaseFile> databaseBackupFiles = SQLServerHelper.GetDatabaseBackupFiles(ConnectionString, backupFilePath);
		// Existing locations are reused only when the target has as many files as the backup and
		// each pairs with one of the same logical name and file extension.
		if (list.Count == databaseBackupFiles.Count)
		{
			foreach (DatabaseFile entity in list)
			{
				string extension = Path.GetExtension(entity.Path);
				if (string.IsNullOrEmpty(extension))
				{
					continue;
				}
				foreach (DatabaseFile item in databaseBackupFiles)
				{
					// A backup entry already paired is skipped, so two target files cannot claim
					// the same entry.
					if (source.Any((DatabaseFile p) => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
					{
						continue;
					}
					bool flag = item.Name.Equals(entity.Name, StringComparison.OrdinalIgnoreCase);
					bool flag2 = extension.Equals(Path.GetExtension(item.Path), StringComparison.OrdinalIgnoreCase);
					if (flag && flag2)
					{
						source.Add(new DatabaseFile(entity.Name, entity.Path, entity.DbFileType));
						break;
					}
				}
			}
		}
		// Any mismatch, including a target that does not exist yet, falls back to new paths; an
		// empty backup list with no target returns an empty result.
		if (source.Count != databaseBackupFiles.Count)
		{
			source.Clear();
			// The folder of master's first file is taken as the server's data folder.
			list = SQLServerHelper.GetDatabaseFiles(ConnectionString, "master");
			if (list.Count == 0 || string.IsNullOrEmpty(list.First().Path))
			{
				throw new Exception(Resources.STATUS_UnableToGetSQLShemaFilesList);
			}
			string directoryName = Path.GetDirectoryName(list.First().Path);
			if (directoryName == null || string.IsNullOrEmpty(directoryName))
			{
				throw new Exception(Resources.STATUS_UnableToGetSQLFolder);
			}
			foreach (DatabaseFile item2 in databaseBackupFiles)
			{
				// For target Sales and master files in D:\Data, a data file with .mdf becomes
				// D:\Data\Sales.mdf and a log file gets Suffix_log before its extension.
				string text = Path.Combine(directoryName, TargetDatabase);
				if (item2.DbFileType == DatabaseFileType.Log)
				{
					text += Resources.Suffix_log;
				}
				string path = text + Path.GetExtension(item2.Path);
				int num = 0;
				// When the name exists on this machine or was already chosen, the counter goes 0,
				// 1, 2 through FormatFilenameDbSuffix until the path is free.
				while (File.Exists(path) || source.Any((DatabaseFile p) => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
				{
					path = string.Format(Resources.FormatFilenameDbSuffix, (object)text, (object)num++, (object)Path.GetExtension(item2.Path));
				}
				source.Add(new DatabaseFile(item2.Name, path, item2.DbFileType));
			}
		}
		return source;
	}

	private string ExtractBackupFile(FileInfo backupFile)
	{
		if (_jobExecutionContext == null)
		{
			throw new InvalidOperationException(Resources.STATUS_JobExecutionContextCannotBeNull);
		}
		StatusMessage = Resources.STATUS_ExtractingBackupFile;
		// The archive type is chosen by extension: .7z goes to the 7-Zip path, anything else to
		// the zip path.
		string text = (Path.GetExtension(backupFile.Name).Equals(".7z", StringComparison.OrdinalIgnoreCase) ? ExtractSevenZipBackupFile(backupFile) : ExtractZipBackupFile(backupFile));
		_jobExecutionContext.CancellationToken.ThrowIfCancellationRequested();
		// Both extractors return a computed path, so existence is checked here before it is used
		// as the backup to restore.
		if (string.IsNullOrEmpty(text) || !File.Exists(text))
		{
			throw new Exception(Resources.STATUS_InvalidExtractedFilePath);
		}
		return text;
	}

	/// <summary>
	/// Writes the first entry of a zip archive next to the archive and returns its path.
	/// </summary>
	private string ExtractZipBackupFile(FileInfo backupFile)
	{
		if (backupFile.Directory == null)
		{
			throw new InvalidOperationException(Resources.STATUS_FilePathIsInvalid);
		}
		using (ZipArchive zipArchive = new ZipArchive(backupFile.FullName, ArchiveOpenMode.Open))
		{
			// The single-core job setting also limits decompression to one compressor.
			if (_job.Settings.ZipCompressionSingleCore)
			{
				zipArchive.Options.CompressorCount = 1;
			}
			// An empty archive stops with a decompress error; only the first entry is used after
			// that.
			ZipItemCollection items = zipArchive.GetItems();
			if (items.Count == 0)
			{
				ThrowCannotDecompressBackupFile();
			}
			ZipItem zipItem = items[0];
			// The entry name is checked so the output cannot resolve outside the archive's folder.
			string text = GetPathInsideFolder(backupFile.Directory.FullName, zipItem.Name);
			if (File.Exists(text))
			{
				File.Delete(text);
			}
			string extension = Path.GetExtension(zipItem.Name);
			// Extraction runs only when the entry's own extension is .zip; otherwise the computed
			// path is returned as it is.
			if (!string.IsNullOrWhiteSpace(extension) && extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// With no automatic retries, a wrong stored password surfaces as a
					// ZipException that the catch below handles.
					zipArchive.Options.MaxPasswordRetryCount = 0;
					zipArchive.PasswordRequired += delegate
					{
						zipArchive.Password = Data.Utility.CryptoHelper.DecryptString(_job.Settings.ZipPassword);
					};
					// During decompression each step either cancels the archive when the shared
					// token is set or forwards byte counts to the window.
					zipArchive.ProgressChanged += delegate(object instance, ZipProgressChangedEventArgs args)
					{
						if (args.OperationStep == ArchiveOperationStep.Decompression)
						{
							if (_jobExecutionContext.CancellationToken.IsCancellationRequested)
							{
								((ZipArchive)instance).Cancel();
							}
							else
							{
								Application.Current.Dispatcher?.Invoke((Action)delegate
								{
									GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<BackupJobExecutionContext.TransferProgressEventArgs, RecoverDatabaseWindow>(new BackupJobExecutionContext.TransferProgressEventArgs(args.BytesTotal, args.BytesProcessed, string.Empty));
								});
							}
						}
					};
					zipItem.ExtractToFile(text, ActionOnExistingFiles.OverwriteAll);
				}
				catch (ZipException ex)
				{
					// A wrong password prompts the user once; an empty answer leaves the entry
					// unextracted, and other zip errors are rethrown.
					if (ex.ProblemType == ArchiveProblemType.WrongPassword)
					{
						string text2 = AskForPassword();
						if (!string.IsNullOrEmpty(text2))
						{
							zipArchive.Password = text2;
							zipItem.ExtractToFile(text, ActionOnExistingFiles.OverwriteAll);
						}
					}
					else
					{
						throw;
					}
				}
			}
			return text;
		}
	}

	/// <summary>
	/// Does the same for .7z archives with the IPWorks Zip Sevenzip component: scan, pick the first
	/// entry, extract beside the archive.
	/// </summary>
	private string ExtractSevenZipBackupFile(FileInfo backupFile)
	{
		if (backupFile.Directory == null)
		{
			throw new InvalidOperationException(Resources.STATUS_FilePathIsInvalid);
		}
		Sevenzip val = new Sevenzip
		{
			RuntimeLicense = GlobalStrings.SevenZipRuntimeLicense
		};
		val.ArchiveFile = backupFile.FullName;
		using (Sevenzip val2 = val)
		{
			val2.Config("CreateIndexFiles=0");
			val2.Config("IndexCreationMode=FAST");
			val2.Config("TempFilesPath=" + Path.GetTempPath());
			// Scan fills Files so the first entry can be chosen before anything is extracted.
			val2.Scan();
			if (val2.Files.Count == 0)
			{
				ThrowCannotDecompressBackupFile();
			}
			SevenZipFile sevenZipFile = val2.Files.First();
			string text = GetPathInsideFolder(backupFile.Directory.FullName, sevenZipFile.CompressedName);
			if (File.Exists(text))
			{
				File.Delete(text);
			}
			// Aborts on cancel, otherwise reports the entry's decompressed size and bytes
			// processed to the window.
			val2.OnProgress += delegate(object sender, SevenzipProgressEventArgs e)
			{
				if (_jobExecutionContext.CancellationToken.IsCancellationRequested)
				{
					((Sevenzip)sender).Abort();
				}
				else
				{
					Application.Current.Dispatcher?.Invoke((Action)delegate
					{
						GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<BackupJobExecutionContext.TransferProgressEventArgs, RecoverDatabaseWindow>(new BackupJobExecutionContext.TransferProgressEventArgs(sevenZipFile.DecompressedSize, e.BytesProcessed, string.Empty));
					});
				}
			};
			string extension = Path.GetExtension(sevenZipFile.CompressedName);
			if (!string.IsNullOrWhiteSpace(extension) && extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					val2.ExtractToPath = backupFile.Directory.FullName;
					// The stored password is decrypted only when the archive's reported
					// compression method is AES256; otherwise no password is sent.
					val2.Password = val2.Config("CompressionMethod").Equals("AES256", StringComparison.OrdinalIgnoreCase) ? Data.Utility.CryptoHelper.DecryptString(_job.Settings.ZipPassword) : string.Empty;
					val2.Extract(sevenZipFile.CompressedName);
				}
				catch (IPWorksZipException ex)
				{
					// Only error code 105 leads to asking the user for a password; every other
					// code is rethrown.
					if (ex.Code != 105)
					{
						throw;
					}
					string text2 = AskForPassword();
					if (!string.IsNullOrEmpty(text2))
					{
						val2.Password = text2;
						val2.Extract(sevenZipFile.CompressedName);
					}
				}
			}
			return text;
		}
	}

	/// <summary>
	/// Resolves an archive entry name inside a folder and throws when the result leaves it; with
	/// folder C:\Temp, entry ..\a.bak resolves to C:\a.bak and is rejected.
	/// </summary>
	private static string GetPathInsideFolder(string folder, string entryName)
	{
		// The trailing separator keeps a sibling such as C:\Temp2 from passing the prefix test for
		// C:\Temp.
		string baseFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
		string fullPath = Path.GetFullPath(Path.Combine(baseFolder, entryName));
		if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(Resources.STATUS_FilePathIsInvalid);
		}
		return fullPath;
	}

	/// <summary>
	/// Shared error for archives with no entries.
	/// </summary>
	private static void ThrowCannotDecompressBackupFile()
	{
		throw new Exception(Resources.STATUS_FailedToRecoverDatabase + GlobalStrings.ApplicationName + Resources.STATUS_TryRemoveTempPathWarning);
	}

	/// <summary>
	/// Asks the window for a password through a messenger request; the result is whatever the
	/// callback set before Invoke returned, else an empty string.
	/// </summary>
	private string AskForPassword()
	{
		string paswordToReturn = string.Empty;
		Application.Current.Dispatcher?.Invoke((Action)delegate
		{
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new NotificationMessageAction<string>(this, "PasswordCollectionRequest", delegate(string password)
			{
				paswordToReturn = password;
			}));
		});
		return paswordToReturn;
	}
}
