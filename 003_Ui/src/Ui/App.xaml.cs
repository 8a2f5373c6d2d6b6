/*
 * Runs the tray notification process. A second copy for the same user exits at once; otherwise it
 * registers a progress callback with the backup service and loads the tray icon. Connection
 * failures start a five-second timer that retries registration until the client is connected
 * again. Unhandled UI exceptions other than timeouts are reported and end the process. The exit
 * paths lead to Cleanup, which drops handlers and disposes the icon, and unregisters the callback
 * only on a zero exit code.
 */
using System;
using System.Diagnostics;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.ServiceClient;

namespace Ui
{
    public sealed partial class TrayApplication : Application
    {
        private readonly JobProgressCallbackHandler callbackHandler = new JobProgressCallbackHandler();
        /// <summary>
        /// Fires on a thread-pool thread every five seconds. The elapsed handler stops and restarts
        /// it explicitly, so AutoReset only matters while it is left running.
        /// </summary>
        private readonly Timer reconnectTimer = new Timer { Interval = 5000d, AutoReset = true };

        public TrayApplication()
        {
            SubscribeUnhandledExceptions();
            SystemEvents.SessionEnded += OnSessionEnded;
        }

        public TaskbarIcon TrayIcon { get; private set; }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // A second instance for the same user exits with code 1 before subscribing to
            // anything, so its Cleanup leaves the service callback registered.
            if (Utils.IsProcessAlreadyRunningForUser(AppDomain.CurrentDomain.FriendlyName, true))
            {
                RequestShutdown(1);
                return;
            }

            ServiceManager.Instance.ConnectionFailure += OnConnectionFailure;
            reconnectTimer.Elapsed += OnReconnectTimerElapsed;

            // Errors are swallowed so startup continues; the retry timer starts only when
            // ConnectionFailure is raised.
            LanguageUtils.IgnoreErrors(() =>
            {
                ServiceManager.Instance.RegisterClientCallback(callbackHandler);
            });

            TrayIcon = (TaskbarIcon)FindResource(r.bz(371292986));
        }

        private void OnConnectionFailure(object sender, ServiceManager.ConnectionFailureEventArgs e)
        {
            if (!reconnectTimer.Enabled)
            {
                reconnectTimer.Start();
            }
        }

        private void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped first so a slow registration attempt cannot overlap the next tick. It is
            // restarted only when the client is neither connected nor newly registered, or when
            // the attempt throws.
            reconnectTimer.Stop();

            try
            {
                if (!ServiceManager.Instance.IsClientConnectedOrConnecting() &&
                    !ServiceManager.Instance.RegisterClientCallback(callbackHandler))
                {
                    reconnectTimer.Start();
                }
            }
            catch (Exception)
            {
                reconnectTimer.Start();
            }
        }

        private void SubscribeUnhandledExceptions()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marked handled so WPF does not end the process on its own. A TimeoutException is
            // then ignored and the app keeps running.
            e.Handled = true;

            if (!(e.Exception is TimeoutException))
            {
                if (!Debugger.IsAttached)
                {
                    Telemetry.TrackException(e.Exception);
                }

                ForceExit(1);
            }
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            Cleanup(e.ApplicationExitCode);
        }

        private void RequestShutdown(int exitCode)
        {
            try
            {
                // If Shutdown throws, the process is ended directly so the exit still happens with
                // the same code.
                Shutdown(exitCode);
            }
            catch (Exception)
            {
                ForceExit(exitCode);
            }
        }

        private void ForceExit(int exitCode)
        {
            Cleanup(exitCode);
            LanguageUtils.IgnoreErrors(() => Environment.Exit(exitCode));
        }

        private void Cleanup(int exitCode)
        {
            // Each step is wrapped on its own so one failure does not skip the steps after it.
            LanguageUtils.IgnoreErrors(() => reconnectTimer.Elapsed -= OnReconnectTimerElapsed);
            LanguageUtils.IgnoreErrors(() => reconnectTimer.Stop());
            LanguageUtils.IgnoreErrors(() => ServiceManager.Instance.ConnectionFailure -= OnConnectionFailure);
            LanguageUtils.IgnoreErrors(() => DispatcherUnhandledException -= OnDispatcherUnhandledException);
            LanguageUtils.IgnoreErrors(() => TrayIcon?.Dispose());

            // Only a zero exit code, such as from a session end, unregisters the service callback.
            if (exitCode == 0)
            {
                LanguageUtils.IgnoreErrors(() =>
                {
                    ServiceManager.Instance.UnRegisterClientCallback();
                });
            }
        }

        private void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => RequestShutdown(0));
        }
    }
}
