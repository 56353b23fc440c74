/*
 * Exposes one process-wide instance, built once by the static constructor, that forwards all
 * logging to a single ManagedLogger. Initialize or InitializeEx sets the focus and job id and
 * initializes the wrapped logger. The logging methods then pass the stored job id with each call.
 */
using System;

namespace ManagedLogging
{
    public class EvEventLogger
    {
        static readonly EvEventLogger instance;
        ManagedLogger _logger;

        EvEventLogger()
        {
            _logger = new ManagedLogger();
        }

        static EvEventLogger()
        {
            instance = new EvEventLogger();
        }

        public static EvEventLogger Instance
        {
            get { return instance; }
        }

        public bool Initialized
        {
            get
            {
                if (_logger == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns silently on an empty application or instance name. It also returns once the
        /// wrapped logger reports a nonzero JobId, so repeat calls after that are ignored.
        /// </summary>
        public void Initialize(string sAppName, string sInstance, long lJobID)
        {
            //the following condition validates against empty instance and empty application
            if (sAppName.Length == 0)
                return;
            if (sInstance.Length == 0)
                return;

            if (_logger.JobId != 0)
                return;

            _logger.Focus = sInstance;
            // A negative id wraps in the default unchecked context, so -1 becomes
            // 18446744073709551615.
            _logger.JobId = (ulong)lJobID;
            _logger.Initialize(sAppName);
           

        }

        public void Debug(int iDebugLevel, string sMethodName, string sMessage, params Object[] argList)
        {
            if (_logger == null)
            {
                return;
            }
            _logger.LogFunction(sMethodName, _logger.JobId, sMessage, argList);

        }
        public void DebugLvl(int iDebugLevel, string sMethodName, string sMessage, params Object[] argList)
        {
            if (_logger == null)
            {
                return;
            }
            _logger.LogFunction(iDebugLevel, sMethodName, _logger.JobId, sMessage, argList);
        }

        public void DebugLvl(int iDebugLevel, string sMethodName, long threadId, string sMessage, params Object[] argList)
        {
            if (_logger == null)
            {
                return;
            }
            _logger.LogFunction(iDebugLevel, sMethodName, _logger.JobId, threadId, sMessage, argList);
        }

        /// <summary>
        /// Joins class and method with a dot, so ("Worker", "Run") gives "Worker.Run".
        /// </summary>
        public string GetMethodName(string sClassName, string sMethodName)
        {
            return sClassName + "." + sMethodName;
        }

        public int LogLevel { get { return _logger.GetLogLevel; } }

        /// <summary>
        /// Makes the same checks as Initialize, then passes useAsync to the wrapped logger's
        /// Initialize.
        /// </summary>
        public void InitializeEx(string sAppName, string sInstance, long lJobID, bool useAsync)
        {
            //the following condition validates against empty instance and empty application
            if (sAppName.Length == 0)
                return;
            if (sInstance.Length == 0)
                return;

            if (_logger.JobId != 0)
                return;

            _logger.Focus = sInstance;
            _logger.JobId = (ulong)lJobID;
            _logger.Initialize(sAppName, useAsync);
        }
    }
}
