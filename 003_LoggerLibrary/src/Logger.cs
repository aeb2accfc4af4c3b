using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;

namespace LoggerLibrary
{
    public partial class Logger
    {
        private string AppName;
        public bool ShowTraceOutput = true;
        private Guid _accountID;
        private Timer loggingtimer;
        private BackgroundWorker backgroundworker;
        private LogEntryList _logList = new LogEntryList();
        private Dictionary<string, OccurrenceTimes> _Compress_N_Duplicates = new Dictionary<string, OccurrenceTimes>();

        public Logger(string applicationName)
            : this(applicationName, null, Guid.Empty)
        {}

        public Logger(string applicationName, bool? allowUpload)
            : this(applicationName, allowUpload, Guid.Empty)
        { }

        public Logger(string applicationName, Guid accountID)
            : this(applicationName, null, accountID)
        { }

        /// <summary>
        /// Constructor for Logger.
        /// </summary>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="allowUpload">Whether to allow upload, null = not specified.  If false or null, it will not sync up with the server. </param>
        /// <param name="accountID">AccountID.  Do not pass one in to NOT use an account.  Pass one in to use one.</param>
        public Logger(string applicationName, bool? allowUpload, Guid accountID)
        {
            // Defaults are set before the optional argument is applied, so AllowUpload stays false
            // unless true is passed.
            AppName = applicationName;
            _accountID = accountID;
            LogSizeKB_Max = 100;
            CompressDuplicates = true;
            AllowUpload = false;

            //Override defaults with user given parameters
            if (allowUpload.HasValue)
                AllowUpload = (bool)allowUpload;

            createLog();

            // Held in a field so the timer stays alive as long as the logger. The first run comes
            // after 60 seconds and then every 60 seconds.
            loggingtimer = new Timer(new TimerCallback(LoggingTimer_Callback));
            loggingtimer.Change(60000, 60000);

            // Set after the timer starts; this is safe because the first callback comes 60 seconds
            // later.
            LogLevel = LogType.Information;

            backgroundworker = new BackgroundWorker();
            backgroundworker.DoWork += new DoWorkEventHandler(backgroundworker_DoWork);
            LogDebug("Application started.  _appdir = " + _appDir);
            // getServerTime blocks on a service call, so the first sync runs on its own thread and
            // the constructor returns at once.
            new Thread(delegate()
            {
                getServerTime();
            }).Start();
        }
        /// <summary>
        /// Maximum size of the log in KB.
        /// </summary>
        public int LogSizeKB_Max { get; set; }
        
        /// <summary>
        /// Allow upload to the logging service.
        /// </summary>
        public bool AllowUpload { get; set; }
        void backgroundworker_DoWork(object sender, DoWorkEventArgs e)
        {
            pushSessionLogToServer();
        }



        /// <summary>
        /// The loglevel of this session.
        /// </summary>
        public LogType LogLevel { get; set; }

        /// <summary>
        /// Setting this only ever raises LogLevel to Verbose. Setting it to false leaves the level
        /// unchanged.
        /// </summary>
        [Obsolete("Use LogLevel to set the logging threshold")]
        public bool verbose { get { return LogLevel >= LogType.Verbose; } set { if (LogLevel < LogType.Verbose) LogLevel = LogType.Verbose; } }

        private void LoggingTimer_Callback(object state)
        {
            // The lock keeps two timer callbacks from both passing the IsBusy check, because
            // RunWorkerAsync throws while the worker is busy.
            lock (backgroundworker)
            {
                //Push log to the server
                if (!backgroundworker.IsBusy)
                    backgroundworker.RunWorkerAsync(true);
            }
        }


        /// <summary>
        /// Serializer for log entries.
        /// </summary>
        XmlSerializer XMLSerializer
        {
            get {
                // Built once on first use and reused for every read and write.
                return _XMLSerializer == null ? (_XMLSerializer = new XmlSerializer(typeof(LogEntryList))) : _XMLSerializer;
            }
        }
        XmlSerializer _XMLSerializer;

