using System;
using System.Threading;
using LoggerLibrary;

namespace SingleInstance
{
    /// <summary>
    /// Keeps one running copy of an application through a named mutex. A later copy signals a
    /// named event, and the first copy answers it by showing its main window.
    /// </summary>
    public class SingleInstance
    {
        private readonly ISingleInstanceApp _app;
        private readonly string _lockName;
        private readonly Logger _logger;
        private Mutex _mutex;
        private EventWaitHandle _showEvent;
        private bool _ownsMutex;

        public SingleInstance(ISingleInstanceApp app, string lockName, Logger logger)
        {
            _app = app;
            _lockName = lockName;
            _logger = logger;
        }

        /// <summary>
        /// Returns true when this process is the primary instance. Otherwise asks the primary to
        /// show its window, unless exitInstance is set, and returns false.
        /// </summary>
        public bool Execute(bool exitInstance)
        {
            try
            {
                _mutex = new Mutex(true, _lockName, out _ownsMutex);
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _lockName + "_Show");

                if (!_ownsMutex)
                {
                    _logger.LogInformation("Another instance holds " + _lockName);
                    if (!exitInstance)
                        _showEvent.Set();
                    Cleanup();
                    return false;
                }

                // Background, so a waiting thread never keeps the process alive.
                Thread listener = new Thread(WaitForShowRequests);
                listener.IsBackground = true;
                listener.Start();
                return true;
            }
            catch (Exception ex)
            {
                _app.FatalError("Single instance check failed: " + ex.Message);
                return false;
            }
        }

        private void WaitForShowRequests()
        {
            try
            {
                // Polls so that the loop ends soon after the application starts exiting.
                while (!_app.IsExiting)
                {
                    EventWaitHandle showEvent = _showEvent;
                    if (showEvent == null)
                        return;
                    if (showEvent.WaitOne(250) && !_app.IsExiting)
                        _app.ShowMainWindow();
                }
            }
            catch (ObjectDisposedException)
            {
                // Cleanup closed the event; nothing is left to wait for.
            }
            catch (Exception ex)
            {
                _app.FatalError("Single instance listener failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the lock and the event, so a new process can claim them.
        /// </summary>
        public void Cleanup()
        {
            if (_mutex != null)
            {
                if (_ownsMutex)
                {
                    try { _mutex.ReleaseMutex(); }
                    catch (ApplicationException) { } // Held by another thread; closing frees it.
                    _ownsMutex = false;
                }
                _mutex.Close();
                _mutex = null;
            }
            if (_showEvent != null)
            {
                _showEvent.Close();
                _showEvent = null;
            }
        }
    }
}
