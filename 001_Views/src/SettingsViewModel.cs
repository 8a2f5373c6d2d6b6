/*
 * Backs a settings window by exposing the fields of one GlobalSettings object as bindable
 * properties, so every edit is written straight into that object. It also runs commands for
 * webhooks, help topics, export and import. Adding, editing and removing a webhook each send a
 * message through WeakReferenceMessenger that carries a callback; whichever receiver runs the
 * callback updates the Webhooks collection, and the callback then copies that collection back into
 * Settings.Webhooks. Webhook tests run on a background task, and the window-closing command
 * cancels that task's token so no result dialog appears afterwards. Export and import pass
 * Settings through DataContractSerializer as XML, and import copies the values it reads into the
 * existing object.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using XmlReader = System.Xml.XmlReader;
using XmlWriter = System.Xml.XmlWriter;
using XmlWriterSettings = System.Xml.XmlWriterSettings;
using XmlReaderSettings = System.Xml.XmlReaderSettings;

public sealed class SettingsViewModel : ViewModelBase
{
    #region VARIABLES

    /// <summary>
    /// The settings edited in place; import overwrites their values.
    /// </summary>
    public GlobalSettings Settings;
    /// <summary>
    /// Raises a change notification on every set; no method in this class assigns it.
    /// </summary>
    private bool _isTestMessageBeingSent;
    /// <summary>
    /// True while a webhook test request is in flight. TestSelectedWebhook sets it and the test's
    /// continuation clears it.
    /// </summary>
    private bool _isTestingWebhook;
    /// <summary>
    /// Replaced with a fresh source for each webhook test. ClosingWindow cancels whichever source
    /// is current, and the test continuation checks that same field to decide whether to show a
    /// result.
    /// </summary>
    private CancellationTokenSource _webhookTestTokenSource;

    #endregion

    #region CONSTRUCTORS

    public SettingsViewModel(GlobalSettings globalSettings)
    {
        // Created up front so that ClosingWindow can call Cancel even if no webhook test was ever
        // started.
        _webhookTestTokenSource = new CancellationTokenSource();
        Settings = globalSettings;
        // Fills the bindable collection from the stored list. After this, the collection is the
        // working copy, and each webhook command writes it back to Settings.Webhooks.
        Webhooks.AddRange(Settings.Webhooks, false);
        SortedWebhooks.Source = Webhooks;
        // DeferRefresh postpones refreshing the view until the using block ends, so clearing and
        // adding the sort description cause one refresh instead of two.
        using (SortedWebhooks.DeferRefresh())
        {
            SortedWebhooks.SortDescriptions.Clear();
            // Sorts only the view by the Name property. The underlying Webhooks collection, and
            // the list copied into Settings, keep the order in which items were added.
            SortedWebhooks.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        _addWebhookCommand = new Telerik.Windows.Controls.DelegateCommand(AddWebhook);
        _removeSelectedWebhookCommand = new Telerik.Windows.Controls.DelegateCommand(RemoveSelectedWebhook);
        _editSelectedWebhookCommand = new Telerik.Windows.Controls.DelegateCommand(EditSelectedWebhook);
        _testSelectedWebhookCommand = new Telerik.Windows.Controls.DelegateCommand(TestSelectedWebhook);
        _closingWindowCommand = new Telerik.Windows.Controls.DelegateCommand(ClosingWindow);
        _exportSettingsCommand = new Telerik.Windows.Controls.DelegateCommand(ExportSettings);
        _importSettingsComand = new Telerik.Windows.Controls.DelegateCommand(ImportSettings);
    }

    #endregion

    #region COMMANDS

    /// <summary>
    /// Built in a field initializer because it uses no instance state. It opens the troubleshooting
    /// help topic for email through HelpHelper.ShowTopic.
    /// </summary>
    private readonly ICommand _eMailTroubleshootingCommand = new Telerik.Windows.Controls.DelegateCommand(a =>
    {
        HelpHelper.ShowTopic("p/sql-backup-master-guide.html?topic=troubleshooting#topic-email");
    });

    public ICommand EMailTroubleshootingCommand => _eMailTroubleshootingCommand;

    private readonly ICommand _addWebhookCommand;

    private void AddWebhook(object a)
    {
        // The view model does not open a dialog itself. It sends a message tagged "AddWebhook"
        // whose callback expects the new Webhook, and nothing changes unless a receiver calls that
        // callback.
        WeakReferenceMessenger.Default.Send(new NotificationMessageAction("AddWebhook",
            new Action<Webhook>(w =>
            {
                Webhooks.Add(w);
                // Replaces the stored list with a new list built from the collection, so
                // Settings.Webhooks matches what the window shows after each change.
                Settings.Webhooks = Webhooks.ToList();
            }), null));
    }

    public ICommand AddWebhookCommand => _addWebhookCommand;

    private readonly ICommand _removeSelectedWebhookCommand;

    private void RemoveSelectedWebhook(object a)
    {
        // With nothing selected, the command does nothing and sends no message.
        if (SelectedWebhook != null)
        {
            WeakReferenceMessenger.Default.Send(new NotificationMessageAction("RemoveWebhook",
                new Action(() =>
                {
                    // SelectedWebhook is read when the callback runs, not when the message is
                    // sent, so the item removed is whatever is selected at that moment.
                    Webhooks.Remove(SelectedWebhook);
                    Settings.Webhooks = Webhooks.ToList();
                }), null));
        }
    }

    public ICommand RemoveSelectedWebhookCommand => _removeSelectedWebhookCommand;

    private readonly ICommand _editSelectedWebhookCommand;

    private void EditSelectedWebhook(object a)
    {
        if (SelectedWebhook != null)
        {
            // Sends the currently selected webhook as the message payload so the receiver can show
            // its values. The callback then receives the edited result.
            WeakReferenceMessenger.Default.Send(new NotificationMessageAction("EditWebhook",
                new Action<Webhook>(w =>
                {
                    // An edit is applied as remove-then-add rather than changing the item in
                    // place. The edited webhook therefore goes to the end of Webhooks, while the
                    // sorted view still places it by Name.
                    Webhooks.Remove(SelectedWebhook);
                    Webhooks.Add(w);
                    Settings.Webhooks = Webhooks.ToList();
                }), SelectedWebhook));
        }
    }

    public ICommand EditSelectedWebhookCommand => _editSelectedWebhookCommand;

    private readonly ICommand _testSelectedWebhookCommand;

    private void TestSelectedWebhook(object a)
    {
        if (SelectedWebhook != null)
        {
            // Set before the task starts, so the flag is already true when the background work
            // begins. The continuation resets it whether the send succeeded or failed.
            IsTestingWebhook = true;
            // A new source for each test means a token cancelled by an earlier ClosingWindow call
            // does not affect this run.
            _webhookTestTokenSource = new CancellationTokenSource();
            // CancellationToken.None is passed to StartNew, so the task itself always starts.
            // Cancellation reaches only SendWebhookNotification, through the token it receives.
            // LongRunning asks the default scheduler for a dedicated thread instead of a pool
            // thread.
            Task.Factory.StartNew(() =>
            {
                // Sends a sample payload: a finished full-backup job stamped with the current
                // local time, formatted for the current culture, plus the license type.
                NotifyHelper.SendWebhookNotification(
                    SelectedWebhook,
                    JobStatus.Finished,
                    LanguageUtils.FormatDateForCurrentCulture(DateTime.Now),
                    DatabaseBackupType.Full,
                    Settings,
                    _webhookTestTokenSource.Token,
                    AppHost.GetLicense().LicenseType
                );
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(task =>
                {
                    // FromCurrentSynchronizationContext captures the context of the thread that
                    // ran the command, so this flag change and the dialogs below run back on that
                    // thread.
                    IsTestingWebhook = false;
                    // Once the window-closing command has cancelled the token, both the error
                    // dialog and the success dialog are skipped, though the flag above has already
                    // been reset.
                    if (!_webhookTestTokenSource.IsCancellationRequested)
                    {
                        if (task.Exception != null)
                        {
                            // task.Exception is the task's AggregateException, turned into text by
                            // the GetFullMessage extension. Because of the null-conditional call,
                            // no dialog is shown if IDialogService is not registered.
                            Views.ShellApplication.GetApp().GetServices().GetService<IDialogService>()
                                ?.ShowError(task.Exception.GetFullMessage());
                        }
                        else
                        {
                            Views.ShellApplication.GetApp().GetServices().GetService<IDialogService>()
                                ?.ShowMessage(
                                    "Test webhook request sent. Console should log the requested values.");
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private readonly ICommand _closingWindowCommand;

    private void ClosingWindow(object a)
    {
        // Signals cancellation to any webhook test still running and suppresses its result dialog.
        // If no test ran, it cancels the source created in the constructor.
        _webhookTestTokenSource.Cancel();
    }

    public ICommand TestSelectedWebhookCommand => _testSelectedWebhookCommand;
    public ICommand ClosingWindowCommand => _closingWindowCommand;

    private readonly ICommand _webhookHelpCommand = new Telerik.Windows.Controls.DelegateCommand(a =>
    {
        // Opens the help topic for webhooks through HelpHelper.ShowTopic.
        HelpHelper.ShowTopic("p/sql-backup-master-guide.html?topic=automation#webhooks");
    });

    public ICommand WebhookHelpCommand => _webhookHelpCommand;

    private readonly ICommand _exportSettingsCommand;

    private void ExportSettings(object a)
    {
        try
        {
            // The default file name has no extension. The dialog adds one from the filter when the
            // user keeps it.
            var fileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "SQL Backup Master Settings File (*.sqb_settings)|*.sqb_settings",
                FileName = "sqbsettings"
            };
            if (fileDialog.ShowDialog() == true)
            {
                // FileMode.Create truncates an existing file of the same name. FileShare.None
                // keeps other processes from opening it while it is being written.
                using (var fileStream = new FileStream(fileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // With CheckCharacters off, characters that XML does not allow are written
                    // instead of causing an exception. CloseOutput makes disposing the writer also
                    // close the file stream.
                    var settings = new XmlWriterSettings
                    {
                        Indent = true,
                        CheckCharacters = false,
                        CloseOutput = true
                    };
                    using (var writer = XmlWriter.Create(fileStream, settings))
                    {
                        // Uses the runtime type of Settings, so members of a derived type are
                        // serialized as well.
                        var serializer = new DataContractSerializer(Settings.GetType());
                        serializer.WriteObject(writer, Settings);
                        writer.Flush();
                    }
                }
                // Shown only after both using blocks have closed, so a failure while writing or
                // flushing goes to the catch block instead.
                MessageBoxHelper.ShowGenericInfo("Settings exported successfully.");
            }
        }
        catch (Exception ex)
        {
            // Covers dialog, file and serialization failures alike, showing only the exception's
            // message.
            MessageBoxHelper.ShowGenericError(ex.Message);
        }
    }

    public ICommand ExportSettingsCommand => _exportSettingsCommand;

    private readonly ICommand _importSettingsComand;

    private void ImportSettings(object a)
    {
        try
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "SQL Backup Master Settings File (*.sqb_settings)|*.sqb_settings"
            };
            if (fileDialog.ShowDialog() == true)
            {
                var fileName = fileDialog.FileName;
                // A zero-length file is skipped with no message and no change to the settings.
                if (!string.IsNullOrEmpty(fileName) && new FileInfo(fileName).Length > 0)
                {
                    var result = System.Windows.MessageBox.Show(
                        "This action will rewrite your current settings by the ones from the file. Proceed?",
                        "Import settings", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                    // Closing the box or choosing No leaves the current settings untouched.
                    if (result == System.Windows.MessageBoxResult.No)
                    {
                        return;
                    }
                    // Matches the export settings: characters that XML does not allow are
                    // accepted, and disposing the reader closes the file it opened.
                    var settings = new XmlReaderSettings
                    {
                        CheckCharacters = false,
                        CloseInput = true
                    };
                    using (var reader = XmlReader.Create(fileName, settings))
                    {
                        var serializer = new DataContractSerializer(Settings.GetType());
                        // All settings are replaced, not merged, in the object this view model was
                        // given, which is the one saved on OK. Every property here reads through
                        // Settings, so Rebind must follow for the bindings to show the new values.
                        LanguageUtils.CopyFields((GlobalSettings)serializer.ReadObject(reader), Settings);
                    }
                    // Runs only after the reader is disposed and the copy has succeeded. If
                    // deserialization throws, Settings keeps its old values and no rebind happens.
                    Rebind();
                    MessageBoxHelper.ShowGenericInfo("Settings imported successfully.");
                }
            }
        }
        catch (SerializationException)
        {
            // A file that is not valid serialized settings produces a fixed message instead of the
            // serializer's exception text.
            MessageBoxHelper.ShowGenericError("Settings could not be imported.");
        }
        catch (Exception ex)
        {
            MessageBoxHelper.ShowGenericError(ex.Message);
        }
    }

    public ICommand ImportSettingsComand => _importSettingsComand;
    #endregion

    #region PROPERTIES

    public bool IsTestMessageBeingSent
    {
        // Same pattern as IsTestingWebhook: the setter does not compare values, so every
        // assignment raises a notification.
        get => _isTestMessageBeingSent;
        set
        {
            _isTestMessageBeingSent = value;
            OnPropertyChanged("IsTestMessageBeingSent");
        }
    }

    public bool IsTestingWebhook
    {
        get => _isTestingWebhook;
        set
        {
            _isTestingWebhook = value;
            OnPropertyChanged("IsTestingWebhook");
        }
    }

    #endregion

    #region EMAIL SETTINGS

    public string SMTPServer
    {
        // Every email property reads through Settings.EmailSettings at call time. After import
        // copies new values in, these getters return the new data once the bindings are refreshed.
        get => Settings.EmailSettings.SMTPServer;
        set
        {
            // SetProperty receives the current stored value, the new value, the object to write
            // to, and a callback that performs the write. The text properties store a trimmed
            // string, so "  mail.example  " is kept as "mail.example".
            SetProperty(Settings.EmailSettings.SMTPServer, value, Settings.EmailSettings,
                (settings, val) =>
                {
                    settings.SMTPServer = val.Trim();
                });
        }
    }

    public int SMTPPort
    {
        get => Settings.EmailSettings.SMTPPort;
        set
        {
            SetProperty(Settings.EmailSettings.SMTPPort, value, Settings.EmailSettings,
                (settings, val) =>
                {
                    settings.SMTPPort = val;
                });
        }
    }

    public string SMTPFromName
    {
        get => Settings.EmailSettings.SMTPFromName;
        set
        {
            SetProperty(Settings.EmailSettings.SMTPFromName, value, Settings.EmailSettings,
                (settings, val) =>
                {
                    settings.SMTPFromName = val.Trim();
                });
        }
    }

    public string SMTPFromAddress
    {
        get => Settings.EmailSettings.SMTPFromAddress;
        set
        {
            SetProperty(Settings.EmailSettings.SMTPFromAddress, value, Settings.EmailSettings,
                (settings, val) =>
                {
                    settings.SMTPFromAddress = val.Trim();
                });
        }
    }

    public string SMTPUsername
    {
        get => Settings.EmailSettings.SMTPUsername;
        set
        {
            SetProperty(Settings.EmailSettings.SMTPUsername, value, Settings.EmailSettings,
                (settings, val) =>
                {
                    settings.SMTPUsername = val.Trim();
                });
        }
    }

    public string SMTPPassword
    {
        // The stored field holds the output of CryptoHelper.EncryptString. The getter always
        // decrypts, and the setter encrypts before storing.
        get => CryptoHelper.DecryptString(Settings.EmailSettings.SMTPPassword);
        set
        {
            SetProperty(Settings.EmailSettings.SMTPPassword, value, Settings.EmailSettings,
                (settings, val) => { settings.SMTPPassword = CryptoHelper.EncryptString(val); });
        }
    }

    public bool SMTPEnableSSL
    {
        get => Settings.EmailSettings.SMTPEnableSSL;
        set
        {
            // The port reset happens only when the value actually changes. Assigning the same
            // value leaves a custom port alone.
            if (value != Settings.EmailSettings.SMTPEnableSSL)
            {
                Settings.EmailSettings.SMTPEnableSSL = value;
                OnPropertyChanged("SMTPEnableSSL");
                // Goes through the SMTPPort property so the bound port field updates. For example,
                // turning SSL on gives 587 and turning it off gives 25.
                SMTPPort = value ? 587 : 25;
            }
        }
    }

    public bool EmailTypeGmail
    {
        get => Settings.EmailSettings.EmailTypeGmail;
        set
        {
            Settings.EmailSettings.EmailTypeGmail = value;
            OnPropertyChanged("EmailTypeGmail");
            // Selecting this preset sets the port, host and SSL. If SSL was off, its setter also
            // sets the port to 587, which it already is. Clearing the other two types does not
            // loop back: setting EmailTypeCustom to false only stores and notifies, and setting
            // EmailTypeOffice365 to false skips its preset branch.
            if (value)
            {
                SMTPPort = 587;
                SMTPServer = "smtp.gmail.com";
                SMTPEnableSSL = true;
                EmailTypeCustom = false;
                EmailTypeOffice365 = false;
            }
        }
    }

    public bool EmailTypeOffice365
    {
        get => Settings.EmailSettings.EmailTypeOffice365;
        set
        {
            Settings.EmailSettings.EmailTypeOffice365 = value;
            OnPropertyChanged("EmailTypeOffice365");
            // Mirrors the other preset: only a true value changes port, host and SSL, and it
            // clears the other two type flags.
            if (value)
            {
                SMTPPort = 587;
                SMTPServer = "smtp.office365.com";
                SMTPEnableSSL = true;
                EmailTypeCustom = false;
                EmailTypeGmail = false;
            }
        }
    }

    public bool EmailTypeCustom
    {
        get => Settings.EmailSettings.EmailTypeCustom;
        set
        {
            Settings.EmailSettings.EmailTypeCustom = value;
            // Choosing custom clears both presets but keeps the current server, port and SSL
            // values. Setting it to false changes only this flag.
            if (value)
            {
                EmailTypeGmail = false;
                EmailTypeOffice365 = false;
            }

            // Raised after the other flags are cleared, unlike the two presets, which notify
            // before running their cascade.
            OnPropertyChanged("EmailTypeCustom");
        }
    }

    #endregion

    #region GENERAL SETTINGS

    public bool Expect100ContinueServiceBehavior
    {
        get => Settings.Expect100ContinueServiceBehavior;
        set
        {
            SetProperty(Settings.Expect100ContinueServiceBehavior, value, Settings,
                (settings, val) => { settings.Expect100ContinueServiceBehavior = val; });
        }
    }

    public bool EnableCrashReporting
    {
        get => Settings.EnableCrashReporting;
        set
        {
            SetProperty(Settings.EnableCrashReporting, value, Settings,
                (settings, val) => { settings.EnableCrashReporting = val; });
        }
    }

    public bool EnableTelemetry
    {
        get => Settings.EnableTelemetry;
        set
        {
            SetProperty(Settings.EnableTelemetry, value, Settings,
                (settings, val) => { settings.EnableTelemetry = val; });
        }
    }

    public int WebhookTimeoutSecs
    {
        get => Settings.WebhookTimeoutSecs;
        set
        {
            SetProperty(Settings.WebhookTimeoutSecs, value, Settings,
                (settings, val) =>
                {
                    // Out-of-range input is clamped rather than rejected: 0 is stored as 1 and
                    // 12000 as 9999.
                    settings.WebhookTimeoutSecs = LanguageUtils.Clamp<int>(val, 1,
                        9999);
                });
        }
    }

    public int SmtpTimeoutMins
    {
        get => Settings.SmtpTimeoutMins;
        set
        {
            SetProperty(Settings.SmtpTimeoutMins, value, Settings,
                (settings, val) =>
                {
                    // The range is 1 to 999 minutes, so entering 0 stores 1.
                    settings.SmtpTimeoutMins = LanguageUtils.Clamp<int>(val, 1, 999);
                });
        }
    }

    public int DbCommandTimeoutMins
    {
        get => Settings.DbCommandTimeoutMins;
        set
        {
            SetProperty(Settings.DbCommandTimeoutMins, value, Settings,
                (settings, val) =>
                {
                    // The range is 1 to 99999 minutes. MaxBatchScriptExecMins below uses the same
                    // bounds.
                    settings.DbCommandTimeoutMins =
                        LanguageUtils.Clamp<int>(val, 1, 99999);
                });
        }
    }

    public int MaxBatchScriptExecMins
    {
        get => Settings.MaxBatchScriptExecMins;
        set
        {
            SetProperty(Settings.MaxBatchScriptExecMins, value, Settings,
                (settings, val) =>
                {
                    settings.MaxBatchScriptExecMins =
                        LanguageUtils.Clamp<int>(val, 1, 99999);
                });
        }
    }

    public bool EnableBackgroundPriority
    {
        get => Settings.EnableBackgroundPriority;
        set
        {
            SetProperty(Settings.EnableBackgroundPriority, value, Settings,
                (settings, val) =>
                {
                    settings.EnableBackgroundPriority = val;
                });
        }
    }

    public bool EnableAutoUpdateChecks
    {
        get => Settings.EnableAutoUpdateChecks;
        set
        {
            SetProperty(Settings.EnableAutoUpdateChecks, value, Settings,
                (settings, val) => { settings.EnableAutoUpdateChecks = val; });
        }
    }

    public bool EnableLogFileProcessing
    {
        get => Settings.EnableLogFileProcessing;
        set
        {
            SetProperty(Settings.EnableLogFileProcessing, value, Settings,
                (settings, val) => { settings.EnableLogFileProcessing = val; });
        }
    }

    public bool IsLogFileProcessingTypeZip
    {
        // This property and IsLogFileProcessingTypeDelete share one enum field, so setting either
        // one also changes the other's value. Each setter raises a notification only for its own
        // name.
        get => Settings.LogFileProcessingType == LogFileProcessingType.Archive;
        set
        {
            // Setting this to false selects Delete, so the pair always holds exactly one of the
            // two choices.
            Settings.LogFileProcessingType =
                value ? LogFileProcessingType.Archive : LogFileProcessingType.Delete;
            OnPropertyChanged("IsLogFileProcessingTypeZip");
        }
    }

    public bool IsLogFileProcessingTypeDelete
    {
        get => Settings.LogFileProcessingType == LogFileProcessingType.Delete;
        set
        {
            Settings.LogFileProcessingType =
                value ? LogFileProcessingType.Delete : LogFileProcessingType.Archive;
            OnPropertyChanged("IsLogFileProcessingTypeDelete");
        }
    }

    public int LogFileProcessingIntervalDaysMax
    {
        // Fixed upper bound for the interval, exposed so a bound control can use the same limit
        // the getter below applies.
        get => 999_999;
    }

    public int LogFileProcessingIntervalDays
    {
        // Only the read is capped. A stored 1_500_000 is shown as 999_999, while the setter stores
        // whatever it is given.
        get => Math.Min(Settings.LogFileProcessingIntervalDays,
            LogFileProcessingIntervalDaysMax);
        set
        {
            SetProperty(Settings.LogFileProcessingIntervalDays, value, Settings,
                (settings, val) => { settings.LogFileProcessingIntervalDays = val; });
        }
    }

    public BackupJobSettings DefaultBackupJobSettings
    {
        get => Settings.DefaultBackupJobSettings;
        set
        {
            SetProperty(Settings.DefaultBackupJobSettings, value, Settings,
                (settings, val) => { settings.DefaultBackupJobSettings = val; });
        }
    }

    public bool UseHttpProxy
    {
        get => Settings.UseHttpProxy;
        set
        {
            SetProperty(Settings.UseHttpProxy, value, Settings,
                (settings, val) => { settings.UseHttpProxy = val; });
        }
    }

    public string HttpProxyAddress
    {
        get => Settings.HttpProxyAddress;
        set
        {
            SetProperty(Settings.HttpProxyAddress, value, Settings,
                (settings, val) =>
                {
                    settings.HttpProxyAddress = val.Trim();
                });
        }
    }

    public string HttpProxyLogin
    {
        get => Settings.HttpProxyLogin;
        set
        {
            SetProperty(Settings.HttpProxyLogin, value, Settings,
                (settings, val) =>
                {
                    settings.HttpProxyLogin = val.Trim();
                });
        }
    }

    public string HttpProxyPassword
    {
        // Stored encrypted, like the SMTP password: decrypted on read and passed through
        // CryptoHelper.EncryptString on write.
        get => CryptoHelper.DecryptString(Settings.HttpProxyPassword);
        set
        {
            SetProperty(Settings.HttpProxyPassword, value, Settings,
                (settings, val) => { settings.HttpProxyPassword = CryptoHelper.EncryptString(val); });
        }
    }

    public int HttpProxyPort
    {
        get => Settings.HttpProxyPort;
        set
        {
            SetProperty(Settings.HttpProxyPort, value, Settings,
                (settings, val) => { settings.HttpProxyPort = val; });
        }
    }

    public bool EnableHardwareGraphicsRenderingMode
    {
        get => Settings.EnableHardwareGraphicsRenderingMode;
        set
        {
            SetProperty(Settings.EnableHardwareGraphicsRenderingMode, value, Settings,
                (settings, val) => { settings.EnableHardwareGraphicsRenderingMode = val; });
        }
    }

    public bool EnableApplicationProtection
    {
        get => Settings.EnableApplicationProtection;
        set
        {
            SetProperty(Settings.EnableApplicationProtection, value, Settings,
                (settings, val) =>
                {
                    settings.EnableApplicationProtection = val;
                });
        }
    }

    public string ApplicationProtectionPassword
    {
        get => CryptoHelper.DecryptString(Settings.ApplicationProtectionPassword);
        set
        {
            // This setter writes the field directly, without the SetProperty comparison, so the
            // value is stored and notified on every assignment.
            Settings.ApplicationProtectionPassword = CryptoHelper.EncryptString(value);
            OnPropertyChanged("ApplicationProtectionPassword");
            // A null, empty or whitespace-only password turns protection off through the
            // EnableApplicationProtection property, which also updates its binding.
            if (string.IsNullOrWhiteSpace(value))
            {
                EnableApplicationProtection = false;
            }
        }
    }

    /// <summary>
    /// The working copy of Settings.Webhooks, filled in the constructor. The webhook commands
    /// change this collection first and then copy it back.
    /// </summary>
    private RangeObservableCollection<Webhook> _webhooks = new RangeObservableCollection<Webhook>();

    public RangeObservableCollection<Webhook> Webhooks
    {
        get => _webhooks;
        set => _webhooks = value;
    }

    private Webhook _selectedWebhook;

    /// <summary>
    /// Read by the edit, remove and test commands. When it is null, those commands do nothing.
    /// </summary>
    public Webhook SelectedWebhook
    {
        get => _selectedWebhook;
        set => _selectedWebhook = value;
    }

    /// <summary>
    /// Wraps Webhooks in a view sorted by Name. The constructor sets its source and sort order.
    /// </summary>
    private CollectionViewSource _sortedWebhooks = new CollectionViewSource();

    public CollectionViewSource SortedWebhooks
    {
        get => _sortedWebhooks;
        set => _sortedWebhooks = value;
    }
    #endregion
}
