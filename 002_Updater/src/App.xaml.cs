using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Updater
{
    // Provides App specific behavior.
    public partial class App : Application, SingleInstance.ISingleInstanceApp
    {
        // Variables
        public static string[] args;
        internal static SingleInstance.SingleInstance _singleInstance = null;

        // Properties
        public static bool IsExiting { get; set; }
        public static bool ShowUpdaterOnClose { get; set; }
        /// <summary>
        /// Exposes the static flag to SingleInstance through the interface.
        /// </summary>
        bool SingleInstance.ISingleInstanceApp.IsExiting { get { return IsExiting; } }

        #region App Events

        // Method: Startup
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Set in Startup because WPF opens StartupUri only after this handler returns.
            this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);

            UpdaterCore.Start();
        }

        // Method: Exit
        private void OnExit(object sender, ExitEventArgs e)
        {
            UIThread.Cleanup(false);
            UpdaterCore.Shutdown();
        }

        /// <summary>
        ///   Restarts the Application
        /// </summary>
        public static void RestartApplication(int exitCode = 1)
        {
            try
            {
                UIThread.Cleanup(false);
                App.CleanupIcon();
                // The single-instance lock is released before the new process starts, so the new
                // process can claim it.
                _singleInstance.Cleanup();

                UpdaterCore.Instance.LogDebug("Restarting Application...");

                Process.Start(Assembly.GetExecutingAssembly().Location, String.Join(" ", args));

                // Environment.Exit does not raise Application.Exit, so OnExit never runs here.
                // That is why cleanup happens above.
                Environment.Exit(exitCode);
            }
            catch (Exception ex)
            {
                // If anything above fails, the process does not exit. The user is told and the app
                // keeps running.
                string message = "An unexpected Error occurred!";
                try
                {
                    // Tracing has its own try so that a failure in it cannot stop the message box.
                    UpdaterCore.Instance.ShowTraceOutput = true;
                    UpdaterCore.Instance.LogDebug(message + ": " + ex);
                }
                catch { }
                CustomMessageBox.ShowExclamation(message + Environment.NewLine +
                     "Cause: " + ex);
            }
        }

        /// <summary>
        ///   Shutdown the Application
        /// </summary>
        public static void ShutdownApplication(int exitCode = 0)
        {
            try
            {
                UIThread.Cleanup(false);
                _singleInstance.Cleanup();

                UpdaterCore.Instance.LogDebug("Shutting down Application...");

                Environment.Exit(exitCode);
            }
            catch (Exception ex)
            {
                string message = "An unexpected Error occurred!";
                try
                {
                    UpdaterCore.Instance.ShowTraceOutput = true;
                    UpdaterCore.Instance.LogDebug(message + ": " + ex);
                }
                catch { }
                CustomMessageBox.ShowExclamation(message + Environment.NewLine +
                     "Cause: " + ex);
            }
        }

        #endregion

        #region Handlers

        // Method: OnUnhandledException
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = null;
            // ExceptionObject may be null or something other than an Exception. Then only the
            // generic message is passed on.
            if (null != e)
            {
                if (e.ExceptionObject != null)
                {
                    if (e.ExceptionObject is Exception)
                    {
                        ex = e.ExceptionObject as Exception;
                    }
                }
            }

            // Catch Global Exception
            if (ex != null)
            {
                App.FatalErrorImpl("Why is this dead anyway? check: IsExiting" + ex);
                return;
            }

            App.FatalErrorImpl("Why is this dead anyway? check: IsExiting");
        }

        // Method: OnUnhandledExceptionFilter
        public static void OnUnhandledExceptionFilter(object sender, DispatcherUnhandledExceptionFilterEventArgs e)
        {
            // The filter runs first. RequestCatch lets the dispatcher's UnhandledException
            // handlers see this exception.
            e.RequestCatch = true;
            App.FatalErrorImpl("Why is this dead anyway? check: AppUnhandledException" + e.Exception);
        }

        // Method: OnDispatcherUnhandledException
        public static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Stops WPF from rethrowing, so FatalErrorImpl alone decides how the process ends.
            e.Handled = true;
            App.FatalErrorImpl("Why is this dead anyway? check: DispatcherUnhandledException" + e.Exception);
        }

        #endregion

        #region Helpers

        public void FatalError(string errorMessage)
        {
            App.FatalErrorImpl(errorMessage);
        }

        public static void FatalErrorImpl(string errorMessage)
        {
            try
            {
                // Without UpdaterCore.Instance no message box can be shown, so the error is only
                // traced.
                if (UpdaterCore.Instance != null)
                {
                    if (!String.IsNullOrWhiteSpace(errorMessage))
                    {
                        CustomMessageBox.ShowExclamation(UpdaterCore.Instance, "Fatal Error! Please clean install!", errorMessage);
                    }
                    else
                    {
                        CustomMessageBox.ShowExclamation(UpdaterCore.Instance, "Fatal Error! Please clean install!");
                    }
                }
                else
                {
                    Module.Trace("Fatal Error: " + errorMessage);
                }
            }
            catch (Exception ex)
            {
                Module.Trace("Fatal Error Failed: " + ex);
            }


            // Reached even when showing or tracing the error failed: it waits 500 ms, removes the
            // icon, then calls FatalExit(10).
            Thread.Sleep(TimeSpan.FromMilliseconds(500));
            App.CleanupIcon();

            // Exit
            SysUtils.FatalExit(10);
        }

        public static void CleanupIcon()
        {
            try
            {
                // Does nothing when there is no icon. A failure is only traced, so callers carry
                // on shutting down.
                if (UpdaterCore.NotifyIcon != null)
                {
                    UpdaterCore.RemoveNotification(UpdaterCore.NotifyIcon);
                }
            }
            catch
            {
                UpdaterCore.Instance.LogDebug("Cleanup Icon Failed!");
            }
        }

        public void ShowMainWindow()
        {
            try
            {
                // When called from another thread, the call is queued onto the UI thread without
                // waiting. All errors are swallowed.
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowMainWindow()), new object[0]);
                }
                else if (Application.Current.MainWindow != null)
                {
                    (Application.Current.MainWindow as MainWindow).Activate();
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion
    }
}
