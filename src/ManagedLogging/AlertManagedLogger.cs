using System;
using System.IO;

using LorveTra;

namespace ManagedLogging
{
    /// <summary>
    /// Most state is static, so every instance shares one job id, log file name, registry key,
    /// application name, focus, console setting and file logger, and the last Initialize call wins
    /// for all of them. Event log name and the level value names stay per instance.
    /// </summary>
    public class AlertManagedLogger {
        #region Public Methods

        /// <summary>
        /// Only the first construction skips the reset. After any Initialize has succeeded, each
        /// new instance resets the shared file logger's parameters.
        /// </summary>
        public AlertManagedLogger() {
            // Avoid any unnecessary registry calls upon subsequent construction of this Alert Managed Logger
            if (_initialized) {
                // Reset the file and event log attributes back to default if represented by the FileLogManagedLogger and EventLogManagedLogger
                FileLogFactoryObject.ResetLogParameters();
            }
        }

        /// <summary>
        /// Passing true skips the reset entirely, even when the shared logger is already
        /// initialized.
        /// </summary>
        public AlertManagedLogger(bool noRegistry) {
            // Avoid any unnecessary registry calls upon subsequent construction of this Alert Managed Logger
            if (!noRegistry)
            {
                if (_initialized) {
                    // Reset the file and event log attributes back to default if represented by the FileLogManagedLogger and EventLogManagedLogger
                    FileLogFactoryObject.ResetLogParameters();
                }
            }
        }

        public void Initialize(string applicationName) {
            // Cleared first so a throw below leaves the logger reporting not initialized, and
            // logging stops writing to file until a later Initialize succeeds.
            _initialized = false;
            if ((applicationName == null) || (applicationName.Length == 0)) {
                throw new System.ApplicationException("Logger not initialized");
            }

            LoggerApplicationName = applicationName;

            // Focus must be set before this call, because it is part of every key path built
            // below.
            if ((_focus == null) || (_focus.Length == 0)) {
                throw new System.ApplicationException("Focus not set, logger cannot be initialized");
            }

            // Both values are read before RegistryKey is assigned, so the shared file logger
            // created by FileLogFactoryObject below is built with whatever _regKey held at that
            // time.
            FileLogManagedLogger.COMMSERVER = CvRegistry.OpenKey(GALAXY_REG_ROOT + "\\" + Focus + "\\" + COMMSERVER).GetValue(CSHOSTNAME);
            FileLogManagedLogger.GXVERSION = CvRegistry.OpenKey(GALAXY_REG_ROOT + "\\" + Focus + "\\" + BASE).GetValue(GXVERSIONKEY);
            RegistryKey = GALAXY_REG_ROOT + "\\" + Focus + "\\" + EVENTMANAGERKEY;

            // Reading FileLogFactoryObject creates the shared file logger on first use, so this
            // check also performs that creation.
            if (FileLogFactoryObject != null)
                _initialized = true;
        }

        /// <summary>
        /// This overload reads nothing from the configuration store and always replaces the shared
        /// file logger, which other instances then use as well.
        /// </summary>
        public void Initialize(string logFilePath, string applicationName, string commServer, string version, int logLevel, int maxLogFiles, int logFileSize, bool isShared)
        {
            LoggerApplicationName = applicationName;

            FileLogManagedLogger.COMMSERVER = commServer;
            FileLogManagedLogger.GXVERSION = version;
            _fileLogFactoryObject = new FileLogManagedLogger(logFilePath, applicationName, logLevel, maxLogFiles, logFileSize, true, true);

            // ReadWrite lets other processes open the same log file, while None locks it for
            // exclusive use.
            if (isShared)
            {
                _fileLogFactoryObject.AccessMode = FileShare.ReadWrite;
            }
            else
            {
                _fileLogFactoryObject.AccessMode = FileShare.None;
            }
            _initialized = true;
        }

        public void ResetLogParameters() {
            if (_initialized) {
                // Reset the file and event log attributes back to default if represented by the FileLogManagedLogger and EventLogManagedLogger
                FileLogFactoryObject.ResetLogParameters();
            }
        }

        /// <summary>
        /// The console echo level is compared with the same numbers as the file log, so only
        /// messages at or below consoleLevel are printed.
        /// </summary>
        public void EnableConsole(int consoleLevel) {
            _console = true;
            _consoleLevel = consoleLevel;
        }

        #endregion

        #region Public Properties

        // Gets/Sets Job Id for the current module/process
        public ulong JobId {
            get { return _jobId; }
            set { _jobId = value; }
        }

