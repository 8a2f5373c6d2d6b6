using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.UI.Services;
using SQLBackupMaster.ServiceClient;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Automation.Peers;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Animation;
using Telerik.Windows.Input.Touch;

namespace Views {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed class ShellApplication : Application {
        private bool _contentLoaded;
        private readonly ClientCallbackHandler _clientCallbackHandler = new ClientCallbackHandler();
        private readonly System.Timers.Timer _timer = new System.Timers.Timer { Interval = 5000, AutoReset = true, Enabled = true };
        private readonly IServiceProvider _serviceProvider;

        public ShellApplication() {
            _serviceProvider = BuildServiceProvider();

            if (!Debugger.IsAttached) {
                SetupUnhandledExceptionHandling();
            }

            AutomationManager.AutomationMode = AutomationMode.Disabled;
            TouchManager.IsTouchEnabled = false;
            AnimationManager.IsGlobalAnimationEnabled = false;
            SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(ResetUserConfigIfNeeded);

            Rebex.Licensing.Key = SQLBackupMaster.Data.GlobalStrings.RebexLicense;
        }

        public static ShellApplication GetApp() => (ShellApplication)Application.Current;

        public IServiceProvider GetServices() => _serviceProvider;

        private static IServiceProvider BuildServiceProvider() {
            var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
            services.AddSingleton<IDialogService, DialogService>();

            return services.BuildServiceProvider();            
        }

        private static void ResetUserConfigIfNeeded() {
            string userConfigPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            if (!string.IsNullOrEmpty(userConfigPath) && File.Exists(userConfigPath)) {
                File.Delete(userConfigPath);
            }
        }

        private void ShutdownApplication(int exitCode) {
            try {
                Shutdown(exitCode);
            } catch (Exception) {
                ExitApplication(exitCode);
            }
        }

        private void ExitApplication(int exitCode) {
            Dispose(exitCode);
            SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => Environment.Exit(exitCode));
        }

