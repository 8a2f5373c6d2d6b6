namespace App.Desktop
{
    using System;
    using System.Net;
    using System.ServiceModel;
    using System.Timers;
    using System.Windows;
    using System.Windows.Markup;
    using System.Windows.Media;

    using SQLBackupMaster.Common.Extensions;
    using SQLBackupMaster.Common.Utility;

    using SQLBackupMaster.Data;
    using SQLBackupMaster.Data.Utility;

    using Mindscape.Raygun4Net;

    using Rebex;
    using Rebex.Zip;

    using SQLBackupMaster.ServiceClient;

    using Telerik.Windows.Automation.Peers;
    using Telerik.Windows.Controls.Animation;
    using Telerik.Windows.Input.Touch;

    using SQLBackupMaster.ViewModels;

    using Environment = System.Environment;
    using FrameworkElement = System.Windows.FrameworkElement;
    using MessageBox = System.Windows.MessageBox;
    using MessageBoxButton = System.Windows.MessageBoxButton;
    using MessageBoxImage = System.Windows.MessageBoxImage;

    #region  Using Directives

    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceModel.Configuration;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Threading;

    #endregion

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed class MainApplication : Application
    {
        #region Fields

        private RaygunClient raygunClient;

        private bool _contentLoaded;

        private readonly CallbackHandler callbackHandler = new CallbackHandler();

        private readonly Timer serviceConnectionTimer = new Timer()
                                                            {
                                                                Interval = 5000,
                                                                AutoReset = true,
                                                                Enabled = true
                                                            };

        #endregion

        #region  Constructors And Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainApplication"/> class.
        /// </summary>
        public MainApplication()
        {
            this.InitializeRaygun();
            this.RegisterUnhandledExceptionHandler();

            LanguageUtils.IgnoreErrors(() =>
                                           {
                                               var applicationConfigFilename =
                                                   ConfigurationManager.OpenExeConfiguration(
                                                       ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;

                                               if (!string.IsNullOrEmpty(applicationConfigFilename) && File.Exists(applicationConfigFilename))
                                               {
                                                   // delete previously saved user settings
                                                   File.Delete(applicationConfigFilename);
                                               }
                                           });

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Licensing.Key = GlobalStrings.RebexZipLicense;
        }

        private void InitializeRaygun()
        {
            LanguageUtils.IgnoreErrors(() => { this.raygunClient = new RaygunClient(GlobalStrings.RayGunApikey); });
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shutdown the process
        /// </summary>
        /// <param name="exitCode"></param>
        private void ShutdownProcess(int exitCode)
        {
            try
            {
                Shutdown(exitCode);
            }
            catch (Exception)
            {
                LanguageUtils.IgnoreErrors(() => Environment.Exit(exitCode));
            }
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            #region Check if another process instance is not running

            if (Utils.IsProcessAlreadyRunningForUser(AppDomain.CurrentDomain.FriendlyName)
                && (!CmdLineParser.Instance.IsCmdLineMode()))
            {
                MessageBoxHelper.ShowGenericError(
                    GlobalStrings.ApplicationName + Constants.AlreadyRunningInstanceMsg,
                    true);

                Environment.Exit(1);
                return;
            }

            #endregion

            #region Command Line / run automatic mode

            string jobNameParameter;

            if (CmdLineParser.Instance.TryGetArgumentValue(Constants.CmdLineJobNameParameterName, out jobNameParameter)
                && jobNameParameter != null)
            {
                // run automatic / cmd
                try
                {
                    var databaseBackupType = DatabaseBackupType.Full;

                    string jobActionParameter;

                    if (CmdLineParser.Instance.TryGetArgumentValue(Constants.CmdLineJobActionParameterName, out jobActionParameter)
                        && jobActionParameter != null
                        && !string.IsNullOrEmpty(jobActionParameter))
                    {
                        if (jobActionParameter.IndexOf("full", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            databaseBackupType = DatabaseBackupType.Full;
                        }
                        else if (jobActionParameter.IndexOf("log", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            databaseBackupType = DatabaseBackupType.TransactionLog;
                        }
                        else if (jobActionParameter.IndexOf("diff", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            databaseBackupType = DatabaseBackupType.Differential;
                        }
                    }

                    ServiceManager.Instance.ExecuteBackupJobByName(jobNameParameter, databaseBackupType);

                    ShutdownProcess(0);
                }
                catch (Exception)
                {
                    ShutdownProcess(1);
                }
                return;
            }

            #endregion

            AutomationManager.AutomationMode = AutomationMode.Advanced;
            TouchManager.IsTouchEnabled = false;
            AnimationManager.IsGlobalAnimationEnabled = false;
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            ToolTipService.InitialShowDelayProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(1500));
            ToolTipService.ShowDurationProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(Int32.MaxValue));

            try
            {
                #region Connect / Register with service if already installed and started

                // register client callback
                ServiceManager.Instance.RegisterClientCallback(this.callbackHandler);

                // re-register timer event, connection lost, service initialized / restarted or other error occured
                this.serviceConnectionTimer.Elapsed += this.ServiceConnectionTimerOnElapsed;

                #endregion

                if (!AppContext.GetInstance().GetApplicationConfiguration().EnableHardwareGraphicsRenderingMode)
                {
                    // global performance improvements
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                }

                #region Application protection window / App can start

                if (AppContext.GetInstance().GetApplicationConfiguration().EnableApplicationProtection
                    && AppContext.GetInstance().LicenseType != LicenseType.None)
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;

                    while (true)
                    {
                        var passwordPromptWindow = new PasswordPromptWindow();

                        if (passwordPromptWindow.ShowDialog() != true)
                        {
                            this.ShutdownProcess(0);
                            break;
                        }

                        if (CryptoHelper.EncryptString(passwordPromptWindow.GetPassword())
                            == AppContext.GetInstance().GetApplicationConfiguration().ApplicationProtectionPassword)
                        {
                            // continue with application loading
                            ShutdownMode = ShutdownMode.OnMainWindowClose;
                            this.StartupUri = new Uri("Views/MainWindow.xaml", UriKind.Relative);
                            break;
                        }

                        MessageBoxHelper.ShowGenericError(
                            "Invalid application password! Please try again.",
                            false);
                    }
                }
                else
                {
                    this.StartupUri = new Uri("Views/MainWindow.xaml", UriKind.Relative);
                }
                #endregion
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(
                    "Failed to initialize " + GlobalStrings.ApplicationName + "! Error: " + ex.GetFullMessage(),
                    true);
                Environment.Exit(1);
                return;
            }
        }

        /// <summary>
        /// Service connection timer event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private void ServiceConnectionTimerOnElapsed(object sender, EventArgs elapsedEventArgs)
        {
            try
            {
                // stop the timer
                if (this.serviceConnectionTimer.Enabled)
                {
                    this.serviceConnectionTimer.Stop();
                }

                // detect if client is not connected or connecting
                if (!ServiceManager.Instance.IsClientConnectedOrConnecting())
                {
                    // try registering again
                    ServiceManager.Instance.RegisterClientCallback(this.callbackHandler);
                }
            }
            catch
            {
                // catch all
            }
            finally
            {
                this.serviceConnectionTimer.Start();
            }
        }

        /// <summary>
        /// Show a pretty error to the user
        /// </summary>
        /// <param name="exception"></param>
        private static void ShowErrorDialog(Exception exception)
        {
            MessageBoxHelper.ShowGenericError(
                GlobalStrings.ApplicationName
                + " Error! Message: "
                + Environment.NewLine + Environment.NewLine
                + exception.GetFullMessage(),
                true);
        }

        private void RegisterUnhandledExceptionHandler()
        {
            this.DispatcherUnhandledException += this.App_DispatcherUnhandledException;
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            this.serviceConnectionTimer.Stop();
            if (e.ApplicationExitCode == 0)
            {
                LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
            }
        }


        /// <summary>
        /// LoadComponents
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void LoadComponents()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            this.Startup += new System.Windows.StartupEventHandler(this.App_Startup);
            this.Exit += new System.Windows.ExitEventHandler(this.App_OnExit);
            System.Uri resourceLocater = new System.Uri("/SQLBackupMaster.UI;component/App.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.STAThreadAttribute()]
        public static void Main()
        {
            var app = new MainApplication();
            app.LoadComponents();
            app.Run();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            this.serviceConnectionTimer.Stop();
            e.Handled = true;

            if (e.Exception is CommunicationException)
            {
                // display nice info message to user
                if (!CmdLineParser.Instance.IsCmdLineMode())
                {
                    ShowErrorDialog(e.Exception);
                }

                Environment.Exit(1);
                return; // don't send custom errors to Raygun
            }

            if (!CmdLineParser.Instance.IsCmdLineMode())
            {
                MessageBoxHelper.ShowGenericError(e.Exception.GetFullMessage(), true);
            }

            // avoid sending custom error messages to Raygun
            var exception = e.Exception;

            if (exception is COMException)
            {
                if (exception.HResult == -2147221037) // GetActiveObject failed
                {
                    return;
                }
            }

            if (exception is InvalidOperationException)
            {
                if ((sender != null) && (sender.GetType() == typeof(ChangePasswordView)))
                {
                    return;
                }
            }

            if (exception is CultureNotFoundException)
            {
                return;
            }

            var win32Exception = exception as Win32Exception;
            if (win32Exception != null)
            {
                if (win32Exception.NativeErrorCode == 157) // Error when try to set fw policy to any network
                {
                    return;
                }
            }

            if (this.raygunClient != null)
            {
                LicenseType? license = null;
                LanguageUtils.IgnoreErrors(() => { license = AppContext.GetInstance().LicenseType; });

                var customData = new System.Collections.Generic.Dictionary<string, string>()
                                     {
                                         { "AppFolder", GlobalStrings.AppFolder },
                                         { "PluginFolder", GlobalStrings.PluginFolder },
                                         { "UserName", Environment.UserName },
                                         {
                                             "License",
                                             license.HasValue ? license.ToString() : "Unknown"
                                         },
                                         { "UserDomain", Environment.UserDomainName },
                                         {
                                             "ApplicationVersion",
                                             InstalledVersionViewModel.Instance.ProductVersion.ToString()
                                         },
                                         { "EnvironmentVersion", Environment.Version.ToString() }
                                     };

                var typeLoadException = exception as ReflectionTypeLoadException;

                if (typeLoadException != null)
                {
                    for (var i = 0; i < typeLoadException.LoaderExceptions.Length; i++)
                    {
                        var loaderExceptions = typeLoadException.LoaderExceptions[i];
                        customData.Add(string.Format("LoaderException{0}", i), loaderExceptions.Message);
                    }
                }

                this.raygunClient.Send(e.Exception, null, customData);
            }

            Environment.Exit(1);
        }

        #endregion
    }
}
