using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

using UAC_Library;

namespace Updater
{
    public class WPFApp
    {
        //Methods
        [STAThread]
        public static void Main(string[] args)
        {
            #region Hook: Global Exception Handler

            // Hooked before anything else so that failures in tracing, task scheduling or
            // single-instance setup still reach the fatal error path.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(App.OnUnhandledException);
            Dispatcher.CurrentDispatcher.UnhandledExceptionFilter += new DispatcherUnhandledExceptionFilterEventHandler(App.OnUnhandledExceptionFilter);
            Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(App.OnDispatcherUnhandledException);

            #endregion

            UpdaterCore.Instance.LogDebug("Startup App...");

            #region Variables

            bool exitInstance = false;
            bool doRun = false;
            bool autoUpdated = false;
            try
            {
                if (args.Contains("--test-restart-01"))
                {
                    UpdaterCore.SetExitInstance(true);
                }
                // Both spellings make this process exit if another instance exists, but only
                // "--auto-update" also sets autoUpdated for the first task registration.
                if (args.Contains("--autoupdate") || args.Contains("--auto-update"))
                    exitInstance = true;
                if (args.Contains("--auto-update"))
                    autoUpdated = true;
                // After an "--autoupdated" launch the production check below is called with false
                // instead of true.
                if (args.Contains("--autoupdated"))
                    doRun = true;
            }
            catch { }

            #endregion

            App app;

            #region Init Start Variables

            try
            {
                if (UpdaterCore.AppConfigStartup)
                {
                    if (UpdaterCore.IsProductionInstance(doRun == false))
                    {
                        UACManager.ScheduleTask(UpdaterCore.Instance, UACManager.ScheduledTasksRunLevel.Highest, autoUpdated);
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowError(UpdaterCore.Instance, "Failed to create Task !", ex, null, null, null);
            }

            // This runs whatever AppConfigStartup says, always with autoUpdated false. A failure
            // is shown to the user but startup goes on.
            try
            {
                UACManager.ScheduleTask(UpdaterCore.Instance, UACManager.ScheduledTasksRunLevel.Highest, false);
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowError(UpdaterCore.Instance, "Failed to update Task !", ex, null, null, null);
            }


            #endregion

            app = new App();
            // Application.Current exists only after new App(), so this hook has to come after it.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App.OnDispatcherUnhandledException);
            // Stored before any restart can happen, because RestartApplication relaunches with
            // these same arguments.
            App.args = args;

            #region Single Instance

            App._singleInstance = new SingleInstance.SingleInstance(app, "Updater_SingleInstance_Lock", UpdaterCore.Instance);
            // True means this process goes on as the primary instance. False means it cleans up
            // and leaves without ever running the UI.
            if (App._singleInstance.Execute(exitInstance))
            {
                Exception eTaskInstance = UpdaterCore.GetPrimaryTaskInstance();
                if (eTaskInstance != null)
                {
                    CustomMessageBox.ShowExclamation(UpdaterCore.Instance, "Another Instance is already Running", eTaskInstance.ToString());
                }

                // If the version cannot be read, CurrentVersion is left as it was.
                try
                {
                    UpdaterCore.CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch { }
            }
            else
            {
                UpdaterCore.Instance.LogDebug("Another Instance is already Running !");

                //Schedule Mode
                System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

                // The shutdown mode was changed first, so that closing windows during cleanup does
                // not end the app before ShutdownApp runs.
                UIThread.Cleanup(false);

                App.CleanupIcon();

                // Close Current Instance
                UIThread.ShutdownApp(0);

                return;
            }

            #endregion

            #region Done

            app.InitializeComponent();
            app.Run();

            #endregion
        }
    }
}
