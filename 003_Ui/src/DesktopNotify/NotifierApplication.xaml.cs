/*
 * Runs a tray-resident WPF application that keeps a callback registered with the backup service
 * and reports crashes. Main builds the app, and InitializeComponent attaches the Startup and Exit
 * handlers and loads the XAML before Run starts. Startup refuses a second copy for the same user,
 * subscribes to connection failures, attempts the first registration and fetches the tray icon
 * resource. After a connection failure, the timer retries registration five seconds later and
 * keeps rearming itself until it succeeds. On exit the timer stops, the failure handler is removed
 * and the tray icon is disposed; the service callback is unregistered only when the exit code is
 * zero.
 */
namespace DesktopNotify
{
    /// <summary>
    /// Interaction logic for NotifierApplication.xaml
    /// </summary>
    public sealed class NotifierApplication : System.Windows.Application
    {
        /// <summary>
        /// Raygun client object.
        /// </summary>
        Mindscape.Raygun4Net.RaygunClient raygunClient;
        /// <summary>
        /// Callback handler registered with the service.
        /// </summary>
        private readonly ClientCallbackHandler callbackHandler = new ClientCallbackHandler();
        /// <summary>
        /// Holds an instance of the TaskbarIcon class.
        /// </summary>
        Hardcodet.Wpf.TaskbarNotification.TaskbarIcon trayIcon;
        /// <summary>
        /// Guards against loading the application content more than once.
        /// </summary>
        bool contentLoaded;
        /// <summary>
        /// Timer used to retry registering the client callback with the service.
        /// </summary>
        private readonly System.Timers.Timer reconnectTimer = new System.Timers.Timer
        {
            Interval = 5000,
            AutoReset = true
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public NotifierApplication()
        {
            InitializeRaygun();

            // Attached in the constructor, before Run, so exceptions raised on the dispatcher
            // during startup are also handled.
            InitializeExceptionHandling();

            // On logoff or system shutdown, Shutdown exits with code zero, so the Exit handler
            // also unregisters the service callback.
            global::Microsoft.Win32.SystemEvents.SessionEnded += (sender, e) =>
            {
                global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() =>
                {
                    global::System.Windows.Application.Current.Shutdown();
                });
            };
        }

        /// <summary>
        /// Taskbar Icon object
        /// </summary>
        public Hardcodet.Wpf.TaskbarNotification.TaskbarIcon TrayIcon
        {
            get { return trayIcon; }
            private set { trayIcon = value; }
        }

        /// <summary>
        /// Initialises the Raygun error handling client object.
        /// </summary>
        private void InitializeRaygun()
        {
            // If the client cannot be created, the error is swallowed and raygunClient stays null;
            // OnDispatcherUnhandledException then skips reporting but still exits.
            global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors<Mindscape.Raygun4Net.RaygunClient>(CreateRaygunClient, null);
        }

        /// <summary>
        /// Handles the prerequsites before application load.
        /// </summary>
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            // The AppDomain friendly name identifies this executable, so a second copy for the
            // same user shows an error and quits with code 1 before subscribing to anything.
            if (global::SQLBackupMaster.Common.Utility.Utils.IsProcessAlreadyRunningForUser(System.AppDomain.CurrentDomain.FriendlyName))
            {
                global::SQLBackupMaster.Common.Utility.MessageBoxHelper.ShowGenericError(
                    global::SQLBackupMaster.Data.GlobalStrings.DesktopNotifyApplicationName +
                    StringTable.eq(1363062624), true);

                System.Environment.Exit(1);
            }

            global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.ConnectionFailure += OnConnectionFailure;
            reconnectTimer.Elapsed += OnReconnectTimerElapsed;

            // The result is discarded; later retries depend on the service raising
            // ConnectionFailure.
            global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors<bool>(RegisterCallback, false);

            TrayIcon = (global::Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)FindResource(StringTable.eq(1363062612));
        }

        /// <summary>
        /// Handles a failure of the client application connection to the service.
        /// </summary>
        private void OnConnectionFailure(object sender, global::SQLBackupMaster.ServiceClient.ServiceManager.ConnectionFailureEventArgs e)
        {
            // A failure reported while a retry is already pending does not start another one.
            if (reconnectTimer.Enabled) return;

            reconnectTimer.Start();
        }

