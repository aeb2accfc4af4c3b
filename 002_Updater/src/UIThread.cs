using System;
using System.Windows;

namespace Updater
{
    /// <summary>
    /// Work that has to run on the application's dispatcher.
    /// </summary>
    public static class UIThread
    {
        /// <summary>
        /// Releases the main window's tray icon; waits for it unless asynchronous.
        /// </summary>
        public static void Cleanup(bool asynchronous)
        {
            Run(() =>
            {
                MainWindow window = MainWindow.GetMainWindow();
                if (window != null)
                {
                    window.DisposeIcon();
                }
            }, asynchronous);
        }

        public static void ShutdownApp(int exitCode)
        {
            Run(() => Application.Current.Shutdown(exitCode), false);
        }

        private static void Run(Action action, bool asynchronous)
        {
            if (asynchronous)
            {
                Application.Current.Dispatcher.BeginInvoke(action);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(action);
            }
        }
    }
}
