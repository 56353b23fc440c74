/*
 * Gives each test a fresh focus name, registry keys under HKLM for that focus and a temporary
 * folder, all removed on Dispose, plus a file reader that works on logs still open and a polling
 * wait. The assembly attribute turns off parallel test runs, because the tests share static logger
 * state, static capture flags and Console.Out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedLogging.Tests
{
    /// <summary>
    /// One test's own focus, registry keys under HKLM\SOFTWARE\Galaxy\&lt;focus&gt; and temporary
    /// folder, all removed on Dispose.
    /// </summary>
    sealed class Setup : IDisposable
    {
        /// <summary>
        /// A 12-character slice of a GUID keeps the keys of different runs apart.
        /// </summary>
        public readonly string Focus = "Test" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mltest_" + Guid.NewGuid().ToString("N"));

        public Setup()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Writes what an installed machine holds for the focus: CommServe, Base and EventManager
        /// with dEVLOGDIR at the test's folder.
        /// </summary>
        public Setup Installed()
        {
            Set("CommServe", "sCSCLIENTNAME", "cs1");
            Set("CommServe", "sCSHOSTNAME", "cs1.local");
            Set("Base", "sVERSION", "11.40");
            return Set("EventManager", "dEVLOGDIR", Folder);
        }

        public Setup Set(string key, string name, object value)
        {
            // CreateSubKey opens the key or creates it if missing, and Set returns this so calls
            // can be chained.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Galaxy\" + Focus + @"\" + key))
            {
                k.SetValue(name, value);
            }
            return this;
        }

        public string InFolder(string name)
        {
            return Path.Combine(Folder, name);
        }

        public void Dispose()
        {
            // Passing false means a key tree that is already gone raises no error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Galaxy\" + Focus, false);
            // An IOException leaves the folder behind, for example while a file in it is still
            // open, instead of failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static string Read(string path)
        {
            // FileShare.ReadWrite and Delete let the read succeed while a logger still holds the
            // file open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// WaitFor polls every 50 ms until the limit, then checks once more, so a condition met
        /// right at the deadline still passes; otherwise the test fails with a message.
        /// </summary>
        public static void WaitFor(Func<bool> done, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(50);
            }
            Assert.True(done(), "condition not met in time");
        }
    }
}
