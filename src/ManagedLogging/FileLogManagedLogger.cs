/*
 * Appends formatted lines to one .log file per application, with processes taking turns through a
 * global named mutex built from the file path. A constructor takes folder, size limit in
 * megabytes, backup count and level from a registry key or from arguments, creates the folder,
 * writes a banner on a new file and starts a 30-second timer that re-reads registry settings. Each
 * line passes LogModuleFunction's level filter, then WriteToFileInternal, which under the mutex
 * rotates an oversized file by renaming or gzip-compressing it, may prune old files, writes a
 * fresh banner and appends. FileShare.None keeps one writer open; otherwise each write reopens the
 * file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using LorveTra;
using System.Text;
using System.Text.RegularExpressions;

namespace ManagedLogging
{
    class FileLogManagedLogger : IDisposable
    {
        /// <summary>
        /// Shown in the job-id column when the job id is 0. It is also the module name used by Log
        /// and the refresh messages, and Log's function name.
        /// </summary>
        public const string DEFAULTSTRING = "###";

        private const string MACHINEBANNER = "Machine";
        private const string MODULEBANNER = "Module";
        private const string COMMSERVERBANNER = "Commserver";
        private const string PRODUCTVERSIONBANNER = "Product Version";
        private const string OSVERSIONBANNER = "OS Version";
        private const string DATEBANNER = "Date";
        private const string EVLOGDIR = "dEVLOGDIR";
        private const string LOGLEVELNAMESUFFIX = "_DEBUGLEVEL";

        private const string LOGFILESIZENAMEPREFIX = "nMAXLOGFILESIZE_";
        private const string LOGFILESIZENAMESUFFIX = "_MAXLOGFILESIZE";
        /// <summary>
        /// In megabytes: the rotation check multiplies by 1024 * 1024, so 5 means a file is rotated
        /// once it exceeds 5,242,880 bytes.
        /// </summary>
        private const int DEFAULTLOGFILESIZE = 5;

        private const string LOGFILECOUNTNAMEPREFIX = "nMAXLOGFILECOUNT_";
        private const string LOGFILECOUNTNAMESUFFIX = "_MAXLOGFILEBACKUPS";
        private const int DEFAULTMAXLOGFILES = 1;

        private static readonly object fileLock = new object();
        /// <summary>
        /// Columns are: process id and thread id, each left-aligned in 5 characters; time; job id
        /// left-aligned in 3; module; function; then " - " and the message. For pid 42 and thread 7
        /// the line starts "42    7     " followed by the time.
        /// </summary>
        private const string LOGLINEFORMAT = "{0,-5} {1,-5} {2} {3,-3} {4} {5} - {6}";

        private CvRegistryKey _logLevelKey;
        private string _logLevelValueName;
        /// <summary>
        /// Threshold for writing: a message is written only when its level is at most this value,
        /// so 1 keeps level-1 lines and drops levels 2 and up.
        /// </summary>
        private int _logLevel;
        private bool _updateFromRegistry;

        private string _logFileName;
        /// <summary>
        /// Writer kept open between writes, used only when _accessMode is FileShare.None; null
        /// until the first write or a rotation creates it.
        /// </summary>
        private StreamWriter _fileStreamNoShare;

        private string _applicationName;
        private int _logFileSize;
        private bool _compressLogs;
        private bool _unlimitedLogs;

        private FileInfo _fInfo;
        private string _logFileDir;
        private int _maxLogFiles;
        private bool _asyncEnabled = false;

        public static string GetLogLineFormat()
        {
            return LOGLINEFORMAT;
        }

        /// <summary>
        /// Returns formatString unchanged when argList is null or empty, so braces stay literal:
        /// "{0} done" with no arguments is written as is. If string.Format throws, as "{1}" with
        /// one argument does, the result is a text naming the input and the exception message
        /// rather than an exception.
        /// </summary>
        public static string GetFormattedInputString(string formatString, params Object[] argList)
        {
            string strMessage = null;
            try
            {
                strMessage = (argList != null && argList.Any()) ? string.Format(formatString, argList) : formatString;
            }
            catch (Exception ex)
            {
                strMessage = "Failed to format the message.Input string:["
                     + formatString + "] and exception msg [" + ex.Message + "]";
            }
            return strMessage;
        }

        private int _logFileSizeDefault = DEFAULTLOGFILESIZE;
        private int _bufferSize = 64;
        private int _maxLogFilesDefault = DEFAULTMAXLOGFILES;
        /// <summary>
        /// Chooses the write strategy, not the OS sharing flag. Every FileStream here opens with
        /// FileShare.ReadWrite, and None only means one writer is kept open.
        /// </summary>
        private FileShare _accessMode = FileShare.ReadWrite;
        private bool _registryLogging = true;
        /// <summary>
        /// Name of the global mutex that every write and banner takes; set in CommonInitFunctions
        /// from LogFilePath.
        /// </summary>
        private string namedEventKey;
        /// <summary>
        /// COMMSERVER and GXVERSION are static, so one value serves every instance; both are
        /// printed in each banner.
        /// </summary>
        internal static string COMMSERVER;
        internal static string GXVERSION;
        private Mutex _myMutex;
        private bool _isDisposed = false;
        string folderExtension;

        public CvRegistryKey LogLevelKey { get { return _logLevelKey; } }

        public string LogLevelValueName { get { return _logLevelValueName; } set { _logLevelValueName = value; } }

        public int LogLevelValue { get { return _logLevel; } set { _logLevel = value; } }

        /// <summary>
        /// Exposes the last refresh time. RefreshLogParams reloads only once 30 seconds have passed
        /// since it, so moving it back forces the next refresh to read the registry.
        /// </summary>
        public DateTime Timer { get { return lastRefreshTime; } set { lastRefreshTime = value; } }

        public bool AsyncEnabled { get { return _asyncEnabled; } set { _asyncEnabled = value; } }

        public bool RegistryLogging { get { return _registryLogging; } set { _registryLogging = value; } }

        /// <summary>
        /// Only consulted on the rename path. The compress path prunes regardless, and neither path
        /// prunes when UnlimitedLogFiles is set.
        /// </summary>
        public bool PruneOlderLogs { get; set; }

        public bool UpdateFromRegistry { get { return _updateFromRegistry; } set { _updateFromRegistry = value; } }

        DateTime lastRefreshTime;
        System.Threading.Timer refreshTimer;
        /// <summary>
        /// Serializes the timer callback with ResetLogParameters and any other RefreshLogParams
        /// caller.
        /// </summary>
        object refreshLockObj = new Object();
        /// <summary>
        /// 30 seconds: both the timer period and the minimum age of lastRefreshTime before settings
        /// are reloaded.
        /// </summary>
        const int refreshTimeInterval = 30000;

        /// <summary>
        /// The setter appends ".log" unless the value already ends with it, case-sensitively. So
        /// "Svc" and "Svc.log" both give "Svc.log", while "Svc.LOG" gives "Svc.LOG.log".
        /// </summary>
        public string LogFileName
        {
            get { return _logFileName; }
            set
            {
                if (value.EndsWith(".log"))
                {
                    _logFileName = value;
                }
                else
                {
                    _logFileName = value + ".log";
                }
            }
        }

        /// <summary>
        /// Combines LogFileDir and LogFileName, so both must be set first; the constructors do this
        /// before CommonInitFunctions uses it.
        /// </summary>
        public string LogFilePath { get { return Path.Combine(LogFileDir, LogFileName); } }

        public string ApplicationName { get { return _applicationName; } set { _applicationName = value; } }

        public int LogFileSize { get { return _logFileSize; } set { _logFileSize = value; } }

        public int DefaultLogFileSize { get { return _logFileSizeDefault; } set { _logFileSizeDefault = value; } }

        public bool Compress { get { return _compressLogs; } set { _compressLogs = value; } }

        public int MaxLogFiles { get { return _maxLogFiles; } set { _maxLogFiles = value; } }

        public int DefaultMaxLogFiles { get { return _maxLogFilesDefault; } set { _maxLogFilesDefault = value; } }

        public bool UnlimitedLogFiles { get { return _unlimitedLogs; } set { _unlimitedLogs = value; } }
        public int BufferSizeInBytes { get { return _bufferSize; } set { _bufferSize = value; } }
        public FileShare AccessMode { get { return _accessMode; } set { _accessMode = value; } }

        /// <summary>
        /// Lazily opens an existing mutex named after the application. On a not-found error it
        /// records an event log entry under the PRODUCT source, creating the source on first use,
        /// and then creates the mutex. Access denied is recorded and rethrown. A creation that
        /// reports no new mutex is recorded and thrown as ApplicationException. The result is
        /// cached, so later reads skip all of this.
        /// </summary>
        public Mutex MyMutex
        {
            get
            {
                bool shouldCreate = false;
                bool createdMutex = false;
                if (_myMutex == null)
                {
                    try
                    {
                        _myMutex = Mutex.OpenExisting(_applicationName);

                    } catch (WaitHandleCannotBeOpenedException e)
                    {
                        //In this case, mutex was not created.
                        shouldCreate = true;
                        if (!EventLog.SourceExists(LoggerConstant.PRODUCT))
                        {
                            EventLog.CreateEventSource(LoggerConstant.PRODUCT, LoggerConstant.MODULE);
                        }
                        EventLog eL = new EventLog { Source = LoggerConstant.PRODUCT };
                        eL.WriteEntry("\r\n\r\n_Message=" + e.Message + "\r\n\r\n_Stack=" + e.StackTrace, EventLogEntryType.Error);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        if (!EventLog.SourceExists(LoggerConstant.PRODUCT))
                        {
                            EventLog.CreateEventSource(LoggerConstant.PRODUCT, LoggerConstant.MODULE);
                        }
                        EventLog eL = new EventLog { Source = LoggerConstant.PRODUCT };
                        eL.WriteEntry("\r\n\r\n_Message=" + e.Message + "\r\n\r\n_Stack=" + e.StackTrace, EventLogEntryType.Error);
                        throw e;
                    }
                    if (shouldCreate)
                    {
                        // A false createdMutex is treated as failure: it is reported to the event
                        // log and thrown. A created mutex is owned until the release below.
                        _myMutex = CvMutex.Create(true, _applicationName, out createdMutex, true);

                        if (!createdMutex)
                        {
                            Exception e = new ApplicationException("Cannot log message.");
                            if (!EventLog.SourceExists(LoggerConstant.PRODUCT))
                            {
                                EventLog.CreateEventSource(LoggerConstant.PRODUCT, LoggerConstant.MODULE);
                            }
                            EventLog eL = new EventLog { Source = LoggerConstant.PRODUCT };
                            eL.WriteEntry("\r\n\r\n_Message=" + e.Message + "\r\n\r\n_Stack=" + e.StackTrace, EventLogEntryType.Error);
                            throw e;
                        }
                    }
                    if (createdMutex)
                        _myMutex.ReleaseMutex();
                }
                return _myMutex;
            }
        }
        public string LogFileDir { get { return _logFileDir; } }

        /// <summary>
        /// Throws ApplicationException when LogFileDir is null or empty. Otherwise it creates the
        /// folder, derives the mutex name, writes the banner for a missing file and starts the
        /// refresh timer.
        /// </summary>
        private void CommonInitFunctions()
        {
            if (String.IsNullOrEmpty(LogFileDir))
            {
                throw new System.ApplicationException("Unable to get the CV Log Directory from the registry, please recheck the installation");
            }

            if (!Directory.Exists(LogFileDir))
            {
                Directory.CreateDirectory(LogFileDir);
            }
            StringBuilder b = new StringBuilder(LogFilePath);
            // Slashes, backslashes, dots and colons become underscores before the prefix is
            // inserted, so only the namespace backslash survives: C:\logs\app.log gives
            // Global\ML_C__logs_app_log. The Global\ prefix lets processes in other sessions share
            // the mutex.
            namedEventKey = b.Replace('/', '_').Replace('\\', '_').Replace('.', '_').Replace(":", "_").Insert(0, @"Global\ML_").ToString();

            if (_fInfo == null)
            {
                _fInfo = new FileInfo(LogFilePath);
            }

            // The check is repeated after taking the mutex, so when several processes start on a
            // missing file only the first writes the banner. The outer check skips the mutex when
            // the file exists.
            if (!File.Exists(LogFilePath))
            {
                using (MutexLock mutexLock = new MutexLock(namedEventKey))
                {
                    if (!File.Exists(LogFilePath))
                    {
                        WriteLogBanner();
                    }
                }
            }
            // Due time 0 fires the callback at once, but the constructors have just set
            // lastRefreshTime, so that first tick changes nothing. Later ticks come every 30
            // seconds.
            refreshTimer = new System.Threading.Timer(TimerRefreshInfo, null, 0, refreshTimeInterval);
        }

        void TimerRefreshInfo(Object source)
        {
            RefreshLogParams();
        }

        /// <summary>
        /// Does nothing unless RegistryLogging is on and 30 seconds have passed since
        /// lastRefreshTime. It reads all three settings. For each one that differs, it writes a
        /// level-1 line through the normal path before adopting the new value, so the level-change
        /// line is judged by the old level.
        /// </summary>
        internal void RefreshLogParams()
        {
            lock (refreshLockObj)
            {
                if (RegistryLogging)
                    if ((DateTime.Now - lastRefreshTime).TotalMilliseconds >= refreshTimeInterval)
                    {
                        int logFileSize = helperGetLogFileSize();
                        int maxLogFiles = helperGetLogFileNumbers();
                        int loglevel = helperGetLogLevel();

                        if (LogFileSize != logFileSize)
                        {
                            LogModuleFunction(1, DEFAULTSTRING, "Logger:RefreshLogParams", 0, "Changing log file size from {0} MB to {1} MB", LogFileSize, logFileSize);
                            LogFileSize = logFileSize;
                        }
                        if (MaxLogFiles != maxLogFiles)
                        {
                            LogModuleFunction(1, DEFAULTSTRING, "Logger:RefreshLogParams", 0, "Changing Max Log Files from {0} to {1}", MaxLogFiles, maxLogFiles);
                            MaxLogFiles = maxLogFiles;
                        }

                        if (LogLevelValue != loglevel)
                        {
                            LogModuleFunction(1, DEFAULTSTRING, "Logger:RefreshLogParams", 0, "Changing Debug level from {0} to {1}", LogLevelValue, loglevel);
                            LogLevelValue = loglevel;
                        }
                        
                        lastRefreshTime = DateTime.Now;
                    }
            }
        }

        /// <summary>
        /// Logs at level 5, then refreshes. The 30-second rule still applies, so a reset soon after
        /// a refresh reads nothing.
        /// </summary>
        public void ResetLogParameters()
        {
            LogModuleFunction(5, DEFAULTSTRING, "Logger::ResetLogParameters", 0, "Call Invoked by External Reset..");
            RefreshLogParams();
        }

        /// <summary>
        /// Order matters here. folderExtension, LogFileName and ApplicationName are set before
        /// helperGetLogDirectory, whose virtual helperGetMainLogFolder may read ApplicationName.
        /// Everything comes before CommonInitFunctions, which needs the directory and file name.
        /// </summary>
        internal FileLogManagedLogger(string logLevelRegKey, string applicationName, bool shared = true, int bufferSize = 64, string folderExtension = "", bool useAsync = true)
        {
            this.folderExtension = folderExtension;
            _logLevelKey = CvRegistry.OpenKey(logLevelRegKey);
            _logLevel = 1;
            _updateFromRegistry = true;
            LogFileName = applicationName;
            ApplicationName = applicationName;
            String logFileDir = helperGetLogDirectory();
            _logFileDir = logFileDir;
            _asyncEnabled = useAsync;
            if (shared == true)
            {
                _accessMode = FileShare.ReadWrite;
            }
            else
            {
                _accessMode = FileShare.None;

            }

            // Set before the first timer tick, so the immediate callback skips a reload that the
            // three helper reads below already cover.
            lastRefreshTime = DateTime.Now;
            // The reads key off ApplicationName: size from <app>_MAXLOGFILESIZE, count from
            // <app>_MAXLOGFILEBACKUPS, level from <app>_DEBUGLEVEL.
            LogFileSize = helperGetLogFileSize();
            MaxLogFiles = helperGetLogFileNumbers();
            LogLevelValue = helperGetLogLevel();
            CommonInitFunctions();
        }

        /// <summary>
        /// Takes explicit settings and opens no registry key, leaving LogLevelKey null. Registry
        /// refresh is off, so the timer keeps these settings.
        /// </summary>
        internal FileLogManagedLogger(string logFileFolder, string applicationName, int logLevel, int maxLogFiles, int logFileSize, bool useAsync = true, bool shared = true)
        {
            _registryLogging = false;
            _logLevel = logLevel;
            LogFileName = applicationName;
            ApplicationName = applicationName;

            // Taken as given; CommonInitFunctions creates it if missing and throws if it is empty.
            _logFileDir = logFileFolder;
            _asyncEnabled = useAsync;
            lastRefreshTime = DateTime.Now;
            LogFileSize = logFileSize;
            MaxLogFiles = maxLogFiles;
            LogLevelValue = logLevel;

            if (shared == true)
            {
                _accessMode = FileShare.ReadWrite;
            }
            else
            {
                _accessMode = FileShare.None;

            }

            CommonInitFunctions();
        }

        internal void LogModuleFunction(int level, string moduleName, string functionName, ulong jobId, string formatString, params Object[] argList)
        {
            string sPID = Process.GetCurrentProcess().Id.ToString();
            string sThreadID = Thread.CurrentThread.ManagedThreadId.ToString();

            // Quoted separators keep the time as month/day hours:minutes:seconds in any culture;
            // no year is included.
            string timeNow = DateTime.Now.ToString("MM'/'dd HH':'mm':'ss");

            LogModuleFunction(level, moduleName, functionName, jobId, sThreadID, sPID, timeNow, formatString, argList);
        }

        internal void LogModuleFunction(int level, string moduleName, string functionName, ulong jobId, string threadId,
            string proceesId, string addedtime, string formatString, params Object[] argList)
        {
            try
            {
                // Lines above the threshold are dropped: with LogLevelValue 1, a level-3 call
                // returns without touching the file.
                if (LogLevelValue >= level)
                {
                    // Job id 0 prints as "###"; any other id prints its number. System exceptions
                    // here are swallowed, so a failure does not reach the caller.
                    string completeAssembledString = String.Format(LOGLINEFORMAT, proceesId, threadId.ToString(), addedtime,
                        ((jobId == 0) ? DEFAULTSTRING : jobId.ToString()), moduleName, functionName, GetFormattedInputString(formatString, argList)); ;
                    WriteToFileInternal(completeAssembledString);
                }
            }
            catch (SystemException)
            {
                //nothing.
            }
        }

        /// <summary>
        /// Takes the path-derived global mutex through MutexLock, which waits up to 2 minutes per
        /// try for 2 tries and then throws TimeoutException. That exception and any other is caught
        /// here, so the message is lost rather than thrown.
        /// </summary>
        internal void WriteToFileInternal(string message, bool ignoreWriteNewLine = false)
        {
            try
            {
                using (MutexLock mutexLock = new MutexLock(namedEventKey))
                {
                    // FileInfo caches Length, and other processes append to the same file, so it
                    // is refreshed under the mutex before the size check.
                    _fInfo.Refresh();

                    // A file already past the limit is rotated before this message is written, so
                    // the message lands in the new file after its banner.
                    if (_fInfo.Length > _logFileSize * 1024 * 1024)
                    {
                        // Starts true, so the compress path always gets a new banner; the rename
                        // path gets one only if ReAdjustLogFiles actually moved the file.
                        bool logFileClosed = true;
                        //close the LogStream
                        if (_accessMode == FileShare.None && _fileStreamNoShare != null)
                        {
                            // The held writer, once opened, keeps the file open, so it must close
                            // before the file is renamed or truncated.
                            _fileStreamNoShare.Close();
                        }

                        if (Compress)
                        {
                            CompressLogFiles();
                        }
                        else
                        {
                            logFileClosed = ReAdjustLogFiles();
                        }

                        // After compressing, old files are always pruned; after renaming, only
                        // when PruneOlderLogs is set.
                        if (Compress || PruneOlderLogs)
                        {
                            if (!UnlimitedLogFiles)
                            {
                                PruneOlderLogFiles();
                            }
                        }
                        //open a new stream
                        if (_accessMode == FileShare.None)
                        {
                            // The reopened writer uses the configured buffer size and
                            // WriteThrough, unlike the lazily created one in GetNoShareFileStream.
                            _fileStreamNoShare = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, _bufferSize, FileOptions.WriteThrough), Encoding.UTF8);
                        }

                        // If no rename happened, no banner is written and the message goes on into
                        // the same oversized file. This is the case for a second rotation within
                        // one UTC second, whose archive name already exists.
                        if (logFileClosed)
                        {
                            //create the log file
                            _fInfo = new FileInfo(LogFilePath);

                            //Write the log banner
                            WriteLogBanner();
                        }
                    }

                    WriteToFile(message, ignoreWriteNewLine);
                }
            }
            catch (Exception)
            {
                //nothing.
            }
        }

        /// <summary>
        /// Matches the live .log and the archives &lt;app&gt;_&lt;stamp or ticks&gt;, not the files of
        /// another application whose name starts with this one. It deletes the oldest by last write
        /// time until MaxLogFiles remain; for example, 5 files with MaxLogFiles 2 loses the 3
        /// oldest. The first failing delete stops the loop.
        /// </summary>
        private void PruneOlderLogFiles()
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(_logFileDir);
                // The "<app>*" wildcard is a coarse filter. IsOwnLogFile then keeps only the live
                // file and underscore-digit archives, and sorting by LastWriteTime puts the oldest
                // first.
                string logFileNameWithoutExtension = Path.GetFileNameWithoutExtension(_applicationName);

                //Order by LastWriteTime - oldest first in the files array
                FileInfo[] logFiles = directory.GetFiles(logFileNameWithoutExtension + "*")
                                          .Where(f => IsOwnLogFile(f.Name, LogFileName, _applicationName))
                                          .OrderBy(f => f.LastWriteTime)
                                          .ToArray();

                // The live file counts toward MaxLogFiles, so with the default of 1 only the
                // newest file, normally the live one, is kept.
                int totWithCurrent = logFiles.Length;
                if (totWithCurrent > MaxLogFiles)
                {
                    for (int i = 0; i < (totWithCurrent - MaxLogFiles); i++)
                    {
                        File.Delete(logFiles[i].FullName);
                    }
                }
            }
            catch (Exception)
            {
                //don't stop
            }
        }

        /// <summary>
        /// True for the live file and for an archive named &lt;prefix&gt;_ and a digit, as rotation
        /// names them.
        /// </summary>
        internal static bool IsOwnLogFile(string name, string liveName, params string[] archivePrefixes)
        {
            // Regex.Escape makes the prefix literal. With live name "app.log" and prefix "app",
            // "app_638.log.gz" matches while "apps_1.log" and "app_x.log" do not.
            return name == liveName || archivePrefixes.Any(prefix => Regex.IsMatch(name, "^" + Regex.Escape(prefix) + @"_\d"));
        }

        internal void CompressLogFiles()
        {
            // Paths come from _applicationName plus ".log". The archive name carries
            // DateTime.Now.Ticks, so each call gets its own name, such as
            // <dir>\app_<ticks>.log.gz.
            string logLoc = _logFileDir + Path.DirectorySeparatorChar + _applicationName + ".log";
            string logFolder = _logFileDir;

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            string newFileName = String.Format("{0}\\{1}_{2}.log.gz", logFolder, _applicationName, DateTime.Now.Ticks);
            if (File.Exists(logLoc))
            {
                // A hidden live file is not archived. The read stream closes when this block ends,
                // before WriteAllText empties the live file. WriteAllText also runs when no live
                // file existed, creating an empty one.
                FileInfo fi = new FileInfo(logLoc);
                // Get the stream of the source file.
                using (FileStream originalFileStream = fi.OpenRead())
                {
                    // Prevent compressing hidden and already compressed files.
                    if ((File.GetAttributes(fi.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden
                        & fi.Extension != ".gz")
                    {
                        // Create the compressed file.
                        using (FileStream compressedFileStream = File.Create(newFileName))
                        {
                            using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                            {
                                byte[] buffer = new byte[4096];
                                int numRead;
                                // Copies in 4096-byte chunks until Read returns 0; disposing the
                                // GZipStream writes the gzip trailer before the file closes.
                                while ((numRead = originalFileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    compressionStream.Write(buffer, 0, numRead);
                                }
                            }
                        }
                    }
                }
            }
            //clear the original file
            File.WriteAllText(logLoc, string.Empty);
        }
        /// <summary>
        /// Renames the live file to &lt;app&gt;_&lt;UTC stamp&gt;.log and returns true only when
        /// the rename happened. It returns false when an archive with this second's name already
        /// exists or there is no live file.
        /// </summary>
        internal bool ReAdjustLogFiles()
        {
            bool retVal = false;

            string baseNameWithoutExt = _logFileDir + Path.DirectorySeparatorChar + _applicationName;
            DateTime now = DateTime.UtcNow;
            // The year comes first, then month, day, hour, minute and second, each padded to two
            // digits and joined by underscores. The leading digit lets IsOwnLogFile recognise the
            // archive.
            String newFileNameSuffix = String.Format("{0}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

            if (!File.Exists(String.Format("{0}_{1}.log", baseNameWithoutExt, newFileNameSuffix)))
            {
                if (File.Exists(String.Format("{0}.log", baseNameWithoutExt)))
                {
                    File.Move(String.Format("{0}.log", baseNameWithoutExt), String.Format("{0}_{1}.log", baseNameWithoutExt, newFileNameSuffix));
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Level 1 with no job id, so the line is written whenever LogLevelValue is 1 or more.
        /// </summary>
        internal void Log(string formatString, params Object[] argList)
        {
            LogModuleFunction(1, DEFAULTSTRING, DEFAULTSTRING, 0, formatString, argList);
        }

        /// <summary>
        /// Creates the writer lazily and only in FileShare.None mode. In shared mode it returns
        /// null, and WriteToFile's other branch runs instead.
        /// </summary>
        private StreamWriter GetNoShareFileStream()
        {
            if (_fileStreamNoShare == null)
            {
                if (_accessMode == FileShare.None)
                {
                    _fileStreamNoShare = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                }
            }

            return _fileStreamNoShare;
        }

        internal string GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId.ToString();
        }

        internal string GetCurrentProcessId()
        {
            return Process.GetCurrentProcess().Id.ToString();
        }

        /// <summary>
        /// Callers hold the path mutex, so lines from different processes do not interleave. With
        /// ignoreWriteNewLine set, no line break is added.
        /// </summary>
        private void WriteToFile(string message, bool ignoreWriteNewLine = false)
        {
            if (_accessMode == FileShare.None)
            {
                StreamWriter fileStream = GetNoShareFileStream();
                if (fileStream != null)
                {
                    if (ignoreWriteNewLine == false)
                    {
                        fileStream.WriteLine(message);
                    }
                    else
                    {
                        fileStream.Write(message);
                    }
                    // Flushing each message puts it in the file before the caller releases the
                    // mutex.
                    fileStream.Flush();
                }
            }
            else
            {
                // Shared mode opens, appends and closes on each call, so no handle stays open
                // between writes.
                using (var fileStream = new StreamWriter(new FileStream(LogFilePath, FileMode.Append,
                    FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8))
                {
                    if (ignoreWriteNewLine == false)
                    {
                        fileStream.WriteLine(message);
                    }
                    else
                    {
                        fileStream.Write(message);
                    }
                    fileStream.Flush();
                }
            }
        }

        /// <summary>
        /// Writes a star line, then six padded name-value lines (machine, module, commserver,
        /// product version, OS version, short date), then another star line. Callers hold the
        /// mutex.
        /// </summary>
        private void WriteLogBanner()
        {
            string Machine = Environment.MachineName;
            // Keeps the text after the last directory separator. For a plain "Svc.log",
            // LastIndexOf gives -1, so the whole name is kept.
            string Module = _logFileName.Substring(_logFileName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            string Commserver = COMMSERVER;
            string ProductVersion = GXVERSION;
            string OSversion = CvEnvironment.GetOSVersionString();
            string Date = DateTime.Now.ToShortDateString();

            StringBuilder bannerArea = new StringBuilder(" " + MACHINEBANNER);
            StringBuilder bannerModule = new StringBuilder(" " + MODULEBANNER);
            StringBuilder bannerCommserver = new StringBuilder(" " + COMMSERVERBANNER);
            StringBuilder bannerProductVersion = new StringBuilder(" " + PRODUCTVERSIONBANNER);
            StringBuilder bannerOSversion = new StringBuilder(" " + OSVERSIONBANNER);
            StringBuilder bannerDate = new StringBuilder(" " + DATEBANNER);

            // Names are padded to the longest one, " Product Version", at 16 characters.
            int fieldNameMaxLength = bannerArea.Length;

            fieldNameMaxLength = (bannerModule.Length > fieldNameMaxLength) ? bannerModule.Length : fieldNameMaxLength;
            fieldNameMaxLength = (bannerCommserver.Length > fieldNameMaxLength) ? bannerCommserver.Length : fieldNameMaxLength;
            fieldNameMaxLength = (bannerProductVersion.Length > fieldNameMaxLength) ? bannerProductVersion.Length : fieldNameMaxLength;
            fieldNameMaxLength = (bannerOSversion.Length > fieldNameMaxLength) ? bannerOSversion.Length : fieldNameMaxLength;
            fieldNameMaxLength = (bannerDate.Length > fieldNameMaxLength) ? bannerDate.Length : fieldNameMaxLength;

            int valueMaxLength = Machine.Length;

            valueMaxLength = (Module.Length > valueMaxLength) ? Module.Length : valueMaxLength;
            valueMaxLength = (Commserver.Length > valueMaxLength) ? Commserver.Length : valueMaxLength;
            valueMaxLength = (ProductVersion.Length > valueMaxLength) ? ProductVersion.Length : valueMaxLength;
            valueMaxLength = (OSversion.Length > valueMaxLength) ? OSversion.Length : valueMaxLength;
            valueMaxLength = (Date.Length > valueMaxLength) ? Date.Length : valueMaxLength;

            // Adds 20 to the name and value widths: with a longest value of 30 characters, the
            // star line is 30 + 16 + 20 = 66 stars.
            int bannerMaxLength = valueMaxLength + fieldNameMaxLength + 5 + 5 + 5 + 5; // for spaces and * and :

            StringBuilder bannerString = new StringBuilder();
            for (int count = 0; count < bannerMaxLength; count++)
            {
                bannerString.Append("*");
            }

            WriteToFile(bannerString.ToString());

            helperBannerWrite(ref bannerArea, fieldNameMaxLength, Machine);
            helperBannerWrite(ref bannerModule, fieldNameMaxLength, Module);
            helperBannerWrite(ref bannerCommserver, fieldNameMaxLength, Commserver);
            helperBannerWrite(ref bannerProductVersion, fieldNameMaxLength, ProductVersion);
            helperBannerWrite(ref bannerOSversion, fieldNameMaxLength, OSversion);
            helperBannerWrite(ref bannerDate, fieldNameMaxLength, Date);

            WriteToFile(bannerString.ToString());
        }

        /// <summary>
        /// Pads the name with spaces to fieldMaxLength, then adds a tab, colon and space before the
        /// value. The line itself starts with one more space; " Date", for example, becomes a
        /// 16-character field.
        /// </summary>
        private void helperBannerWrite(ref StringBuilder fieldName, int fieldMaxLength, string valueString)
        {
            string SEPARATPR = "\t: ";
            string SPACE = " ";
            if (fieldName.Length < fieldMaxLength)
                WriteToFile(SPACE + fieldName.Append(' ', fieldMaxLength - fieldName.Length)
                    +SEPARATPR + valueString);
            else
                WriteToFile(SPACE + fieldName + SEPARATPR + valueString);
        }

        /// <summary>
        /// Reads &lt;app&gt;_DEBUGLEVEL with "1" as GetValue's fallback; an unparsable value or a
        /// null key gives 1.
        /// </summary>
        private int helperGetLogLevel()
        {
            int logLevel = 1;
            if (_logLevelKey != null)
            {
                if (!Int32.TryParse(_logLevelKey.GetValue(ApplicationName + LOGLEVELNAMESUFFIX, 1.ToString()), out logLevel))
                {
                    logLevel = 1;
                }
            }

            return logLevel;
        }

        /// <summary>
        /// When folderExtension is non-empty, appends it as a subfolder and creates that path.
        /// Otherwise it returns the main folder unchanged and leaves creation to
        /// CommonInitFunctions.
        /// </summary>
        private string helperGetLogDirectory()
        {
            String safeMainFolder = helperGetMainLogFolder();
            
            if (!string.IsNullOrEmpty(folderExtension))
            {
                safeMainFolder = Path.Combine(safeMainFolder, folderExtension);
                CreateFolderPath(safeMainFolder);
            }
            return safeMainFolder;
        }

        /// <summary>
        /// Reads dEVLOGDIR from the key with an empty fallback; an empty result makes
        /// CommonInitFunctions throw. Because it is virtual and called from the constructor, an
        /// override runs before the derived constructor body.
        /// </summary>
        protected virtual string helperGetMainLogFolder()
        {
            return _logLevelKey.GetValue(EVLOGDIR, "");
        }

        /// <summary>
        /// Recurses on the parent before creating the folder, so missing ancestors are handled
        /// first.
        /// </summary>
        private static void CreateFolderPath(string path)
        {
            if(!Directory.Exists(path))
            {
                var parentFolder = Path.GetDirectoryName(path);
                if (!File.Exists(parentFolder))
                {
                    CreateFolderPath(parentFolder);
                }
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// GetValue's fallback is DefaultLogFileSize, but an unparsable value falls back to the
        /// constant 5. The two differ only for refreshes after DefaultLogFileSize was changed,
        /// since the constructor reads before it can be set.
        /// </summary>
        private int helperGetLogFileSize()
        {
            int logFileSize = DEFAULTLOGFILESIZE;
            if (_logLevelKey != null)
            {
                if (!Int32.TryParse(_logLevelKey.GetValue(ApplicationName + LOGFILESIZENAMESUFFIX, _logFileSizeDefault.ToString()), out logFileSize))
                {
                    logFileSize = DEFAULTLOGFILESIZE;
                }
            }
            return logFileSize;
        }

        /// <summary>
        /// Same pattern for &lt;app&gt;_MAXLOGFILEBACKUPS: the fallback is DefaultMaxLogFiles, and
        /// an unparsable value gives the constant 1.
        /// </summary>
        private int helperGetLogFileNumbers()
        {
            int noLogFiles = DEFAULTMAXLOGFILES;
            if (_logLevelKey != null)
            {
                if (!Int32.TryParse(_logLevelKey.GetValue(ApplicationName + LOGFILECOUNTNAMESUFFIX, _maxLogFilesDefault.ToString()), out noLogFiles))
                {
                    noLogFiles = DEFAULTMAXLOGFILES;
                }
            }

            return noLogFiles;
        }

        /// <summary>
        /// Only the explicit path disposes the writer; both paths dispose the timer, and calls
        /// after the first do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing && _fileStreamNoShare != null)
                {
                    _fileStreamNoShare.Dispose();
                }
                if (refreshTimer != null)
                {
                    refreshTimer.Dispose();
                }
            }
            _isDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        // Finalizer.
        ~FileLogManagedLogger()
        {
            Dispose(false);
        }
    }
}
