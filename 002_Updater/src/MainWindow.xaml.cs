using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using App;

namespace Updater
    {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, System.Windows.Forms.IWin32Window
        {
        [DllImport ("user32.dll", EntryPoint = "OpenInputDesktop", SetLastError = true)]
        static extern IntPtr OpenInputDesktop (uint dwFlags, bool fInherit, uint dwDesiredAccess);

        [DllImport ("user32.dll", SetLastError = true)]
        static extern bool CloseDesktop (IntPtr hDesktop);

        private static MainWindow _mainWindow = null;
        private NotifyIcon _notifyIcon;
        private const UInt32 DESKTOP_READOBJECTS = 0x0001;
        private const UInt32 DESKTOP_CREATEMENU = 0x0004;
        private const UInt32 DESKTOP_CREATEWINDOW = 0x0002;
        private const UInt32 DESKTOP_ENUMERATE = 0x0040;
        private const UInt32 DESKTOP_HOOKCONTROL = 0x0008;
        private const UInt32 DESKTOP_WRITEOBJECTS = 0x0080;
        private const UInt32 DF_ALLOWOTHERACCOUNTHOOK = 0x0001;
        private const UInt32 DESKTOP_SWITCHDESKTOP = 0x0100;
        private const UInt32 GENERIC_WRITE = 0x40000000;
        private App _app = (App) System.Windows.Application.Current;

        public MainWindow ()
            {
            // The static reference points to the last constructed window and is null until a
            // window is built.
            _mainWindow = this;
            InitializeComponent ();
            }

        /// <summary>
        /// The OnInitialized Window Event handler.
        /// </summary>
        private void OnInitialized (object sender, EventArgs e)
            {
            }

        /// <summary>
        /// The OnLoaded Window Event handler.
        /// </summary>
        private void OnLoaded (object sender, RoutedEventArgs e)
            {
            (PresentationSource.FromVisual (this) as HwndSource).CompositionTarget.RenderMode = RenderMode.SoftwareOnly; // Turn off hardware rendering in entire window.

            // NotifyIcon must be set up after the main window has been initialized.
            _notifyIcon = new NotifyIcon ();
            UpdaterCore.NotifyIcon = _notifyIcon; // Handed on so App.CleanupIcon can remove it.
            // NotifyIcon.Text throws on text of 64 or more characters, so name, minor version and
            // updater version together must stay under that.
            _notifyIcon.Text = string.Format ("{0} {1}\r\n{2}", Metadata.Application.NAME, Metadata.Application.MINOR_VERSION, UpdaterCore.CurrentVersion);
            _notifyIcon.Click += _notifyIcon_Click;
            _notifyIcon.DoubleClick += _notifyIcon_DoubleClick;
            _notifyIcon.Visible = (Properties.Settings.Default.ShowAppWithTrayIcon);

            try
                {
                _notifyIcon.Icon = Properties.Resources.Updater;
                }
            catch (Exception ex)
                {
                LogEvent.WriteEvent (LogEvent.LogType.Crash, Metadata.MethodName, ex);
                // Falls back to the stock application icon so the tray icon still has an image.
                _notifyIcon.Icon = System.Drawing.SystemIcons.Application; // Use SystemIcon.Application if any exceptions.
                }

            RefreshNotifyIcon ();

            try
                {
                Uri iconUri = new Uri (Metadata.Icon.UpdaterLogo);
                this.Icon = BitmapFrame.Create (iconUri);
                }
            catch (Exception ex)
                {
                // A failed window icon load is only logged, and the default window icon stays.
                LogEvent.WriteEvent (LogEvent.LogType.Crash, Metadata.MethodName, ex);
                }

            try
                {
                if (!Properties.Settings.Default.SaveLastWindowState)
                    {
                    // Setting Minimized here raises StateChanged, which hides the window to the
                    // tray at startup.
                    this.WindowState = WindowState.Minimized;
                    }
                else
                    {
                    // The saved ShowUpdaterOnClose value is applied only when the last window
                    // state is kept.
                    App.ShowUpdaterOnClose = Properties.Settings.Default.ShowUpdaterOnClose;
                    }
                }
            catch (Exception ex)
                {
                LogEvent.WriteEvent (LogEvent.LogType.Crash, Metadata.MethodName, ex);
                }
            }

        /// <summary>
        /// The OnClose Window Event handler.
        /// </summary>
        private void OnClose (object sender, System.ComponentModel.CancelEventArgs args)
            {
            // Closing is cancelled only when the tray icon is enabled. Otherwise the window is
            // still minimized and hidden, but the close goes ahead.
            args.Cancel = (Properties.Settings.Default.ShowAppWithTrayIcon);
            this.WindowState = WindowState.Minimized;
            RefreshIcon ();
            }

        /// <summary>
        /// The OnStateChanged Window Event handler.
        /// </summary>
        private void OnStateChanged (object sender, EventArgs args)
            {
            if (this.WindowState == WindowState.Minimized)
                {
                RefreshIcon ();
                }
            }

        /// <summary>
        /// The OnSizeChanged Window Event handler.
        /// </summary>
        private void OnSizeChanged (object sender, EventArgs e)
            {
            // A minimized window reports off-screen coordinates, so the bounds check is skipped
            // while minimized.
            if (this.WindowState != WindowState.Minimized) // Prevent when minimizing.
                {
                // Keeps Left within 0 to working width minus MINIMUM_WIDTH, and Top likewise with
                // height. For example, a 1920-wide area with a 300 minimum allows Left up to 1620.
                if ((this.Left > System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - Metadata.Window.Updater.MINIMUM_WIDTH) || (this.Left < 0) // Move back into viewable area.
                    || (this.Top > System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - Metadata.Window.Updater.MINIMUM_HEIGHT) || (this.Top < 0))
                    {
                    PositionWindow ();
                    }
                }
            }

        /// <summary>
        /// NotifyIcon Left Click Event handler.
        /// </summary>
        private void _notifyIcon_Click (object sender, EventArgs e)
            {
            ShowWindow ();
            }

        /// <summary>
        /// NotifyIcon Double Click Event handler.
        /// </summary>
        private void _notifyIcon_DoubleClick (object sender, EventArgs e)
            {
            ShowWindow ();
            }

        /// <summary>
        /// NotifyIcon BalloonTip Click Event handler.
        /// </summary>
        private void _notifyIcon_BalloonTipClicked (object sender, EventArgs e)
            {
            ShowWindow ();
            }

        /// <summary>
        /// Use Named Mutex Method using SingleInstance.cs.
        /// </summary>
        public void ShowFromOtherInstance ()
            {
            if (!this.CheckAccess ()) // Called by a non-UI thread.
                {
                // Reposts this call to the UI thread, so the window is only touched from its own
                // dispatcher.
                this.Dispatcher.BeginInvoke (new Action (() => ShowFromOtherInstance ()), new object [] { });
                return;
                }

            // An inactive window is not shown here; only the ShowUpdaterOnClose flag is raised.
            if (this.IsActive)
                {
                ShowWindow ();
                return;
                }

            App.ShowUpdaterOnClose = true;
            }

        /// <summary>
        /// Show and restore Updater Window. For use when the window is closed and hidden to a tray icon.
        /// </summary>
        public void ShowWindow ()
            {
            if (this.CheckAccess ()) // Called by a UI thread.
                {
                // Undoes the WindowStyle.None and taskbar removal made by RefreshIcon.
                this.WindowStyle = WindowStyle.ToolWindow;
                this.Visibility = Visibility.Visible;
                this.ShowInTaskbar = true;
                this.Show (); // WPF [NotifyIcon] Won't work if WPF [Window].ShowInTaskbar is set to false (Including the XAML)!
                this.Activate ();
                // Normal is set last, after Show and Activate. OnStateChanged hides the window
                // only on Minimized, so this restore does not send it back to the tray.
                this.WindowState = WindowState.Normal;
                return;
                }

            // Runs ShowWindow again on the UI thread. There CheckAccess passes, so the call does
            // not repost itself.
            this.Dispatcher.BeginInvoke (DispatcherPriority.Normal, // Send to Application Queue for UI Thread.
                new ShowWindowCallback (ShowWindow));
            }

        /// <summary>
        /// Hide Updater window. For use in minimizing the window to a tray icon.
        /// </summary>
        private void RefreshIcon ()
            {
            // Reverses ShowWindow. The window is only hidden, never closed, so ShowWindow can
            // bring it back.
            this.WindowStyle = WindowStyle.None;
            this.Hide ();
            this.Visibility = Visibility.Hidden;
            this.ShowInTaskbar = false;
            }

        /// <summary>
        /// Show or Hide the tray icon.
        /// </summary>
        private void RefreshNotifyIcon ()
            {
            // _notifyIcon is created only in OnLoaded, so it is null before that.
            if (_notifyIcon != null)
                {
                _notifyIcon.Visible = (Properties.Settings.Default.ShowAppWithTrayIcon);
                }
            }

        /// <summary>
        /// Returns the MainWindow object for this application.
        /// </summary>
        public static MainWindow GetMainWindow ()
            {
            return _mainWindow;
            }

        /// <summary>
        /// Dispose of the Tray Icon object.
        /// </summary>
        public void DisposeIcon ()
            {
            // Works on the static instance, not necessarily on the window this is called on.
            if (_mainWindow != null)
                {
                if (_mainWindow._notifyIcon != null)
                    {
                    _mainWindow._notifyIcon.Dispose ();
                    }
                }
            }

        /// <summary>
        /// Positions the Updater Window vertically center and horizontally 3/4 to the right.
        /// </summary>
        private void PositionWindow ()
            {
            Point position = new Point ();

            var desktop = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // With both divisors at 2, a 1040-high area and a 400-high window give Top 320.
            position.Y = (desktop.Height / Metadata.Window.Updater.VERTICALLY_CENTER) - (this.Height / Metadata.Window.Updater.VERTICALLY_CENTER_DIVIDER);

            position.X = (desktop.Width / Metadata.Window.Updater.HORIZONTALLY_CENTER) - (this.Width / Metadata.Window.Updater.HORIZONTALLY_CENTER_DIVIDER);

            this.Left = position.X;
            this.Top = position.Y;
            }

        /// <summary>
        /// Check if running from the duplicate, unprivileged desktop
        /// </summary>
        bool SwitchedDesktop
            {
            get
                {
                var currentInputDesktop = OpenInputDesktop (0, false, DESKTOP_READOBJECTS | DESKTOP_CREATEWINDOW | DESKTOP_ENUMERATE | DESKTOP_WRITEOBJECTS | DESKTOP_SWITCHDESKTOP);
                var switchableInputDesktop = OpenInputDesktop (0, false, DESKTOP_SWITCHDESKTOP | GENERIC_WRITE);
                // Both handles name the input desktop, so only whether each open was granted can
                // differ; the handles themselves always do.
                bool switched = (switchableInputDesktop == IntPtr.Zero) != (currentInputDesktop == IntPtr.Zero);
                CloseDesktop (currentInputDesktop);
                CloseDesktop (switchableInputDesktop);
                return switched;
                }
            }

        /// <summary>
        /// Lets this WPF window serve as a Windows Forms owner. The handle is zero until the
        /// window's source exists.
        /// </summary>
        IntPtr System.Windows.Forms.IWin32Window.Handle => new WindowInteropHelper (this).Handle;

        private delegate void DeferredCallback ();

        private delegate void ShowWindowCallback ();
        }
    }
