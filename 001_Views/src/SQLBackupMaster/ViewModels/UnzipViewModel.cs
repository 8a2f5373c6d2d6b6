/*
 * View model for a window that unpacks an archive into a folder. The constructor restores the last
 * paths and the path histories from UserSettingsRegistry. ExtractAsync resets progress, marks the
 * model busy and runs Extract on a background task. Extract uses the 7z component when the input
 * extension matches the 7z constant, and the zip archive class otherwise. Progress handlers run on
 * the worker thread, update the counters and stop the library once Cancel has set
 * CancellationRequested. Password prompts and the success notice go through the messenger on the
 * UI dispatcher, and Save appends the current paths to the histories and persists them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalaSoft.MvvmLight.Messaging;
using nsoftware.IPWorksZip;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using GalaSoft.MvvmLight.Views;
using System.IO;
using Rebex.IO.Compression;

namespace SQLBackupMaster.ViewModels
{
	public class UnzipViewModel : ViewModelBase
	{
		#region Constructors

		public UnzipViewModel()
		{
			this._inputPath = UserSettingsRegistry.UnzipViewLastInputPath;
			this._outputPath = UserSettingsRegistry.UnzipViewLastOutputPath;
			this._archivePassword = string.Empty;
			// If reading a history throws, any collection not yet assigned keeps its empty field
			// initializer.
			LanguageUtils.IgnoreErrors(() =>
			{
				this.PathHistoryInput = new ObservableCollection<string>(UserSettingsRegistry.UnzipInputHistory);
				this.PathHistoryOuput = new ObservableCollection<string>(UserSettingsRegistry.UnzipOutputHistory);
			});
		}

		#endregion Constructors

		#region Public Instance Properties

        public ObservableCollection<string> PathHistoryInput { get { return this._historyInput; } set { this._historyInput = value; } }

        public ObservableCollection<string> PathHistoryOuput { get { return this._historyOutput; } set { this._historyOutput = value; } }

        public string InputPath
		{
			get { return this._inputPath; }
			set
			{
				// The guard matters because ProgressReset also clears the password and the counts,
				// so only a real change discards the previous run's state.
				if (this._inputPath == value) return;
				this._inputPath = value;
				this.RaisePropertyChanged(() => this.InputPath);
				this.RaisePropertyChanged(() => this.EnableBeginButton);
				this.ProgressReset();
			}
		}

		public string OutputPath
		{
			get { return this._outputPath; }
			set
			{
				if (this._outputPath == value) return;
				this._outputPath = value;
				this.RaisePropertyChanged(() => this.OutputPath);
				this.RaisePropertyChanged(() => this.EnableBeginButton);
				this.ProgressReset();
			}
		}

		public double ProgressValue
		{
			get { return this._progressValue; }
			set
			{
				this._progressValue = value;
				this.RaisePropertyChanged(() => this.ProgressValue);
			}
		}

		public bool IsWorking
		{
			get { return this._isWorking; }
			set
			{
				this._isWorking = value;
				this.RaisePropertyChanged(() => this.IsWorking);
				// Both derived properties depend on IsWorking, so their bindings must be refreshed
				// here.
				this.RaisePropertyChanged(() => this.EnableBeginButton);
				this.RaisePropertyChanged(() => this.CancelButtonText);
			}
		}

		/// <summary>
		/// Begin is enabled only when idle and both paths are non-null and non-empty; a path of
		/// spaces still counts as set.
		/// </summary>
		public bool EnableBeginButton { get { return !this.IsWorking && !string.IsNullOrEmpty(this.OutputPath) && !string.IsNullOrEmpty(this.InputPath); } }

		public bool CancellationRequested
		{
			get { return this._cancellationRequested; }
			set
			{
				this._cancellationRequested = value;
				this.RaisePropertyChanged(() => this.CancellationRequested);
			}
		}

		public string ArchivePassword
		{
			get { return this._archivePassword; }
			set
			{
				this._archivePassword = value;
				this.RaisePropertyChanged(() => this.ArchivePassword);
			}
		}

		public int EntriesExtracted
		{
			get { return this._entriesExtracted; }
			set
			{
				this._entriesExtracted = value;
				this.RaisePropertyChanged(() => this.EntriesExtracted);
			}
		}

		public int EntriesTotal
		{
			get { return this._entriesTotal; }
			set
			{
				this._entriesTotal = value;
				this.RaisePropertyChanged(() => this.EntriesTotal);
			}
		}

		public string CancelButtonText { get { return this.IsWorking ? XlfStrings.XAML_WindowUnzip_CancelText : XlfStrings.XAML_WindowUnzip_CloseText; } }

		#endregion Public Instance Properties

		#region Public Instance Methods

		public void ExtractAsync()
		{
			this.ProgressReset();
			// The reset still happens when the input is empty; the output path is not checked
			// here.
			if (string.IsNullOrEmpty(this.InputPath)) return;
			// Clearing the flag before starting keeps a cancel left over from the previous run
			// from aborting this one.
			this.CancellationRequested = false;
			this.IsWorking = true;
			Task.Factory.StartNew(this.Extract);
		}

		public void Cancel() { this.CancellationRequested = true; }

		public void Save() { LanguageUtils.IgnoreErrors(this.saveHistory); }

		#endregion Public Instance Methods

		#region Non-Public Instance Methods

		private void Extract()
		{
			// The finally block clears IsWorking on success, cancel and error alike, which
			// re-enables Begin and restores the Close caption.
			try
			{
				// A failed directory creation is ignored here; extraction then fails and is
				// reported by the catch block.
				if (!Directory.Exists(this.OutputPath)) LanguageUtils.IgnoreErrors(() => Directory.CreateDirectory(this.OutputPath), null);
				if (Path.GetExtension(this.InputPath).Equals(GlobalStrings.ZipExtension_7Z, StringComparison.OrdinalIgnoreCase))
				{
					using (var sevenZip = new Sevenzip
					{
						RuntimeLicense = GlobalStrings.SevenZipRuntimeLicense,
						ArchiveFile = this.InputPath,
					})
					{
						// Code page 65001 is UTF-8, applied to entry names.
						sevenZip.Config("CodePage=65001");
						sevenZip.Config("HeartBeat=1");
						sevenZip.Config("TempPath=" + Path.GetTempPath());
						// Scan reads the archive listing, so the file count and the encryption
						// flag are known before extraction starts.
						sevenZip.Scan();
						this.EntriesTotal = sevenZip.Files.Count;
						if (sevenZip.Config("IsEncrypted").Equals("1", StringComparison.OrdinalIgnoreCase))
						{
							// Dispatcher.Invoke blocks the worker until the message handlers
							// return, so a handler that calls the callback synchronously sets
							// ArchivePassword before the next line reads it.
							Application.Current.Dispatcher?.Invoke(() => Messenger.Default.Send(new NotificationMessageAction<string>(this,
								XlfStrings.XAML_WindowUnzip_PasswordRequired, s => this.ArchivePassword = s)));
							sevenZip.Password = this.ArchivePassword;
						}
						sevenZip.ExtractToPath = this.OutputPath;
						sevenZip.OnProgress += this.SevenZipOnProgress;
						sevenZip.ExtractAll();
					}
				}
				else
				{
					using (var archive = new ZipArchive(this.InputPath, ArchiveOpenMode.Open))
					{
						this.EntriesTotal = archive.GetItems().Count;
						archive.PasswordRequired += this.ArchivePasswordRequired;
						archive.ProgressChanged += this.ArchiveProgressChanged;
						archive.ExtractAll(this.OutputPath);
					}
				}
				// The success notice is skipped when the user cancelled.
				if (!this.CancellationRequested) Application.Current.Dispatcher?.Invoke(() => Messenger.Default.Send(new NotificationMessageAction<string>(this,
					XlfStrings.XAML_WindowUnzip_Success, s => { })));
			}
			catch (Exception ex)
			{
				var message = XlfStrings.XamlUnzip_Error + ex.GetFullMessage();
				// If no dialog service is registered, the null-conditional call drops the error
				// silently.
				Views.ShellApplication.GetApp().GetServices().GetService<SQLBackupMaster.Common.UI.Services.IDialogService>()?.ShowError(message);
			}
			finally { this.IsWorking = false; }
		}

		private void SevenZipOnProgress(object sender, SevenzipProgressEventArgs e)
		{
			// Cancellation is cooperative: it takes effect only the next time the library reports
			// progress.
			if (this.CancellationRequested)
			{
				((Sevenzip)sender).Abort();
				return;
			}
			this.ProgressValue = e.PercentProcessed;
			// Integer arithmetic gives an estimate; for example, 8 entries at 50 percent gives 400
			// / 100 = 4, and 3 entries at 50 percent gives 150 / 100 = 1.
			this.EntriesExtracted = this.EntriesTotal * e.PercentProcessed / 100;
		}

		/// <summary>
		/// The handler runs on every request from the archive, so the user is prompted each time,
		/// with the same blocking dispatcher round trip as the 7z path.
		/// </summary>
		private void ArchivePasswordRequired(object sender, ZipPasswordRequiredEventArgs e)
		{
			Application.Current.Dispatcher?.Invoke(() => Messenger.Default.Send(new NotificationMessageAction<string>(this,
				XlfStrings.XAML_WindowUnzip_PasswordRequired, s => this.ArchivePassword = s)));
			e.Password = this.ArchivePassword;
		}

		private void ArchiveProgressChanged(object sender, ZipProgressChangedEventArgs e)
		{
			// Only entry-content steps move the bar or check for cancellation; other steps return
			// at once.
			if (e.OperationStep != ArchiveOperationStep.EntryContent) return;
			if (this.CancellationRequested)
			{
				((ZipArchive)sender).Cancel();
				return;
			}
			this.ProgressValue = e.ProgressPercentage;
			// Uses the same truncating estimate as the 7z handler.
			this.EntriesExtracted = this.EntriesTotal * e.ProgressPercentage / 100;
		}

		/// <summary>
		/// Runs on each path change and at each extraction start; clearing the password makes the
		/// next archive prompt afresh.
		/// </summary>
		private void ProgressReset()
		{
			this.ProgressValue = 0;
			this.EntriesTotal = 0;
			this.EntriesExtracted = 0;
			this.ArchivePassword = string.Empty;
		}

		private void saveHistory()
        {
			// Each save appends the current paths even if they are already listed; a null path
			// throws here, and Save swallows the exception, leaving later lines unrun.
			this.PathHistoryInput.Add(this.InputPath.Trim());
			UserSettingsRegistry.UnzipInputHistory = this.PathHistoryInput.ToList();
			this.PathHistoryOuput.Add(this.OutputPath.Trim());
			UserSettingsRegistry.UnzipOutputHistory = this.PathHistoryOuput.ToList();
        }

		#endregion Non-Public Instance Methods

		#region Non-Public Instance Fields

		/// <summary>
		/// The worker thread reads this field after the UI-thread callback writes it during a
		/// prompt.
		/// </summary>
		private string _archivePassword;
		private string _inputPath;
		private bool _cancellationRequested;
		private int _entriesExtracted;
		private int _entriesTotal;
		private string _outputPath;
		private bool _isWorking;
		private double _progressValue;
        private ObservableCollection<string> _historyInput = new ObservableCollection<string>();
        private ObservableCollection<string> _historyOutput = new ObservableCollection<string>();

		#endregion Non-Public Instance Fields
	}
}
