using System;
using System.Collections.Generic;
using System.Threading;

namespace ManagedLogging.task
{
    /// <summary>
    /// Base class for custom Async task implementation.
    /// The custome Async task implementation should implement doTask method.        
    /// </summary>
    public abstract class BaseAsyncTaskQueue : IDisposable
    {
        /// <summary>
        /// When true, each task runs on a pool thread instead of in order on the worker.
        /// </summary>
        public bool SetMultiThread
        {
            get { return setMultiThread; }
            set { setMultiThread = value; }
        }
        /// <summary>
        /// A single foreground worker takes tasks in FIFO order. It exits after 5 s idle and is
        /// restarted by the next enqueue.
        /// </summary>
        private Thread workerThread;
        private EventWaitHandle waitHandler = new AutoResetEvent(false);
        private readonly object lockObj = new object();
        private Queue<Object> tasksQ = new Queue<object>();
        private bool isDisposed = false;
        private long referenceCount = 0;
        private string threadName = string.Empty;
        private bool setMultiThread = false;
        /// <summary>
        /// Set under lockObj by a worker that has decided to exit, so the next enqueue starts a
        /// new one even while the old thread is still alive.
        /// </summary>
        private bool workerExiting = false;
        public BaseAsyncTaskQueue(string threadName)
        {
            this.threadName = threadName;
            // Starts the worker at once. It ends on its own if nothing arrives within 5 s.
            startthread();
        }

        public void EnqueueTask(Object task)
        {
            // Enqueue and the liveness check share the worker's lock, so a task is never queued
            // without a check for a live worker.
            lock (lockObj)
            {
                tasksQ.Enqueue(task);
                try
                {
                    //signal the thread.
                    waitHandler.Set();

                    //start the thread.
                    if ((workerThread == null) || (!workerThread.IsAlive) || workerExiting)
                    {
                        startthread();
                    }

                }
                catch (ObjectDisposedException)
                {
                }

            }
        }

        ///Start the thread here
        private void DoWork()
        {
            while (true)
            {
                try
                {
                    Object logobj = null;
                    // Only the dequeue is locked. The task runs outside the lock so that producers
                    // are not blocked by slow writes.
                    lock (lockObj)
                    {
                        if (tasksQ.Count > 0)
                        {
                            logobj = tasksQ.Dequeue();
                        }
                    }
                    // A null task cannot be told apart from an empty queue and is dropped.
                    if (logobj == null)
                    {
                        /* this is to make sure that we have enough references, so that thread will not be exited.
                         * When the thread is used in a multithreading, the threads may be out of queue in the executing phase.
                         * As the object is dequeued, queue would be empty, and doWork thread would exit.
                         * */
                        if ((Interlocked.Read(ref referenceCount) == 0) && (!waitHandler.WaitOne(5000)))
                        {
                            // Decided under the producers' lock: a task queued after the wait
                            // timed out is either taken here or starts a new worker.
                            lock (lockObj)
                            {
                                if (tasksQ.Count == 0)
                                {
                                    workerExiting = true;
                                    break;
                                }
                            }
                        }
                    }
                    else if (setMultiThread)
                    {
                        //Set multi-thread to true, this will ensure that all the tasks are fired as seperate thread and asyncronous
                        //Once all the task complete, it will return and dispose
                        //Sample scenario: child logging, where you will have multiple child messages of same log parent.
                        if (ThreadPool.QueueUserWorkItem(doMultiThreadTask, logobj))
                        {
                            // Counts pool tasks in flight. The worker stays alive while the count
                            // is not zero.
                            Interlocked.Increment(ref referenceCount);
                        }
                    }
                    else
                    {
                        //This queue has only one thread by default. This will ensure that the parent thread is running asynchronous
                        doTask(logobj);
                    }


                }
                catch (Exception)
                {
                }
            }
        }

        private void doMultiThreadTask(Object task)
        {
            try
            {
                doTask(task);
            }
            finally
            {
                // Runs even when doTask throws, so the count always comes back down.
                Interlocked.Decrement(ref referenceCount);
            }
        }
        //start thread here
        private void startthread()
        {
            try
            {
                if ((workerThread == null) || (!workerThread.IsAlive) || workerExiting)
                {
                    workerExiting = false;
                    workerThread = new Thread(new ThreadStart(this.DoWork));
                    workerThread.Name = threadName;
                    /* Do not keep the the thread as Background thread.
                     * The moment queue become empty, it will closes the thread, it will be leading to not to processing the queue */

                    workerThread.IsBackground = false;
                    workerThread.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        ~BaseAsyncTaskQueue()
        {
            Dispose(false);
        }

        /// <summary>
        /// Multi threaded task / Async task : Implement "doTask" to do required task.
        /// </summary>
        /// <param name="task"></param>
        protected abstract void doTask(Object task);
        protected abstract void customDispose();

        protected void Dispose(bool disposing)
        {
            try
            {
                if (!isDisposed)
                {
                    //thread synchronization not done.
                    if (!isDisposed)
                    {
                        //this will ensure that if more than one thread waiting in queue, need tobe processed till the file reference exists.
                        workerThread.Join();
                        waitHandler.Close();

                        //derived class should implement this
                        customDispose();
                    }
                    isDisposed = true;
                }
            }
            catch (Exception)
            { }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Async Logging
    /// </summary>
    public class CSVLogAsyncTask : BaseAsyncTaskQueue
    {
        public CSVLogAsyncTask() : base("CSVLogAsyncTask")
        {
        }

        public CSVLogAsyncTask(string threadName) : base(threadName) { }        
        
        protected override void doTask(object task)
        {
            // Items that are not CSVLogWrap, including null, are skipped without error.
            if ((task != null) && (task is ManagedLogging.csv.CSVLogWrap))
            {
                ManagedLogging.csv.CSVLogWrap wrapObj = task as ManagedLogging.csv.CSVLogWrap;

                wrapObj.managedLogger.WriteListToFile(wrapObj.multilineFields, wrapObj.level);
            }
        }

        
        protected override void customDispose()
        {
        }
    }
}
