/*
 * Writes rows of objects as CSV lines to a size-capped file, rolls the file over and prunes old
 * copies, and can also post each line over HTTP. AddLine and AddLines either write at once when
 * the static DisableAsync is set or enqueue a CSVLogWrap on this logger's CSVLogAsyncTask.
 * WriteToFile does the write: it formats the row with GetLine, rolls over through CompressLogFiles
 * or ReAdjustLogFiles, appends the line and then calls PushToSolr, all under lock(this). Settings
 * come from constructor arguments or, for the focus-based constructor, from a CvRegistry key that
 * is re-read every 30 seconds unless refresh is ignored. Headers must be set, usually through
 * WriteHeader, before new files get a header row or lines get posted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Text;
using ManagedLogging.task;
using LorveTra;

namespace ManagedLogging.csv
{
    public class CSVManagedLogger : IDisposable
    {
        private string application = string.Empty;
        private string focus = string.Empty;
        /// <summary>
        /// Roll-over threshold in megabytes. WriteToFile compares the file length with fileSize *
        /// 1024 * 1024 bytes, so 10 means 10,485,760 bytes.
        /// </summary>
        private int fileSize = DEFAULT_FILE_SIZE;
        /// <summary>
        /// Number of this logger's files left in the directory after a roll-over prunes, counting
        /// the live file.
        /// </summary>
        private int maxFileCount = DEFAULT_MAX_FILE_COUNT;
        /// <summary>
        /// A line is written only when logLevel &gt;= its level. With logLevel 1, level-1 lines are
        /// kept and level-2 lines are dropped.
        /// </summary>
        private int logLevel = DEFAULT_LOG_LEVEL;

        CvRegistryKey regKey;
        /// <summary>
        /// The directory-based constructor never sets this, so it stays at DateTime.MinValue. With
        /// refresh enabled, the first write therefore runs ResetLogParameters at once.
        /// </summary>
        DateTime lastRefreshTime;
        FileInfo fileInfo;
        /// <summary>
        /// Held open between writes only when accessMode is FileShare.None. In other modes each
        /// write opens and closes a new writer.
        /// </summary>
        StreamWriter fileStream;
        string fileName = string.Empty;
        string folderExtension = string.Empty;
        string logFiledir = string.Empty;
        FileShare accessMode = FileShare.ReadWrite;
        /// <summary>
        /// Buffer size in bytes handed to every FileStream this logger opens.
        /// </summary>
        private int buffersize = DEFAULT_MAX_BUFFER_SIZE;
        /// <summary>
        /// UTF-8 without a byte-order mark, so a newly created file holds no preamble bytes.
        /// </summary>
        private Encoding encoding = new UTF8Encoding(false);
        private string csvDelimiter = DEFAULT_DELIMITER;
        private string csvQualifier = DEFAULT_QUALIFIER;
        private bool alwaysEncapsulate = true;
        private bool ignoreRefresh;
        private bool doCompress = true;
        private bool unlimitedLogs;
        /// <summary>
        /// This field is static, so setting DisableAsync on any logger switches every
        /// CSVManagedLogger in the process between direct and queued writes.
        /// </summary>
        private static bool disableAsync;
        CSVLogAsyncTask csvTask;
        /// <summary>
        /// Header line sent first in every PushToSolr body. The Headers setter rebuilds it each
        /// time it is set.
        /// </summary>
        private string headersAsString = string.Empty;
        private bool headerExists;
        private List<string> headersField = null;
        private const string GALAXY_REG_ROOT = @"Galaxy";
        private const string EVENTMANAGERKEY = @"EventManager";
        public const int DEFAULT_FILE_SIZE = 10;
        public const int DEFAULT_MAX_FILE_COUNT = 10;
        public const int DEFAULT_MAX_BUFFER_SIZE = 64;
        public const int DEFAULT_LOG_LEVEL = 1;
        const string EVLOGDIR = @"dEVLOGDIR";
        const string CSVREGKEYNAMESUFFIX = @"_CSV";
        const string FILESIZENAMESUFFIX = @"_MAXLOGFILESIZE";
        const string FILECOUNTNAMESUFFIX = @"_MAXLOGFILEBACKUPS";
        const string LOGLEVELNAMESUFFIX = @"_DEBUGLEVEL";
        const string DEFAULT_DELIMITER = ",";
        const string DEFAULT_QUALIFIER = "\"";
        const char DEFAULT_TAB_DELIMITER = '\t';
        private bool isDisposed;
        private bool validSolrUrl = false;
        private bool ignoreWriteToCSV = false;
        private bool enableMultiThreadTask = false;
        /// <summary>
        /// When true, PushToSolr appends a quoted GUID field to each posted line, filling the key
        /// column that was added to the headers.
        /// </summary>
        private bool addGuidToSolrPush = false;
        private string postSolrUrl = string.Empty;
        private string solrPrimaryKey = string.Empty;
        string customSuffixUrlParam = string.Empty;
        public string CsvDelimiter
        {
            get { return csvDelimiter; }
            set { csvDelimiter = value; }
        }
        public bool AlwaysEncapsulate
        {
            get { return alwaysEncapsulate; }
            set { alwaysEncapsulate = value; }
        }
        public bool DoCompress
        {
            get { return doCompress; }
            set { doCompress = value; }
        }
        public string CsvQualifier
        {
            get { return csvQualifier; }
            set { csvQualifier = value; }
        }
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        public string FolderExtension
        {
            get { return folderExtension; }
            set { folderExtension = value; }
        }

        public FileShare AccessMode
        {
            get { return accessMode; }
            set { accessMode = value; }
        }
        public int Buffersize
        {
            get { return buffersize; }
            set { buffersize = value; }
        }

        public bool UnlimitedLogFiles
        {
            get { return unlimitedLogs; }
            set { unlimitedLogs = value; }
        }
        public bool DisableAsync
        {
            get { return disableAsync; }
            set { disableAsync = value; }
        }

        public CSVLogAsyncTask CsvTask
        {
            get
            {
                return csvTask;
            }
        }
        /// <summary>
        /// Appends solrPrimaryKey to the list when it is set and absent, and then each posted line
        /// gets a GUID for it. The caller's list itself is changed. headersAsString always uses ","
        /// and forced '"' quoting, whatever CsvDelimiter and CsvQualifier are. It is used only for
        /// the Solr post.
        /// </summary>
        public List<string> Headers
        {
            set
            {
                headersField = value;
                if (headersField != null && headersField.Any())
                {
                    if (!string.IsNullOrEmpty(solrPrimaryKey) && !headersField.Contains(solrPrimaryKey))
                    {
                        headersField.Add(solrPrimaryKey);
                        addGuidToSolrPush = true;
                    }
                    headerExists = true;
                    headersAsString = GetLine(headersField.ToArray(), DEFAULT_DELIMITER, DEFAULT_QUALIFIER, true);
                }
            }
            get
            {
                return headersField;
            }
        }

        /// <summary>
        /// Only a non-empty URL that passes PingCheck, with checkOnlyOKStatus false, is stored, and
        /// setting validSolrUrl turns on PushToSolr. Otherwise the setter throws and leaves any
        /// earlier URL in place.
        /// </summary>
        public string PostSolrUrl
        {
            set
            {
                if (!string.IsNullOrEmpty(value) && PingCheck(value, false))
                {
                    postSolrUrl = value;
                    validSolrUrl = true;
                }
                else
                {
                    throw new Exception(string.Format("Input url {0} is not running", value));
                }
            }
            get
            {
                return postSolrUrl;
            }

        }

        public bool IsHeaderExists
        {
            get
            {
                return headerExists;
            }
        }

        /// <summary>
        /// When true, WriteToFile still formats each line and calls PushToSolr but skips the file.
        /// Setting it to either value also sets the task's SetMultiThread to true.
        /// </summary>
        public bool IgnoreWriteToCSV
        {
            get
            {
                return ignoreWriteToCSV;
            }
            set
            {
                ignoreWriteToCSV = value;
                if (csvTask != null)
                {
                    csvTask.SetMultiThread = true;
                }
            }
        }

        public bool EnableMultiThreadTask
        {
            get
            {
                return enableMultiThreadTask;
            }
            set
            {
                enableMultiThreadTask = value;
                if (csvTask != null)
                {
                    // Keeps the queue task's SetMultiThread in step with this flag.
                    csvTask.SetMultiThread = value;
                }
            }
        }
        public string Application
        {
            get { return application; }
        }

        public string SolrPrimaryKey
        {
            get { return solrPrimaryKey; }
            set
            {
                solrPrimaryKey = value;
                var headers = Headers;
                // addGuidToSolrPush is set to true here, when headers already exist and lack the
                // key, or by Headers when they are set later.
                if (!string.IsNullOrEmpty(value) && headers != null && headers.Any() && !headers.Contains(solrPrimaryKey))
                {
                    headers.Add(value);
                    // Reassigning the list runs the Headers setter, which rebuilds headersAsString
                    // with the new column. The setter's own add is skipped because the key is
                    // already in the list.
                    Headers = headers;
                    addGuidToSolrPush = true;
                }
            }
        }

        /// <summary>
        /// Parameters to attach to output solr push url, such as "gds=test-datanode&nd=1".
        /// </summary>
        public string CustomSuffixUrlParam
        {
            get { return customSuffixUrlParam; }
            set { customSuffixUrlParam = value; }
        }

        /// <summary>
        /// Directory-based constructor. No configuration key is opened, so regKey stays null. A
        /// refresh therefore keeps the size, count and level given here. The directory is created
        /// if missing.
        /// </summary>
        public CSVManagedLogger(string applicationName, string directoryPath, int level, int fileMaxSize, int fileMaxCount, bool ignoreRefresh = true)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                throw new ApplicationException("Application name is empty, could not initialize");
            }
            this.application = applicationName;
            this.fileName = applicationName;
            // The file name is the application name, plus ".csv" when it has no extension.
            // "Orders" gives "Orders.csv", while "Orders.log" stays as it is.
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileName += ".csv";
            }
            this.csvTask = new CSVLogAsyncTask(applicationName);
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ApplicationException("Directory path name is empty, could not initialize");
            }
            logFiledir = directoryPath;
            this.logLevel = level;

            this.fileSize = fileMaxSize;
            this.maxFileCount = fileMaxCount;
            if (!Directory.Exists(logFiledir))
            {
                Directory.CreateDirectory(logFiledir);
            }

            if (string.IsNullOrEmpty(logFiledir))
            {
                throw new ApplicationException("Unable to get the directory path from the registry.");
            }
            createFileInfo();
            // Assigned last. When false, every WriteToFile checks whether the 30-second refresh is
            // due.
            this.ignoreRefresh = ignoreRefresh;
        }
        /// <summary>
        /// Focus-based constructor. It opens the key GALAXY_REG_ROOT\focus\EVENTMANAGERKEY and
        /// reads the directory, level, size and file count from it through the helpers.
        /// ignoreRefresh keeps its default false here, so WriteToFile re-reads these values every
        /// 30 seconds.
        /// </summary>
        public CSVManagedLogger(string applicationName, string focus)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                throw new ApplicationException("Logger not initialized.Applicaiton name is empty");
            }
            this.application = applicationName;
            this.fileName = applicationName;
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileName += ".csv";
            }
            this.csvTask = new CSVLogAsyncTask(applicationName);
            if (string.IsNullOrEmpty(focus))
            {
                throw new ApplicationException("Focus not set, logger cannot be initialized");
            }
            this.focus = focus;
            string regString = GALAXY_REG_ROOT + "\\" + focus + "\\" + EVENTMANAGERKEY;
            regKey = CvRegistry.OpenKey(regString);

            logFiledir = helperGetLogDirectory();
            // Each helper parses its value with int.TryParse. A non-numeric value gives the
            // defaults: level 1, 10 MB and 10 files.
            logLevel = helperGetLogLevel();
            fileSize = helperGetLogFileSize();
            maxFileCount = helperGetLogFileNumbers();
            lastRefreshTime = DateTime.Now;

            if (string.IsNullOrEmpty(logFiledir))
            {
                throw new ApplicationException("Unable to get the directory path from the registry.");
            }
            createFileInfo();
        }

        /// <summary>
        /// Sets Headers, which may add the key column to the caller's list. It writes the header
        /// row only when the live file is empty, checked under the same lock WriteToFile takes, so
        /// no other row can get in first. The Length &lt; 10 test avoids reading a large file.
        /// WriteToFile enters the lock again, which Monitor allows on the same thread. The row goes
        /// at level 1, so a logLevel below 1 skips it, and it is also passed to PushToSolr.
        /// </summary>
        public void WriteHeader(List<string> headerNames)
        {
            if (headerNames != null && headerNames.Any())
            {
                this.Headers = headerNames;
                lock (this)
                {
                    fileInfo.Refresh();
                    if ((fileInfo.Length < 10L) && string.IsNullOrEmpty(File.ReadAllText(fileInfo.FullName)))
                    {
                        this.WriteToFile(this.Headers.ToArray(), 1);
                    }
                }
            }
        }
        /// <summary>
        /// Null or empty rows are ignored. A queued row is wrapped as a one-row list, so single and
        /// multiple rows travel in the same CSVLogWrap shape.
        /// </summary>
        public void AddLine(object[] fields, int level = 1)
        {
            if (fields != null && fields.Any())
            {
                if (disableAsync)
                {
                    WriteToFile(fields, level);
                }
                else
                {
                    CSVLogWrap msgw = new CSVLogWrap();
                    msgw.multilineFields = new List<object[]>();
                    msgw.multilineFields.Add(fields);
                    msgw.level = level;
                    msgw.managedLogger = this;

                    csvTask.EnqueueTask(msgw); //Enqueue multilines object
                }
            }
        }

        public void AddLines(List<object[]> multiLines, int level = 1)
        {
            if (multiLines != null && multiLines.Any())
            {
                if (disableAsync)
                {
                    WriteListToFile(multiLines, level);
                }
                else
                {
                    CSVLogWrap msgw = new CSVLogWrap();
                    // The caller's list goes into the wrap as it is, without a copy.
                    msgw.multilineFields = multiLines;
                    msgw.level = level;
                    msgw.managedLogger = this;
                    csvTask.EnqueueTask(msgw); //Enqueue multilines object
                }
            }
        }
        public void WriteListToFile(List<object[]> multiLines, int level)
        {
            if (multiLines != null && multiLines.Any())
            {
                foreach (var line in multiLines)
                {
                    WriteToFile(line, level);
                }
            }
        }
        /// <summary>
        /// Every exception derived from SystemException, such as an IO error, is caught and
        /// ignored, so the row is dropped and the caller sees nothing. The level check runs outside
        /// the lock, against logLevel as last refreshed.
        /// </summary>
        public void WriteToFile(object[] fields, int level)
        {
            try
            {
                if (this.ignoreRefresh == false)
                {
                    // Refresh runs at most every 30 seconds of wall-clock time. A write 29.9 s
                    // after the last refresh still uses the old settings.
                    if (((DateTime.Now - lastRefreshTime).TotalSeconds >= 30))
                    {
                        this.ResetLogParameters();
                    }
                }
                if (logLevel >= level)
                {
                    lock (this)
                    {
                        string line = GetLine(fields, csvDelimiter, csvQualifier, alwaysEncapsulate);
                        if (this.IgnoreWriteToCSV == false)
                        {
                            fileInfo.Refresh();
                            // The size check runs before the append. With fileSize 1, the first
                            // write after the file passes 1,048,576 bytes rolls it over, so a file
                            // can end slightly above the limit.
                            if (fileInfo.Length > fileSize * 1024 * 1024)
                            {
                                // With FileShare.None one stream, opened by the first write, stays
                                // open across writes and is closed only here. Otherwise a stream
                                // is opened and closed for each line.
                                if (accessMode == FileShare.None && fileStream != null)
                                {
                                    fileStream.Close();
                                }
                                if (doCompress)
                                {
                                    CompressLogFiles();
                                }
                                else
                                {
                                    ReAdjustLogFiles();
                                }
                                // After the old content is archived or moved away, a new writer
                                // appends to the same path and a new FileInfo replaces the old
                                // one. WriteHeader then puts the header row at the top when
                                // headers are set.
                                string filePath = logFiledir + Path.DirectorySeparatorChar + fileName;
                                fileStream = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, buffersize, FileOptions.WriteThrough), encoding);
                                fileInfo = new FileInfo(filePath);
                                WriteHeader();
                            }
                            else if (accessMode != FileShare.None || fileStream == null || fileStream.BaseStream == null)
                            {
                                // fileInfo.ToString() gives back the path the FileInfo was built
                                // from, which is the live file's path.
                                fileStream = new StreamWriter(new FileStream(fileInfo.ToString(), FileMode.Append, FileAccess.Write, FileShare.ReadWrite, buffersize, FileOptions.WriteThrough), encoding);
                            }
                            fileStream.WriteLine(line);
                            fileStream.Flush();
                            if (accessMode != FileShare.None)
                            {
                                fileStream.Close();
                            }
                        }

                        //Start Solr Push
                        PushToSolr(line);
                    }
                }
            }
            catch (SystemException)
            {

            }
        }
        /// <summary>
        /// With regKey null, each helper returns the current field, so only lastRefreshTime
        /// changes.
        /// </summary>
        public void ResetLogParameters()
        {
            fileSize = helperGetLogFileSize();
            maxFileCount = helperGetLogFileNumbers();
            logLevel = helperGetLogLevel();
            lastRefreshTime = DateTime.Now;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Appends each cell followed by the delimiter, then removes the last character, which is
        /// the whole trailing delimiter when it is one character long. Null and empty cells become
        /// empty fields without qualifiers. With ',' and '"', the cells {"a", null, "b,c", "x\"y"}
        /// give a,,"b,c","x""y" when force_qualifiers is false, and "a",,"b,c","x""y" when it is
        /// true.
        /// </summary>
        private static string GetLine(object[] line, string delimiter, string qualifier, bool force_qualifiers)
        {
            StringBuilder csvLine = new StringBuilder();
            foreach (object cell in line)
            {
                if (cell != null)
                {
                    string item = cell.ToString();
                    if (item.Length > 0)
                    {
                        if ((force_qualifiers == true) || (item.Contains(delimiter) || item.Contains(qualifier) || (item.Contains(Environment.NewLine))))
                        {
                            csvLine.Append(qualifier);
                            csvLine.Append(item.Replace(qualifier.ToString(), qualifier.ToString() + qualifier.ToString()));
                            csvLine.Append(qualifier);
                        }
                        else
                        {
                            csvLine.Append(item);
                        }
                    }
                }
                csvLine.Append(delimiter);
            }
            csvLine.Length -= 1;
            return csvLine.ToString();
        }

        /// <summary>
        /// Writes to the current fileStream without flushing. The following WriteLine and Flush in
        /// WriteToFile, or the Close in createFileInfo, pushes the row out. Unlike headersAsString,
        /// it uses the logger's current delimiter and qualifier settings.
        /// </summary>
        private void WriteHeader()
        {
            if (headerExists)
            {
                String line = GetLine(Headers.ToArray(), csvDelimiter, csvQualifier, alwaysEncapsulate);
                fileStream.WriteLine(line);
            }
        }

        /// <summary>
        /// Only the constructors call this, and they have already given fileName an extension, so
        /// fileExt stays empty there. A missing file is created at once. headerExists is still
        /// false during construction, so the file starts empty. For an existing file only fileInfo
        /// is set, plus an open writer in FileShare.None mode.
        /// </summary>
        private void createFileInfo()
        {
            string fileExt = string.Empty;
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileExt = ".csv";
            }
            string logPath = logFiledir + Path.DirectorySeparatorChar + fileName + fileExt;
            if (!File.Exists(logPath))
            {
                fileStream = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, buffersize, FileOptions.WriteThrough), encoding);
                fileInfo = new FileInfo(logPath);
                WriteHeader();
                if (accessMode != FileShare.None)
                {
                    fileStream.Close();
                }
            }
            else
            {
                if (fileInfo == null)
                {
                    fileInfo = new FileInfo(logPath);
                }
                if (accessMode == FileShare.None)
                {
                    fileStream = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, buffersize, FileOptions.WriteThrough), encoding);
                }
            }
        }

        /// <summary>
        /// Copies the live file to "&lt;dir&gt;\&lt;name without
        /// extension&gt;_&lt;DateTime.Now.Ticks&gt;.csv.gz", empties the live file in place, then
        /// prunes. Hidden files and files whose extension is .gz are not compressed, but the live
        /// file is emptied either way.
        /// </summary>
        private void CompressLogFiles()
        {
            string logPath = logFiledir + Path.DirectorySeparatorChar + fileName;
            string filePath = logFiledir;
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            string compressedlogPath = string.Format("{0}\\{1}_{2}.csv.gz", filePath, Path.GetFileNameWithoutExtension(fileName), DateTime.Now.Ticks);
            if (File.Exists(logPath))
            {
                FileInfo toBeCompressedFileInfo = new FileInfo(logPath);
                using (FileStream toBeCompressedFileStream = toBeCompressedFileInfo.OpenRead())
                {
                    if (((File.GetAttributes(toBeCompressedFileInfo.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden) & (toBeCompressedFileInfo.Extension != ".gz"))
                    {
                        using (FileStream compressedFileStream = File.Create(compressedlogPath))
                        {
                            using (GZipStream gZipCompressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                            {
                                // Copies in 4096-byte chunks until Read returns 0 at end of file.
                                // Disposing the GZipStream before its file stream writes the gzip
                                // trailer.
                                byte[] buffer = new byte[4096];
                                int numRead;
                                while ((numRead = toBeCompressedFileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    gZipCompressionStream.Write(buffer, 0, numRead);
                                }
                            }
                        }
                    }
                }
            }
            File.WriteAllText(logPath, string.Empty);
            if (!UnlimitedLogFiles)
            {
                DirectoryInfo logDirectory = new DirectoryInfo(filePath);
                string logFilesName = Path.GetFileNameWithoutExtension(fileName);
                // The live file and this logger's archives of both kinds match, not another
                // logger's files, and the live file counts toward maxFileCount. Sorted oldest
                // first: with 13 matches and a limit of 10, the first 3 are deleted.
                var toBeDeletedFiles = logDirectory.GetFiles(logFilesName + "*")
                           .Where(p => FileLogManagedLogger.IsOwnLogFile(p.Name, fileName, logFilesName, fileName))
                           .OrderBy(p => p.CreationTime).ToArray();
                int logFileCounter = toBeDeletedFiles.Length;
                if (logFileCounter > maxFileCount)
                {
                    for (int counter = 0; counter < logFileCounter - maxFileCount; counter++)
                    {
                        File.Delete(toBeDeletedFiles[counter].FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Renames the live file &lt;logPath&gt; to &lt;logPath&gt;_&lt;UTC year_MM_dd_HH_mm_ss&gt;.log,
        /// then prunes as CompressLogFiles does.
        /// </summary>
        internal void ReAdjustLogFiles()
        {
            string logPath = logFiledir + Path.DirectorySeparatorChar + fileName;
            DateTime currentDateTime = DateTime.UtcNow;
            string fileNameAppender = string.Format("{0}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}", currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, currentDateTime.Hour, currentDateTime.Minute, currentDateTime.Second);

            // Two roll-overs in the same UTC second would give the same name. The second one finds
            // the target present and leaves the live file in place, and WriteToFile keeps
            // appending to it until the next oversize write.
            if (!File.Exists(string.Format("{0}_{1}.log", logPath, fileNameAppender)) && File.Exists(logPath))
            {
                File.Move(logPath, string.Format("{0}_{1}.log", logPath, fileNameAppender));
            }
            if (!UnlimitedLogFiles)
            {
                DirectoryInfo logDirectory = new DirectoryInfo(logFiledir);
                // The wildcard is part of the pattern here, while CompressLogFiles adds it in the
                // GetFiles call. Both select the same files.
                string logFilesName = System.IO.Path.GetFileNameWithoutExtension(fileName) + "*";
                var toBeDeletedFiles = logDirectory.GetFiles(logFilesName)
                           .Where(p => FileLogManagedLogger.IsOwnLogFile(p.Name, fileName, Path.GetFileNameWithoutExtension(fileName), fileName))
                           .OrderBy(p => p.CreationTime).ToArray();
                int logFileCounter = toBeDeletedFiles.Length;
                if (logFileCounter > maxFileCount)
                {
                    for (int counter = 0; counter < logFileCounter - maxFileCount; counter++)
                    {
                        File.Delete(toBeDeletedFiles[counter].FullName);
                    }
                }
            }
        }
        /// <summary>
        /// Function will return log directory based on focus
        /// </summary>
        /// <returns></returns>
        private string helperGetLogDirectory()
        {
            // EVLOGDIR is the value name read, with "" as the fallback. A non-empty
            // folderExtension is combined with it as a subfolder. The folder is created if it is
            // missing.
            string logDir = regKey.GetValue(EVLOGDIR, "");
            if (!string.IsNullOrEmpty(folderExtension))
            {
                logDir = System.IO.Path.Combine(logDir, folderExtension);
            }
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            return logDir;
        }

        /// <summary>
        /// Function will return the log size based on focus
        /// </summary>
        /// <returns></returns>
        private int helperGetLogFileSize()
        {
            // The value name is application + CSVREGKEYNAMESUFFIX + FILESIZENAMESUFFIX, so
            // "Orders" reads "Orders_CSV_MAXLOGFILESIZE". A non-numeric value falls back to 10,
            // and without regKey the current fileSize is kept.
            int maxfilesz = fileSize;
            if (regKey != null)
            {
                if (!int.TryParse(regKey.GetValue(application + CSVREGKEYNAMESUFFIX + FILESIZENAMESUFFIX, DEFAULT_FILE_SIZE.ToString()), out maxfilesz))
                {
                    maxfilesz = DEFAULT_FILE_SIZE;
                }
            }
            return maxfilesz;
        }

        /// <summary>
        /// Function will return the log files numers based on focus
        /// </summary>
        /// <returns></returns>
        private int helperGetLogFileNumbers()
        {
            // Same scheme with FILECOUNTNAMESUFFIX. A non-numeric value gives 10, and without
            // regKey the current count is kept.
            int maxfilebkups = maxFileCount;
            if (regKey != null)
            {
                if (!int.TryParse(regKey.GetValue(application + CSVREGKEYNAMESUFFIX + FILECOUNTNAMESUFFIX, DEFAULT_MAX_FILE_COUNT.ToString()), out maxfilebkups))
                {
                    maxfilebkups = DEFAULT_MAX_FILE_COUNT;
                }
            }
            return maxfilebkups;
        }

        /// <summary>
        /// Function will return the log level based on focus
        /// </summary>
        private int helperGetLogLevel()
        {
            // Same scheme with LOGLEVELNAMESUFFIX. A non-numeric value gives level 1, and without
            // regKey the current level is kept.
            int debuglvl = logLevel;
            if (regKey != null)
            {
                if (!int.TryParse(regKey.GetValue(application + CSVREGKEYNAMESUFFIX + LOGLEVELNAMESUFFIX, DEFAULT_LOG_LEVEL.ToString()), out debuglvl))
                {
                    debuglvl = DEFAULT_LOG_LEVEL;
                }
            }
            return debuglvl;
        }

        /// <summary>
        /// Needs both a header and a URL accepted by PostSolrUrl. Each post carries the header line
        /// plus this single line, and a non-empty CustomSuffixUrlParam is joined to the URL with
        /// "?". When a GUID is added, the line "1","2" becomes "1","2","&lt;new GUID&gt;".
        /// </summary>
        private void PushToSolr(string line)
        {
            if (headerExists && validSolrUrl)
            {
                string currentUrl = PostSolrUrl;
                if (!string.IsNullOrEmpty(CustomSuffixUrlParam))
                {
                    currentUrl = PostSolrUrl + "?" + customSuffixUrlParam;
                }
                StringBuilder strBuilderForSolrPush = new StringBuilder();
                strBuilderForSolrPush.AppendLine(headersAsString);
                if (addGuidToSolrPush)
                {
                    line = string.Format("{0},\"{1}\"", line, Guid.NewGuid().ToString());
                }
                strBuilderForSolrPush.Append(line);
                doCSVPost(currentUrl, strBuilderForSolrPush.ToString());
            }
        }

        /// <summary>
        /// The response and the error text from DoMethod are not used, so a failed post leaves no
        /// trace here.
        /// </summary>
        private void doCSVPost(string uri, string data)
        {
            string exceptionMsg = string.Empty;
            DoMethod(uri, data, "application/csv", "POST", ref exceptionMsg);
        }

        private string DoMethod(string uri, string data, string contentType, string method, ref
string exceptionMsg)
        {
            return CvWebClient.SendRequest(uri, data, contentType, method, ref exceptionMsg);
        }

        public static bool PingCheck(string url, bool checkOnlyOKStatus = true)
        {
            return CvWebClient.PingCheck(url, checkOnlyOKStatus);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                // The queue drains first and outside the lock, since its writes take that lock.
                if (csvTask != null)
                {
                    csvTask.Dispose();
                }
                lock (this)
                {
                    // Only an explicit Dispose closes the file stream. From the finalizer the task
                    // is still disposed, but the stream is left alone.
                    if (disposing)
                    {
                        if (fileStream != null)
                            fileStream.Dispose();
                    }
                    isDisposed = true;
                }
            }
        }
        ~CSVManagedLogger()
        {
            this.Dispose(false);
        }
    }

    /// <summary>
    /// Queue item for one AddLine or AddLines call: the logger to write through, the level and the
    /// rows.
    /// </summary>
    public class CSVLogWrap
    {
        public CSVManagedLogger managedLogger;
        public int level;
        public List<object[]> multilineFields;
    }

}
