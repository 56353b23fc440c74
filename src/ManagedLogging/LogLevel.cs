namespace ManagedLogging
{
    /// <summary>
    /// Lower numbers are more severe. A message is written when its level is at or below the
    /// configured level.
    /// </summary>
    public class LogLevel {
        public LogLevel() {
        }

        // Basic log levels with their description, category and any other attributes should go here
        public const int LOG_ERROR = 1;       // Error
        public const int LOG_INFO = 2;        // Info
        public const int LOG_TRACING = 3;     // Tracing
        public const int LOG_DETAILS = 4;     // Details
        public const int LOG_VERBOSE = 5;     // Verbose
        public const int LOG_DIAGNOSE = 10;   // Diagnose
        public const int LOG_DB_RECORD = 13;  // Database Record
        public const int LOG_PROP_BLOB = 15;  // Properties, Blobs
        /// <summary>
        /// LOG_PROP_BIN and LOG_WCF_DIAGNOSTIC share the value 20, so the two cannot be told apart
        /// by number.
        /// </summary>
        public const int LOG_PROP_BIN = 20;   // Properties, Binary
        public const int LOG_WCF_DIAGNOSTIC = 20; // WCF diagnostic log
        /// <summary>
        /// With a threshold of 0, every defined message level is filtered out.
        /// </summary>
        public const int LOG_DISABLE = 0;
    }
}
