using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App;
using LoggerLibrary;

namespace Updater
{
    /// <summary>
    /// State and services the whole Updater shares.
    /// </summary>
    public static class UpdaterCore
    {
        private static bool exitInstance;

        /// <summary>
        /// The Updater's log.
        /// </summary>
        public static Logger Instance { get; } = new Logger(Metadata.Application.NAME);

        /// <summary>
        /// The tray icon MainWindow makes once it is loaded.
        /// </summary>
        public static NotifyIcon NotifyIcon { get; set; }

        public static string CurrentVersion { get; set; }

        public static bool AppConfigStartup
        {
            get { return Properties.Settings.Default.Startup; }
        }

        /// <summary>
        /// Makes Start end this instance once it is started (--test-restart-01).
        /// </summary>
        public static void SetExitInstance(bool exit)
        {
            exitInstance = exit;
        }

        public static void Start()
        {
            Instance.LogInformation("Updater started.");
            if (exitInstance)
            {
                App.ShutdownApplication();
            }
        }

        public static void Shutdown()
        {
            Instance.LogInformation("Updater shut down.");
            Instance.FlushToDisk();
        }

        public static void RemoveNotification(NotifyIcon icon)
        {
            icon.Visible = false;
            icon.Dispose();
            if (icon == NotifyIcon)
            {
                NotifyIcon = null;
            }
        }

        /// <summary>
        /// Not a DEBUG build, and, when checkDebugger is set, no debugger attached.
        /// </summary>
        public static bool IsProductionInstance(bool checkDebugger)
        {
            bool isDebug = false;

            #if DEBUG
            isDebug = true;
            #endif

            return !isDebug && !(checkDebugger && Debugger.IsAttached);
        }

        /// <summary>
        /// An exception naming another running process of this program, or null.
        /// </summary>
        public static Exception GetPrimaryTaskInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process other = Process.GetProcessesByName(current.ProcessName).FirstOrDefault(p => p.Id != current.Id);
            if (other == null)
            {
                return null;
            }
            return new Exception(string.Format("{0} is already running, PID: {1}", other.ProcessName, other.Id));
        }

        /// <summary>
        /// When that product version was installed, from its uninstall entry's InstallDate; null
        /// when none is recorded.
        /// </summary>
        public static DateTime? ReadStateTimestamp(Guid productVersion)
        {
            string installDate = Scripting.GetRegLocalMachineValue(ProductInfo.Product.UninstallKey + "\\" + productVersion.ToString("B"), "InstallDate", null) as string;
            DateTime timestamp;
            if (DateTime.TryParseExact(installDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
            {
                return timestamp;
            }
            return null;
        }
    }
}
