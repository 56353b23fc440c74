using System;
using System.IO;
using ManagedLogging.task;

namespace ManagedLogging
{
    //class to create logs for reuse  dynamically.
    public class ManagedLoggerDynamic : ManagedLogger
    {
        #region Private Members
        /// <summary>
        /// Separate from the base IsInitialized. It gates only LogInternal.
        /// </summary>
        private bool initialized = false;
        private FileLogManagedLogger fileLogFactoryObject = null;
        private string folderExtension = null;

        /// <summary>
        /// Get a file object. If not initialized, will initialize once per Initialize
        /// </summary>
        private FileLogManagedLogger FileLogFactoryObject
        {
            // Not locked, so two first callers could each build a logger. It is also a different
            // object from the one the base class writes through.
            get
            {
                if (this.fileLogFactoryObject == null)
                {
                    bool sharedLogging = true;
                    // Uses RegistryKey and LoggerApplicationName as they stand at first access,
                    // with a 1 MiB buffer.
                    fileLogFactoryObject = new FileDynamicLogManagedLogger(RegistryKey, LoggerApplicationName, sharedLogging, 1048576, folderExtension, true);                    
                }
                return this.fileLogFactoryObject;
            }
        }
        internal override FileLogManagedLogger CreateFileLogManagedLogger(string logLevelRegKey, string applicationName, bool shared = true, int bufferSize = 64, string folderExtension = "",bool useAsync = true)
        {
            return new FileDynamicLogManagedLogger(logLevelRegKey, applicationName, shared, bufferSize, folderExtension, useAsync);
        }
       
        protected void LogInternal(int level, String moduleName, String functionName, UInt64 jobId, String formatString, params object[] argList)
        {           
           // Writes nothing until this class's Initialize has succeeded.
           if (this.initialized == true)
                this.FileLogFactoryObject.LogModuleFunction(level, moduleName, functionName, jobId, formatString, argList);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Setup the logger. This function will create directories and files dynamically.
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="maxLogFiles"></param>
        /// <param name="logFileSize"></param>
        /// <param name="shared"></param>
        /// <param name="compress"></param>
        /// <param name="folderExtension"></param>
        public void Initialize(string applicationName, int maxLogFiles, int logFileSize, bool shared = true, bool compress = false, string folderExtension = "")
        {
            try
            {
                //this will make sure that the folder extension is reinit again
                this.initialized = false;
                // The cached logger is dropped, so LogInternal builds one in the new folder.
                if (this.fileLogFactoryObject != null)
                {
                    this.fileLogFactoryObject.Dispose();
                    this.fileLogFactoryObject = null;
                }
                // A 1 MiB buffer, in place of the base class default of 64.
                int bufferSize = 1048576;
                if (string.IsNullOrEmpty(applicationName))
                {
                    throw new ApplicationException("Application name not set.");
                }
                if (string.IsNullOrEmpty(Focus))
                {
                    throw new ApplicationException("Focus not set.");
                }
                // An empty extension keeps the value from an earlier call. Application "Backup"
                // with extension "job5" gives the folder Backup\job5 on Windows.
                if (!string.IsNullOrEmpty(folderExtension))
                {
                    this.folderExtension = Path.Combine(applicationName, folderExtension);
                }
                this.LoggerApplicationName = applicationName;
                // Base failures come back here and are rewrapped with the message only.
                this.Initialize(applicationName, maxLogFiles, logFileSize, bufferSize, compress, shared, this.folderExtension, true);
                this.initialized = true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Logger not initialized. {0}", ex.Message));
            }

        }

        /// <summary>
        /// Setup the log to a custom folder. This function will create directories and files dynamically.
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="maxLogFiles"></param>
        /// <param name="logFileSize"></param>
        /// <param name="customLogFolder"></param>
        /// <param name="shared"></param>
        /// <param name="compress"></param>
        /// <param name="folderExtension"></param>
        public void Initialize(string applicationName, int maxLogFiles, int logFileSize, string customLogFolder, bool shared = true, bool compress = false, string folderExtension = "")
        {
            // First mapping wins. A later call with another folder for the same application does
            // not change it.
            if (!string.IsNullOrEmpty(customLogFolder))
            {
                // The map is static and shared, so writes are taken under the write lock.
                FileDynamicLogManagedLogger.ReaderWriterLockObj.EnterWriteLock();
                try
                {
                    if (!FileDynamicLogManagedLogger.ApplicationLogLocationMapping.ContainsKey(applicationName))
                        FileDynamicLogManagedLogger.ApplicationLogLocationMapping[applicationName] = customLogFolder;
                }
                finally
                {
                    FileDynamicLogManagedLogger.ReaderWriterLockObj.ExitWriteLock();
                }
            }

            // The mapping stays in place even if Initialize throws.
            this.Initialize(applicationName, maxLogFiles, logFileSize, shared, compress, folderExtension);
        }
        #endregion
    }
}
