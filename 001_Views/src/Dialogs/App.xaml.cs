using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ServiceClient;
using Telerik.Windows.Automation.Peers;
using Telerik.Windows.Controls.Animation;
using Telerik.Windows.Input.Touch;
using Mindscape.Raygun4Net;
using Rebex;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed class LauncherApplication : Application
    {
        private RaygunClient _client;
        private bool _contentLoaded;
        private readonly ClientCallbackHandler _callback = new ClientCallbackHandler();
        private readonly Timer _timer = new Timer {Interval = 5000, AutoReset = true, Enabled = true};

        public LauncherApplication()
        {
            if (!Debugger.IsAttached)
            {
                InitializeAppDomain();
                InitializeAppDomainUnhandledException();
            }

            AutomationManager.AutomationMode = AutomationMode.Disabled;
            TouchManager.IsTouchEnabled = false;
            AnimationManager.IsGlobalAnimationEnabled = false;

            LanguageUtils.IgnoreErrors(() =>
            {
                var path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            });

            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Licensing.Key = GlobalStrings.RebexLicense;
        }

        /// <summary>
        /// Initializes the raygun client.
        /// </summary>
        private void InitializeAppDomain()
        {
            //Initializes raygun client
            LanguageUtils.IgnoreErrors(() => _client = new RaygunClient(GlobalStrings.RayGunApikey));
        }

        /// <summary>
        /// Terminates the process by this exit code
        /// </summary>
        private void TerminateProcess(int exitCode)
        {
            try
            {
                //attempt a clean shutdown
                Shutdown(exitCode);
            }
            catch (Exception)
            {
                TerminateProcessForced(exitCode);
            }
        }

        /// <summary>
        /// Terminates the process in any case
        /// </summary>
        private void TerminateProcessForced(int exitCode)
        {
            PerformFinalAppCleanup(exitCode);
            LanguageUtils.IgnoreErrors(() => Environment.Exit(exitCode));
        }

        /// <summary>
        /// Handles the Startup event of the Application control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StartupEventArgs"/> instance containing the event data.</param>
        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            int shutdownMode = 0;
            bool createMode = true;
            //check if already started
            if (!CmdLineParser.Instance.IsCmdLineMode() && Utils.IsProcessAlreadyRunningForUser(AppDomain.CurrentDomain.FriendlyName, true))
            {
                TerminateProcess(1);
                return;
            }

            string pwd;

            if (CmdLineParser.Instance.TryGetArgumentValue(GlobalStrings.AxLicenseKey, out pwd) && pwd != null)
            {
                PerformLicenseInstallAction(pwd);
                return;
            }

            string input;

            if (CmdLineParser.Instance.TryGetArgumentValue(GlobalStrings.AxRunBackup, out input) && input != null)
            {
                PerformRunBackupAction(input);
                return;
            }

            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata { DefaultValue = FindResource(typeof(Window)) }); // App-wide Window Style
            ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(1500));// Delay tooltip
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(Int32.MaxValue));// Show tooltip until mouse leave

            try
            {
                ServiceManager.Instance.RegisterClientCallback(_callback);

                _timer.Elapsed += OnConnectTimerElapsed;

                if (!AppContext.Instance.GetConfig().EnableHardwareGraphicsRenderingMode)
                {
                    //Force software rendering for older machines
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                }
                
                //Require password to start the GUI mode 
                if (AppContext.Instance.GetConfig().EnableApplicationProtection && AppContext.Instance.LicenseType != LicenseType.Invalid)
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;

                    while (true)
                    {
                        var passwordWindow = new PasswordPromptWindow();
                        var dialogResult = passwordWindow.ShowDialog();

                        if (dialogResult == null || dialogResult == false)
                        {
                            shutdownMode = 0; // Password dialog - User Canceled
                            createMode = false;
                            break;
                        }

                        if (CryptoHelper.EncryptString(passwordWindow.GetPassword()) == AppContext.Instance.GetConfig().ApplicationProtectionPassword)
                        {
                            break;
                        }

                        MessageBoxHelper.ShowGenericError("Incorrect password", false);
                    }

                    if (createMode == true)
                    {
                        ShutdownMode = ShutdownMode.OnMainWindowClose;
                        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative); // Easily launch a WPF window 
                    }
                    else
                    {
                        TerminateProcess(shutdownMode);
                    }
                }
                else
                {
                    StartupUri = new Uri("MainWindow.xaml", UriKind.Relative); // Easily launch a WPF window 
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError("Cannot start " + GlobalStrings.ApplicationName + ". Error:\r\n" + ex.GetFullMessage() + "\r\nPlease try to start the application again. If this message appears again, contact support", true);
                TerminateProcessForced(1);
            }
        }

        /// <summary>
        /// Performs the run backup action.
        /// </summary>
        /// <param name="jobName">Job name</param>
        private void PerformRunBackupAction(string jobName)
        {
            try
            {
                if (jobName.Length > 127)
                {
                    throw new ArgumentException(string.Format("Backup job name must be less than {0} characters", 127));
                }

                DatabaseBackupType bkpType = DatabaseBackupType.Full;
                string type;

                if (CmdLineParser.Instance.TryGetArgumentValue(GlobalStrings.AxBackupType, out type) && type != null && !string.IsNullOrEmpty(type))
                {
                    if (type.IndexOf("full", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        bkpType = DatabaseBackupType.Full;
                    }
                    else if (type.IndexOf("differential", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        bkpType = DatabaseBackupType.Differential;
                    }
                    else if (type.IndexOf("transactionlog", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        bkpType = DatabaseBackupType.TransactionLog;
                    }
                }

                try
                {
                    ServiceManager.Instance.RegisterClientCallback(_callback);
                    ServiceManager.Instance.ExecuteBackupJobByName(jobName, bkpType);
                }
                finally
                {
                    LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
                }

                TerminateProcess(0); //this way UI won't appear as a by product 
            }
            catch (Exception)
            {
                TerminateProcess(1);
            }
        }

        /// <summary>
        /// Performs the license install action.
        /// </summary>
        private void PerformLicenseInstallAction(string key)
        {
            try
            {
                var licenseInfo = LicenseManager.ValidateLicense(new License { LicenseKey = key, InstallDate = DateTime.Now }, true, true);

                if (!licenseInfo.IsTrialLicense && !licenseInfo.IsFreeLicense)
                {
                    try
                    {
                        ServiceManager.Instance.RegisterClientCallback(_callback);
                        ServiceManager.Instance.InstallLicense(key);
                    }
                    finally
                    {
                        LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
                    }
                }

                TerminateProcess(0); //this way UI won't be presented
            }
            catch (Exception ex)
            {
                LanguageUtils.IgnoreErrors(() => EventLog.WriteEntry(GlobalStrings.WindowsEventLogSourceName, ex.ToString(), EventLogEntryType.Error));
                TerminateProcess(1);
            }
        }

        /// <summary>
        /// Gets called every time the timer elapses on an interval
        /// </summary>
        private void OnConnectTimerElapsed(object sender, EventArgs timerArgs)
        {
            try
            {
                if (_timer.Enabled)
                {
                    _timer.Stop();
                }

                if (!ServiceManager.Instance.IsClientConnectedOrConnecting())
                {
                    ServiceManager.Instance.RegisterClientCallback(_callback);
                }
            }
            catch
            {
                // do nothing
            }
            finally
            {
                _timer.Start();
            }
        }

        private void InitializeAppDomainUnhandledException()
        {
            DispatcherUnhandledException += OnAppDomainUnhandledException;
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        private void OnAppDomainUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _timer.Stop();

            e.Handled = true;

            var comEx = e.Exception as COMException;
            if (comEx != null && (comEx.HResult == unchecked((int)0x800401D3) || comEx.HResult == unchecked((int)0x800703FA))
                              || e.Exception is System.Globalization.CultureNotFoundException
                              || ((e.Exception as System.ComponentModel.Win32Exception)?.NativeErrorCode == 157))
            {
                if (!CmdLineParser.Instance.IsCmdLineMode())
                {
                    MessageBoxHelper.ShowGenericError(e.Exception.GetFullMessage(), true);
                }

                _timer.Start();

                return;
            }

            //if it is a pipe exception then it is already reported once
            bool reportException = true;

            if (!CmdLineParser.Instance.IsCmdLineMode())
            {
                if (e.Exception is PipeException)
                {
                    reportException = false;
                    if (!CmdLineParser.Instance.IsCmdLineMode())
                    {
                        MessageBoxHelper.ShowGenericError("Cannot start " + GlobalStrings.ApplicationName + ". Error: " + Environment.NewLine + Environment.NewLine +
                                                        e.Exception.GetFullMessage(), true);
                    }
                }
                else
                {
                    MessageBoxHelper.ShowGenericError(GlobalStrings.ApplicationName + " encountered an error: " + Environment.NewLine + Environment.NewLine + e.Exception.GetFullMessage(), true);
                }
            }

            if (reportException && _client != null)
            {
                LicenseType? licenseType = null;
                LanguageUtils.IgnoreErrors(() => licenseType = AppContext.Instance.LicenseType);

                var userData = new Dictionary<string, string>
                {
                    {"INSTDIR", GlobalStrings.AppFolder},
                    {"PLUGINSDIR", GlobalStrings.PluginFolder},
                    {"USERNAME", Environment.UserName},
                    {"USERDOMAIN", Environment.UserDomainName},
                    {"LICENSE_TYPE", licenseType.HasValue ? licenseType.ToString() : "Invalid"},
                    {GlobalStrings.RayGunTag, GlobalStrings.RayGunBuildVersionTag},
                    {GlobalStrings.RayGunVersionTag, Environment.Version.ToString()}
                };

                var loadEx = e.Exception as ReflectionTypeLoadException;
                if (loadEx != null)
                {
                    for (int i = 0; i < loadEx.LoaderExceptions.Length; i++)
                    {
                        userData.Add($"LoaderException{i}", loadEx.LoaderExceptions[i].Message);
                    }
                }

                _client.Send(e.Exception, null, userData);
            }

            TerminateProcessForced(1);
        }

        /// <summary>
        /// Handles the Exit event of the Application control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ExitEventArgs"/> instance containing the event data.</param>
        private void OnAppExit(object sender, ExitEventArgs e)
        {
            PerformFinalAppCleanup(e.ApplicationExitCode);
        }

        private void PerformFinalAppCleanup(int exitCode)
        {
            LanguageUtils.IgnoreErrors(() => _timer.Elapsed -= OnConnectTimerElapsed);
            LanguageUtils.IgnoreErrors(() => _timer.Stop());
            LanguageUtils.IgnoreErrors(() => DispatcherUnhandledException -= OnAppDomainUnhandledException);

            if (exitCode == 0)
            {
                LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
            }
        }


        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            this.Startup += this.OnAppStartup;
            this.Exit += this.OnAppExit;
            System.Uri resourceLocater = new System.Uri("/SQLBackupMaster;component/app.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.STAThreadAttribute()]
        public static void Main()
        {
            LauncherApplication app = new LauncherApplication();
            app.InitializeComponent();
            app.Run();
        }
    }
}
