/*
 * Extracts a ZIP or 7z archive from an input path into an output folder, reporting progress,
 * asking for a password through the messenger and allowing cooperative cancellation.
 * StartExtraction resets the counters and runs UnzipInternal on a task, which picks the Rebex or
 * IPWorks path by file extension. Both library progress handlers read the shared
 * CancellationRequested flag and write ProgressValue and EntriesExtracted. IsWorking stays true
 * from the start until the worker's finally block, and it gates the Begin button and the cancel
 * caption. Path histories are restored in the constructor and written back by
 * SavePathHistorySafely.
 */
using Ookii.Dialogs.Wpf;
using Rebex.IO.Compression;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

public sealed class UnzipViewModel : ViewModelBase
{
    private string _archivePassword;
    /// <summary>
    /// Set by RequestCancel and polled by the progress handlers; StartExtraction clears it before
    /// each run.
    /// </summary>
    private bool _cancellationRequested;
    private int _entriesExtracted;
    private int _entriesTotal;
    private string _inputPath;
    private bool _isWorking;
    private string _outputPath;
    private double _progressValue;

    public UnzipViewModel()
    {
        _inputPath = UserSettingsRegistry.UnzipViewLastInputPath;
        _outputPath = UserSettingsRegistry.UnzipViewLastOutputPath;
        _archivePassword = string.Empty;

        // If reading either history throws, the rest of this block is skipped and the empty
        // collections from the property initializers remain.
        LanguageUtils.IgnoreErrors(() =>
        {
            PathHistoryInput = new ObservableCollection<string>(UserSettingsRegistry.UnzipInputHistory);
            PathHistoryOuput = new ObservableCollection<string>(UserSettingsRegistry.UnzipOutputHistory);
        });
    }

    public ObservableCollection<string> PathHistoryInput { get; set; } = new();

    public ObservableCollection<string> PathHistoryOuput { get; set; } = new();

    public string InputPath
    {
        get => _inputPath;
        set
        {
            if (_inputPath != value)
            {
                _inputPath = value.Trim();
                OnPropertyChanged(nameof(InputPath));
                //Refresh other settings also to update the Begin button
                OnPropertyChanged(nameof(EnableBeginButton));
                // Changing a path discards progress, entry counts and any password entered for the
                // previous archive.
                ResetValues();
            }
        }
    }

    public string OutputPath
    {
        get => _outputPath;
        set
        {
            if (_outputPath != value)
            {
                _outputPath = value.Trim();
                OnPropertyChanged(nameof(OutputPath));
                //Refresh other settings also to update the Begin button
                OnPropertyChanged(nameof(EnableBeginButton));
                ResetValues();
            }
        }
    }

    public double ProgressValue
    {
        get => _progressValue;
        set
        {
            _progressValue = value;
            OnPropertyChanged(nameof(ProgressValue));
        }
    }

    public bool IsWorking
    {
        get => _isWorking;
        set
        {
            _isWorking = value;
            OnPropertyChanged(nameof(IsWorking));
            //Refresh other settings also to update the Begin button
            OnPropertyChanged(nameof(EnableBeginButton));
            OnPropertyChanged(nameof(CancelButtonText));
        }
    }

    /// <summary>
    /// Begin is enabled only when idle and both paths are non-empty; IsWorking and both path
    /// setters raise this property's change notification.
    /// </summary>
    public bool EnableBeginButton => !IsWorking && !string.IsNullOrEmpty(OutputPath)
                                     && !string.IsNullOrEmpty(InputPath);

    public bool CancellationRequested
    {
        get => _cancellationRequested;
        set
        {
            _cancellationRequested = value;
            OnPropertyChanged(nameof(CancellationRequested));
        }
    }

    public string ArchivePassword
    {
        get => _archivePassword;
        set
        {
            _archivePassword = value;
            OnPropertyChanged(nameof(ArchivePassword));
        }
    }

    public int EntriesExtracted
    {
        get => _entriesExtracted;
        set
        {
            _entriesExtracted = value;
            OnPropertyChanged(nameof(EntriesExtracted));
        }
    }

    public int EntriesTotal
    {
        get => _entriesTotal;
        set
        {
            _entriesTotal = value;
            OnPropertyChanged(nameof(EntriesTotal));
        }
    }

    /// <summary>
    /// During extraction the button only sets a flag that the progress handlers check, so stopping
    /// waits for the next progress event.
    /// </summary>
    public string CancelButtonText => !IsWorking ? "Cancel" : "Request Cancel";

    private void ResetValues()
    {
        ProgressValue = 0;
        EntriesTotal = 0;
        EntriesExtracted = 0;
        ArchivePassword = string.Empty;
    }

    public void StartExtraction()
    {
        ResetValues();

        // ResetValues has already run, so an empty input leaves the counters cleared without
        // starting any work.
        if (string.IsNullOrEmpty(InputPath))
        {
            return;
        }

        CancellationRequested = false;
        IsWorking = true;

        // Runs off the UI thread; UnzipInternal is responsible for clearing IsWorking when the run
        // ends or fails.
        Task.Factory.StartNew(UnzipInternal);
    }