        // Gets/Sets the name of the log file to be used. If Logger Application Name
        //   is specified by this managed service client then Log File Name defaults to 
        //   the application name.
        public string LogFileName {
            get { return _logFileName; }
            set { _logFileName = value; }
        }

        // Gets/Sets the name of the event log to be used. If Logger Application Name
        // is specified by this managed service client then Event Log Name defaults to 
        // the application name.
        public string EventLogName {
            get { return _eventLogName; }
            set { _eventLogName = value; }
        }

        // Gets/Sets name of the registry key in the Windows registry under Software
        // that is to be used to lookup log level and event log level parameters. If
        // not set, the values will be looked up and overridden from any of the sub keys
        // under: HKEY_LOCAL_MACHINE\SOFTWARE.
        public string RegistryKey {
            get { return _regKey; }
            set { _regKey = value; }
        }

        // Gets/Sets registry value name for non-default log level parameters. This will
        // override any log level information from parameter or the registry key.
        public string LogLvlRegValueName {
            get { return _logLvlRegValueName; }
            set {
                // The file and event level value names inherit this name only while they are
                // empty, so setting them first keeps their own values.
                _logLvlRegValueName = value;
                if ((_fileLogLvlRegValueName == null) || (_fileLogLvlRegValueName.Length == 0)) {
                    _fileLogLvlRegValueName = _logLvlRegValueName;
                }
                if ((_eventLogLvlRegValueName == null) || (_eventLogLvlRegValueName.Length == 0)) {
                    _eventLogLvlRegValueName = _logLvlRegValueName;
                }
            }
        }

        // Gets/Sets registry value name for non-default file log level parameters. This will
        // override any file log level information from parameter or the registry key.
        public string FileLogLvlRegValueName {
            get { return _fileLogLvlRegValueName; }
            set { _fileLogLvlRegValueName = value; }
        }

        // Gets/Sets registry value name for non-default event log level parameters. This will
        // override any event log level information from parameter or the registry key.
        public string EventLogLvlRegValueName {
            get { return _eventLogLvlRegValueName; }
            set { _eventLogLvlRegValueName = value; }
        }

        // Gets/Sets logger application name.
        public string LoggerApplicationName {
            // The log file and event log names default to the application name only while they are
            // still empty, so a name set earlier is kept.
            set { 
                _loggerApplicationName = value;
                if ((_logFileName == null) || (_logFileName.Length == 0)) {
                    _logFileName = _loggerApplicationName;
                }
                if ((_eventLogName == null) || (_eventLogName.Length == 0)) {
                    _eventLogName = _loggerApplicationName;
                } 
            }
            get { return _loggerApplicationName; }
        }

        private static FileLogManagedLogger FileLogFactoryObject {
            get {
                // Each read calls CreateFileLoggerObject, which creates the shared logger lazily
                // on the first read and returns the same object afterwards.
                return CreateFileLoggerObject();
            }
        }

        public string Focus {
            get { return _focus; }
            set { _focus = value; }
        }

        public bool IsInitialized {
            get { return _initialized; }
        }

        /// <summary>
        /// Reading this creates the shared file logger if it does not exist yet.
        /// </summary>
        public int GetLogLevel {
            get { return FileLogFactoryObject.LogLevelValue; }  
        }

        #endregion

        #region Private Members
        private static ulong _jobId = 0;
        private static string _logFileName;
        private string _eventLogName;
        private static string _regKey;
        private string _logLvlRegValueName;
        private string _fileLogLvlRegValueName;
        private string _eventLogLvlRegValueName;
        private static string _loggerApplicationName;
        private static bool _initialized = false;
        private static FileLogManagedLogger _fileLogFactoryObject;
        static private bool _console = false;
        /// <summary>
        /// The console echo defaults to errors only, but stays off until EnableConsole is called.
        /// </summary>
        static private int _consoleLevel = LogLevel.LOG_ERROR;
        static private string _focus;
        #endregion

        public const string GALAXY_REG_ROOT   = "Galaxy";
        public const string EVENTMANAGERKEY   = "EventManager";
        public const string COMMSERVER        = "CommServe";
        public const string BASE             = "Base";
        public const string GXVERSIONKEY      = "sVERSION";
        public const string CSHOSTNAME        = "sCSHOSTNAME";