        /// <summary>
        /// Folder where the local log is kept.
        /// </summary>
        private string _appDir
        {
            // A per-user folder under local application data, so each Windows user keeps a
            // separate log.
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format("Logs\\{0}", Environment.UserName)); }
        }

        /// <summary>
        /// File name of the local log.
        /// </summary>
        private string AppPath
        {
            // Loggers created with the same application name share this file.
            get { return AppName + "_Log.xml"; }
        }

        /// <summary>
        /// Difference of time between this machine, and the server.
        /// </summary>
        public TimeSpan? ServerTimeDifference;
        DateTime? LastRefresh_ServerTimeDifference;
        Stopwatch serverTimeSW = new Stopwatch();
        /// <summary>
        /// Convert a timestamp given as local, to the same time as the server.
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        private DateTime ConvertTimeToServer(DateTime timestamp)
        {
            getServerTime();
            // Adds the server offset to the local time, then converts to UTC, giving the server's
            // time in UTC.
            DateTime localTime =timestamp.Add(ServerTimeDifference.Value);

            return localTime.ToUniversalTime();
        }
        /// <summary>
        /// [Blocking] Refreshes the local time data with the server's time.
        /// </summary>
        private void getServerTime()
        {
            try
            {
                if (LastRefresh_ServerTimeDifference.HasValue)
                {
                    // Expected now (last sync plus monotonic elapsed time) minus the wall clock.
                    // Within one second means the local clock has not jumped since the last sync,
                    // so the stored difference is reused and the service is not called.
                    TimeSpan drift = LastRefresh_ServerTimeDifference.Value.Add(serverTimeSW.Elapsed).Subtract(DateTime.Now);
                    if (Math.Abs(drift.TotalSeconds) <= 1.0)
                        return;
                }

                Stopwatch sw = new Stopwatch();
                var service = getNewLoggingService();
                sw.Start();
                DateTime serverTimeUTC = service.GetServerTimeUTC();
                sw.Stop();
                // 5000 ticks per millisecond is half the measured round trip, since 10000 ticks
                // make 1 ms. The reply is taken to have left the server midway, so a 200 ms round
                // trip adds 100 ms.
                DateTime serverSideTimeCalculation = serverTimeUTC.Add(TimeSpan.FromTicks((long)(sw.ElapsedMilliseconds * 5000.0)));
                DateTime localRuntime = DateTime.UtcNow;
                lock (this) {
                    // Estimated server UTC minus local UTC; this is positive when the server is
                    // ahead.
                    ServerTimeDifference = serverSideTimeCalculation.Subtract(localRuntime);
                    LastRefresh_ServerTimeDifference = DateTime.Now;  //When it was made
                    serverTimeSW.Reset();
                    serverTimeSW.Start();
                    LogDebug(string.Format("Server time diff: {0}", ServerTimeDifference));
                }
            }
            catch(Exception ex)
            {
                // On failure the previous difference, or null, is kept.
                LogDebug(string.Format("getServerTime() failed: {0}", ex.Message));
            }
        }
        private LoggerService.ILoggerService getNewLoggingService()
        {
            return new LoggerService.LoggerServiceClient();
        }


        /// <summary>
        /// [Blocking] Forces a push of the log to the server now.
        /// </summary>
        private void pushSessionLogToServer()
        {
            // Without an assigned account, or with upload disallowed, this only saves the log to
            // disk.
            if (_accountID != Guid.Empty)
            {
                if (AllowUpload)
                {
                    LoggerService.ILoggerService service = getNewLoggingService();
                    try
                    {
                        if (AppName == Constants.XmppService)
                        {
                            // When AppName equals Constants.XmppService, entries whose Category
                            // contains "UE Error" are dropped before upload, and the file is
                            // rewritten without them.
                            lock (this)
                                _logList.RemoveAll(t => t.kvpParams.ContainsKey("Category") && t.kvpParams["Category"].Contains("UE Error"));
                            FlushToDisk();
                        }

                        int count = 0;
                        while (_logList.Count > 0)
                        {
                            LogEntry entry;
                            lock (this)
                            {
                                // The entry is removed only after service.Log returns. A failed
                                // call leaves it first in the list for the next push.
                                entry = _logList[0];
                                // ServerTimeDifference.Value throws if no sync has succeeded yet.
                                // The catch below then ends this push with all entries kept.
                                service.Log(_accountID, default(DateTime?), ConvertTimeToServer(entry.time), entry.type.ToString(), AppName, entry.dictionaryParams);
                                _logList.Remove(entry);
                            }
                            // Sends at most one entry per second.
                            Thread.Sleep(TimeSpan.FromMilliseconds(1000));
                            // Saves every 10 uploads so the file follows the shrinking list if the
                            // process stops mid-push.
                            if (++count % 10 == 0)
                                FlushToDisk();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogDebug("pushSessionLogToServer() failed: " + ex.ToString());
                    }
                }
            }
            FlushToDisk();
        }
        /// <summary>
        /// Creates the log for local use.
        /// </summary>
        private void createLog()
        {
            lock (this)
            {
                try
                {
                    if (File.Exists(System.IO.Path.Combine(_appDir, AppPath)))
                    {
                        TextReader s = new StreamReader(System.IO.Path.Combine(_appDir, AppPath));
                        try
                        {
                            // The file must deserialize as LogEntryList with its "Logs" root.
                            // Renaming that root makes existing files fail here and be deleted
                            // below.
                            _logList = (LogEntryList)XMLSerializer.Deserialize(XmlReader.Create(s));
                            s.Close();
                        }
                        catch (Exception)
                        {
                            s.Close(); //Close the file.
                            // An unreadable file is deleted and the session starts with the empty
                            // list set at construction.
                            File.Delete(System.IO.Path.Combine(_appDir, AppPath));
                        }
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Flush the current log back to XML on disk, ensures the log is saved for the next time.
        /// </summary>
        /// <param name="numRetries"></param>
        public void FlushToDisk(int numRetries = 0)
        {
            lock (this)
            {
                //Check the size of us...
                try
                {
                    FileInfo logFI = new FileInfo(System.IO.Path.Combine(_appDir, AppPath));
                    if (logFI.Exists)
                    {
                        // Compares the file size with LogSizeKB_Max. A ratio of 1.0 or more
                        // triggers a trim of the oldest entries, which sit at the front.
                        double logSizeRatio = logFI.Length / (LogSizeKB_Max * 1024.0);
                        if (logSizeRatio >= 1.0)
                        {
                            // Removing this many and then half of the remainder leaves about N *
                            // 0.25 / ratio of N entries. Example: a 204,800-byte file, twice the
                            // 100 KB default, with 1000 entries gives ratio 2.0, currentMax 750 and
                            // trimDiff 250, so the 875 oldest entries go and 125 stay. Even at
                            // ratio 1.0, three quarters are dropped.
                            int currentMax = (int)((1.0 - 0.5 / logSizeRatio) * _logList.Count);
                            int trimDiff = (_logList.Count - currentMax);
                            currentMax += trimDiff / 2;
                            _logList.RemoveRange(0, currentMax);
                            var entry = new LogEntry();
                            entry.time = DateTime.Now;
                            entry.type = LogType.Information;
                            entry.entry = Constants.LogTrimTo;
                            entry.details = string.Format("Trimmed_By_N_Entries={0}, Entries_Left_After_Trim={1}", currentMax, _logList.Count);
                            _logList.Add(entry);
                        }
                    }
                }
                catch { }
                int attempts = 0;
                // Runs at least once. A numRetries of 0 or 1 both mean a single attempt, and
                // further attempts wait 250 ms each.
                do
                {
                    try
                    {
                        if (attempts > 0)
                            Thread.Sleep(250);

                        Directory.CreateDirectory(_appDir);
                        using (TextWriter sw = new StreamWriter(System.IO.Path.Combine(_appDir, AppPath)))
                            XMLSerializer.Serialize(sw, _logList);
                        return;
                    }
                    catch (Exception e)
                    {
                        LogDebug("Exception while saving log to disk: " + e.ToString());
                        attempts++;
                    }
                } while (attempts < numRetries);
                LogDebug("Exception while saving log to disk.");
            }
        }
        #region Logging Functions
        /// <summary>
        /// Determines if the logs should be compressed for duplicate events or not.
        /// </summary>
        public bool CompressDuplicates { get; set; }
        #region Private Logging Functions
        /// <summary>
        /// Adds an entry to the log.
        /// </summary>
        /// <param name="entryType">Can be 'Error' 'Warning' or 'Information'.</param>
        /// <param name="kvpParams">The serializable dictionary containing the params</param>
        /// <param name="timestamp"></param>
        void AddEntryToLog(LogType entryType, SerializeDictionary.SerializableDictionary<string, string> kvpParams, DateTime timestamp)
        {
            // Relies on the enum order. Error is lowest, so with LogLevel Information, Verbose
            // entries are dropped and all others kept.
            if (entryType > LogLevel)
                return; //Do not log if not log level.

            lock (this)
            {
                LogEntry e = new LogEntry() { time = timestamp, type = entryType, kvpParams = kvpParams };
                LogDebug(e.ToString(true));
                // The key leaves out the time, so entries with the same type and parameters count
                // as duplicates whatever their timestamps. Occurrences are recorded with the
                // current time rather than the entry's timestamp, and are never removed.
                string logHash = e.ToString(true);
                if (_Compress_N_Duplicates.ContainsKey(logHash))
                {
                    OccurrenceTimes occurrences = _Compress_N_Duplicates[logHash];
                    // OccurrenceTimes is a struct, but the copy holds the same List, so this Add
                    // reaches the stored value.
                    occurrences.Timestamps.Add(DateTime.Now);
                }
                else
                {
                    OccurrenceTimes occurrences = new OccurrenceTimes();
                    occurrences.Timestamps = new List<DateTime>();
                    occurrences.Timestamps.Add(DateTime.Now);
                    _Compress_N_Duplicates.Add(logHash, occurrences);
                }

                bool addToLog = true;
                if (CompressDuplicates)
                {
                    TimestampFilter filter = new TimestampFilter();
                    filter.Timestamp = DateTime.Now;
                    OccurrenceTimes occurrences = _Compress_N_Duplicates[logHash];
                    // The first 5 occurrences within 60 seconds are always logged; suppression
                    // starts at the sixth.
                    if (occurrences.Timestamps.FindAll(filter.IsWithinWindow).Count > 5)
                    {
                        // Uses the lifetime count, not the count inside the window. Once a burst
                        // passes 5 in 60 seconds, only the 15th, 25th, 35th... occurrences are
                        // kept. Each is marked with the count minus 5, so the 15th reads
                        // "Compressed 10 duplicate entries".
                        if ((occurrences.Timestamps.Count - 5) % 10 == 0)
                        {
                            if (e.details == null)
                                e.details = string.Format("Compressed {0} duplicate entries", (occurrences.Timestamps.Count - 5));
                            else
                                e.details = string.Format("Compressed {0} duplicate entries: {1}", (occurrences.Timestamps.Count - 5), e.details);
                        }
                        else
                        {
                            addToLog = false;
                        }
                    }
                }

                if (addToLog)
                    _logList.Add(e);
            }
        }

        /// <summary>
        /// Adds an entry to the log.
        /// </summary>
        /// <param name="entryType">Can be 'Error' 'Warning' or 'Information'.</param>
        /// <param name="entry"></param>
        /// <param name="details"></param>
        /// <param name="timestamp"></param>
        void AddEntryToLog(LogType entryType, string entry, string details, DateTime timestamp)
        {
            SerializeDictionary.SerializableDictionary<string, string> kvpParams = new SerializeDictionary.SerializableDictionary<string, string>();
            kvpParams.Add(Constants.Entry, entry);
            kvpParams.Add(Constants.Details, details);

            AddEntryToLog(entryType, kvpParams, timestamp);
        }
        #endregion

        //////////////////////////////
        //Error, Warning, Information 
        public void LogError(string entry) { AddEntryToLog(LogType.Error, entry, null, DateTime.Now); }
        public void LogWarning(string entry) { AddEntryToLog(LogType.Warning, entry, null, DateTime.Now); }
        public void LogInformation(string entry) { AddEntryToLog(LogType.Information, entry, null, DateTime.Now); }
        public void LogVerbose(string entry) { AddEntryToLog(LogType.Verbose, entry, null, DateTime.Now); }

        /// <summary>
        /// Log a debug message to the trace output when ShowTraceOutput is set.
        /// </summary>
        /// <param name="entry"></param>
        public void LogDebug(string entry) { if (ShowTraceOutput) { try { System.Diagnostics.Trace.WriteLine(string.Concat("Logger", DateTime.Now.ToString(), ": [", AppName, "] ", entry)); } catch { } } }
        public void LogError(string entry, string details) { AddEntryToLog(LogType.Error, entry, details, DateTime.Now); }
        public void LogWarning(string entry, string details) { AddEntryToLog(LogType.Warning, entry, details, DateTime.Now); }
        public void LogInformation(string entry, string details) { AddEntryToLog(LogType.Information, entry, details, DateTime.Now); }
        public void LogVerbose(string entry, string details) { AddEntryToLog(LogType.Verbose, entry, details, DateTime.Now); }

        public void LogError(string entry, string details, DateTime timestamp) { AddEntryToLog(LogType.Error, entry, details, timestamp); }
        public void LogWarning(string entry, string details, DateTime timestamp) { AddEntryToLog(LogType.Warning, entry, details, timestamp); }
        public void LogInformation(string entry, string details, DateTime timestamp) { AddEntryToLog(LogType.Information, entry, details, timestamp); }
        public void LogVerbose(string entry, string details, DateTime timestamp) { AddEntryToLog(LogType.Verbose, entry, details, timestamp); }

        public void LogError(SerializeDictionary.SerializableDictionary<string, string> KVPParams, DateTime timestamp) { AddEntryToLog(LogType.Error, KVPParams, timestamp); }
        public void LogWarning(SerializeDictionary.SerializableDictionary<string, string> KVPParams, DateTime timestamp) { AddEntryToLog(LogType.Warning, KVPParams, timestamp); }
        public void LogInformation(SerializeDictionary.SerializableDictionary<string, string> KVPParams, DateTime timestamp) { AddEntryToLog(LogType.Information, KVPParams, timestamp); }
        public void LogVerbose(SerializeDictionary.SerializableDictionary<string, string> KVPParams, DateTime timestamp) { AddEntryToLog(LogType.Verbose, KVPParams, timestamp); }

        public void LogError(SerializeDictionary.SerializableDictionary<string, string> KVPParams) { AddEntryToLog(LogType.Error, KVPParams, DateTime.Now); }
        public void LogWarning(SerializeDictionary.SerializableDictionary<string, string> KVPParams) { AddEntryToLog(LogType.Warning, KVPParams, DateTime.Now); }
        public void LogInformation(SerializeDictionary.SerializableDictionary<string, string> KVPParams) { AddEntryToLog(LogType.Information, KVPParams, DateTime.Now); }
        public void LogVerbose(SerializeDictionary.SerializableDictionary<string, string> KVPParams) { AddEntryToLog(LogType.Verbose, KVPParams, DateTime.Now); }
        #endregion

        /// <summary>
        /// Serialized Log entry collection
        /// </summary>
        [XmlRoot("Logs")]
        public class LogEntryList : List<LogEntry>
        { }
        /// <summary>
        /// A single log entry.
        /// </summary>
        public class LogEntry
        {
            public LogEntry()
            {}
            /// <summary>
            /// The actual local time when the event occured.  It is also converted to the serverTime, and that is what is logged on the server.
            /// </summary>
            public DateTime time { get; set; }
            /// <summary>
            /// Type of entry.  "Error", "Warning", "Information" or "Verbose".
            /// </summary>
            public LogType type { get; set; }
            /// <summary>
            /// Small text describing the entry.
            /// </summary>
            public string entry { get { if (kvpParams.ContainsKey(Constants.Entry)) return kvpParams[Constants.Entry]; else return null; } set { if (kvpParams.ContainsKey(Constants.Entry)) kvpParams[Constants.Entry] = value; else kvpParams.Add(Constants.Entry, value); } }
            /// <summary>
            /// Detailed text describing the entry.  This can contain the actually information about an error, and stacktrace information.
            /// </summary>
            public string details { get { if (kvpParams.ContainsKey(Constants.Details)) return kvpParams[Constants.Details]; else return null; } set { if (kvpParams.ContainsKey(Constants.Details)) kvpParams[Constants.Details] = value; else kvpParams.Add(Constants.Details, value); } }
            public SerializeDictionary.SerializableDictionary<string, string> kvpParams
            {
                get { return _kvpParams; }
                // Merges the given keys into the existing dictionary instead of replacing it. The
                // entry therefore keeps its own copy, and later edits such as setting details do
                // not reach the caller's dictionary. A null value throws.
                set
                {
                    foreach (string s in value.Keys)
                    {
                        if (_kvpParams.ContainsKey(s))
                            _kvpParams[s] = value[s];
                        else
                            _kvpParams.Add(s, value[s]);
                    }
                }
            }
            SerializeDictionary.SerializableDictionary<string, string> _kvpParams = new SerializeDictionary.SerializableDictionary<string, string>();
            /// <summary>
            /// A plain Dictionary copy for the service call. The serializer ignores it so the
            /// parameters are not written twice.
            /// </summary>
            [XmlIgnore]
            public Dictionary<string,string> dictionaryParams
            {
                get
                {
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> kvp in this.kvpParams)
                        d.Add(kvp.Key, kvp.Value);
                    return d;
                }
            }
            /// <summary>
            /// Produces text like [Warning] k1="a", k2="b"; the date is prefixed only when noDate
            /// is false.
            /// </summary>
            public string ToString(bool noDate)
            {
                string s = string.Empty;
                if (!noDate)
                    s += string.Format("[{0}]", this.time);
                s += string.Format("[{0}]", type);
                var dict = this.kvpParams;
                var arr = from d in dict select string.Format(" {0}=\"{1}\"", d.Key, d.Value);
                s += string.Join(",", arr.ToArray());
                return s;
            }
            public override string ToString()
            {
                return this.ToString(true);
            }
        }
        /// <summary>
        /// Matches occurrence times that lie within the duplicate window before Timestamp.
        /// </summary>
        private sealed class TimestampFilter
        {
            public DateTime Timestamp;
            public bool IsWithinWindow(DateTime value)
            {
                // Counts values less than 60 seconds before Timestamp. Later values give a
                // negative difference and are counted too.
                return Timestamp.Subtract(value) < TimeSpan.FromSeconds(60);
            }
        }
		/// <summary>
		/// The type of log.
		/// </summary>
        public enum LogType
        {
            /// <summary>
            /// Order matters: higher values are more detailed, and AddEntryToLog drops any type
            /// above LogLevel.
            /// </summary>
            Error, Warning, Information, Verbose,
        }
        private struct OccurrenceTimes
        {
            public List<DateTime> Timestamps;
        }
    }
}
