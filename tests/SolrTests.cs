using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LorveTra;
using ManagedLogging.csv;
using Xunit;

namespace ManagedLogging.Tests
{
    /// <summary>
    /// Runs stubs/SolrStandIn on a free 127.0.0.1 port and keeps what it prints.
    /// </summary>
    public sealed class SolrStandIn : IDisposable
    {
        /// <summary>
        /// The port is picked when the fixture is built, using FreePort to get one the OS reports
        /// unused.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        readonly List<string> lines = new List<string>();
        readonly Process process;

        public SolrStandIn()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolrStandIn.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Url) { UseShellExecute = false, RedirectStandardOutput = true });
            // The handler runs on another thread, so lines is locked here and in Lines; a null
            // Data marks the end of the stream and is skipped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Setup.WaitFor(() => Lines().Any(l => l.StartsWith("listening")));
        }

        public string[] Lines()
        {
            lock (lines)
            {
                // A copy is returned so callers can enumerate it while the handler keeps
                // appending.
                return lines.ToArray();
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process has ended before the fixture is done.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class SolrTests : IClassFixture<SolrStandIn>
    {
        const string EM = "EventManager";
        readonly SolrStandIn solr;

        public SolrTests(SolrStandIn solr)
        {
            this.solr = solr;
        }

        [Fact]
        public void CsvLinesReachSolrAsDocumentsWithAGuidKeyAndTheUrlSuffix()
        {
            using (var s = new Setup())
            {
                var csv = new CSVManagedLogger("Push", s.Folder, 10, 1, 10);
                csv.Headers = new List<string> { "Level", "Message" };
                csv.PostSolrUrl = solr.Url + "solr/logs/update";
                csv.SolrPrimaryKey = "id";
                csv.CustomSuffixUrlParam = "commit=true";
                try
                {
                    // Both AddLine calls run with DisableAsync set, and the finally clears it
                    // again even if one throws.
                    csv.DisableAsync = true;
                    csv.AddLine(new object[] { 1, "to both, quoted" });
                    // IgnoreWriteToCSV sends the second line to Solr only, and the file check at
                    // the end confirms it is absent from Push.csv.
                    csv.IgnoreWriteToCSV = true;
                    csv.AddLine(new object[] { 2, "to solr only" });
                }
                finally
                {
                    csv.DisableAsync = false;
                }
                // Setting PostSolrUrl to a port with nothing listening must throw, so the setter
                // is expected to contact the server at once.
                Assert.Throws<Exception>(() => csv.PostSolrUrl = "http://127.0.0.1:" + SolrStandIn.FreePort() + "/");
                csv.Dispose();
                // SolrPrimaryKey is set here before PostSolrUrl, the reverse of the first logger,
                // and the document must still gain an id.
                var keyFirst = new CSVManagedLogger("KeyFirst", s.Folder, 10, 1, 10) { SolrPrimaryKey = "id" };
                keyFirst.Headers = new List<string> { "Level", "Message" };
                keyFirst.PostSolrUrl = solr.Url + "solr/logs/update";
                keyFirst.DisableAsync = true;
                keyFirst.AddLine(new object[] { 3, "key set first" });
                keyFirst.DisableAsync = false;
                keyFirst.Dispose();

                // Two lines should match: the quoted line and the Solr-only line; "key set first"
                // lacks "Message=to " and is awaited separately.
                Setup.WaitFor(() => solr.Lines().Count(l => l.StartsWith("Level=") && l.Contains("Message=to ")) == 2);
                Assert.Contains("POST /solr/logs/update?commit=true", solr.Lines());
                // The key comes last and holds a GUID in 8-4-4-4-12 hex form, while the comma
                // stays inside the Message field.
                Assert.Matches("^Level=1\tMessage=to both, quoted\tid=[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}$", solr.Lines().Single(l => l.Contains("Message=to both")));
                Setup.WaitFor(() => solr.Lines().Any(l => l.Contains("Message=key set first")));
                Assert.Matches("^Level=3\tMessage=key set first\tid=[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}$", solr.Lines().Single(l => l.Contains("Message=key set first")));
                string file = Setup.Read(s.InFolder("Push.csv"));
                // In the CSV file the message containing a comma is wrapped in quotes.
                Assert.Contains("\"to both, quoted\"", file);
                Assert.DoesNotContain("to solr only", file);
            }
        }

        [Fact]
        public void MessagesOfChosenFunctionsAreCapturedIntoCsvAndSolr()
        {
            // Only functions listed in FunctionNames, separated by ";", are captured, and they go
            // both to the CSV file and to the Solr URL.
            using (var s = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true").Set(EM, "EnableDynPush", "True")
                .Set(EM, "FunctionNames", "Capture::Run;Capture::Stop").Set(EM, "WriteToCSV", "True").Set(EM, "SolrUrl", solr.Url + "solr/capture/update"))
            {
                SolrDynamicCSVLogger.IsInitalized = false;
                SolrDynamicCSVLogger.IsValid = false;
                try
                {
                    var logger = new ManagedLogger { Focus = s.Focus, JobId = 9 };
                    logger.Initialize("Cap");
                    logger.LogModuleFunction(3, "Mod", "Capture::Run", 9, "captured {0}", "run");
                    // "Other::Run" is not in the list, so neither the CSV file nor Solr may
                    // receive it.
                    logger.LogFunction("Other::Run", 9, "not captured");

                    string csv = s.InFolder("SolrDynamicCSVLogger.csv");
                    Setup.WaitFor(() => File.Exists(csv) && Setup.Read(csv).Contains("captured run"));
                    Setup.WaitFor(() => solr.Lines().Any(l => l.Contains("Message=captured run")));
                    logger.Deinitialize();

                    // The document splits on tabs into 10 fields, and the process id, thread id
                    // and date change per run, so they are dropped before the other seven are
                    // compared in order.
                    string[] fields = solr.Lines().Single(l => l.Contains("Message=captured run")).Split('\t');
                    Assert.Equal(new[] { "MachineName=" + Environment.MachineName, "ApplicationName=Cap", "Level=3", "JobId=9", "ModuleName=Mod", "FunctionName=Capture::Run", "Message=captured run" },
                        fields.Where(f => !f.StartsWith("ProcessId=") && !f.StartsWith("ThreadId=") && !f.StartsWith("DateTime=")));
                    Assert.Equal(10, fields.Length);
                    Assert.DoesNotContain("not captured", Setup.Read(csv));
                    Assert.DoesNotContain(solr.Lines(), l => l.Contains("not captured"));
                    // A captured message must not also appear in the application's own Cap.log.
                    Assert.DoesNotContain("captured run", Setup.Read(s.InFolder("Cap.log")));
                }
                finally
                {
                    SolrDynamicCSVLogger.IsValid = false;
                    SolrDynamicCSVLogger.IsInitalized = true;
                }
            }
        }

        [Fact]
        public void PushAllCapturesEveryFunctionWithoutAList()
        {
            // PushAll with no FunctionNames captures any function, and without SolrUrl only the
            // CSV file is written.
            using (var s = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true").Set(EM, "EnableDynPush", "True")
                .Set(EM, "PushAll", "True").Set(EM, "WriteToCSV", "True"))
            {
                SolrDynamicCSVLogger.IsInitalized = false;
                SolrDynamicCSVLogger.IsValid = false;
                try
                {
                    var logger = new ManagedLogger { Focus = s.Focus };
                    logger.Initialize("All");
                    logger.LogFunction("Any::Run", 0, "any function");
                    string csv = s.InFolder("SolrDynamicCSVLogger.csv");
                    // The function name and the message appear as adjacent quoted CSV fields.
                    Setup.WaitFor(() => File.Exists(csv) && Setup.Read(csv).Contains("\"Any::Run\",\"any function\""));
                    logger.Deinitialize();
                }
                finally
                {
                    SolrDynamicCSVLogger.IsValid = false;
                    SolrDynamicCSVLogger.IsInitalized = true;
                }
            }
        }

        [Fact]
        public void CaptureWithoutFunctionNamesOrSinksLeavesOnlyItsNote()
        {
            // One setup lacks FunctionNames and the other lacks both WriteToCSV and SolrUrl.
            using (var noNames = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true").Set(EM, "EnableDynPush", "True").Set(EM, "WriteToCSV", "True"))
            using (var noSink = new Setup().Installed().Set(EM, "sDISABLEASYNC", "true").Set(EM, "EnableDynPush", "True").Set(EM, "FunctionNames", "Capture::Run"))
            {
                // Each setup is paired with the note it must leave in SolrDynamicCSVLogger.log.
                var cases = new[] { Tuple.Create(noNames, "Function names list is empty"), Tuple.Create(noSink, "Both solr url and writeToCSV are not enabled") };
                foreach (var c in cases)
                {
                    SolrDynamicCSVLogger.IsInitalized = false;
                    SolrDynamicCSVLogger.IsValid = false;
                    var logger = new ManagedLogger { Focus = c.Item1.Focus };
                    logger.Initialize("NoCap");
                    logger.LogFunction("Capture::Run", 0, "x");
                    logger.Deinitialize();
                    Assert.Contains(c.Item2, Setup.Read(c.Item1.InFolder("SolrDynamicCSVLogger.log")));
                    // Neither case may create the capture CSV file.
                    Assert.False(File.Exists(c.Item1.InFolder("SolrDynamicCSVLogger.csv")));
                }
                SolrDynamicCSVLogger.IsInitalized = true;
            }
        }

        [Fact]
        public void WebClientGivesTheResponseBodyOrTheReasonItFailed()
        {
            string error = string.Empty;
            // A successful request returns the response body and leaves error empty.
            Assert.Equal("added 1 documents", CvWebClient.SendRequest(solr.Url + "solr/web/update", "a,b\n1,2", "application/csv", "POST", ref error));
            Assert.Equal(string.Empty, error);
            Assert.True(CvWebClient.PingCheck(solr.Url));

            string closed = "http://127.0.0.1:" + SolrStandIn.FreePort() + "/";
            // A request to a port with nothing listening returns an empty string, puts the reason
            // into error, and PingCheck reports false.
            Assert.Equal(string.Empty, CvWebClient.SendRequest(closed, "a", null, "POST", ref error));
            Assert.NotEqual(string.Empty, error);
            Assert.False(CvWebClient.PingCheck(closed));
        }
    }
}
