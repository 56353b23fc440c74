/*
 * Tests for the CSV logger and for CSVLogUtil, which hands back loggers by name. Each test makes
 * loggers in a Setup folder and sends lines either straight to the file (DisableAsync true) or
 * through the logger's queue. The loggers are disposed before the files are read back, so queued
 * lines have been written by the time the assertions run. The last test writes HKEY_LOCAL_MACHINE
 * values under the fixed focus Instance001 and deletes that tree in finally, so it needs write
 * access to the machine registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ManagedLogging.csv;
using Microsoft.Win32;
using Xunit;

namespace ManagedLogging.Tests
{
    public class CsvTests
    {
        [Fact]
        public void CsvWritesItsHeaderOnceAndQuotesCellsDirectlyAndThroughItsQueue()
        {
            using (var s = new Setup())
            {
                // Turning off AlwaysEncapsulate quotes only cells that need it: "plain" stays
                // bare, "a,b" is quoted for its comma, and null becomes an empty cell. The "Held"
                // logger keeps the default and quotes every cell.
                var csv = new CSVManagedLogger("Tab", s.Folder, 10, 1, 10) { AlwaysEncapsulate = false };
                csv.WriteHeader(new List<string> { "name", "note", "empty" });
                // Repeating the same header must not add a second header line, because the
                // expected file has "name,note,empty" only once.
                csv.WriteHeader(new List<string> { "name", "note", "empty" });
                try
                {
                    csv.DisableAsync = true;
                    csv.AddLine(new object[] { "plain", "a,b", null });
                    csv.DisableAsync = false;
                    // This line goes through the queue. Inner quotes are doubled and the cell is
                    // quoted, so say "hi" is written as "say ""hi""". An empty string, like null,
                    // leaves an empty last cell.
                    csv.AddLines(new List<object[]> { new object[] { "queued", "say \"hi\"", "" } });
                    // Level 11 is above the level of 10 given to the constructor, so this line
                    // never appears in the expected file.
                    csv.AddLine(new object[] { "above the level", "x", "y" }, 11);
                }
                finally
                {
                    csv.DisableAsync = false;
                }
                // Disposing here writes out the queued AddLines line, which the read at the end of
                // the test expects to find.
                csv.Dispose();
                // With FileShare.None and direct writes, both lines still land in the file. No
                // header was written, so the file holds only these two quoted cells.
                var held = new CSVManagedLogger("Held", s.Folder, 10, 1, 10) { AccessMode = FileShare.None };
                held.DisableAsync = true;
                held.AddLine(new object[] { "one writer" });
                held.AddLine(new object[] { "kept open" });
                held.DisableAsync = false;
                held.Dispose();

                Assert.Equal(new[] { "name,note,empty", "plain,\"a,b\",", "queued,\"say \"\"hi\"\"\"," }, File.ReadAllLines(s.InFolder("Tab.csv")));
                Assert.Equal(new[] { "\"one writer\"", "\"kept open\"" }, File.ReadAllLines(s.InFolder("Held.csv")));
            }
        }

        [Fact]
        public void CsvPastItsSizeIsGzippedOrRenamedAndPrunedToItsCount()
        {
            using (var s = new Setup())
            {
                // Each cell is 300000 characters. Four lines make about 1.2 MB and pass the 1 MB
                // limit, which is why the rotation count below works out.
                object[] big = { new string('x', 300000) };
                string gzFolder = s.InFolder("gz");
                string renFolder = s.InFolder("ren");
                Directory.CreateDirectory(gzFolder);
                // This file belongs to another logger even though its name starts with "Tab"; the
                // test checks that pruning for gz leaves it alone.
                File.WriteAllText(Path.Combine(gzFolder, "TabOther.csv"), "another logger's");
                // gz keeps at most 3 files and compresses by default. ren keeps 1 and renames
                // instead of compressing. keep also has a count of 1, but UnlimitedLogFiles lifts
                // it.
                var gz = new CSVManagedLogger("Tab", gzFolder, 10, 1, 3);
                var ren = new CSVManagedLogger("Tab", renFolder, 10, 1, 1) { DoCompress = false };
                var keep = new CSVManagedLogger("Tab", s.InFolder("keep"), 10, 1, 1) { UnlimitedLogFiles = true };
                gz.WriteHeader(new List<string> { "cell" });
                ren.WriteHeader(new List<string> { "cell" });
                try
                {
                    gz.DisableAsync = true;
                    // Four lines pass 1 MB, so lines 5, 9 and 13 each start a new file.
                    for (int i = 0; i < 13; i++)
                    {
                        gz.AddLine(big);
                        keep.AddLine(big);
                    }
                    for (int i = 0; i < 5; i++)
                    {
                        ren.AddLine(big);
                    }
                    // The renamed archive's name only goes down to the second. Waiting over a
                    // second gives ren's second rotation a name different from its first.
                    Thread.Sleep(1100);
                    for (int i = 0; i < 4; i++)
                    {
                        ren.AddLine(big);
                    }
                }
                finally
                {
                    gz.DisableAsync = false;
                }
                gz.Dispose();
                ren.Dispose();
                keep.Dispose();
                Assert.Equal(4, Directory.GetFiles(s.InFolder("keep")).Length);

                Assert.True(File.Exists(Path.Combine(gzFolder, "TabOther.csv")));
                string[] gzFiles = Directory.GetFiles(gzFolder).Select(Path.GetFileName).Where(n => n != "TabOther.csv").OrderBy(n => n).ToArray();
                Assert.Equal(3, gzFiles.Length);
                Assert.Equal("Tab.csv", gzFiles[0]);
                Assert.All(gzFiles.Skip(1), n => Assert.Matches(@"^Tab_\d+\.csv\.gz$", n));
                Assert.Equal(2, File.ReadAllLines(Path.Combine(gzFolder, "Tab.csv")).Length);

                string[] renFiles = Directory.GetFiles(renFolder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(2, renFiles.Length);
                Assert.Equal("Tab.csv", renFiles[0]);
                // A renamed file is "Tab.csv_" plus a year and five two-digit parts, ending in
                // ".log". With a count of 1, only the newer archive is left.
                Assert.Matches(@"^Tab\.csv_\d{4}(_\d\d){5}\.log$", renFiles[1]);
                Assert.Equal(new[] { "\"cell\"", "\"" + big[0] + "\"" }, File.ReadAllLines(Path.Combine(renFolder, "Tab.csv")));
                Assert.Equal(5, File.ReadAllLines(Path.Combine(renFolder, renFiles[1])).Length);
            }
        }

        [Fact]
        public void CsvLogUtilHandsBackLoggersByNameAndMakesUnknownOnesFromTheRegistry()
        {
            const string instanceKey = @"SOFTWARE\Galaxy\Instance001";
            using (var s = new Setup())
            {
                // Loggers made for unknown names read the fixed focus Instance001.
                RegistryKey key = Registry.LocalMachine.CreateSubKey(instanceKey + @"\EventManager");
                key.SetValue("dEVLOGDIR", s.Folder);
                // The level value is named after the application plus "_CSV_DEBUGLEVEL"; the
                // folder comes from dEVLOGDIR.
                key.SetValue("Unknown_CSV_DEBUGLEVEL", "2");
                try
                {
                    CSVLogUtil util = CSVLogUtil.getInstance();
                    // A null logger is refused with a plain Exception.
                    Assert.Throws<Exception>(() => util.setLogger(null));
                    var mine = new CSVManagedLogger("Mine", s.Folder, 10, 1, 10);
                    // After this call, the same instance is returned both by its name and for an
                    // empty name.
                    util.setLogger(mine, true);
                    Assert.Same(mine, CSVLogUtil.getInstance().getLogger("Mine"));
                    Assert.Same(mine, util.getLogger(""));

                    // Passing a folder makes the logger and creates ByFolder.csv in that folder
                    // straight away.
                    util.Initialize("ByFolder", s.InFolder("own"));
                    Assert.Equal("ByFolder", util.getLogger("ByFolder").Application);
                    Assert.True(File.Exists(Path.Combine(s.InFolder("own"), "ByFolder.csv")));

                    // An unknown name makes a new logger that reads the registry values set above.
                    CSVManagedLogger made = util.getLogger("Unknown");
                    Assert.Equal("Unknown", made.Application);
                    made.DisableAsync = true;
                    made.AddLine(new object[] { "level two" }, 2);
                    // Level 3 is above the registry level of 2, so this line is dropped.
                    made.AddLine(new object[] { "level three" }, 3);
                    key.SetValue("Unknown_CSV_DEBUGLEVEL", "3");
                    // For this logger, ResetLogParameters picks up the new registry level at once,
                    // so the next level-3 line is written.
                    made.ResetLogParameters();
                    made.AddLine(new object[] { "level three after reset" }, 3);
                    made.DisableAsync = false;
                    Assert.Equal(new[] { "\"level two\"", "\"level three after reset\"" }, File.ReadAllLines(s.InFolder("Unknown.csv")));
                }
                finally
                {
                    key.Dispose();
                    // Disposing the singleton lets later callers of getInstance get a new one.
                    // Passing false lets DeleteSubKeyTree go on without throwing if the key is
                    // already gone.
                    CSVLogUtil.DisposeInstance();
                    Registry.LocalMachine.DeleteSubKeyTree(instanceKey, false);
                }
            }
        }
    }
}
