/*
 * Filters log lines using registry settings and forwards the matching ones to a CSVManagedLogger.
 * The settings say whether dynamic push is enabled, which function names to log, and where output
 * goes: a Solr URL, CSV writing, or both. Everyone shares one instance from getInstance, and
 * Initalize must run before Add. Until Initalize passes all its checks, IsValid stays false and
 * Add drops every line. Initalize runs its body once per process whatever the outcome, then
 * appends any diagnostics it gathered to a log file.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using LorveTra;

namespace ManagedLogging.csv
{
    public class SolrDynamicCSVLogger
    {
        #region Constants and Variables
        private const string APP_NAME = "SolrDynamicCSVLogger";

        private const string SOLR_URL = "SolrUrl";
        private const string FUNCTION_NAMES = "FunctionNames";
        private const string WRITE_TO_CSV = "WriteToCSV";
        private const string ENABLE_DYN_PUSH = "EnableDynPush";
        private const string PUSH_ALL = "PushAll";
        private const string SOLR_PRIMARY_KEY = "SolrPrimaryKey";
        private const string SUFFIX_URL = "SuffixUrl";

        /// <summary>
        /// Created lazily by getInstance; Initalize and Add both act on this one object.
        /// </summary>
        private static SolrDynamicCSVLogger Instance { get; set; }
        private CSVManagedLogger csvLog;
        private CvRegistryKey regKey;
        /// <summary>
        /// Starts empty so Add can query it before any list is configured. Matching is
        /// case-sensitive.
        /// </summary>
        private HashSet<string> functionNames = new HashSet<string>();
        private bool pushAll;
        private string _focus = string.Empty;
        /// <summary>
        /// IsInitalized is set at the end of every Initalize attempt that gets past the checks.
        /// IsValid is set only after every configuration check passes.
        /// </summary>
        public static bool IsInitalized = false;
        public static bool IsValid = false;
        /// <summary>
        /// Guards both singleton creation and Initalize.
        /// </summary>
        public static System.Object lockObj = new System.Object();


        #endregion Constants and Variables

        public static SolrDynamicCSVLogger getInstance()
        {
            if (Instance == null)
            {
                lock (lockObj)
                {
                    // Checked again inside the lock so that two threads racing past the outer
                    // check still create only one instance.
                    if (Instance == null)
                    {
                        Instance = new SolrDynamicCSVLogger();
                    }
                }
            }
            return Instance;
        }

        public void Initalize(string focus, string logDir, string regKeyStr)
        {
            if(IsInitalized)
                return;

            lock (lockObj)
            {
                // Rechecked under the lock because another thread may have finished initializing
                // after the unlocked check above.
                if(IsInitalized)
                    return;

                // A bare name: when logDir is missing or does not exist, it resolves against the
                // process's current directory.
                string errorFile = "SolrDynamicCSVLogger.log";
                StringBuilder sb = new StringBuilder();
                try
                {
                    // With no key string the body is skipped, IsValid stays false, nothing is
                    // written to sb, and the attempt still counts as done.
                    if(!string.IsNullOrEmpty(regKeyStr))
                    {
                        this.regKey = CvRegistry.OpenKey(regKeyStr);
                        if(this.regKey == null)
                        {
                            sb.AppendLine("Could not open registry key");
                            return;
                        }

                        // Returning here leaves sb empty, so a disabled push writes no diagnostic
                        // file.
                        if(!helperGetBool(ENABLE_DYN_PUSH, false))
                        {
                            return;
                        }
                        sb.AppendLine("Date: " + System.DateTime.Now.ToString("s"));
                        sb.AppendLine($"Focus  [{focus}], logDir [{logDir}], regKey [{regKeyStr}]");

                        string solrUrl = helperGetString(SOLR_URL);
                        bool writeToCSV = helperGetBool(WRITE_TO_CSV, false);

                        string functionNameStr = helperGetString(FUNCTION_NAMES);
                        pushAll = helperGetBool(PUSH_ALL, false);
                        // Two requirements: something to select (PushAll or a name list) and
                        // somewhere to send (a Solr URL or CSV writing). Failing either leaves
                        // IsValid false and records the reason.
                        if (!pushAll && string.IsNullOrEmpty(functionNameStr))
                        {
                            sb.AppendLine($"Function names list is empty");
                            return;
                        }
                        if (string.IsNullOrEmpty(solrUrl) && !writeToCSV)
                        {
                            sb.AppendLine($"Both solr url and writeToCSV are not enabled");
                            return;
                        }

                        sb.AppendLine($"Function names: {functionNameStr}, Solr Url : {solrUrl}, WriteToCsV :{writeToCSV}, Push All : {pushAll} ");

                        if (!string.IsNullOrEmpty(functionNameStr))
                        {
                            // Splits on ';' and drops empty pieces; for example "Open;;Close;Open"
                            // gives the set {Open, Close}.
                            this.functionNames = new HashSet<string>(functionNameStr.Split(";".ToArray(), StringSplitOptions.RemoveEmptyEntries).ToList().Distinct());
                        }
                        
                        this.csvLog = new CSVManagedLogger(SolrDynamicCSVLogger.APP_NAME, focus);

                        // CSV writing stays on only when WriteToCSV parsed as true.
                        this.csvLog.IgnoreWriteToCSV = !writeToCSV;
                        if (!string.IsNullOrEmpty(solrUrl))
                        {
                            this.csvLog.PostSolrUrl = solrUrl;
                            this.csvLog.EnableMultiThreadTask = true;
                            // These ten column names are set only when a Solr URL is configured.
                            this.csvLog.Headers = new List<string>() { "MachineName", "ApplicationName", "ProcessId", "ThreadId", "DateTime", "Level", "JobId", "ModuleName", "FunctionName", "Message" };
                            // Both optional: an empty value leaves the logger's own setting
                            // untouched.
                            var pk = helperGetString(SOLR_PRIMARY_KEY);
                            if (!string.IsNullOrEmpty(pk))
                            {
                                this.csvLog.SolrPrimaryKey = pk;
                            }
                            var suffix = helperGetString(SUFFIX_URL);
                            if (!string.IsNullOrEmpty(suffix))
                            {
                                this.csvLog.CustomSuffixUrlParam = suffix;
                            }
                        }

                        IsValid = true;
                        
                    }
                    return;
                }
                catch(Exception e)
                {
                    sb.AppendLine($"Exception Message [{e.Message}]");
                    sb.AppendLine($"Exception Source [{e.Source}]");
                    sb.AppendLine($"Exception InnerException [{e.InnerException}]");
                    sb.AppendLine($"Exception StackTrace [{e.StackTrace}]");
                    IsValid = false;
                    return;
                }
                finally
                {
                    // Runs on every exit, including early returns and exceptions. Because of this,
                    // a failed attempt is never retried in this process.
                    IsInitalized = true;
                    try
                    {
                        string errorFilePath = errorFile;
                        if (!string.IsNullOrEmpty(logDir) && Directory.Exists(logDir))
                        {
                            errorFilePath = Path.Combine(logDir, errorFile);
                        }
                        var content = sb.ToString();
                        // Skipped when nothing was recorded.
                        if (!string.IsNullOrEmpty(content))
                        {
                            File.AppendAllText(errorFilePath, content);
                        }
                    }
                    catch(Exception)
                    { }
                }
            }
            
        }

        public void Add(string functionName, params object[] objects)
        {
            try
            {
                // A line passes only if initialization succeeded and either PushAll is set or the
                // name is in the list. Any exception from logging is swallowed.
                if (IsValid && ((pushAll || functionNames.Contains(functionName))))
                {
                    this.csvLog.AddLine(objects, 1);
                }
            }
            catch (Exception)
            { }
        }

        #region Helper

        private bool helperGetBool(string keyValue, bool defaultValue)
        {
            bool toReturn = defaultValue;
            if (regKey != null)
            {
                // Once a key is open, a missing or unparseable value gives false rather than
                // defaultValue, which applies only when no key is open. TryParse accepts "true" or
                // "false" in any letter case.
                if (!bool.TryParse((regKey.GetValue(keyValue) ?? string.Empty).ToString(), out toReturn))
                {
                    toReturn = false;
                }
            }
            return toReturn;

        }

        private string helperGetString(string keyName)
        {
            if (this.regKey == null)
            {
                return string.Empty;
            }
            // A missing value reads as an empty string, which the callers treat as not configured.
            return (this.regKey.GetValue(keyName) ?? string.Empty).ToString();
        }

        private int helperGetInt(string keyValue, int defaultValue)
        {
            int toReturn = defaultValue;
            if (this.regKey != null)
            {
                // Unlike helperGetBool, a missing or unparseable value falls back to defaultValue.
                if (!int.TryParse((this.regKey.GetValue(keyValue) ?? string.Empty).ToString(), out toReturn))
                {
                    toReturn = defaultValue;
                }
            }
            return toReturn;
        }
        #endregion Helper

    }

}