        private void App_Startup(object sender, StartupEventArgs e) {
            bool isCmdLineMode = SQLBackupMaster.Common.Utility.CmdLineParser.Instance.IsCmdLineMode();
            bool isApplicationAlreadyRunningForTheSameUser = !isCmdLineMode && SQLBackupMaster.Common.Utility.Utils.IsProcessAlreadyRunningForUser($"{AppDomain.CurrentDomain.FriendlyName}", true);
            if (isApplicationAlreadyRunningForTheSameUser) { 
                ShutdownApplication(1);
                return;
            }

            string cmdLineMode_SetLicense;
            if (SQLBackupMaster.Common.Utility.CmdLineParser.Instance.TryGetArgumentValue("set-license", out cmdLineMode_SetLicense) && cmdLineMode_SetLicense != null) {
                ProcessSetLicense(cmdLineMode_SetLicense);
                return;
            }

            string cmdLineMode_ExecuteBackupJobByName;
            if (SQLBackupMaster.Common.Utility.CmdLineParser.Instance.TryGetArgumentValue("execute-backup-job", out cmdLineMode_ExecuteBackupJobByName) && cmdLineMode_ExecuteBackupJobByName != null) {
                ProcessExecuteBackupJob(cmdLineMode_ExecuteBackupJobByName);
                return;
            }

            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata() { DefaultValue = FindResource(typeof(Window)) });

            ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(1500));
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(int.MaxValue));
            // A text box hands its text to the view model when it loses the focus; a button pressed from
            // the keyboard (a default OK with Enter) takes the focus first, so its handler reads what was typed.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button), System.Windows.Controls.Button.ClickEvent, new RoutedEventHandler((button, args) => ((UIElement)button).Focus()));

            try {
                ServiceManager.Instance.RegisterClientCallback(_clientCallbackHandler);
                SQLBackupMaster.Common.Utility.Telemetry.Enabled = AppHost.GetInstance().GetSettings().EnableTelemetry;

                _timer.Elapsed += TimerOnElapsed;

                int tier = (RenderCapability.Tier >> 16);
                if (!AppHost.GetInstance().GetSettings().EnableHardwareGraphicsRenderingMode || tier == 0) {
                    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                }

                if (AppHost.GetInstance().GetSettings().EnableApplicationProtection) {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;

                    PasswordWindow wdwPassword;
                    while (true) {
                        wdwPassword = new PasswordWindow();
                        if (wdwPassword.ShowDialog() == true) {
                            if (SQLBackupMaster.Data.Utility.CryptoHelper.EncryptString(wdwPassword.GetPassword()) == AppHost.GetInstance().GetSettings().ApplicationProtectionPassword) {
                                break;
                            } else {
                                SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError("Incorrect password.", isBrandMessage: false);
                            }
                        } else {
                            ShutdownApplication(0);
                            return;
                        }
                    }

                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                } else {
                    StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                }
            } catch (Exception ex) {
                SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError($"Error initializing {SQLBackupMaster.Data.GlobalStrings.ApplicationName}: {ex.GetFullMessage()}\n\nShutting down. User configuration will be reset.", isBrandMessage: true);
                ExitApplication(1);
            }
        }

        private void ProcessExecuteBackupJob(string jobName) {
            try {
                if (jobName.Length > 127) {
                    throw new ArgumentException(string.Format("Argument 'execute-backup-job' contains an invalid Job Name (max {0} characters).", 127));
                }

                SQLBackupMaster.Data.DatabaseBackupType backupType = SQLBackupMaster.Data.DatabaseBackupType.Full;

                string arg;
                if (SQLBackupMaster.Common.Utility.CmdLineParser.Instance.TryGetArgumentValue("backup-type", out arg) && arg != null && !string.IsNullOrEmpty(arg)) {
                    if (arg.IndexOf("full", StringComparison.OrdinalIgnoreCase) > -1) {
                        backupType = SQLBackupMaster.Data.DatabaseBackupType.Full;
                    } else if (arg.IndexOf("differential", StringComparison.OrdinalIgnoreCase) > -1) {
                        backupType = SQLBackupMaster.Data.DatabaseBackupType.Diff;
                    } else if (arg.IndexOf("log", StringComparison.OrdinalIgnoreCase) > -1) {
                        backupType = SQLBackupMaster.Data.DatabaseBackupType.Log;
                    }
                }

                try {
                    ServiceManager.Instance.RegisterClientCallback(_clientCallbackHandler);
                    ServiceManager.Instance.ExecuteBackupJobByName(jobName, backupType);
                } finally {
                    SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
                }

                ShutdownApplication(0);
            } catch (Exception) {
                ShutdownApplication(1);
                return;
            }
        }

        private void ProcessSetLicense(string licenseKey) {
            try {
                SQLBackupMaster.Data.License licenseInstance = new SQLBackupMaster.Data.License() { LicenseKey = licenseKey, InstallDate = DateTime.Now };
                LicenseInfo licenseInfoFromKey = LicenseManager.ValidateLicense(licenseInstance, includeExpiredMonthlyLicense: true, includeRemovedLicense: true);
                bool isPaidLicense = licenseInfoFromKey != null && !licenseInfoFromKey.IsTrialLicense && !licenseInfoFromKey.IsFreeLicense;
                if (isPaidLicense) {
                    try {
                        ServiceManager.Instance.RegisterClientCallback(_clientCallbackHandler);
                        ServiceManager.Instance.InstallLicense(licenseKey);
                    } finally {
                        SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
                    }
                }

                ShutdownApplication(0);
            } catch (Exception ex) {
                SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => System.Diagnostics.EventLog.WriteEntry(SQLBackupMaster.Data.GlobalStrings.WindowsEventLogSourceName, ex.ToString(), System.Diagnostics.EventLogEntryType.Error));
                ShutdownApplication(1);
                return;
            }
        }

        private void TimerOnElapsed(object sender, EventArgs eventArgs) {
            try {
                if (_timer.Enabled) {
                    _timer.Stop();
                }

                if (!ServiceManager.Instance.IsClientConnectedOrConnecting()) {
                    ServiceManager.Instance.RegisterClientCallback(_clientCallbackHandler);
                }
            } catch {
                //Ignore
            } finally {
                _timer.Start();
            }
        }

        private void SetupUnhandledExceptionHandling() {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            _timer.Stop();
            e.Handled = true;
            var enableCrashReporting = AppHost.GetInstance().GetSettings().EnableCrashReporting;
            if (e.Exception is COMException comException) {
                if (comException.HResult == unchecked((int)0x800401D3)
                 || comException.HResult == unchecked((int)0x800703FA)) {
                    if (!SQLBackupMaster.Common.Utility.CmdLineParser.Instance.IsCmdLineMode()) {
                        SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError(e.Exception.GetFullMessage(), isBrandMessage: true);
                    }
                    _timer.Start();
                    return;
                } else if (comException.HResult == unchecked((int)0x80263001)) {
                    enableCrashReporting = false;
                    if (!SQLBackupMaster.Common.Utility.CmdLineParser.Instance.IsCmdLineMode()) {
                        SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError(e.Exception.GetFullMessage(), isBrandMessage: true);
                    }
                }
            } else if (e.Exception is CultureNotFoundException
                      || e.Exception is CommunicationException
                      || e.Exception is OutOfMemoryException
                      || (e.Exception is System.ComponentModel.Win32Exception win32Exception && win32Exception.NativeErrorCode == 157))
            {
                if (!SQLBackupMaster.Common.Utility.CmdLineParser.Instance.IsCmdLineMode()) {
                    SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError(e.Exception.GetFullMessage(), isBrandMessage: true);
                }
                _timer.Start();
                return;
            }

            if (!SQLBackupMaster.Common.Utility.CmdLineParser.Instance.IsCmdLineMode()) {
                if (e.Exception is PipeException) {
                    enableCrashReporting = false;
                    if (!SQLBackupMaster.Common.Utility.CmdLineParser.Instance.IsCmdLineMode()) {
                        SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError("Unable to establish communication between\n" + 
                                                                                SQLBackupMaster.Data.GlobalStrings.ApplicationName + " and its service." + 
                                                                                Environment.NewLine + Environment.NewLine + 
                                                                                e.Exception.GetFullMessage(), isBrandMessage: true);
                    }
                } else {
                    SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError(SQLBackupMaster.Data.GlobalStrings.ApplicationName + " encountered an unexpected error." + Environment.NewLine + Environment.NewLine + e.Exception.GetFullMessage(), isBrandMessage: true);
                }
            }

            if (enableCrashReporting) {
                SQLBackupMaster.Common.Utility.Telemetry.TrackException(e.Exception);
            }
            ExitApplication(1);
        }

        private void App_OnExit(object sender, ExitEventArgs e) => Dispose(e.ApplicationExitCode);

        private void Dispose(int exitCode) {
            SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => _timer.Elapsed -= TimerOnElapsed);
            SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => _timer.Stop());
            SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => DispatcherUnhandledException -= OnDispatcherUnhandledException);

            if (exitCode == 0) {
                SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
            }
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            this.Startup += new System.Windows.StartupEventHandler(App_Startup);
            this.Exit += new System.Windows.ExitEventHandler(App_OnExit);

            System.Uri resourceLocater = new System.Uri("/SQLBackupMaster;component/app.xaml", System.UriKind.Relative);

            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {
            ShellApplication app = new ShellApplication();
            app.InitializeComponent();
            app.Run();
        }
    }
}