    private void DoUnzipZip()
    {
        using ZipArchive archive = new(InputPath, ArchiveOpenMode.Open);

        // The entry total is read before the handlers attach, so reported percentages can be
        // turned into entry counts.
        EntriesTotal = archive.GetItems().Count;

        archive.PasswordRequired += ArchivePasswordRequired;
        archive.ProgressChanged += ArchiveProgressChanged;

        archive.ExtractAll(OutputPath);
    }

    private void DoUnzipSevenZ()
    {
        using nsoftware.IPWorksZip.Sevenzip arch = new()
        {
            RuntimeLicense = GlobalStrings.SevenZipRuntimeLicense,
            ArchiveFile = InputPath
        };

        arch.Config("AllowEmptyFiles=TRUE");
        arch.Config("OverwriteFiles=TRUE");
        arch.Config("TempPath=" + Path.GetTempPath());

        // Scan reads the archive listing, which fills Files and the FoundPassword setting used
        // below.
        arch.Scan();
        EntriesTotal = arch.Files.Count;

        if (arch.Config("FoundPassword").Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            // Invoke blocks this worker until the message is sent on the UI thread. The callback
            // stores its argument in ArchivePassword, so the next line sees a password only if a
            // receiver called it before Send returned.
            Application.Current.Dispatcher?.Invoke(
                () => WeakReferenceMessenger.Default.Send(new NotificationMessageAction("Archive Password", a => ArchivePassword = a)));
            arch.Password = ArchivePassword;
        }

        arch.ExtractToPath = OutputPath;
        arch.OnProgress += SevenzProgress;
        arch.ExtractAll();
    }

    public void RequestCancel()
    {
        CancellationRequested = true;
    }

    public void SavePathHistorySafely()
    {
        LanguageUtils.IgnoreErrors(SaveStateImp);
    }

    private void UnzipInternal()
    {
        try
        {
            //Create folder if it doesn't exist
            if (!Directory.Exists(OutputPath))
            {
                // Errors from creating the folder are ignored, so the extraction attempt still
                // runs.
                LanguageUtils.IgnoreErrors(CreateOutputDir);
            }

            // Only a ".7z" extension, in any letter case, selects the IPWorks path; every other
            // extension, including none, is opened as ZIP.
            if (Path.GetExtension(InputPath).Equals(".7z", StringComparison.OrdinalIgnoreCase))
            {
                DoUnzipSevenZ();
            }
            else
            {
                DoUnzipZip();
            }

            // A cancelled run ends quietly, without the finished notification.
            if (!CancellationRequested)
            {
                Application.Current.Dispatcher?.Invoke(
                    () => WeakReferenceMessenger.Default.Send(new NotificationMessageAction("FinishedMessage", _ => { })));
            }
        }
        catch (Exception ex)
        {
            string error = "Error extracting archive: " + ex.GetFullMessage();
            // The error is shown only if a dialog service is registered; nothing is rethrown from
            // here.
            Views.ShellApplication.GetApp().GetServices().GetService<IDialogService>()?.ShowError(error);
        }
        finally
        {
            // Runs on the worker thread after success, cancellation or error, which re-enables
            // Begin.
            IsWorking = false;
        }
    }

    private void CreateOutputDir()
    {
        Directory.CreateDirectory(OutputPath);
    }

    private void ArchivePasswordRequired(object sender, ZipPasswordRequiredEventArgs e)
    {
        Application.Current.Dispatcher?.Invoke(
            () => WeakReferenceMessenger.Default.Send(new NotificationMessageAction("Archive Password", SetPwd)));

        // An empty password, including the case where no receiver answered, cancels the archive
        // operation.
        if (string.IsNullOrEmpty(ArchivePassword))
        {
            ((ZipArchive)sender).Cancel();
            return;
        }

        e.Password = ArchivePassword;
    }

    private void SetPwd(string pass)
    {
        ArchivePassword = pass;
    }

    private void ArchiveProgressChanged(object sender, ZipProgressChangedEventArgs e)
    {
        // Only finished-file steps update progress or act on cancellation, so a cancel takes
        // effect once the current file is done.
        if (e.OperationStep != ArchiveOperationStep.FileProcessed)
        {
            return;
        }

        if (CancellationRequested)
        {
            ((ZipArchive)sender).Cancel();
            return;
        }

        ProgressValue = e.ProgressPercentage;
        // Integer arithmetic truncates the result: 40 entries at 25 percent gives 10, and 7
        // entries at 50 percent gives 3.
        EntriesExtracted = EntriesTotal * e.ProgressPercentage / 100;
    }

    private void SevenzProgress(object sender, nsoftware.IPWorksZip.SevenzipProgressEventArgs e)
    {
        // This check runs on every progress event, not only when a file finishes.
        if (CancellationRequested)
        {
            ((nsoftware.IPWorksZip.Sevenzip)sender).Abort();
            return;
        }

        ProgressValue = e.PercentProcessed;
        // The same estimate as the ZIP handler, derived from the percentage rather than from a
        // count of finished files.
        EntriesExtracted = EntriesTotal * e.PercentProcessed / 100;
    }

    private void SaveStateImp()
    {
        // Each call appends the current paths and then writes the whole list back to the registry
        // settings.
        PathHistoryInput.Add(InputPath.Trim());
        UserSettingsRegistry.UnzipInputHistory = PathHistoryInput.ToList();

        PathHistoryOuput.Add(OutputPath.Trim());
        UserSettingsRegistry.UnzipOutputHistory = PathHistoryOuput.ToList();
    }
}
