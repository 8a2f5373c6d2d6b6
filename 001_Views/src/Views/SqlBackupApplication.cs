namespace Views
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.CodeDom.Compiler;
    using Mindscape.Raygun4Net;
    using SQLBackupMaster.Common.Extensions;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Data;
    using SQLBackupMaster.Data.Utility;
    using SQLBackupMaster.ServiceClient;
    using Telerik.Windows.Automation.Peers;
    using Telerik.Windows.Controls.Animation;
    using Telerik.Windows.Input.Touch;

    public sealed class SqlBackupApplication : Application
    {
        private bool contentLoaded;
        private readonly System.Timers.Timer reconnectTimer = new System.Timers.Timer { Interval = 5000.0, AutoReset = true, Enabled = true };
        private RaygunClient raygunClient;
        private readonly ClientCallbackHandler callbackHandler = new ClientCallbackHandler();

        public SqlBackupApplication()
        {
            this.InitializeCrashReporting();
            this.AttachUnhandledExceptionHandler();
            LanguageUtils.IgnoreErrors(new Action(SqlBackupApplication.DeleteUserConfiguration));
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Rebex.Licensing.Key = "YOUR-REBEX-LICENSE-KEY";
        }

        private void InitializeCrashReporting()
        {
            LanguageUtils.IgnoreErrors<RaygunClient>(() => (this.raygunClient = new RaygunClient(GlobalStrings.RayGunApikey)), null);
        }

        private static void DeleteUserConfiguration()
        {
            string filePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        private void ShutdownApplication(int exitCode)
        {
            try
            {
                this.Shutdown(exitCode);
            }
            catch (Exception)
            {
                LanguageUtils.IgnoreErrors(() => Environment.Exit(exitCode));
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (Utils.IsProcessAlreadyRunning() && !CmdLineParser.Instance.IsCmdLineMode())
            {
                MessageBoxHelper.ShowGenericError(GlobalStrings.ApplicationName + " is already running. Only one instance of the application is allowed to run simultaneously. Access the running instance of the application by double clicking its icon located in the systray (where the clock is).", true);
                Environment.Exit(1);
            }
            else
            {
                string value;
                if (CmdLineParser.Instance.TryGetArgumentValue("job", out value) && (value != null))
                {
                    try
                    {
                        DatabaseBackupType full = DatabaseBackupType.full;
                        string str2;
                        if (CmdLineParser.Instance.TryGetArgumentValue("backuptype", out str2) && ((str2 != null) && !string.IsNullOrEmpty(str2)))
                        {
                            if (str2.IndexOf("full", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                full = DatabaseBackupType.full;
                            }
                            else if (str2.IndexOf("diff", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                full = DatabaseBackupType.differential;
                            }
                            else if (str2.IndexOf("log", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                full = DatabaseBackupType.transactionLog;
                            }
                        }
                        ServiceManager.Instance.ExecuteBackupJobByName(value, full);
                        this.ShutdownApplication(0);
                    }
                    catch (Exception)
                    {
                        this.ShutdownApplication(1);
                    }
                }
                else
                {
                    AutomationManager.AutomationMode = AutomationMode.Disabled;
                    TouchManager.IsTouchEnabled = false;
                    AnimationManager.IsGlobalAnimationEnabled = false;
                    FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
                    ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(0x3e8));
                    ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(0x7fffffff));
                    try
                    {
                        ServiceManager.Instance.RegisterClientCallback(this.callbackHandler);
                        this.reconnectTimer.Elapsed += new ElapsedEventHandler(this.ReconnectTimer_Elapsed);
                        if (!AppContext.GetInstance().GetSettings().EnableHardwareGraphicsRenderingMode)
                        {
                            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                        }
                        if (AppContext.GetInstance().GetSettings().EnableApplicationProtection && (AppContext.GetInstance().LicenseType != LicenseType.None))
                        {
                            base.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                            bool cancelled = false;
                            while (true)
                            {
                                PasswordDialog ed = new PasswordDialog();
                                bool? nullable = ed.ShowDialog();
                                bool flag = true;
                                if (!((nullable.GetValueOrDefault() == flag) & nullable.HasValue))
                                {
                                    cancelled = true;
                                    break;
                                }
                                if (CryptoHelper.EncryptString(ed.GetPassword()) == AppContext.GetInstance().GetSettings().ApplicationProtectionPassword)
                                {
                                    break;
                                }
                                MessageBoxHelper.ShowGenericError("The given password is incorrect", false);
                            }
                            if (cancelled)
                            {
                                this.ShutdownApplication(0);
                            }
                            else
                            {
                                base.ShutdownMode = ShutdownMode.OnMainWindowClose;
                                base.StartupUri = new Uri("SQLBackupMasterWindow.xaml", UriKind.Relative);
                            }
                        }
                        else
                        {
                            base.StartupUri = new Uri("SQLBackupMasterWindow.xaml", UriKind.Relative);
                        }
                    }
                    catch (Exception exception)
                    {
                        MessageBoxHelper.ShowGenericError("Unable to start the application duo to the following error: " + GlobalStrings.ApplicationName + " is not properly installed" + '\r' + "Error: " + exception.GetFullMessage() + '\r' + "Please contact support.", true);
                        Environment.Exit(1);
                    }
                }
            }
        }

        private void ReconnectTimer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                this.reconnectTimer.Stop();
                if (!ServiceManager.Instance.IsClientConnectedOrConnecting())
                {
                    ServiceManager.Instance.RegisterClientCallback(this.callbackHandler);
                }
            }
            catch
            {
            }
            finally
            {
                this.reconnectTimer.Start();
            }
        }

        /// <summary>Attaches the unhandled exception handler.</summary>
        [Conditional("RELEASE")]
        private void AttachUnhandledExceptionHandler()
        {
            base.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(this.OnDispatcherUnhandledException);
        }

        /// <summary>Fire and forget message to let the user know we've encountered a fatal error.</summary>
        public static void ShowCrashMessage()
        {
            MessageBoxHelper.ShowGenericError("Unable to start " + GlobalStrings.ApplicationName + " duo to the following error: sql server features are not properly installed" + '\r' + "Please contact support.", true);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            this.reconnectTimer.Stop();
            if (e.ApplicationExitCode == 0)
            {
                LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.UnRegisterClientCallback());
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public void LoadComponents()
        {
            if (!this.contentLoaded)
            {
                this.contentLoaded = true;
                base.Startup += new StartupEventHandler(this.Application_Startup);
                base.Exit += new ExitEventHandler(this.Application_Exit);
                Uri resourceLocator = new Uri("/SQLBackupMaster;component/app.xaml", UriKind.Relative);
                LoadComponent(this, resourceLocator);
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0"), STAThread, DebuggerNonUserCode, MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Main()
        {
            SqlBackupApplication application = new SqlBackupApplication();
            application.LoadComponents();
            application.Run();
        }

        /// <summary>    Reports an occurring exception if unhandled / can be hooked into directly.    </summary>
        /// <param name="sender">    The sender.    </param>
        /// <param name="e">    Event information to send to registered event handlers.    </param>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            Exception exception = e.Exception;
            COMException errorCodeException = exception as COMException;
            bool flag = true;
            bool flag2 = CmdLineParser.Instance.IsCmdLineMode();
            if (errorCodeException != null)
            {
                if (errorCodeException.HResult == -2147221037)
                {
                    if (!flag2)
                    {
                        MessageBoxHelper.ShowGenericError(errorCodeException.Message, false);
                    }
                    return;
                }
            }
            else if (exception is EndpointNotFoundException)
            {
                flag = false;
                if (!flag2)
                {
                    ShowCrashMessage();
                }
            }
            else if (exception is CultureNotFoundException)
            {
                return;
            }
            else
            {
                Win32Exception exception4 = exception as Win32Exception;
                if ((exception4 != null) && (exception4.NativeErrorCode == 157))
                {
                    return;
                }
                if ((exception is InvalidOperationException) && ((exception.StackTrace != null) && exception.StackTrace.Contains(typeof(MainWindow2).FullName + ".")))
                {
                    return;
                }
            }
            if (flag && (this.raygunClient != null))
            {
                LicenseType? licenseType = null;
                LanguageUtils.IgnoreErrors(delegate {
                    licenseType = new LicenseType?(AppContext.GetInstance().LicenseType);
                });
                Dictionary<string, string> customData = new Dictionary<string, string>
                {
                    { "Application folder", GlobalStrings.AppFolder },
                    { "Plugin folder", GlobalStrings.PluginFolder },
                    { "Current user", Environment.UserName },
                    { "License", licenseType.HasValue ? licenseType.ToString() : "Not set" },
                    { "Domain name", Environment.UserDomainName },
                    { "Machine name", Environment.MachineName },
                    { "CLR", Environment.Version.ToString() }
                };
                ReflectionTypeLoadException reflectionTypeLoadException = e.Exception as ReflectionTypeLoadException;
                if (reflectionTypeLoadException != null)
                {
                    for (int i = 0; i < reflectionTypeLoadException.LoaderExceptions.Length; i++)
                    {
                        Exception ex = reflectionTypeLoadException.LoaderExceptions[i];
                        customData.Add($"{i}) LoaderException", ex.Message);
                    }
                }
                this.raygunClient.Send(e.Exception, null, customData);
            }
            Environment.Exit(1);
        }
    }
}
