using System;
using System.IO;
using Microsoft.Win32;
using ManagedLogging;

namespace Example
{
    /// <summary>
    /// Writes the registry values that an installed machine holds for one focus, then logs each
    /// message given on the command line at rising levels (1, 2, 3, ...). The configured level is
    /// 2, so the third message onwards stays out of the log.
    /// </summary>
    class Program
    {
        const string FOCUS = "ExampleInstance";
        const string APPLICATION = "Example";
        const int DEBUG_LEVEL = 2;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe <log folder> <message> [<message> ...]");
                return 1;
            }
            string logFolder = Path.GetFullPath(args[0]);

            string root = @"SOFTWARE\Galaxy\" + FOCUS + @"\";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(root + "CommServe"))
            {
                key.SetValue("sCSCLIENTNAME", "excs");
                key.SetValue("sCSHOSTNAME", "excs.example.local");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(root + "Base"))
            {
                key.SetValue("sVERSION", "11.0.0");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(root + "EventManager"))
            {
                key.SetValue("dEVLOGDIR", logFolder);
                key.SetValue(APPLICATION + "_DEBUGLEVEL", DEBUG_LEVEL.ToString());
            }

            ManagedLogger logger = new ManagedLogger();
            logger.Focus = FOCUS;
            logger.JobId = 42;
            logger.Initialize(APPLICATION);
            for (int i = 1; i < args.Length; i++)
            {
                logger.LogFunction(i, "Example::Main", logger.JobId, "level {0}: {1}", i, args[i]);
            }
            logger.Deinitialize();

            Console.WriteLine(Path.Combine(logFolder, logger.GetLogFileName() + ".log"));
            return 0;
        }
    }
}