        #region Private Methods 
        private static FileLogManagedLogger CreateFileLoggerObject() {
            // Creation happens at most once per process. Later changes to _regKey or _logFileName
            // do not reach a logger that already exists.
            if (_fileLogFactoryObject == null) {
                // Log destinations are not initialized and hence use default values for FileLog and EventLog
                // with registry look up enabled
                _fileLogFactoryObject = new FileLogManagedLogger(_regKey, _logFileName, true, 64, "", true);
            }
            
            return _fileLogFactoryObject;
        }

        /// <summary>
        /// This needs a file logger to exist already and touches the field directly, so calling it
        /// before any Initialize or factory read throws NullReferenceException.
        /// </summary>
        public void setAccessMethodShared(bool isShared)
        {
            if (isShared)
            {
                _fileLogFactoryObject.AccessMode = FileShare.ReadWrite;
            }
            else
            {
                _fileLogFactoryObject.AccessMode = FileShare.None;
            }
        }

        public void Log(int level, ulong jobId, string formatString, params object[] argList) {
            // "###" fills the module and function slots when the caller gives no value.
            LogInternal(level, "###", "###", jobId, formatString, argList);
        }

        public void Log(int level, string formatString, params object[] argList) {
            LogInternal(level, "###", "###", _jobId, formatString, argList);
        }

        public void LogFunction (int level, string functionName, ulong jobId, string formatString, params object[] argList) {
            LogInternal(level, "###", functionName, jobId, formatString, argList);
        }

        public void LogException(string function, Exception exObj) {
            // exObj must not be null. Each part found is written as its own error-level line, all
            // under the current JobId.
            if (exObj.Message != null)
                LogInternal(LogLevel.LOG_ERROR, "###", function, JobId, "Exception Message [{0}]", exObj.Message);
            if (exObj.Source != null)
                LogInternal(LogLevel.LOG_ERROR, "###", function, JobId, "Exception Source [{0}]", exObj.Source);
            if (exObj.InnerException != null)
                LogInternal(LogLevel.LOG_ERROR, "###", function, JobId, "Exception InnerException [{0}]", exObj.InnerException);
            if (exObj.StackTrace != null)
                LogInternal(LogLevel.LOG_ERROR, "###", function, JobId, "Exception StackTrace [{0}]", exObj.StackTrace);

        }

        public void LogModule(int level, string moduleName, ulong jobId, string formatString, params object[] argList) {
            LogInternal(level, moduleName, "###", jobId, formatString, argList);
        }

        public void LogModuleFunction(int level, string moduleName, string functionName, ulong jobId, string formatString, params object[] argList) {
            LogInternal(level, moduleName, functionName, jobId, formatString, argList);
        }

        /// <summary>
        /// Overloads without a level always log at LOG_ERROR, so they pass any file or console
        /// threshold that is at least 1.
        /// </summary>
        public void Log(string formatString, params object[] argList) {
            LogInternal(LogLevel.LOG_ERROR, "###", "###", _jobId, formatString, argList);
        }

        public void LogFunction (string functionName, ulong jobId, string formatString, params object[] argList) {
            LogInternal(LogLevel.LOG_ERROR, "###", functionName, jobId, formatString, argList);
        }

        public void LogModule(string moduleName, ulong jobId, string formatString, params object[] argList) {
            LogInternal(LogLevel.LOG_ERROR, moduleName, "###", jobId, formatString, argList);
        }

        public void LogModuleFunction(string moduleName, string functionName, ulong jobId, string formatString, params object[] argList) {
            LogInternal(LogLevel.LOG_ERROR, moduleName, functionName, jobId, formatString, argList);
        }

        private void LogInternal(int level, string moduleName, string functionName, ulong jobId, string formatString, params object[] argList) {
            // File output is skipped silently until initialization has succeeded, but the console
            // echo below does not depend on it.
            if (_initialized) {
                FileLogFactoryObject.LogModuleFunction(level, moduleName, functionName, jobId, formatString, argList);
            }
            if (_console)
            {
                if (level <= _consoleLevel)
                {
                    // The console gets only the formatted message, without the job, module or
                    // function tags.
                    Console.WriteLine(FileLogManagedLogger.GetFormattedInputString(formatString, argList));
                }
            }
        }

        /// <summary>
        /// The result has the form "Class.Method". For example, ("Svc", "Run") gives "Svc.Run".
        /// </summary>
        public static string GetMethodName(string sClassName, string sMethodName)
        {
            // Include the current method information in the message
            // name space + class name + method name
            return string.Format("{0}.{1}", sClassName, sMethodName);
        }
        #endregion
    }
}