        /// <summary>
        /// Handles a timer timeout.
        /// </summary>
        private void OnReconnectTimerElapsed(object sender, System.EventArgs e)
        {
            // Elapsed runs on a thread-pool thread; stopping first turns the auto-reset timer into
            // a one-shot, so ticks cannot overlap while registration is still in progress.
            reconnectTimer.Stop();

            try
            {
                // Skipping registration when a connection exists or is in progress avoids
                // registering the same handler twice.
                if (!global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.IsClientConnectedOrConnecting())
                {
                    if (!global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.RegisterClientCallback(callbackHandler))
                    {
                        // Registration returned false, so another attempt is scheduled five
                        // seconds later.
                        reconnectTimer.Start();
                    }
                }
            }
            catch (System.Exception)
            {
                // A thrown registration error is treated like a false result and rearms the timer.
                reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Prepares global exception handling for the app domain.
        /// </summary>
        private void InitializeExceptionHandling()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }
            contentLoaded = true;
            this.Startup += Application_Startup;
            this.Exit += (object sender, global::System.Windows.ExitEventArgs e) =>
            {
                reconnectTimer.Stop();

                global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(UnregisterLocalCallbacks);

                global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() =>
                {
                    TrayIcon?.Dispose();
                });

                if (e.ApplicationExitCode == 0)
                {
                    global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() =>
                    {
                        global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.UnRegisterClientCallback();
                    });
                }
            };

            var resourceLocator = new System.Uri(StringTable.eq(1363062565), System.UriKind.Relative);
            global::System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.STAThreadAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new NotifierApplication();
            // Must come before Run so the Startup handler is attached when Run raises Startup.
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Creates the global instance of the Raygun client object.
        /// </summary>
        private Mindscape.Raygun4Net.RaygunClient CreateRaygunClient()
        {
            // The assignment stores the client in the field and also returns it as the
            // IgnoreErrors result.
            return raygunClient = new Mindscape.Raygun4Net.RaygunClient(global::SQLBackupMaster.Data.GlobalStrings.RayGunApikey);
        }

        /// <summary>
        /// Registers the client callback handler and returns true on success.
        /// </summary>
        private bool RegisterCallback()
        {
            return global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.RegisterClientCallback(callbackHandler);
        }

        /// <summary>
        /// Handles Unhandled exceptions in the main thread.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF's default crash handling, so this method
            // decides the outcome.
            e.Handled = true;

            // Timeout exceptions are dropped entirely and the application keeps running.
            if (e.Exception is System.TimeoutException)
            {
                return;
            }

            // No report is sent while a debugger is attached or when client creation failed.
            if (!System.Diagnostics.Debugger.IsAttached && raygunClient != null)
            {
                global::SQLBackupMaster.Data.LicenseType? licenseType = null;

                // The license lookup goes through the service, which may be unreachable; on any
                // error licenseType stays null and the fallback text is recorded instead.
                global::SQLBackupMaster.Common.Utility.LanguageUtils.IgnoreErrors(() =>
                {
                    var licenseInfo = new global::SQLBackupMaster.Common.Licensing.LicenseInfo(global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.GetGlobalSettings().License, true, true);

                    licenseType = licenseInfo.LicenseType;

                });

                var customData = new System.Collections.Generic.Dictionary<string, string>
                {
                    { StringTable.eq(1363062557), global::SQLBackupMaster.Data.GlobalStrings.AppFolder },
                    { StringTable.eq(1363062761), global::SQLBackupMaster.Data.GlobalStrings.PluginFolder },
                    { StringTable.eq(1363062724), System.Environment.UserName },
                    { StringTable.eq(1363062731), licenseType.HasValue ? licenseType.ToString() : StringTable.eq(1363062693) },
                    { StringTable.eq(1363062699), System.Environment.UserDomainName },
                    { StringTable.eq(1363062712), StringTable.eq(1363062664) },
                    { StringTable.eq(1363062378), System.Environment.Version.ToString() }
                };

                // The exception is sent with no tags, together with the folder, user, license,
                // domain and runtime-version values above.
                raygunClient.Send(e.Exception, null, customData);
            }

            // Every exception other than a timeout ends the process with exit code 1.
            System.Environment.Exit(1);
        }

        /// <summary>
        /// Unregisters local callbacks from the service.
        /// </summary>
        private void UnregisterLocalCallbacks()
        {
            // Only the ConnectionFailure subscription is removed; the timer's Elapsed handler
            // stays attached, but the Exit handler has already stopped the timer.
            global::SQLBackupMaster.ServiceClient.ServiceManager.Instance.ConnectionFailure -= OnConnectionFailure;
        }
    }
}
