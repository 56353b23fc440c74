/*
 * Exercises the process-wide event logger, the shared alert logger, the named mutex lock and the
 * asynchronous task queues, each test building its own registry focus and folder through Setup.
 * The logger tests put a debug level into the registry, log above and below it, then read the file
 * back to check which lines landed and how they are prefixed. The lock test uses events to make
 * one thread wait on another's hold, and the queue test records each task's result and worker
 * thread id. Some checks reach private fields by reflection, so renaming those fields breaks these
 * tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ManagedLogging.task;
using Xunit;

namespace ManagedLogging.Tests
{
    public class OtherLoggerTests
    {
        [Fact]
        public void ProcessWideLoggerTakesOnlyItsFirstInitialization()
        {
            // The registry level of 2 for the name "Single" caps the DebugLvl calls below: levels
            // 1 and 2 are written and level 3 is dropped.
            using (var s = new Setup().Installed().Set("EventManager", "Single_DEBUGLEVEL", "2"))
            {
                EvEventLogger ev = EvEventLogger.Instance;
                // Only this first initialization counts: the later one with "Other" and job 8 must
                // leave no Other.log, and lines keep the job 7 prefix.
                ev.InitializeEx("Single", s.Focus, 7, false);
                ev.Initialize("Other", s.Focus, 8);
                string method = ev.GetMethodName("Svc", "Run");
                // Debug at level 5 still reaches the file, so the test expects this call not to be
                // filtered by the registry level.
                ev.Debug(5, method, "debug {0}", "a");
                ev.DebugLvl(2, method, "level two");
                ev.DebugLvl(3, method, "level three");
                // This overload passes an explicit thread id of 99, and the test checks only the
                // message text.
                ev.DebugLvl(1, method, 99, "with a thread id");
                Assert.Equal(2, ev.LogLevel);

                string log = Setup.Read(s.InFolder("Single.log"));
                Assert.Contains("7   ### Svc.Run - debug a", log);
                Assert.Contains("### Svc.Run - level two", log);
                Assert.Contains("### Svc.Run - with a thread id", log);
                Assert.DoesNotContain("level three", log);
                Assert.False(File.Exists(s.InFolder("Other.log")));
            }
        }

        [Fact]
        public void AlertLoggerIsSharedAndCanBeMovedToAFolderOfItsOwn()
        {
            // EnableConsole(1) also prints level-1 messages to the console, which is captured by
            // swapping Console.Out: the expected output holds both level-1 lines and the exception
            // message, but not the level-2 line.
            using (var s = new Setup().Installed().Set("EventManager", "Alert_DEBUGLEVEL", "2"))
            {
                var alert = new AlertManagedLogger { Focus = s.Focus, JobId = 5 };
                alert.Initialize("Alert");
                alert.EnableConsole(1);
                var output = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(output);
                try
                {
                    alert.Log(1, "alert one");
                    // A message with literal braces and no arguments must come out unchanged.
                    alert.Log(1, "alert {braces}");
                    // A fresh, uninitialized instance with its own job 6 writes into the same
                    // Alert.log, which shows the file logger is shared between instances.
                    new AlertManagedLogger().LogFunction(2, "Fn", 6, "alert two");
                    alert.Log(3, "alert three");
                    alert.LogException("Fn", new Exception("bad"));
                }
                finally
                {
                    // Restoring the console in finally keeps a failed assertion from leaving later
                    // tests writing into the StringWriter.
                    Console.SetOut(console);
                }
                Assert.Equal(2, alert.GetLogLevel);
                Assert.Equal("alert one" + Environment.NewLine + "alert {braces}" + Environment.NewLine + "Exception Message [bad]" + Environment.NewLine, output.ToString());
                string log = Setup.Read(s.InFolder("Alert.log"));
                // The log header carries the CommServe host name that Installed put into the
                // registry.
                Assert.Matches(@"Commserver\s+\t: cs1.local\r?\n", log);
                // "### ###" stands where a function name would go, because Log takes none.
                Assert.Contains("5   ### ### - alert one", log);
                Assert.Contains("6   ### Fn - alert two", log);
                Assert.Contains("5   ### Fn - Exception Message [bad]", log);
                Assert.DoesNotContain("alert three", log);

                string own = s.InFolder("own");
                // Re-initializing with an explicit folder, name, server and level 3 moves the
                // shared logger to a new file, and level 3 lets "alert own three" through where
                // level 2 dropped "alert three".
                alert.Initialize(own, "AlertOwn", "csX:hostX", "1.0", 3, 2, 1, false);
                alert.setAccessMethodShared(true);
                alert.Log(3, "alert own three");
                // As if 30 s had passed: settings given without the registry stay.
                object fileLogger = typeof(AlertManagedLogger).GetField("_fileLogFactoryObject", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The shared file logger sits in a private static field, so reflection is the only
                // way to reach its Timer property.
                fileLogger.GetType().GetProperty("Timer").SetValue(fileLogger, DateTime.MinValue);
                alert.ResetLogParameters();
                // After the reload the level must still be 3, not the registry's 2.
                Assert.Equal(3, alert.GetLogLevel);
                string ownLog = Setup.Read(Path.Combine(own, "AlertOwn.log"));
                Assert.Matches(@"Commserver\s+\t: csX:hostX", ownLog);
                Assert.Contains("alert own three", ownLog);
            }
        }

        [Fact]
        public void MutexLockWaitsForItsHolderAndTimesOutAfterItsRetries()
        {
            // A unique name per run keeps a lock left by another run from interfering.
            string name = "mltest_" + Guid.NewGuid().ToString("N");
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var holder = new Thread(() =>
            {
                using (new MutexLock(name))
                {
                    held.Set();
                    release.Wait();
                }
            });
            holder.Start();
            // Waiting on held ensures the holder owns the lock before the timed attempt starts.
            held.Wait();

            Stopwatch watch = Stopwatch.StartNew();
            // With 200 ms per try and 2 tries, the attempt must throw TimeoutException after at
            // least 2 × 200 = 400 ms, which the stopwatch checks.
            Assert.Throws<TimeoutException>(() => new MutexLock(name, 200, 2));
            Assert.True(watch.ElapsedMilliseconds >= 400);

            release.Set();
            holder.Join();
            // After release and Join, a single 200 ms try must succeed, showing that the holder's
            // Dispose freed the lock.
            using (new MutexLock(name, 200, 1))
            {
            }

            // A holder that ends without releasing leaves the lock to the next taker, once.
            var quitter = new Thread(() => new MutexLock(name));
            quitter.Start();
            quitter.Join();
            using (new MutexLock(name, 200, 1))
            {
            }
            Exception failed = null;
            // An exception thrown on another thread would not reach xUnit, so the lambda stores it
            // in failed for the assert below.
            var next = new Thread(() => { try { new MutexLock(name, 200, 1).Dispose(); } catch (Exception e) { failed = e; } });
            next.Start();
            next.Join();
            Assert.Null(failed);
        }

        /// <summary>
        /// With Together set, each task blocks at the barrier and records the bool from
        /// SignalAndWait, which is true only if every participant arrives within 5 s; otherwise the
        /// task records itself.
        /// </summary>
        class Recorder : BaseAsyncTaskQueue
        {
            public readonly ConcurrentQueue<Tuple<object, int>> Done = new ConcurrentQueue<Tuple<object, int>>();
            public Barrier Together;

            public Recorder() : base("Recorder") { }

            protected override void doTask(object task)
            {
                object result = (Together == null) ? task : Together.SignalAndWait(5000);
                Done.Enqueue(Tuple.Create(result, Thread.CurrentThread.ManagedThreadId));
            }

            protected override void customDispose() { }
        }

        [Fact]
        public void TaskQueueRunsTasksInOrderOnOneWorkerOrEachOnAPoolThread()
        {
            var ordered = new Recorder();
            for (int i = 0; i < 20; i++)
            {
                ordered.EnqueueTask(i);
            }
            Setup.WaitFor(() => ordered.Done.Count == 20);
            // All 20 integers must come back in enqueue order, from one worker thread that is not
            // the test thread.
            Assert.Equal(Enumerable.Range(0, 20).Cast<object>(), ordered.Done.Select(d => d.Item1));
            Assert.Single(ordered.Done.Select(d => d.Item2).Distinct());
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ordered.Done.First().Item2);

            // Barrier(2) lets each task pass only once the other is also running, so two true
            // results prove that they ran at the same time on separate threads; on a single worker
            // the first would wait 5 s and record false.
            var pooled = new Recorder { SetMultiThread = true, Together = new Barrier(2) };
            pooled.EnqueueTask("a");
            pooled.EnqueueTask("b");
            Setup.WaitFor(() => pooled.Done.Count == 2);
            Assert.All(pooled.Done, d => Assert.Equal(true, d.Item1));

            // Disposing the batching queue stops its flush timer.
            var batching = new CVLogAsyncTask("Batching");
            batching.Dispose();
            // The timer is read after Dispose, and Timer.Change throws ObjectDisposedException on
            // a disposed timer, which is how the test sees that it was stopped.
            var timer = (Timer)typeof(CVLogAsyncTask).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(batching);
            Assert.Throws<ObjectDisposedException>(() => timer.Change(0, 500));
        }
    }
}
