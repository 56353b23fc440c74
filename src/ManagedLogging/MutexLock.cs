using System;
using System.Threading;
using LorveTra;

namespace ManagedLogging
{
    /// <summary>
    /// This object is used to lock Mutexes.
    /// Upon disposal, the locked Mutex is unlocked.
    /// Useful when used with the C# "using" keyword.
    /// </summary>
    public class MutexLock : IDisposable
    {
        /// <summary>
        /// 2 * 60 * 1000 = 120000 ms, two minutes per attempt. With DEFAULT_RETRY 2 a caller can
        /// wait up to four minutes before the TimeoutException.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 2 * 60 * 1000;
        public const int DEFAULT_RETRY = 2;
        
        private Mutex mutex;
        private bool foundMutex;
        private bool eventReleased;

        /// <summary>
        /// Acquires mutex lock.
        /// </summary>
        /// <param name="mutexName"></param>
        public MutexLock(string mutexName)
        {
            Initialize(mutexName, DEFAULT_TIMEOUT, DEFAULT_RETRY);
        }

        /// <summary>
        /// Acquires mutex lock.
        /// </summary>
        /// <param name="mutexName"></param>
        /// <param name="timeOut"></param>
        /// <param name="retryCount"></param>
        public MutexLock(string mutexName, int timeOut, int retryCount)
        {
            Initialize(mutexName, timeOut, retryCount);
        }

        /// <summary>
        /// The do-while makes one attempt even when retryCount is 0 or less.
        /// </summary>
        private void Initialize(string mutexName, int timeOut, int retryCount)
        {
            int currentretryAttempt = 0;
            do
            {
                this.foundMutex = WaitForMutex(mutexName, timeOut);
                if (this.foundMutex)
                {
                    break;
                }
                this.mutex.Close();
            }
            while (++currentretryAttempt < retryCount);

            if (!this.foundMutex)
            {
                throw new TimeoutException("Failed to get mutex " + mutexName);
            }
        }

        /// <summary>
        /// Releases the lock on the mutex.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The guards make a second Dispose a no-op.
            if (this.foundMutex && !this.eventReleased)
            {
                // A mutex must be released on the thread that acquired it, so a using block around
                // this lock must not cross threads.
                this.mutex.ReleaseMutex();
                this.mutex.Close();
                this.eventReleased = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Attempts to acquire the mutex.
        /// If it doesn't exist, one is created.
        /// Timeout is in milliseconds.
        /// Only one process at a time can get this mutex.
        /// </summary>
        /// <param name="mutexName"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private bool WaitForMutex(string mutexName, int timeout)
        {
            string sEvName = mutexName;
            bool bmutex = false;
            try
            {
                this.mutex = Mutex.OpenExisting(sEvName);
                bmutex = this.mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // The last owner ended without releasing it. The wait still took it, once.
                bmutex = true;
            }
            catch (Exception)
            {
                bool bCreated = false;
                // OpenExisting failed, normally because the mutex does not exist yet. If another
                // process created it first, bCreated is false and the open-and-wait is tried
                // again.
                this.mutex = CvMutex.Create(true, sEvName, out bCreated, true);
                if (!bCreated)
                {
                    this.mutex.Close();
                    bmutex = WaitForMutex(mutexName, timeout);
                }
                else
                {
                    // A freshly created mutex is counted as held without calling WaitOne.
                    bmutex = true;
                }
            }
            return bmutex;
        }
    }
}
