/*
 * Keeps one CSVManagedLogger per application name in a single shared CSVLogUtil and hands them out
 * on request. getInstance creates that shared object lazily. Initialize and setLogger add loggers.
 * getLogger resolves an empty name to the chosen default, then to "DefaultCSV", and builds a
 * focus-based logger when the name is unknown. Each add checks first under the read lock through
 * Registered, then again under the write lock, so concurrent callers for one name share the first
 * logger stored. Disposing the registry disposes each logger's queue task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ManagedLogging.csv
{
    /// <summary>
    /// Holds one CSVManagedLogger per application name behind a process-wide instance. Writes to
    /// the map take the write lock and re-check the key. Reads take the read lock.
    /// </summary>
    public class CSVLogUtil : IDisposable
    {
        /// <summary>
        /// Keyed with the default ordinal, case-sensitive comparer, so "App" and "app" get separate
        /// loggers.
        /// </summary>
        Dictionary<string, CSVManagedLogger> loggers = new Dictionary<string, CSVManagedLogger>();
        private readonly ReaderWriterLockSlim lockObj = new ReaderWriterLockSlim();
        const string DEFAULT_APPLICATION_NAME = "DefaultCSV";
        /// <summary>
        /// Name getLogger uses for a null or empty name. Only a call with a default flag sets it,
        /// and until then "DefaultCSV" is used.
        /// </summary>
        string defaultApplicationName = string.Empty;

        static CSVLogUtil Instance { get; set; }
        static readonly object instanceLock = new object();
        public static CSVLogUtil getInstance()
        {
            // The instance is created on the first call, under a lock so that concurrent first
            // callers share it. After DisposeInstance, the next call creates a fresh one.
            lock (instanceLock)
            {
                if (Instance == null)
                {
                    Instance = new CSVLogUtil();
                }
            }
            return Instance;
        }
        public static void DisposeInstance()
        {
            if (Instance != null)
            {
                Instance.Dispose();
                Instance = null;
            }
        }
        /// <summary>
        /// Directory-based registration. The logger gets level 10, a 1 MB roll-over size and 10
        /// kept files. An empty directory becomes the working directory ".". An already registered
        /// name is left as it is, and isDefaultAppName then has no effect.
        /// </summary>
        public void Initialize(string applicationName, string directoryPath, bool ignoreRefresh = true, bool isDefaultAppName = false)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                applicationName = DEFAULT_APPLICATION_NAME;
            }
            if (Registered(applicationName) == null)
            {
                lockObj.EnterWriteLock();
                try
                {
                    // This second check is needed because another thread may have added the name
                    // between the read check and the write lock. Without it, Add would throw on
                    // the duplicate key.
                    if (!loggers.ContainsKey(applicationName))
                    {
                        if (string.IsNullOrEmpty(directoryPath))
                        {
                            directoryPath = ".";
                        }
                        CSVManagedLogger csvLogger = new CSVManagedLogger(applicationName, directoryPath,
                            10, 1,
                            10, ignoreRefresh);
                        loggers.Add(applicationName, csvLogger);
                        if (isDefaultAppName)
                        {
                            defaultApplicationName = applicationName;
                        }
                    }
                }
                finally
                {
                    lockObj.ExitWriteLock();
                }

            }
        }

        /// <summary>
        /// Focus-based registration. instanceName is passed to CSVManagedLogger as its focus, and
        /// that logger reads its directory and limits from the registry key for the focus. An empty
        /// name becomes "Instance001".
        /// </summary>
        public void Initialize(string appName, string instanceName, bool isDefaultAppName)
        {
            if (string.IsNullOrEmpty(appName))
            {
                appName = DEFAULT_APPLICATION_NAME;
            }
            if (Registered(appName) == null)
            {
                lockObj.EnterWriteLock();
                try
                {
                    if (!loggers.ContainsKey(appName))
                    {
                        if (string.IsNullOrEmpty(instanceName))
                        {
                            instanceName = "Instance001";
                        }
                        CSVManagedLogger csvLogger = new CSVManagedLogger(appName,
                            instanceName);
                        loggers.Add(appName, csvLogger);
                        if (isDefaultAppName)
                        {
                            defaultApplicationName = appName;
                        }
                    }
                }
                finally
                {
                    lockObj.ExitWriteLock();
                }

            }
        }


        /// <summary>
        /// Registers a caller-built logger under its own Application name. If the name is already
        /// taken, the given logger is not stored, yet setDefault still makes the name the default,
        /// so getLogger() returns the earlier logger.
        /// </summary>
        public void setLogger(CSVManagedLogger logger, bool setDefault = false)
        {
            string appName = string.Empty;
            if (logger == null || string.IsNullOrEmpty(logger.Application))
            {
                throw new Exception("Logger object is not valid. Either null or application name not set");
            }
            appName = logger.Application;
            if (Registered(appName) == null)
            {
                lockObj.EnterWriteLock();
                try
                {
                    if (!loggers.ContainsKey(appName))
                    {
                        loggers.Add(appName, logger);
                    }
                }
                finally
                {
                    lockObj.ExitWriteLock();
                }
            }
            if (setDefault)
                defaultApplicationName = appName;
        }

        /// <summary>
        /// With getLogger(null) and no default set, the name resolves to "DefaultCSV". If that name
        /// is absent, the focus-based Initialize creates it with focus "Instance001". The final
        /// lookup returns whichever logger was stored first if threads raced.
        /// </summary>
        public CSVManagedLogger getLogger(string appName)
        {
            if (string.IsNullOrEmpty(appName))
            {
                if (!string.IsNullOrEmpty(defaultApplicationName))
                {
                    appName = defaultApplicationName;
                }
                else
                {
                    appName = DEFAULT_APPLICATION_NAME;
                }
            }
            if (Registered(appName) == null)
            {
                Initialize(appName, string.Empty, false);
            }
            return Registered(appName);
        }

        /// <summary>
        /// The logger registered under the name, or null. Read under the read lock, so a
        /// registration on another thread is never seen half done.
        /// </summary>
        private CSVManagedLogger Registered(string appName)
        {
            lockObj.EnterReadLock();
            try
            {
                CSVManagedLogger logger;
                return loggers.TryGetValue(appName, out logger) ? logger : null;
            }
            finally
            {
                lockObj.ExitReadLock();
            }
        }
        public CSVManagedLogger getLogger()
        {
            return getLogger(null);
        }

        /// <summary>
        /// Keyed by the process name, so every caller in one process that uses this method gets the
        /// same logger.
        /// </summary>
        public CSVManagedLogger getCurrentProcessLogger()
        {
            return getLogger(Process.GetCurrentProcess().ProcessName);
        }

        /// <summary>
        /// Disposes only each logger's CsvTask, so queued rows are processed. The loggers and their
        /// file streams stay in the map.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                if (loggers != null && loggers.Any())
                {
                    foreach (CSVManagedLogger managedLogger in loggers.Values)
                    {
                        if (managedLogger.CsvTask != null)
                        {
                            managedLogger.CsvTask.Dispose();
                        }
                    }
                }
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
        private bool isDisposed;

        ~CSVLogUtil()
        {
            Dispose();
        }
    }
}
