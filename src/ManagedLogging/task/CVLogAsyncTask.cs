/*
 * Collects formatted text log lines from ManagedLogger.LogMessageInfo items in one buffer and
 * writes them in batches through ManagedLogger.LogBatch. doTask filters and formats each item.
 * WriteToBuilder appends under _lockObj and flushes when the buffer would pass 262,144 characters.
 * A timer started at construction flushes every 500 ms unless another flush happened within that
 * span. customDispose stops the timer and writes what is left.
 */
using ManagedLogging.csv;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace ManagedLogging.task
{
    public class CVLogAsyncTask : BaseAsyncTaskQueue
    {
        private const int _flushBufferSize = 1024 * 256;
        private const int _initialSize = 1024 * 256;
        /// <summary>
        /// Milliseconds between timer ticks and the minimum gap since the last flush.
        /// TimerFlushInfo also uses it as the character cap for the text quoted in its error line.
        /// </summary>
        private const int _flushTimeInterval = 500;
        private volatile bool _isFlushUnderProgress;
        private StringBuilder _strBuilder;
        private DateTime _lastFlushTime;
        private Timer _timer;
        private Object _lockObj;
        /// <summary>
        /// Set from each processed message. Every flush writes through this logger, so buffered
        /// lines from several loggers all go to the most recent message's logger.
        /// </summary>
        private ManagedLogger _lastManagedLogger;
        public CVLogAsyncTask() : base("CVLogAsyncTask")
        {
            Init();
        }
        public CVLogAsyncTask(string threadName) : base(threadName)
        {
            Init();
        }

        private void Init()
        {
            _strBuilder = new StringBuilder(_initialSize);
            _lastFlushTime = DateTime.MinValue;
            _lockObj = new Object();
            // Due time 0, so the first tick fires right away and then every 500 ms. Ticks run on
            // pool threads alongside doTask.
            _timer = new Timer(TimerFlushInfo, null, 0, _flushTimeInterval);
        }

        protected override void doTask(Object task)
        {
            // Items of other types and any failure while formatting are dropped without notice.
            if (task != null && task is ManagedLogger.LogMessageInfo)
            {
                try
                {
                    ManagedLogger.LogMessageInfo msg = task as ManagedLogger.LogMessageInfo;
                    ManagedLogger managedLogger = msg.m_logger;
                    if (managedLogger != null)
                    {
                        _lastManagedLogger = managedLogger;
                        // A message is kept when the logger's level >= the message's level. A job
                        // id of 0 is shown as "###".
                        if (msg.m_logger.GetLogLevel >= msg.m_level)
                        {
                            string logMessage = string.Format(FileLogManagedLogger.GetLogLineFormat(), msg.m_ProcessId,
                           msg.m_ThreadId.ToString(), msg.m_addedtime, msg.m_JobId == 0 ? "###" : msg.m_JobId.ToString(),
                           msg.m_moduleName, msg.m_functionName,
                           FileLogManagedLogger.GetFormattedInputString(msg.m_formatString, msg.m_argList));
                            WriteToBuilder(logMessage);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }
        protected override void customDispose()
        {
            // Stops the timer, then writes whatever is still buffered, so lines queued since the
            // last tick are not lost.
            _timer.Dispose();
            FlushToFile(GetAndClearStringBuilder());
        }

        private void TimerFlushInfo(Object source)
        {
            // Skipped when a flush is running or one finished less than 500 ms ago. _lastFlushTime
            // starts at DateTime.MinValue, so the first tick goes ahead.
            if (!_isFlushUnderProgress && !IsLastFlushValid())
            {
                string msg = null;
                try
                {
                    _isFlushUnderProgress = true;
                    // Under the producers' lock, so it never runs alongside a size-based flush.
                    lock (_lockObj)
                    {
                        // The buffer is cleared before the write. If LogBatch throws, the batch is
                        // gone, and only the error line below records it, quoting at most 500
                        // characters.
                        msg = GetAndClearStringBuilder();
                        FlushToFile(msg);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        string messageForFile = string.Format(FileLogManagedLogger.GetLogLineFormat(), Process.GetCurrentProcess().Id.ToString(),
                                           Thread.CurrentThread.ManagedThreadId.ToString(), DateTime.Now.ToString("MM'/'dd HH':'mm':'ss"), "###",
                                           "###", "CVLogAsyncTask::TimerFlushInfo",
                                           string.Format("Exception during flush with error [{0}] for message length [{1}] and String [{2}]", ex.Message, (msg ?? string.Empty).Length,
                                           (msg ?? string.Empty).Length > _flushTimeInterval ? msg.Substring(0, _flushTimeInterval) : msg));
                        if (_lastManagedLogger != null)
                        {
                            _lastManagedLogger.LogBatch(messageForFile, false);
                        }
                    }
                    catch (Exception)
                    {

                    }

                }
                finally
                {
                    _isFlushUnderProgress = false;
                }
            }
        }

        protected void WriteToBuilder(string message)
        {
            lock (_lockObj)
            {
                // Flushes before appending when the new message would pass the limit, and again
                // after appending when one message alone passes it. With 200,000 characters
                // buffered, a 70,000-character message exceeds 262,144, so the 200,000 are written
                // first. A 300,000-character message into an empty buffer is appended and then
                // written at once.
                if (_strBuilder.Length + message.Length > _flushBufferSize)
                {
                    FlushToFile(_strBuilder.ToString());
                    _strBuilder = new StringBuilder(_initialSize);
                }
                if (!string.IsNullOrEmpty(message))
                {
                    _strBuilder.AppendLine(message);
                }
                if (_strBuilder.Length > _flushBufferSize)
                {
                    FlushToFile(_strBuilder.ToString());
                    _strBuilder = new StringBuilder(_initialSize);
                }
            }
        }

        private void FlushToFile(string message)
        {
            // Nothing is written until some message has supplied a logger, and empty text is
            // ignored. An empty tick therefore leaves _lastFlushTime unchanged, and the next tick
            // checks again.
            if (_lastManagedLogger != null && !string.IsNullOrEmpty(message))
            {
                _lastFlushTime = DateTime.Now;
                _lastManagedLogger.LogBatch(message, true);
            }
        }

        private bool IsLastFlushValid()
        {
            lock (_lockObj)
            {
                TimeSpan timeSinceLastFlush = DateTime.Now - _lastFlushTime;
                return timeSinceLastFlush.TotalMilliseconds < _flushTimeInterval;
            }
        }
        private string GetAndClearStringBuilder()
        {
            lock (_lockObj)
            {
                string value = _strBuilder.ToString();
                _strBuilder.Length = 0;
                // Length is cleared first because Capacity cannot be set below Length. Setting
                // Capacity back to 256 K shrinks a buffer that grew past it.
                _strBuilder.Capacity = _initialSize;
                return value;
            }
        }
    }
}
