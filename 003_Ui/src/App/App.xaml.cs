using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Mindscape.Raygun4Net;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;

namespace App
{
    public sealed class TrayApplication : Application
    {
        private RaygunClient raygun;

        private bool _contentLoaded;

        private readonly ClientCallbackHandler callbackHandler = new ClientCallbackHandler();
        private readonly System.Timers.Timer reconnectTimer = new System.Timers.Timer { Interval = 5000, AutoReset = true };

        public TrayApplication()
        {
            InitializeRayGun();

            InitializeExceptionHandling();

            SystemEvents.SessionEnded += SessionEndedEventHandler;
        }

        public H.NotifyIcon.TaskbarIcon TrayIcon { get; private set; }

        private void InitializeRayGun()
        {
            LanguageUtils.IgnoreErrors(() => raygun = new RaygunClient(GlobalStrings.RayGunApikey));
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            if (Utils.IsProcessAlreadyRunningForUser(AppDomain.CurrentDomain.FriendlyName, true))
            {
                ShutdownAndExit(1);
                return;
            }

            ServiceManager.Instance.ConnectionFailure += OnServiceManagerConnectionFailure;

            reconnectTimer.Elapsed += OnReconnectTimerElapsed;

            LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.RegisterClientCallback(callbackHandler));

            TrayIcon = (H.NotifyIcon.TaskbarIcon)FindResource("NotifyIcon");
            // A tray icon kept in resources is never loaded, so it is put in the tray here.
            TrayIcon.ForceCreate(false);
        }

        private void OnServiceManagerConnectionFailure(object sender, ServiceManager.ConnectionFailureEventArgs e)
        {
            if (!reconnectTimer.Enabled)
            {
                reconnectTimer.Start();
            }
        }

        private void OnReconnectTimerElapsed(object sender, EventArgs e)
        {
            reconnectTimer.Stop();
            try
            {
                if (!ServiceManager.Instance.IsClientConnectedOrConnecting() && !ServiceManager.Instance.RegisterClientCallback(callbackHandler))
                {
                    reconnectTimer.Start();
                }
            }
            catch (Exception)
            {
                reconnectTimer.Start();
            }
        }

        #region Exception Handling
        private void InitializeExceptionHandling()
        {
            DispatcherUnhandledException += AppDispatcherUnhandledException;
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            if (e.Exception is TimeoutException)
            {
                return;
            }

            if (!Debugger.IsAttached && raygun != null)
            {
                LicenseType? licenseType = null;
                LanguageUtils.IgnoreErrors(() =>
                {
                    var licenseInfo = new LicenseInfo(ServiceManager.Instance.GetGlobalSettings().License, true, true);
                    licenseType = licenseInfo.LicenseType;
                });

                var customData = new Dictionary<string, string>
                {
                    {nameof(GlobalStrings.AppFolder), GlobalStrings.AppFolder},
                    {nameof(GlobalStrings.PluginFolder), GlobalStrings.PluginFolder},
                    {"User", Environment.UserName},
                    {"Licensing", licenseType.HasValue ? licenseType.ToString() : "LicenseError"},
                    {"Domain", Environment.UserDomainName},
                    {nameof(GlobalStrings.CompiledProduct), GlobalStrings.CompiledProduct},
                    { "DotNetVersion", Environment.Version.ToString() },
                };

                raygun.Send(e.Exception, null, customData);
            }

            CleanUpAndExit(1);
        }
        #endregion

        private void AppExit(object sender, ExitEventArgs e)
        {
            ExitApplication(e.ApplicationExitCode);
        }

        private void ShutdownAndExit(int code)
        {
            try
            {
                Shutdown(code);
            }
            catch (Exception)
            {
                CleanUpAndExit(code);
            }
        }

        private void CleanUpAndExit(int code)
        {
            ExitApplication(code);
            LanguageUtils.IgnoreErrors(() => Environment.Exit(code));
        }

        private void ExitApplication(int code)
        {
            LanguageUtils.IgnoreErrors(CleanUpGui);
            LanguageUtils.IgnoreErrors(() => reconnectTimer.Stop());
            LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.ConnectionFailure -= OnServiceManagerConnectionFailure);
            LanguageUtils.IgnoreErrors(ExitCleanGui);
            LanguageUtils.IgnoreErrors(DisposeTrayIcon);

            if (code == 0)
            {
                LanguageUtils.IgnoreErrors(() =>
                {
                    ServiceManager.Instance.UnRegisterClientCallback();
                });
            }
        }

        private void CleanUpGui()
        {
            reconnectTimer.Elapsed -= OnReconnectTimerElapsed;
        }

        private void ExitCleanGui()
        {
            DispatcherUnhandledException -= AppDispatcherUnhandledException;
        }

        private void DisposeTrayIcon()
        {
            TrayIcon?.Dispose();
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            this.Startup += new StartupEventHandler(this.AppStartup);
            this.Exit += new ExitEventHandler(this.AppExit);
            System.Uri resourceLocater = new System.Uri("/SQLBackupMasterNotify;component/app.xaml", System.UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [System.STAThreadAttribute()]
        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new TrayApplication();
            app.InitializeComponent();
            app.Run();
        }

        private void SessionEndedEventHandler(object sender, SessionEndedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => ShutdownAndExit(0));
        }
    }
}
