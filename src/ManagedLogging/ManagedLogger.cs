/*
 * Routes log calls to a file logger with an optional CSV side channel. Every Log, LogFunction and
 * LogModule overload ends in the private AddToLog. AddToLog first feeds the process-wide CSV
 * logger, then writes the line straight away or queues a LogMessageInfo snapshot on a lazily
 * created BaseAsyncTaskQueue. One Initialize overload must run before any message is written. The
 * registry-based overloads need Focus set first, read the CommServe and Base keys under
 * Galaxy\<focus>, and fill the static COMMSERVER and GXVERSION of FileLogManagedLogger. They then
 * build the file logger, mark the instance initialized and try once per process to set the CLR
 * thread-pool limit. disableAsync, eventLogged and the thread-pool flag are static, so every
 * instance in the process shares them.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using LorveTra;
using ManagedLogging.task;
using ManagedLogging.csv;

namespace ManagedLogging
{
    /// <summary>
    /// Managed Logging API for .net.
    /// </summary>
    public class ManagedLogger
    {
        /// <summary>
        /// Process-wide flag, set by the first caller through the double-checked lock in
        /// SetCLRThreadPoolMaxThreads. Once it is true, no instance reads the CLR registry key or
        /// changes the pool limits again.
        /// </summary>
        private static bool _isCLRMaxThreadsSet = false;
        /// <summary>
        /// Static lock shared by all instances, so only one thread in the process reads the CLR
        /// registry value and sets the pool limits.
        /// </summary>
        private static object _lock = new object();
        #region Constants
        
        /// <summary>
        /// Root of every registry path built here, for example Galaxy\&lt;focus&gt;\CommServe.
        /// LogEvents also uses it as the event-log source name.
        /// </summary>
        public const string GALAXY_REG_ROOT = "Galaxy";
        public const string EVENTMANAGERKEY = "EventManager";
        public const string COMMSERVER = "CommServe";
        public const string BASE = "Base";
        public const string MACHINES = "Machines";

        // Registry keys and values processed by the Managed Logger
        public const string GXVERSIONKEY = "sVERSION";
        public const string CSHOSTNAME = "sCSHOSTNAME";
        public const string CSCLIENTNAME = "sCSCLIENTNAME";
        public const string CLIENTNAME = "sPhysicalNodeName";
        public const string CLIENTHOSTNAME = "sHOSTNAME";
        public const string DISABLEASYNC = "sDISABLEASYNC";
        /// <summary>
        /// Prefix of a per-process value name: SetCLRThreadPoolMaxThreads appends "_" and the
        /// process name. A process named svc therefore reads nMAXCLRTHREADS_svc.
        /// </summary>
        public const string MAX_CLR_THREADS = "nMAXCLRTHREADS";

        /// <summary>
        /// Used only by the StringBuilder path in SetCLRThreadPoolMaxThreads; the other registry
        /// paths join with a literal "\\".
        /// </summary>
        private const string slashDelim = "\\";

        //webconsole reg key name
        public const string WEBCONSOLEKEY = "Webconsole";

        /// <summary>
        /// Read under the EventManager key. Only an integer value of exactly 1 makes
        /// CustomizeLogAppName prefix the application name with the client name.
        /// </summary>
        public const string PREFIX_LOGFILENAME_WITH_CLIENTNAME = "PrefixLogFileNameWithClientName";
        #endregion
        
        #region Private fields

        private string _logFileName;
        private string _eventLogName;
        private string _regKey;
        private string _logLvlRegValueName;
        private string _fileLogLvlRegValueName;
        private string _eventLogLvlRegValueName;
        private string _loggerApplicationName;
        /// <summary>
        /// Holds the IO-thread maximum read from the pool. It is passed back unchanged to
        /// SetMaxThreads, so only the worker limit is altered.
        /// </summary>
        private int _maxIOThreads;

        /// <summary>
        /// Target of every file write. It stays null until an Initialize overload runs, and the
        /// setters and helpers that touch it do nothing while it is null.
        /// </summary>
        private FileLogManagedLogger loggerObj;

        /// <summary>
        /// Created on first use by TaskQueue and set back to null by Deinitialize after disposal,
        /// so a later async message creates a fresh queue.
        /// </summary>
        private BaseAsyncTaskQueue taskQueue;

        /// <summary>
        /// Registry sub-key under Galaxy. The registry-based Initialize overloads throw if it is
        /// empty, and it must be set before LoggerApplicationName for the client-name prefix to
        /// apply.
        /// </summary>
        private string _focus;
        private ulong _jobId;
        private bool _initialized;
        private bool _console;
        /// <summary>
        /// Messages with a level at or below this reach the console once EnableConsole has turned
        /// console output on.
        /// </summary>
        private int _consoleLevel = 1;

        #endregion

        #region Protected Properties
        /// <summary>
        /// Double-checked creation under lock(this), so threads sending their first async message
        /// at the same time share one queue. AddToLog also locks this instance while it sets up the
        /// CSV logger.
        /// </summary>
        public BaseAsyncTaskQueue TaskQueue
        {

            get
            {
                if (taskQueue == null)
                {
                    lock (this)
                    {
                        if (taskQueue == null)
                        {
                            taskQueue = GetAsyncTaskQ();
                        }
                    }
                }
                return taskQueue;
            }
        }

        #endregion
        /// <summary>
        /// Overridable factory for the queue. The default passes the application name, or an empty
        /// string when none is set.
        /// </summary>
        protected virtual BaseAsyncTaskQueue GetAsyncTaskQ()
        {
            return new CVLogAsyncTask(_loggerApplicationName ?? string.Empty);
        }

        #region Public Interfaces

        //we can set maximum number of threads per process for .NET CLR using ManagedLogger::MaxWorkerThreadsForThreadPool in interface.jsn.
        public int MaxWorkerThreadsForThreadPool { get { return _maxWorkerThreads; } set { _maxWorkerThreads = value; } }
        /// <summary>
        /// Worker-thread target. SetCLRThreadPoolMaxThreads replaces it with a positive per-process
        /// registry value and applies it only when it differs from the pool's current maximum, so
        /// setting it only matters on the instance that initializes first.
        /// </summary>
        private int _maxWorkerThreads = 1000;
        
        public ulong JobId { get { return _jobId; } set { _jobId = value; } }

        public string EventLogName { get { return this._eventLogName; } set { this._eventLogName = value; } }

        public string RegistryKey { get { return this._regKey; } set { this._regKey = value; } }
        
        /// <summary>
        /// Setting the shared level name also fills the file and event level names, but only those
        /// still empty. Setting FileLogLvlRegValueName first therefore keeps its own value.
        /// </summary>
        public string LogLvlRegValueName
        {
            get { return this._logLvlRegValueName; }
            set
            {
                this._logLvlRegValueName = value;
                if (string.IsNullOrEmpty(this._fileLogLvlRegValueName))
                    this._fileLogLvlRegValueName = _logLvlRegValueName;
                if (string.IsNullOrEmpty(this._eventLogLvlRegValueName))
                    this._eventLogLvlRegValueName = _logLvlRegValueName;
            }
        }

        public string FileLogLvlRegValueName
        {
            get { return this._fileLogLvlRegValueName; }
            set { this._fileLogLvlRegValueName = value; }
        }

        public string EventLogLvlRegValueName
        {
            get { return this._eventLogLvlRegValueName; }
            set { this._eventLogLvlRegValueName = value; }
        }

        /// <summary>
        /// The getter never returns null: an unset name reads as an empty string.
        /// </summary>
        public string LoggerApplicationName
        {
            get
            {
                if (string.IsNullOrEmpty(_loggerApplicationName))
                {
                    return string.Empty;
                }
                else
                {
                    return _loggerApplicationName;
                }
            }
            // Stores the customized name and copies it into the log file name and event log name
            // only while those are empty. The first assignment therefore fixes them, and later
            // renames leave them as they were. Example: "backup" with the prefix flag at 1 and
            // client "c1" becomes "cl_c1_backup".
            set
            {
                _loggerApplicationName = CustomizeLogAppName(value);
                if (string.IsNullOrEmpty(this._logFileName))
                {
                    this._logFileName = _loggerApplicationName;
                }
                if (string.IsNullOrEmpty(this._eventLogName))
                {
                    this._eventLogName = _loggerApplicationName;
                }
            }
        }

        public string GetLogFileName()
        {
            return _logFileName;
        }

        public string Focus { get { return _focus; } set { _focus = value; } }

        public bool IsInitialized { get { return _initialized; } }

        /// <summary>
        /// Reads 0 until Initialize succeeds and again after Deinitialize, even though loggerObj
        /// still exists then.
        /// </summary>
        public int GetLogLevel
        {
            get { return (this.IsInitialized && loggerObj != null) ? loggerObj.LogLevelValue : 0; }
        }

        /// <summary>
        /// Write-only pass-through that is ignored before Initialize creates loggerObj, so it must
        /// be set afterwards.
        /// </summary>
        public bool PruneOlderLogs
        {
            set
            {
                if (loggerObj != null)
                {
                    loggerObj.PruneOlderLogs = value;
                }
            }
        }

        /// <summary>
        /// Like PruneOlderLogs, this is ignored until loggerObj exists. Turning it off before the
        /// first message also makes AddToLog skip CSV logger setup.
        /// </summary>
        public bool RegistryLogging
        {
            set
            {
                if (loggerObj != null)
                {
                    loggerObj.RegistryLogging = value;
                }
            }
        }

        #endregion

        #region Constructor & Destructor

        public ManagedLogger() { }

        public ManagedLogger(bool noRegistry)
        {
            if (!noRegistry)
            {
                if (this._initialized)
                {
                    this.ResetLogParameters();
                }
            }
        }
        #endregion
        #region PublicMethods

        /// <summary>
        /// Defaults to async writing.
        /// </summary>
        public void Initialize(string applicationName)
        {
            this.Initialize(applicationName, true);
        }

        /// <summary>
        /// Intialize the logger.
        /// </summary>
        public void Initialize(string applicationName, bool useAsync)
        {
            try
            {
                // Both checks run before any state changes. Later steps do change state, so a
                // registry failure still leaves LoggerApplicationName set.
                if (string.IsNullOrEmpty(applicationName))
                {
                    throw new ApplicationException("Applicaiton name is empty");
                }
                if (string.IsNullOrEmpty(this._focus))
                {
                    throw new ApplicationException("Focus not set");
                }

                this.LoggerApplicationName = applicationName;

                string regkey = null;
                regkey = GALAXY_REG_ROOT + "\\" + this._focus + "\\" + COMMSERVER;
                
                CvRegistryKey reg = CvRegistry.OpenKey(regkey);
                if (reg == null)
                {
                    throw new ApplicationException(String.Format("RegistryKey [{0}] not found.", regkey));
                }

                string value;
                // Stored in a static field shared by every FileLogManagedLogger as "client:host".
                // Client "a" and host "b" give "a:b".
                value = reg.GetValue(CSCLIENTNAME);

                string chost;
                chost = reg.GetValue(CSHOSTNAME);
                ManagedLogging.FileLogManagedLogger.COMMSERVER = string.Format("{0}:{1}", value, chost);

                regkey = GALAXY_REG_ROOT + "\\" + this._focus + "\\" + BASE;
                reg = CvRegistry.OpenKey(regkey);
                if (reg == null)
                {
                    throw new ApplicationException(string.Format("Registrykey [{0}] not found.", regkey));
                }
                    
                ManagedLogging.FileLogManagedLogger.GXVERSION = reg.GetValue(GXVERSIONKEY);
                // Key the file logger reads its level from. It is also the key AddToLog passes to
                // the CSV logger.
                RegistryKey = GALAXY_REG_ROOT + "\\" + this._focus + "\\" + EVENTMANAGERKEY;

                // Static field: each Initialize on any instance overwrites it, so the most recent
                // reading decides sync or async writing for the whole process.
                disableAsync = GetAsyncRegValue();

                // This overload passes _logFileName, which the name setter fills only when it is
                // empty, and calls the constructor directly. The CreateFileLogManagedLogger
                // override in ManagedLoggerDynamic therefore does not apply here.
                loggerObj = new FileLogManagedLogger(this._regKey, _logFileName, true, 64, "",useAsync);

                // Set only after every step that can throw succeeded, so a throw leaves
                // IsInitialized false even when loggerObj was already replaced. Set before the
                // thread-pool lines are logged, since the queue's worker drops lines while the
                // level reads 0.
                this._initialized = true;

                SetCLRThreadPoolMaxThreads();
            }
            catch (Exception e)
            {
                // Reported to the event log at most once per process, then rethrown with the
                // original exception as inner exception.
                string error = string.Format("Managed logger can not be initialized. {0}", e.Message);
                LogEvents(error, e);
                throw new ApplicationException(error, e);
            }
        }

        /// <summary>
        /// Writes at most one warning per process, guarded by the static eventLogged. Errors from
        /// the event log itself are swallowed so the caller's own exception still propagates.
        /// </summary>
        private static void LogEvents(string message , Exception ex)
        {
            try
            {
                if (!eventLogged)
                {
                    EventLog.WriteEntry(GALAXY_REG_ROOT, string.Format("Error in managed logger:[{0}] Message: [{1}] Process:[{2}] Stacktrace:[{3}]",
                   message,
                   ex.Message,
                   System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    ex.StackTrace), EventLogEntryType.Warning);
                    eventLogged = true;
                }
            }
            catch (Exception)
            {
                //no exception in eventlog for not breaking the flow
            }
        }
        // Initialize the Logger
        public void Initialize(string applicationName, int maxLogFiles, int logFileSize, int bufferSize = 64, bool compress = false, 
                               bool shared = true, String folderExtension = "", bool useAsync = true)
        {
            // Same registry steps as the two-argument overload, plus file count, size, buffer,
            // compression and folder extension settings for the file logger.
            try
            {
                if (string.IsNullOrEmpty(applicationName))
                {
                    throw new ApplicationException("Applicaiton name is empty");
                }
                if (string.IsNullOrEmpty(this.Focus))
                {
                    throw new ApplicationException("Focus not set");
                }

                this.LoggerApplicationName = applicationName;

                string regkey = null;
                regkey = GALAXY_REG_ROOT + "\\" + this._focus + "\\" + COMMSERVER;

                CvRegistryKey reg = CvRegistry.OpenKey(regkey);
                if (reg == null)
                {
                    throw new ApplicationException(string.Format("RegistryKey [{0}] not found.", regkey));
                }

                string value;
                value = reg.GetValue(CSCLIENTNAME);

                string chost;
                chost = reg.GetValue(CSHOSTNAME);
                ManagedLogging.FileLogManagedLogger.COMMSERVER = string.Format("{0}:{1}", value, chost);

                regkey = GALAXY_REG_ROOT + "\\" + this._focus + "\\" + BASE;
                reg = CvRegistry.OpenKey(regkey);
                if (reg == null)
                {
                    throw new ApplicationException(string.Format("RegistryKey [{0}] not found.", regkey));
                }

                ManagedLogging.FileLogManagedLogger.GXVERSION = reg.GetValue(GXVERSIONKEY);
                
                RegistryKey = GALAXY_REG_ROOT + "\\" + this._focus + "\\" + EVENTMANAGERKEY;
                disableAsync = GetAsyncRegValue();
                // Built through the virtual factory, so ManagedLoggerDynamic substitutes its
                // dynamic file logger with the same arguments.
                loggerObj = CreateFileLogManagedLogger(RegistryKey, LoggerApplicationName, shared, bufferSize, folderExtension, useAsync);

                // A negative count means no limit on log files; zero or more is stored as the
                // maximum as given.
                if (maxLogFiles < 0)
                {
                    loggerObj.UnlimitedLogFiles = true;
                }
                else
                {
                    loggerObj.MaxLogFiles = maxLogFiles;
                }
                // A size of zero or less keeps whatever size the file logger already has.
                if (logFileSize > 0)
                {
                    loggerObj.LogFileSize = logFileSize;
                }

                loggerObj.Compress = compress;

                this._initialized = true;

                SetCLRThreadPoolMaxThreads();
            }
            catch (Exception ex)
            {
                string mexception = string.Format("Error in initializing ManagedLogger. {0}", ex.Message);
                LogEvents(mexception, ex);
                // Unlike the two-argument overload, this rethrow carries only the message, not the
                // inner exception.
                throw new ApplicationException(mexception);
            }
        }

        internal virtual FileLogManagedLogger CreateFileLogManagedLogger(string logLevelRegKey, string applicationName, bool shared = true, int bufferSize = 64, string folderExtension = "", bool useAsync = true)
        {
         return  new FileLogManagedLogger(logLevelRegKey, applicationName, shared, bufferSize, folderExtension, useAsync);

        }

        // Initialize schild agent logger which will not use registry hive for log settings
        public void Initialize(string logFilePath, string applicationName, string commServer, string version, int logLevel , int maxLogFiles, int logFileSize, bool isShared)
        {
            this.Initialize(logFilePath, applicationName, commServer, version, logLevel, maxLogFiles, logFileSize, isShared, true);
        }

        public void Initialize(string logFilePath, string applicationName, string commServer, string version, int logLevel, int maxLogFiles, int logFileSize, bool isShared,
                               bool useAsync)
        {
            // No Focus check and no registry reads; every setting comes from the arguments. The
            // static COMMSERVER and GXVERSION are overwritten for every FileLogManagedLogger in
            // the process.
            this.LoggerApplicationName = applicationName;

            FileLogManagedLogger.COMMSERVER = commServer;
            FileLogManagedLogger.GXVERSION = version;

            //Initialize the managed logger without using registry values.
            loggerObj = new FileLogManagedLogger(logFilePath, applicationName, logLevel, maxLogFiles, logFileSize, useAsync, isShared);

            //No registry settings to be used
            loggerObj.RegistryLogging = false;
            
            // With RegistryLogging off, the first AddToLog marks the CSV logger initialized
            // without setting it up.
            this._initialized = true;

            SetCLRThreadPoolMaxThreads();            
        }

        /// <summary>
        /// Trace: if the pool reports 32767 workers and nMAXCLRTHREADS_svc holds 500,
        /// _maxWorkerThreads becomes 500 and SetMaxThreads(500, io) is called. With no registry
        /// value, the default 1000 is applied, because it differs from 32767.
        /// </summary>
        private void SetCLRThreadPoolMaxThreads()
        {
            //this function will be called during the logger initialization.
            //It may get called by each thread who initialzes the logger.
            //So, we can not use _isCLRMaxThreadsSet flag alone to ensure setThreadPoolMaxThreads() reads registry setting once.
            //For example:
            //first call to SetCLRThreadPoolMaxThreads passes _isCLRMaxThreadsSet flag and reads registry setting nMAXCLRTHREADS_AGENTNAME.
            //second call to SetCLRThreadPoolMaxThreads also passed _isCLRMaxThreadsSet flag, since first thread still did not set flag _isCLRMaxThreadsSet = true and it also reads registry setting.
            //To handle multiple threads, lock is used here when try to read registry setting and setting _isCLRMaxThreadsSet flag.
            int maxWorkerThreads, maxIOThreads;

            // Used only in the log lines and in the per-process registry value name.
            int processId = System.Diagnostics.Process.GetCurrentProcess().Id;
            string processName =  System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            if (!_isCLRMaxThreadsSet)
            {
                lock (_lock)
                {
                    if (!_isCLRMaxThreadsSet)
                    {
                        // Fills a local with the current worker maximum and the instance field
                        // with the IO maximum.
                        LorveTra.CvThreadPool.GetMaxThreads(out maxWorkerThreads, out _maxIOThreads);

                        LogModuleFunction(1, string.Empty, "ManagedLogger::SetCLRThreadPoolMaxThreads", _jobId, "CLR ThreadPool's maxWorkerThreads = [{0}], maxIOThreads = [{1}], PID [{2}], ProcessName = [{3}].", maxWorkerThreads, _maxIOThreads, processId, processName);

                        //Read registry key and override default from interface.jsn, if exists.
                        StringBuilder path = new StringBuilder();
                        path.Append(GALAXY_REG_ROOT);
                        path.Append(slashDelim);
                        path.Append(_focus);
                        path.Append(slashDelim);
                        path.Append("CLR");
                        LorveTra.CvRegistryKey regBase = LorveTra.CvRegistry.OpenKey(path.ToString());
                        if (regBase != null)
                        {
                            int maxClrThreads;
                            string key = string.Concat(MAX_CLR_THREADS, "_", processName);
                            // A missing or non-numeric value leaves maxClrThreads at 0. The check
                            // below also ignores negative values, so the current target stands.
                            int.TryParse(regBase.GetValue(key), out maxClrThreads);
                            if (maxClrThreads > 0)
                            {
                                LogModuleFunction(1, string.Empty, "ManagedLogger::SetCLRThreadPoolMaxThreads", _jobId, "Registry value found. {0} = [{1}]", key, maxClrThreads);
                                _maxWorkerThreads = maxClrThreads;
                            }
                        }
                        // SetMaxThreads runs only when the target differs from the current
                        // maximum. A failed call is only logged, and the flag below is still set,
                        // so no later Initialize retries.
                        LogModuleFunction(1, string.Empty, "ManagedLogger::SetCLRThreadPoolMaxThreads", _jobId, "Setting CLR ThreadPool's maxWorkerThreads = [{0}], maxIOThreads = [{1}] PID = [{2}], ProcessName = [{3}].", _maxWorkerThreads, _maxIOThreads, processId, processName);
                        //Set thread pool max threads.
                        if ((_maxWorkerThreads != maxWorkerThreads) && (LorveTra.CvThreadPool.SetMaxThreads(_maxWorkerThreads, _maxIOThreads) == false))
                        {
                            LogModuleFunction(1, string.Empty, "ManagedLogger::SetCLRThreadPoolMaxThreads", _jobId, "Failed to set CLR ThreadPool's max threads. PID = [{0}], ProcessName = [{1}]", processId, processName);
                        }

                        // Set inside the lock after the attempt, whether or not it succeeded.
                        _isCLRMaxThreadsSet = true;
                    }
                }
            }
            else
            {
                //Getting maxWorkerThreads to log.
                LorveTra.CvThreadPool.GetMaxThreads(out maxWorkerThreads, out _maxIOThreads);
                // Every later Initialize in the process, including one on this same instance,
                // lands here. It only refreshes _maxIOThreads and logs the current values.
                LogModuleFunction(1, string.Empty, "ManagedLogger::SetCLRThreadPoolMaxThreads", _jobId, "CLR ThreadPool's max threads is already set by another thread in the process. maxWorkerThreads = [{0}], maxIOThreads = [{1}], PID = [{2}], ProcessName = [{3}].", maxWorkerThreads, _maxIOThreads, processId, processName);
            }
        }

        // De-initialize the logger
        public void Deinitialize()
        {
            // Does nothing when not initialized. If a dispose throws, _initialized stays true, so
            // a later call tries again.
            try
            {
                if (this._initialized == true)
                {
                    // The queue drains and flushes while the logger still counts as initialized,
                    // since its worker drops messages once the level reads 0.
                    if (taskQueue != null)
                    {
                        taskQueue.Dispose();
                        taskQueue = null;
                    }
                    // Disposed after the queue so that queued entries still have a logger to write
                    // to.
                    loggerObj.Dispose();
                    this._initialized = false;
                }
            }
            catch (Exception ex)
            {
                LogEvents("Error in Deinitializing ManagedLogger", ex);
                throw new ApplicationException("Error in Deinitializing ManagedLogger");
            }
        }
        // Reset log parameters
        public void ResetLogParameters()
        {
            // Passes through to the file logger; does nothing before Initialize.
            if (loggerObj != null)
            {
                loggerObj.ResetLogParameters();
            }
        }

        // Enable console logging for the file logger
        public void EnableConsole(int consoleLevel)
        {
            // Takes effect immediately for both queued and direct writes. LogBatch ignores the
            // level and echoes every batch.
            _console = true;
            _consoleLevel = consoleLevel;
        }

        /// <summary>
        /// Shared mode lets other processes read and write the log file (ReadWrite); otherwise
        /// access is exclusive (None). Does nothing before Initialize.
        /// </summary>
        public void setAccessMethodShared(bool isShared)
        {
            if (loggerObj != null)
            {
                if (isShared == true)
                {
                    loggerObj.AccessMode = FileShare.ReadWrite;
                }
                else
                {
                    loggerObj.AccessMode = FileShare.None;
                }
            }
        }

        /// <summary>
        /// Values are passed on as given, with no negative-means-unlimited or zero-size handling as
        /// in Initialize. Does nothing before Initialize.
        /// </summary>
        public void setLoggingParameters(int maxLogFiles, int maxLogFilesDefault, int logFileSize, int logFileSizeDefault)
        {
            if (loggerObj != null)
            {
                loggerObj.MaxLogFiles = maxLogFiles;
                loggerObj.DefaultMaxLogFiles = maxLogFilesDefault;

                loggerObj.LogFileSize = logFileSize;
                loggerObj.DefaultLogFileSize = logFileSizeDefault;
            }
        }

        //Overloaded functions
        private void AddToLog(int level, string moduleName, string functionName, ulong jobId, string formatString, params object[] argList)
        {
            // An empty id makes a queued LogMessageInfo record the calling thread's id when the
            // message is created.
            string threadId = string.Empty;
            AddToLog( level, moduleName,  functionName, jobId, threadId, formatString, argList);
        }
        
        //Overloaded functions
        
        private void AddToLog(int level, string moduleName, string functionName, ulong jobId, string threadId, string formatString, params object[] argList)
        {      
            // The CSV logger is static, so the first instance that logs decides its setup for the
            // whole process. Setup is double-checked under this instance's lock.
            try
            {
                if (!SolrDynamicCSVLogger.IsInitalized)
                {
                    lock (this)
                    {
                        if (!SolrDynamicCSVLogger.IsInitalized)
                        {
                            // With no level key, or with registry logging turned off, the CSV
                            // logger is only marked initialized and is never set up. Every later
                            // call in any instance then skips setup.
                            if (string.IsNullOrEmpty(RegistryKey) || (loggerObj != null && !loggerObj.RegistryLogging))
                            {
                                SolrDynamicCSVLogger.IsInitalized = true;
                            }
                            else
                            {
                                SolrDynamicCSVLogger.getInstance().Initalize(_focus, (loggerObj != null) ? loggerObj.LogFileDir : string.Empty, RegistryKey);
                            }
                        }
                    }
                }
                // CSV records carry a UTC timestamp such as 2000-01-02T03:04:05Z. The message is
                // formatted only when arguments exist, and any error here is swallowed so the file
                // write below still happens.
                if (SolrDynamicCSVLogger.IsValid)
                {
                    SolrDynamicCSVLogger.getInstance().Add(functionName, Environment.MachineName,                              
                                (loggerObj != null) ? loggerObj.ApplicationName : "Default",
                                    Process.GetCurrentProcess().Id.ToString(),
                            Thread.CurrentThread.ManagedThreadId.ToString(),
                            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            level,
                            jobId,
                            moduleName,
                            functionName,
                            (argList != null && argList.Length > 0) ? string.Format(formatString, argList) : formatString
                            );
                }
            }
            catch (Exception)
            {
                //dont do anything here .It is not enough to throw exception in managed logger.
            }
            // Level filter against the file logger's level: with level 3, messages at 1, 2 and 3
            // are written and 4 is dropped. Nothing is written while loggerObj is null.
            if (loggerObj != null && loggerObj.LogLevelValue >= level)
            {
                // Writes on the caller's thread when the static registry flag or the file logger
                // turns async off. The timestamp uses local time, for example "01/02 03:04:05".
                if (disableAsync || !loggerObj.AsyncEnabled)
                {
                    threadId = Thread.CurrentThread.ManagedThreadId.ToString();
                    string processId = Process.GetCurrentProcess().Id.ToString();
                    // Local-time month, day and time to the second, with no year.
                    string addedtime = DateTime.Now.ToString("MM'/'dd HH':'mm':'ss");
                    WriteLog(loggerObj, level, functionName, moduleName, jobId, threadId,processId, addedtime, formatString, argList);
                }
                else
                {
                    // The snapshot records time, process and thread when queued, so a delayed
                    // write still shows the caller's values. m_logger ties it back to this
                    // instance.
                    LogMessageInfo logmessage = new LogMessageInfo(this, level, moduleName, functionName, jobId, threadId, formatString, argList);                   
                    TaskQueue.EnqueueTask(logmessage);                
                }
            }
                    
        }
        /// <summary>
        /// "###" stands in for the module and function fields in every overload that omits them.
        /// </summary>
        public void Log(int level, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(level, "###", "###", jobId, formatString, argList);
        }
        //Overloaded function: general
        public void Log(int level, String formatString, params object[] argList)
        {
            AddToLog(level, "###", "###", _jobId, formatString, argList);
        }
        //Overloaded functions: Function specific
        public void LogFunction(int level, string functionName, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(level, "###", functionName, jobId, formatString, argList);
        }
        //Overloaded functions: Function specific
        public void LogFunction(int level, string functionName, UInt64 jobId, long threadId, string formatString, params object[] argList)
        {
            // The supplied id survives only on the queued path; the direct-write path replaces it
            // with the current managed thread id.
            AddToLog(level, "###", functionName, jobId, threadId.ToString(), formatString, argList);
        }

        /// <summary>
        /// Writes up to four separate level-1 lines, skipping null parts.
        /// </summary>
        public void LogException(string function, Exception exObj)
        {
            if (exObj.Message != null)
            {
                LogFunction(1, function, this.JobId, "Exception Message [{0}]", exObj.Message);
            }
            if (exObj.Source != null)
            {
                LogFunction(1, function, this.JobId, "Exception Source [{0}]", exObj.Source);
            }
            if (exObj.InnerException != null)
            {
                // The inner exception is formatted through its ToString, so its type, message and
                // stack appear in one line.
                LogFunction(1, function, this.JobId, "Exception InnerException [{0}]", exObj.InnerException);
            }
            if (exObj.StackTrace != null)
            {
                LogFunction(1, function, this.JobId, "Exception StackTrace [{0}]", exObj.StackTrace);
            }
        }
        //Overloaded functions: Module specific
        public void LogModule(int level, string moduleName, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(level, moduleName, "###", jobId, formatString, argList);
        }

        private void LogModuleAsync(int level, string moduleName, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(level, moduleName, "###", jobId, formatString, argList);
        }

        //Overloaded functions: Module specific
        public void LogModuleFunction(string moduleName, string functionName, UInt64 jobId, string formatString, params object[] argList)
        {
            // Overloads without a level always log at level 1, so they pass any file log level of
            // 1 or higher.
            AddToLog(1, moduleName, functionName, jobId, formatString, argList);
        }
        //Overloaded functions: Module specific
        public void LogModuleFunction(int level, string moduleName, string functionName, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(level, moduleName, functionName, jobId, formatString, argList);
        }
        //Overloaded functions: General
        public void Log(string formatString, params object[] argList)
        {
            AddToLog(1, "###", "###", _jobId, formatString, argList);
        }
        //Overloaded functions: Function Specific
        public void LogFunction(string functionName, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(1, "###", functionName, jobId, formatString, argList);
        }
        //Overloaded functions: Module specific
        public void LogModule(string moduleName, UInt64 jobId, string formatString, params object[] argList)
        {
            AddToLog(1, moduleName, "###", jobId, formatString, argList);
        }

        /// <summary>
        /// Writes a queued snapshot with its recorded values, skipping the level check and the CSV
        /// logger, to whichever loggerObj is current.
        /// </summary>
        public void WriteLog(LogMessageInfo loginfo)
        {
            Log(loggerObj, loginfo.m_level, loginfo.m_moduleName, loginfo.m_functionName, loginfo.m_JobId, loginfo.m_ThreadId, loginfo.m_ProcessId, loginfo.m_addedtime, loginfo.m_formatString, loginfo.m_argList);          
        }

        /// <summary>
        /// Raw text path: no level filter, no CSV record and no formatting.
        /// </summary>
        public void LogBatch(string message, bool ignoreNewLine)
        {
            if (null != loggerObj)
            {
                loggerObj.WriteToFileInternal(message, ignoreNewLine);
            }

            // Do we need to log to console?
            if (_console)
            {
                // The console echo ignores _consoleLevel.
                Console.WriteLine(message);
            }
        }

        // Internal function to add to log base on level and parameters
        private void WriteLog(FileLogManagedLogger fileLogFactoryObject, int level, String functionName, String moduleName, UInt64 jobId,string threadid ,string processId, string addedtime,
                                 String formatString, params object[] argList)
        {
            // Only reorders arguments; the module and function positions are swapped back into
            // place for Log.
            Log(fileLogFactoryObject, level, moduleName, functionName, jobId,threadid , processId, addedtime, formatString, argList);
        }
        /// <summary>
        /// The file line gets all fields; a null file logger still allows the console echo below.
        /// </summary>
        private void Log(FileLogManagedLogger fileLogFactoryObject, int level, String modulename, String functionname, UInt64 jobid,string threadid ,string processid, string addedtime,
                                String formatString, params object[] argList)
        {
            if (fileLogFactoryObject != null)
            {
                fileLogFactoryObject.LogModuleFunction(level, modulename, functionname, jobid,threadid,processid, addedtime, formatString, argList);
            }
            // The console gets the bare message, with no module, function or job fields, formatted
            // as the file line is, so braces without arguments print as they are.
            if (_console && level <= _consoleLevel)
            {
                Console.WriteLine(FileLogManagedLogger.GetFormattedInputString(formatString, argList));
            }

        }

        #region  Method to return Namespace in the format "Class.Method"
        /// <summary>
        /// ("Backup", "Run") gives "Backup.Run".
        /// </summary>
        static public String GetMethodName(String sClassName, String sMethodName)
        {
            return String.Format("{0}.{1}", sClassName, sMethodName);
        }
        #endregion
        #endregion

        #region PrivateMethods
        /// <summary>
        /// Without a Focus there is no registry path to read, so the name is returned unchanged.
        /// </summary>
        private string CustomizeLogAppName(string applicationName)
        {
            if (string.IsNullOrEmpty(_focus))
            {
                return applicationName;
            }

            string customAppName = applicationName;
             
            string regPath = GALAXY_REG_ROOT + "\\" + _focus + "\\" + EVENTMANAGERKEY;
            // A missing or non-integer value reads as 0, so no prefix is added.
            if (1 == ReadRegistryAsInt(regPath,PREFIX_LOGFILENAME_WITH_CLIENTNAME, 0))
            {
                // A pseudo-client name takes precedence over the client name. If both are empty,
                // no prefix is added even when the flag is set.
                string clientName = !string.IsNullOrEmpty(GlobalVariable.Properties.PseudoClientName) ? GlobalVariable.Properties.PseudoClientName : GlobalVariable.Properties.ClientName;
                if (!string.IsNullOrEmpty(clientName))
                {
                    customAppName = "cl_" + clientName + "_" + applicationName;
                }
            }
            return customAppName;
        }
        
        /// <summary>
        /// Static on purpose of sharing across instances: written by each registry-based Initialize
        /// and read by every AddToLog.
        /// </summary>
        private static bool disableAsync = false;
        /// <summary>
        /// Static one-shot guard for LogEvents, covering the whole process.
        /// </summary>
        private static bool eventLogged = false;
        /// <summary>
        /// The local variable shadows the static field; the caller assigns the return value to the
        /// field.
        /// </summary>
        private bool GetAsyncRegValue( )
        {       
            bool disableAsync = false;                           
            try
            {
                string value = ReadRegistry(GALAXY_REG_ROOT + "\\" + _focus + "\\" + EVENTMANAGERKEY, DISABLEASYNC);
                // bool.TryParse accepts "true" or "false" in any letter case, so "True" disables
                // async while "1" or "yes" leaves it enabled.
                if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out disableAsync))
                {
                    disableAsync = false;
                }
                return disableAsync;
            }
            catch (Exception)
            {
                return disableAsync;
            }         
        }
        /// <summary>
        /// "1" returns 1; a missing, empty or non-integer value such as "yes" returns defValue.
        /// </summary>
        private int ReadRegistryAsInt(string path, string key, int defValue)
        {
            int result = defValue;
            string value = ReadRegistry(path, key);
            // A failed TryParse sets result to 0, so the default has to be restored here.
            if (String.IsNullOrEmpty(value) || (false == Int32.TryParse(value, out result)))
            {
                result = defValue;
            }

            return result;
        }

        /// <summary>
        /// Returns null when the key cannot be opened or opening it throws. An open key with no
        /// such value gives an empty string.
        /// </summary>
        private string ReadRegistry(string path, string key)
        {
            string value = null;
            try
            {
                CvRegistryKey reg = CvRegistry.OpenKey(path);
                if (reg != null)
                {
                    // Null is mapped to an empty string, so callers see "key exists, value empty"
                    // rather than null.
                    value = reg.GetValue(key) ?? string.Empty;
                }
            }
            catch (Exception)
            {
            }
            return value;
        }
        #endregion
        #region Internal Class
        /// <summary>
        /// Immutable-in-practice snapshot of one log call, built on the caller's thread and
        /// consumed later by the queue.
        /// </summary>
        public class LogMessageInfo
        {
            public ManagedLogger m_logger;
            public int m_level;
            public UInt64 m_JobId;
            public string m_ProcessId;
            public string m_ThreadId;
            public string m_moduleName;
            public string m_functionName;
            public string m_formatString;
            public string m_addedtime;
            public object[] m_argList;

            /// <summary>
            /// threadId is the caller-supplied id, or empty to use the constructing thread's id.
            /// </summary>
            public LogMessageInfo(ManagedLogger obj, int level, string moduleName, string functionname, UInt64 JobId, string threadId, string formatString, object[] argList)
            {
                this.m_logger = obj;
                this.m_level = level;
                this.m_JobId = JobId;                
                this.m_functionName = functionname;
                this.m_moduleName = moduleName;                
                this.m_formatString = formatString;
                this.m_argList = argList;                
                // Same format as the direct-write path, so queued and direct lines look alike.
                this.m_addedtime = DateTime.Now.ToString("MM'/'dd HH':'mm':'ss");
                this.m_ProcessId = Process.GetCurrentProcess().Id.ToString();
                // The LogFunction overload that takes a thread id supplies a non-empty value,
                // which replaces the current thread's id here.
                if (string.IsNullOrEmpty(threadId))
                {
                    this.m_ThreadId = Thread.CurrentThread.ManagedThreadId.ToString();
                }
                else
                {
                    this.m_ThreadId = threadId;
                }
            }
        }
        #endregion
    }
}
