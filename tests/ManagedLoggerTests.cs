/*
 * Tests for ManagedLogger and ManagedLoggerDynamic, each built on a Setup that supplies a folder
 * and a focus, optionally with registry values from Installed and Set. Most tests call
 * Deinitialize before reading the log, since lines may still sit in a queue. With sDISABLEASYNC
 * set to true, a line can be read back at once. Some state is shared by the whole process, and the
 * tests reset it themselves. The static _isCLRMaxThreadsSet mark is cleared through reflection,
 * and the thread-pool cap is restored in finally. Properties client names and Console.Out are put
 * back after use, and the event log receives only the first failed Initialize of a process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GlobalVariable;
using Xunit;

namespace ManagedLogging.Tests
{
    public class ManagedLoggerTests
    {
        const string EM = "EventManager";

        [Fact]
        public void RegistryLogHasBannerAndLevelFilteredLinesWrittenThroughTheQueue()
        {
            // The level value is named after the application plus "_DEBUGLEVEL", so "Queued" logs
            // at levels 1 and 2 only.
            using (var s = new Setup().Installed().Set(EM, "Queued_DEBUGLEVEL", "2"))
            {
                // Cleared so that Initialize logs both thread-pool lines; the cap asked for is the current one.
                typeof(ManagedLogger).GetField("_isCLRMaxThreadsSet", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                int workers, io;
                ThreadPool.GetMaxThreads(out workers, out io);
                var logger = new ManagedLogger { Focus = s.Focus, JobId = 42, MaxWorkerThreadsForThreadPool = workers };
                logger.Initialize("Queued");
                // The message is formatted with its arguments, so "one {0}" becomes "one a". JobId
                // 42 comes before the "### ###" placeholders that stand where no module or
                // function is given.
                logger.Log(1, "one {0}", "a");
                logger.Log(2, "two");
                // Level 3 is above the configured level 2, and the test checks that "three"
                // appears nowhere in the file.
                logger.Log(3, "three");
                // LogModuleFunction puts "Mod Fn" where Log puts "### ###".
                logger.LogModuleFunction("Mod", "Fn", 0, "x");
                // LogException writes the exception's message in brackets under the function name
                // it was given.
                logger.LogException("Fn2", new InvalidOperationException("boom"));
                // While initialized, the logger reports level 2; after Deinitialize it reports 0.
                Assert.Equal(2, logger.GetLogLevel);
                logger.Deinitialize();

                // The banner shows Commserver as client name and host name joined by a colon. Its
                // OS Version is the same string that CvEnvironment.GetOSVersionString returns.
                string log = Setup.Read(s.InFolder("Queued.log"));
                Assert.Matches(@"Machine\s+\t: " + Environment.MachineName, log);
                Assert.Matches(@"Module\s+\t: Queued.log", log);
                Assert.Matches(@"Commserver\s+\t: cs1:cs1.local", log);
                Assert.Matches(@"Product Version\t: 11.40", log);
                Assert.Matches(@"OS Version\s+\t: " + Environment.OSVersion.VersionString, log);
                Assert.Contains("42  ### ### - one a", log);
                Assert.Contains("### ### - two", log);
                Assert.DoesNotContain("three", log);
                Assert.Contains("### Mod Fn - x", log);
                Assert.Contains("### Fn2 - Exception Message [boom]", log);
                Assert.Contains("ManagedLogger::SetCLRThreadPoolMaxThreads - CLR ThreadPool's maxWorkerThreads = [" + workers + "]", log);
                Assert.Contains("ManagedLogger::SetCLRThreadPoolMaxThreads - Setting CLR ThreadPool's maxWorkerThreads = [" + workers + "]", log);
                Assert.Equal(0, logger.GetLogLevel);
            }
        }

        [Fact]
        public void DisableAsyncWritesEachLineAtOnce()
        {
            // With async writing turned off in the registry, the line can be read before
            // Deinitialize.
            using (var s = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true"))
            {
                var logger = new ManagedLogger { Focus = s.Focus };
                logger.Initialize("Direct");
                logger.LogFunction("Direct::Run", 0, "written at once");
                Assert.Contains("### Direct::Run - written at once", Setup.Read(s.InFolder("Direct.log")));
                logger.Deinitialize();
            }
        }

        [Fact]
        public void LogWithoutTheRegistryTakesItsSettingsFromTheCaller()
        {
            using (var s = new Setup())
            {
                var logger = new ManagedLogger();
                // No registry is set up here. The banner's Commserver and Product Version come
                // from the arguments, and the level given lets 3 through but not 4.
                logger.Initialize(s.Folder, "Agent", "csA:hostA", "9.9", 3, 2, 1, true, false);
                logger.Log(3, "level three");
                logger.Log(4, "level four");
                logger.Deinitialize();

                string log = Setup.Read(s.InFolder("Agent.log"));
                Assert.Matches(@"Commserver\s+\t: csA:hostA", log);
                Assert.Matches(@"Product Version\t: 9.9", log);
                Assert.Contains("level three", log);
                Assert.DoesNotContain("level four", log);
            }
        }

        [Fact]
        public void SettingsSetByTheCallerGiveWayToTheRegistryAfterThirtySeconds()
        {
            using (var s = new Setup().Installed().Set(EM, "Live_DEBUGLEVEL", "2"))
            {
                var logger = new ManagedLogger { Focus = s.Focus };
                logger.Initialize("Live", false);
                // The log records this call as changing the maximum number of files from 5 to 3
                // and the file size from 10 MB to 7 MB.
                logger.setLoggingParameters(5, 3, 10, 7);
                // Unshared access keeps one writer open for the whole run, and the next line goes
                // through it.
                logger.setAccessMethodShared(false);
                logger.Log(1, "through the held writer");
                logger.LogBatch("raw batch text", false);
                // The registry level is raised to 4. A reset within 30 seconds of the caller's own
                // settings keeps the level at 2.
                s.Set(EM, "Live_DEBUGLEVEL", "4");
                logger.ResetLogParameters();
                Assert.Equal(2, logger.GetLogLevel);

                // Waiting past 30 seconds lets the next reset take the registry's 4 and log
                // "Changing Debug level from 2 to 4". This makes the test take over half a minute.
                Thread.Sleep(31000);
                logger.ResetLogParameters();
                Assert.Equal(4, logger.GetLogLevel);
                logger.Deinitialize();

                string log = Setup.Read(s.InFolder("Live.log"));
                Assert.Contains("through the held writer", log);
                Assert.Contains("raw batch text", log);
                Assert.Contains("Changing log file size from 10 MB to 7 MB", log);
                Assert.Contains("Changing Max Log Files from 5 to 3", log);
                Assert.Contains("Changing Debug level from 2 to 4", log);
            }
        }

        [Fact]
        public void ConsoleEchoesMessagesAtOrBelowItsLevel()
        {
            using (var s = new Setup().Installed().Set(EM, "Echo_DEBUGLEVEL", "3"))
            {
                var logger = new ManagedLogger { Focus = s.Focus };
                logger.Initialize("Echo", false);
                // The console echoes messages at level 2 or below. The file level is 3, so level-3
                // lines go to the file but not to the screen.
                logger.EnableConsole(2);
                var output = new StringWriter();
                TextWriter console = Console.Out;
                // Console.Out is shared by the whole process, so it is captured in a StringWriter
                // and put back in finally.
                Console.SetOut(output);
                try
                {
                    logger.Log(2, "echo {0}", "two");
                    // With no arguments, the braces are not read as format items and are echoed as
                    // written. Only the message text reaches the console.
                    logger.Log(2, "echo {braces}");
                    logger.Log(3, "echo three");
                }
                finally
                {
                    Console.SetOut(console);
                }
                logger.Deinitialize();
                Assert.Equal("echo two" + Environment.NewLine + "echo {braces}" + Environment.NewLine, output.ToString());
                Assert.Contains("echo three", Setup.Read(s.InFolder("Echo.log")));
            }
        }

        [Fact]
        public void ClientNamePrefixPrefersThePseudoClientName()
        {
            // With this prefix setting, the file is named "cl_" plus the client name, an
            // underscore and the application. When both names are set, the pseudo client name is
            // used.
            using (var s = new Setup().Installed().Set(EM, "PrefixLogFileNameWithClientName", 1))
            {
                Properties.ClientName = "node7";
                Properties.PseudoClientName = "pseudo7";
                try
                {
                    var logger = new ManagedLogger { Focus = s.Focus };
                    logger.Initialize("Pre", false);
                    logger.Log("prefixed");
                    logger.Deinitialize();
                    Assert.Contains("prefixed", Setup.Read(s.InFolder("cl_pseudo7_Pre.log")));
                }
                finally
                {
                    // Properties are static, so they are cleared to keep later tests' file names
                    // free of the prefix.
                    Properties.ClientName = null;
                    Properties.PseudoClientName = null;
                }
            }
        }

        /// <summary>
        /// Writes through the dynamic logger's own file logger, as its subclasses do.
        /// </summary>
        class Internal : ManagedLoggerDynamic
        {
            public void Write(string message)
            {
                // Level 1 with "###" in place of module and function and job 0 matches what Log
                // writes for a plain message.
                LogInternal(1, "###", "###", 0, message);
            }
        }

        [Fact]
        public void DynamicLoggerWritesUnderTheRegistryFolderOrItsOwnWithAnExtension()
        {
            using (var s = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true"))
            {
                // A dynamic logger writes to folder\application\job id\application.log. Without a
                // folder of its own, the folder comes from the registry.
                var byRegistry = new ManagedLoggerDynamic { Focus = s.Focus };
                byRegistry.Initialize("DynReg", 2, 1, true, false, "job5");
                byRegistry.Log(1, "in the registry folder");
                string custom = s.InFolder("custom");
                var byFolder = new ManagedLoggerDynamic { Focus = s.Focus };
                // The overload with a folder puts the same application\job layout under that
                // folder.
                byFolder.Initialize("DynOwn", 2, 1, custom, true, false, "job6");
                byFolder.Log(1, "in its own folder");
                var moved = new Internal { Focus = s.Focus };
                moved.Initialize("DynMove", 2, 1, true, false, "job7");
                moved.Write("before the move");
                // Initializing again with another job id sends later lines to the job8 folder; the
                // job7 file never receives them.
                moved.Initialize("DynMove", 2, 1, true, false, "job8");
                moved.Write("after the move");
                byRegistry.Deinitialize();
                byFolder.Deinitialize();
                moved.Deinitialize();

                Assert.Contains("in the registry folder", Setup.Read(Path.Combine(s.Folder, "DynReg", "job5", "DynReg.log")));
                Assert.Contains("in its own folder", Setup.Read(Path.Combine(custom, "DynOwn", "job6", "DynOwn.log")));
                Assert.DoesNotContain("after the move", Setup.Read(Path.Combine(s.Folder, "DynMove", "job7", "DynMove.log")));
                Assert.Contains("after the move", Setup.Read(Path.Combine(s.Folder, "DynMove", "job8", "DynMove.log")));
            }
        }

        [Fact]
        public void FileLogPastItsSizeIsRenamedOrGzippedAndPruned()
        {
            using (var s = new Setup().Installed())
            {
                // Archives of earlier days, oldest first.
                for (int day = 1; day <= 3; day++)
                {
                    // Each prefix gets three archives with last-write times one day apart, oldest
                    // first. GzOther_ names start with "Gz" but belong to no logger here.
                    foreach (string old in new[] { "Ren_2020_01_0" + day + "_00_00_00.log", "Gz_" + day + ".log.gz", "Keep_" + day + ".log.gz", "GzOther_" + day + ".log.gz" })
                    {
                        File.WriteAllText(s.InFolder(old), "old");
                        File.SetLastWriteTime(s.InFolder(old), new DateTime(2020, 1, day));
                    }
                }
                var ren = new ManagedLogger { Focus = s.Focus };
                // The fifth argument chooses renaming (false) or gzip (true). Keep passes -1 where
                // the others pass 2, and the test checks that all of Keep's files survive.
                ren.Initialize("Ren", 2, 1, 64, false, true, "", false);
                ren.PruneOlderLogs = true;
                var gz = new ManagedLogger { Focus = s.Focus };
                gz.Initialize("Gz", 2, 1, 64, true, true, "", false);
                var keep = new ManagedLogger { Focus = s.Focus };
                keep.Initialize("Keep", -1, 1, 64, true, true, "", false);
                // Two of these lines pass the size limit, so the third line of each logger goes to
                // a fresh file.
                string big = new string('x', 600000);
                // Over the size before the held writer of this unshared logger is opened.
                File.WriteAllText(s.InFolder("Held.log"), big + big);
                var held = new ManagedLogger { Focus = s.Focus };
                held.Initialize("Held", 2, 1, 64, false, false, "", false);
                // The oversized Held.log is rotated before these lines are written. One Held_*.log
                // keeps the old text, and Held.log receives both new lines.
                held.Log(1, "after rotation");
                held.Log(1, "and again");
                held.Deinitialize();
                foreach (ManagedLogger logger in new[] { ren, gz, keep })
                {
                    logger.Log(1, big);
                    logger.Log(1, big);
                    logger.Log(1, "after rotation");
                    logger.Deinitialize();
                }

                // Of Ren's three old archives, only the newest is left beside the new one. The new
                // archive's timestamp name has six parts.
                string[] renamed = Directory.GetFiles(s.Folder, "Ren_*.log").Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(2, renamed.Length);
                Assert.Equal("Ren_2020_01_03_00_00_00.log", renamed[0]);
                Assert.Matches(@"^Ren_\d{4}_\d\d_\d\d_\d\d_\d\d_\d\d\.log$", renamed[1]);
                Assert.Contains(big, Setup.Read(s.InFolder(renamed[1])));
                string live = Setup.Read(s.InFolder("Ren.log"));
                Assert.Contains("Product Version", live);
                Assert.Contains("after rotation", live);
                // The live file starts over with a new banner and has none of the big lines.
                Assert.DoesNotContain(big, live);

                // All three GzOther_ files survive Gz's pruning.
                Assert.Equal(3, Directory.GetFiles(s.Folder, "GzOther_*").Length);
                string[] gzipped = Directory.GetFiles(s.Folder, "Gz*").Select(Path.GetFileName).Where(n => !n.StartsWith("GzOther_")).OrderBy(n => n).ToArray();
                Assert.Equal(2, gzipped.Length);
                Assert.Equal("Gz.log", gzipped[0]);
                // Gz's old archives are gone. The new one is "Gz_" plus at least ten digits, and
                // when decompressed it holds the big line.
                Assert.Matches(@"^Gz_\d{10,}\.log\.gz$", gzipped[1]);
                using (var unzip = new StreamReader(new System.IO.Compression.GZipStream(File.OpenRead(s.InFolder(gzipped[1])), System.IO.Compression.CompressionMode.Decompress)))
                {
                    Assert.Contains(big, unzip.ReadToEnd());
                }
                Assert.Contains("after rotation", Setup.Read(s.InFolder("Gz.log")));

                // Keep ends with five files: its three old archives, one new archive and the live
                // file.
                Assert.Equal(5, Directory.GetFiles(s.Folder, "Keep*").Length);
                Assert.Single(Directory.GetFiles(s.Folder, "Held_*.log"));
                Assert.Contains("after rotation", Setup.Read(s.InFolder("Held.log")));
                Assert.Contains("and again", Setup.Read(s.InFolder("Held.log")));
            }
        }

        [Fact]
        public void ThreadPoolCapComesFromTheRegistryElseFromTheProperty()
        {
            // The cap is applied once per process; the test clears that mark before each logger.
            FieldInfo applied = typeof(ManagedLogger).GetField("_isCLRMaxThreadsSet", BindingFlags.NonPublic | BindingFlags.Static);
            string process = Process.GetCurrentProcess().ProcessName;
            int workers, io, now;
            ThreadPool.GetMaxThreads(out workers, out io);
            try
            {
                // The registry value for this process, 321, wins over the property's 345. The
                // plain Setup has no such value, so the second logger applies 345.
                using (var s = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true").Set("CLR", "nMAXCLRTHREADS_" + process, "321"))
                using (var plain = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true"))
                {
                    applied.SetValue(null, false);
                    var fromRegistry = new ManagedLogger { Focus = s.Focus, MaxWorkerThreadsForThreadPool = 345 };
                    fromRegistry.Initialize("Pool");
                    ThreadPool.GetMaxThreads(out now, out io);
                    Assert.Equal(321, now);
                    // When the registry value wins, the log records both its name and its value.
                    Assert.Contains("Registry value found. nMAXCLRTHREADS_" + process + " = [321]", Setup.Read(s.InFolder("Pool.log")));
                    fromRegistry.Deinitialize();

                    applied.SetValue(null, false);
                    var fromProperty = new ManagedLogger { Focus = plain.Focus, MaxWorkerThreadsForThreadPool = 345 };
                    fromProperty.Initialize("Pool");
                    ThreadPool.GetMaxThreads(out now, out io);
                    Assert.Equal(345, now);
                    fromProperty.Deinitialize();
                }
            }
            finally
            {
                // The thread-pool cap applies to the whole process, so the original maximums are
                // put back for the other tests.
                ThreadPool.SetMaxThreads(workers, io);
            }
        }

        [Fact]
        public void FailedInitializeNamesTheCauseAndWritesOneEventLogEntry()
        {
            // Every failing ManagedLogger.Initialize of the test run is here: only the first
            // failure of a process reaches the event log.
            string events = Path.Combine(Path.GetTempPath(), "mltest_events_" + Guid.NewGuid().ToString("N"));
            // On Mono, this variable sends EventLog entries to files under the temporary folder,
            // which is deleted in finally.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
            try
            {
                using (var s = new Setup())
                {
                    var noFocus = new ManagedLogger();
                    // Without a Focus, Initialize throws an ApplicationException that names the
                    // missing focus.
                    Assert.Contains("Focus not set", Assert.Throws<ApplicationException>(() => noFocus.Initialize("NoFocus")).Message);
                    var noKeys = new ManagedLogger { Focus = s.Focus };
                    // This Setup has no installed keys, so both Initialize overloads fail and name
                    // the missing CommServe key under the focus.
                    Assert.Contains(@"RegistryKey [Galaxy\" + s.Focus + @"\CommServe] not found.",
                        Assert.Throws<ApplicationException>(() => noKeys.Initialize("NoKeys")).Message);
                    Assert.Contains(@"[Galaxy\" + s.Focus + @"\CommServe] not found.",
                        Assert.Throws<ApplicationException>(() => noKeys.Initialize("NoKeys", 2, 1)).Message);

                    EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Source == "Galaxy").ToArray();
                    // Only the first failure, the missing focus, reaches the event log, as a
                    // single Galaxy warning; the two later failures add no entry.
                    Assert.Single(entries);
                    Assert.Contains("Managed logger can not be initialized. Focus not set", entries[0].Message);
                    Assert.Equal(EventLogEntryType.Warning, entries[0].EntryType);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(events, true);
            }
        }
    }
}
