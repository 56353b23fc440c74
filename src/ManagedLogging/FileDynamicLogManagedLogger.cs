/*
 * Chooses the log folder per application name from a static table shared by all instances. When no
 * non-empty entry exists, it falls back to the base logger's registry folder. The base constructor
 * calls this override, so an entry must be added before the logger is built. Later changes to the
 * table don't move an existing logger.
 */
using System.Collections.Generic;
using System.Threading;

namespace ManagedLogging
{
    class FileDynamicLogManagedLogger : FileLogManagedLogger
    {
        /// <summary>
        /// Writers should hold ReaderWriterLockObj's write lock, because the lookup reads under its
        /// read lock.
        /// </summary>
        public static Dictionary<string, string> ApplicationLogLocationMapping = new Dictionary<string, string>();

        public static readonly ReaderWriterLockSlim ReaderWriterLockObj = new ReaderWriterLockSlim();

        protected override string helperGetMainLogFolder()
        {
            string dynamicLogFolder = string.Empty;
            ReaderWriterLockObj.EnterReadLock();
            try
            {
                if (ApplicationLogLocationMapping.ContainsKey(ApplicationName))
                {
                    dynamicLogFolder = ApplicationLogLocationMapping[ApplicationName];
                }
            }
            finally
            {
                ReaderWriterLockObj.ExitReadLock();
            }
            if (!string.IsNullOrEmpty(dynamicLogFolder))
            {
                return dynamicLogFolder;
            }

            return base.helperGetMainLogFolder();
        }

        internal FileDynamicLogManagedLogger(string logLevelRegKey, string applicationName, bool shared = true, int bufferSize = 64, string folderExtension = "", bool useAsync = true) :
            base(logLevelRegKey, applicationName, shared, bufferSize, folderExtension, useAsync)
        {

        }
    }
}
