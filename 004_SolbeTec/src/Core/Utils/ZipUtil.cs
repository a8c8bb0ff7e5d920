/*
 * Extracts 7z and zip archives, either directly or through a background queue. It also builds zip
 * archives by running an external zip program and answers small queries about archive contents.
 * ExtractAsync wraps a request in an ExtractZipOperation, records it in a shared static list and
 * hands it to a queue created on first use. The extraction runs on a worker task while repeated
 * Tick calls forward progress and dispatch finished requests; dispatching removes a request from
 * the list and fires its result callback. When Tick finds the list empty it disposes the queue, so
 * a later ExtractAsync creates a fresh one.
 */
using Core.CoreOS;
using Core.CoreOS.System;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace SolbeTec.Core.Utils
{
    public static class ZipUtil
    {
        /// <summary>
        /// Selects the extractor in ExtractZipOperation.Execute: Seven7 runs Extract7zArchive and
        /// any other value runs ExtractZipArchive.
        /// </summary>
        public enum ArchiveType
        {
            Seven7,
            Zip
        }

        // general methods

        public delegate void ProgressCallback(int _percentDone);

        /// <summary>
        /// Receives the operation's Success flag and ErrorMsg; the message stays empty unless the
        /// extractor caught an exception.
        /// </summary>
        public delegate void ResultCallback(bool _bSuccess, string _errorMsg);

        /// <summary>
        /// One queued extraction: it carries the paths and callbacks, runs the chosen extractor on
        /// a worker task, and keeps the outcome in Success, ErrorMsg and Progress until it is
        /// dispatched.
        /// </summary>
        private class ExtractZipOperation : IAsyncRequest, System.IComparable<IAsyncRequest>, System.IDisposable
        {
            /// <summary>
            /// Matches the signature of both Extract7zArchive and ExtractZipArchive, so Execute can
            /// choose either one at run time.
            /// </summary>
            private delegate bool ExtractDelegate(string _archiveFullName, string _extractDir, ref string _outErrorMsg, ZipUtil.ProgressCallback _progressCallback);

            /// <summary>
            /// Guarded by m_lock because the worker task writes it while SendProgress reads it on
            /// the thread that calls Tick.
            /// </summary>
            public int Progress
            {
                get { lock (m_lock) { return m_progress; } }
                private set { lock (m_lock) { m_progress = value; } }
            }

            /// <summary>
            /// Passed by ref to the extractor, so the worker task writes any exception message
            /// straight into this field.
            /// </summary>
            public string ErrorMsg = string.Empty;
            public bool Success = false;
            private string m_srcFile, m_destDir;
            /// <summary>
            /// Called from ResultOperation; ExtractAsync sets it to ExtractOpComplete.
            /// </summary>
            private System.Action<ExtractZipOperation> m_onComplete;
            private ProgressCallback m_onProgress;
            private ResultCallback m_onResult;
            private ZipUtil.ArchiveType m_archiveType;
            private int m_progress = 0;
            private object m_lock = new object();

            /// <summary>
            /// Macro expansion happens once here, so the extractor only ever sees expanded paths.
            /// </summary>
            public ExtractZipOperation(string _srcFile, string _destDir, System.Action<ExtractZipOperation> _onComplete, ZipUtil.ArchiveType _type)
            {
                m_srcFile = MacroExpansion.Expand(_srcFile);
                m_destDir = MacroExpansion.Expand(_destDir);
                m_onComplete = _onComplete;
                m_archiveType = _type;
            }

            public void SetCallbacks(ResultCallback _resultCB, ProgressCallback _progressCB)
            {
                m_onResult = _resultCB;
                m_onProgress = _progressCB;
            }

            #region IAsyncRequest Interface

            public int Priority { get; set; }

            /// <summary>
            /// Starts the extraction and returns at once; Success and ErrorMsg are only meaningful
            /// after the returned task has finished.
            /// </summary>
            public Task Execute()
            {
                ExtractDelegate extractFunc;
                if (m_archiveType == ZipUtil.ArchiveType.Seven7)
                    extractFunc = ZipUtil.Extract7zArchive;
                else
                    extractFunc = ZipUtil.ExtractZipArchive;

                Task t = Task.Run(() =>
                {
                    // The lambda turns each percent reported by the extractor into a locked
                    // Progress write; nothing is sent to the caller from this thread.
                    Success = extractFunc(m_srcFile, m_destDir, ref this.ErrorMsg, (int _percentComplete) =>
                        {
                            Progress = _percentComplete;
                        });
                });
                t.ConfigureAwait(false);
                return t;
            }

            /// <summary>
            /// Called by the queue for a finished request and hands the operation back to its
            /// completion action.
            /// </summary>
            public void ResultOperation()
            {
                m_onComplete(this);
            }

            #endregion

            #region IComparable Interface

            /// <summary>
            /// Orders requests by Priority; a null other returns 1, so this request compares as
            /// greater.
            /// </summary>
            public int CompareTo(IAsyncRequest other)
            {
                if (other != null)
                    return this.Priority.CompareTo(other.Priority);
                else
                    return 1;
            }

            #endregion

            /// <summary>
            /// Sends the latest stored percent, which may repeat the previous value if no new entry
            /// has finished since the last Tick.
            /// </summary>
            public void SendProgress()
            {
                if (m_onProgress != null)
                    m_onProgress(Progress);
            }

            public void SendResult()
            {
                if (m_onResult != null)
                    m_onResult(Success, ErrorMsg);
            }

            #region IDisposable Support
            /// <summary>
            /// Dispose only sets this flag; the operation holds no resources to release.
            /// </summary>
            private bool disposed = false; // To detect redundant calls

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }   //  Dispose()

            /// <summary>
            /// The finalizer routes through Dispose(), which also calls SuppressFinalize.
            /// </summary>
            ~ExtractZipOperation()
            {
                Dispose();
            }   //  ~ExtractZipOperation()

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }   //  Dispose()
            #endregion

        }

        /// <summary>
        /// Created by the first ExtractAsync call, then disposed and set back to null by Tick once
        /// no operations remain.
        /// </summary>
        static IAsyncQueue m_asyncQueue = null;

        /// <summary>
        /// Operations still pending; Tick uses it to send progress and to decide when to drop the
        /// queue, and ExtractOpComplete removes entries.
        /// </summary>
        static List<ExtractZipOperation> m_extractOpList = new List<ExtractZipOperation>();


        /// <summary>
        /// The type defaults to Seven7 whatever the file extension is. Progress callbacks run
        /// inside Tick, not on the worker thread.
        /// </summary>
        public static void ExtractAsync(string _archiveFullname, string _extractdir, ResultCallback _resultCallback, ProgressCallback _progressCallback, ArchiveType _type = ArchiveType.Seven7)
        {
            ExtractZipOperation fzo = new ExtractZipOperation(_archiveFullname, _extractdir, ExtractOpComplete, _type);
            fzo.SetCallbacks(_resultCallback, _progressCallback);

            if (m_asyncQueue == null)
            {
                m_asyncQueue = new AsyncQueue(1);
            }

            // The operation is added to the list before it is queued, so the next Tick already
            // reports its progress.
            m_extractOpList.Add(fzo);
            m_asyncQueue.QueueRequest(fzo);
        }

        /// <summary>
        /// Removes the operation before sending its result, so a result callback that starts a new
        /// extraction adds to a list without the finished entry.
        /// </summary>
        private static void ExtractOpComplete(ExtractZipOperation _op)
        {
            m_extractOpList.Remove(_op);
            _op.SendResult();
        }

        /// <summary>
        /// Must be called repeatedly by the owner; without it no progress or result callbacks are
        /// delivered.
        /// </summary>
        public static void Tick()
        {
            if (m_asyncQueue != null)
            {
                // Progress is sent before dispatch, so an operation that finished since the last
                // Tick still reports its final percent before it is removed.
                foreach (ExtractZipOperation op in m_extractOpList)
                {
                    op.SendProgress();
                }

                m_asyncQueue.DispatchCompletedRequests(-1);

                // Runs after dispatch, so the queue is disposed in the same Tick that delivers the
                // last result.
                if (m_extractOpList.Count == 0)
                {
                    m_asyncQueue.Dispose();
                    m_asyncQueue = null;
                }
            }
        }

        /// <summary>
        /// Extracts an archive.
        /// Highly recommend calling ExtractAsync instead of this where possible.
        /// </summary>
        /// <param name="archiveFullname"></param> The full path for the archive.
        /// <param name="extractDir"></param> The full path where the archive will be extracted.
        /// <param name="_progressCallback"></param>
        /// <param name="_outErrorMsg"></param> Out parameter for an error message if an error occurs.
        /// <returns></returns>
        public static bool ExtractArchive(string _archiveFullname, string _extractdir, ref string _outErrorMsg, ProgressCallback _progressCallback)
        {
            // The extension is compared case-sensitively with its leading dot. Any other extension
            // returns false and leaves _outErrorMsg untouched.
            string extension = MacroPath.GetExtension(_archiveFullname);

            if (extension == ".7z" || extension == ".gmz")
                return Extract7zArchive(_archiveFullname, _extractdir, ref _outErrorMsg, _progressCallback);

            if (extension == ".zip" || extension == ".yyz")
                return ExtractZipArchive(_archiveFullname, _extractdir, ref _outErrorMsg, _progressCallback);

            return false;
        }   //  ExtractArchive()

        //7zip specific methods
        //======================================================

        public static List<string> Get7zArchiveFilelist(string _archiveFullName)
        {
            // Collects each entry key from the 7z archive; if opening or reading throws, the error
            // is logged and the list gathered so far is returned, which may be empty.
            List<string> fileList = new List<string>();
            try
            {
                using SevenZipArchive archive = SevenZipArchive.Open(_archiveFullName, new ReaderOptions { LookForHeader = true });  // https://github.com/adamhathcock/sharpcompress/blob/master/SevenZip.Extract/Program.cs

                // get file names
                int entryCount = archive.Entries.Count;

                foreach (SevenZipArchiveEntry entry in archive.Entries)
                    fileList.Add(entry.Key);
            }
            catch(Exception e)
            {
                Log.WriteLine(eLog.Default, "Get7zArchiveFilelist Exception:{0}", e.ToString());
            }

            return fileList;
        }   //  Get7zArchiveFilelist()
        //======================================================

        /// <summary>
        /// Extracts a 7z archive.
        /// </summary>
        /// <param name="_archiveFullname">The full path for the 7z archive.</param>
        /// <param name="_extractDirName">The full path where the archive will be extracted.</param>
        /// <param name="_outErrorMsg">Out parameter for an error message if an error occurs.</param>
        public static bool Extract7zArchive(string _archiveFullName, string _extractDir, ref string _outErrorMsg, ProgressCallback _progressCallback)
        {
            // Stays false unless every step below completes; any exception is logged and its
            // message is copied into _outErrorMsg.
            bool bSuccess = false;
            try
            {
                using SevenZipArchive archive = SevenZipArchive.Open(_archiveFullName, new ReaderOptions { LookForHeader = true });  // https://github.com/adamhathcock/sharpcompress/blob/master/SevenZip.Extract/Program.cs

                int entryCount = archive.Entries.Count;
                // Every entry is checked before anything is written, so one bad path aborts the
                // whole extraction with no files created.
                foreach (SevenZipArchiveEntry entry in archive.Entries)
                {
                    if (!IsEntryPathInside(entry.Key))
                        throw new InvalidDataException("Archive entry path is outside the extraction folder: " + entry.Key);
                }
                int currentEntry = 0;
                bool bUseMappedPath = true;
                string mappedPath = string.Empty;
                
                // Create a file system directory handle to handle long paths
                FileError err = FileSystem.BeginLongPath(_extractDir, (r, ud) => {mappedPath = (string)r; }, null).wait();
                // The BeginLongPath callback stores the mapped directory; on any error the plain
                // directory is used and EndLongPath is skipped later.
                if (err != FileError.FILEERROR_NONE)
                {
                    bUseMappedPath = false;
                    mappedPath = _extractDir;
                }

                Directory.CreateDirectory(mappedPath);
                using (Stream stream = File.OpenRead(_archiveFullName))
                using (ArchiveFactory.Open(stream, new ReaderOptions { LeaveStreamOpen = true }))
                using (IReader reader = archive.ExtractAllEntries())
                {
                    while (reader.MoveToNextEntry())
                    {
                        // Directory entries are skipped; ExtractFullPath recreates folders from
                        // the file keys themselves.
                        if (!reader.Entry.IsDirectory)
                        {
                            reader.WriteEntryToDirectory(mappedPath, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                            currentEntry++;
                            // Counts written files against all entries; for example, the 4th file
                            // out of 8 entries gives 4 * 100 / 8 = 50 percent.
                            float percentDone = (currentEntry * 100.0f) / entryCount;
                            if (_progressCallback != null)
                                _progressCallback((int)percentDone);
                        }
                    }
                }

                // Releases the long-path mapping only when BeginLongPath succeeded.
                if (bUseMappedPath)
                {
                    FileSystem.EndLongPath(mappedPath, null, null).wait();
                }

                bSuccess = true;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Default, "Unzip [7z] Exception:{0}", e.ToString());
                _outErrorMsg = e.Message;
            }

            return bSuccess;
        }   //  Extract7zArchive()

        /// <summary>
        /// Extracts a zip archive.
        /// </summary>
        /// <param name="_archiveFullname"></param> The full path for zip the archive.
        /// <param name="_extractDir"></param> The full path where the archive will be extracted.
        /// <param name="_outErrorMsg"></param> Out parameter for an error message if an error occurs.
        public static bool ExtractZipArchive(string _archiveFullName, string _extractDir, ref string _outErrorMsg, ProgressCallback _progressCallback)
        {
            // Delegates to the password overload with a null password.
            return ExtractZipArchive(_archiveFullName, _extractDir, null, ref _outErrorMsg, _progressCallback);
        }   //  ExtractZipArchive()

        /// <summary>
        /// Extracts a zip archive.
        /// </summary>
        /// <param name="_archiveFullname"></param> The full path for zip the archive.
        /// <param name="_extractDir"></param> The full path where the archive will be extracted.
        /// <param name="_password"></param> The password used to extract the file.
        /// <param name="_outErrorMsg"></param> Out parameter for an error message if an error occurs.
        public static bool ExtractZipArchive(string _archiveFullName, string _extractDir, string _password, ref string _outErrorMsg, ProgressCallback _progressCallback)
        {
            bool bSuccess = false;
            try
            {
                // LookForHeader and the optional password are applied when the archive is opened.
                using (ZipArchive archive = ZipArchive.Open(_archiveFullName, new ReaderOptions { LookForHeader = true, Password = _password }))
                {
                    // get total entries count
                    int entryCount = archive.Entries.Count;

                    // Validates all entry paths first, so extraction never starts on an archive
                    // with an escaping path.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (!IsEntryPathInside(entry.Key))
                            throw new InvalidDataException("Archive entry path is outside the extraction folder: " + entry.Key);
                    }

                    // extract to directory
                    if (_progressCallback != null)
                    {
                        int extracted = 0;
                        // The handler is attached only when a callback exists. It counts finished
                        // entries, so 3 of 12 entries reports 25.
                        archive.EntryExtractionEnd += (object sender, ArchiveExtractionEventArgs<IArchiveEntry> e) =>
                        {
                            ++extracted;
                            float percentDone = (extracted * 100.0f) / entryCount;
                            _progressCallback((int)percentDone);
                        };
                    }
                    // The served SharpCompress no longer creates the target folder itself.
                    Directory.CreateDirectory(_extractDir);
                    // Writes all entries with their folder structure, replacing any existing
                    // files.
                    archive.WriteToDirectory(_extractDir, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }
                bSuccess = true;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Default, "Unzip [zip] Exception:{0}", e.ToString());
                _outErrorMsg = e.Message;
            }

            return bSuccess;
        }   //  ExtractZipArchive()

        /// <summary>
        /// Accepts a key only if it is relative and never climbs above the extraction root. An
        /// empty or null key is accepted.
        /// </summary>
        private static bool IsEntryPathInside(string _entryKey)
        {
            if (string.IsNullOrEmpty(_entryKey))
                return true;
            // A leading slash or backslash, or any colon, marks a rooted or drive-qualified path
            // and is rejected outright.
            if (_entryKey[0] == '/' || _entryKey[0] == '\\' || _entryKey.IndexOf(':') >= 0)
                return false;
            int depth = 0;
            // Tracks folder depth: "a/../b" goes 1, 0, 1 and passes, while "a/../../b" reaches -1
            // and fails. Empty parts and "." leave the depth unchanged.
            foreach (string part in _entryKey.Split('/', '\\'))
            {
                if (part == "..")
                {
                    if (--depth < 0)
                        return false;
                }
                else if (part.Length > 0 && part != ".")
                {
                    depth++;
                }
            }
            return true;
        }

        /// <summary>
        /// Invokes a command prompt to zip up the files in the specified folder. This is always faster than a throttled zip.
        /// </summary>
        /// <param name="_archiveName">Full path to zip archive.</param>
        /// <param name="_rootDir">Root directory that will be zipped into the archive.</param>
        /// <param name="_onprogress">Option argument to give caller the percent complete (0.0-1.0)</param>
        /// <returns></returns>
        public static bool CompressDirectoryToZip(string _archiveName, string _rootDir, Action<float> _onprogress, ref string _outErrorMsg)
        {
            // Runs zip recursively from _rootDir so entries are stored relative to it, and turns
            // the tool's output into a fraction for _onprogress. It returns true only on exit code
            // 0; otherwise it sets _outErrorMsg.
            try
            {
                // Denominator for progress, fixed from the first output line that parses and never
                // updated afterwards.
                int total = 0;
                string zipPath;
                // On Windows a zip.exe next to the entry assembly is used; elsewhere "zip" is
                // resolved from the search path.
                if (Platform.OSType == eOS.Windows)
                {
                    zipPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? "", "zip.exe");
                }
                else
                {
                    zipPath = "zip";
                }
                // Inner double quotes are backslash-escaped because the archive name is placed
                // inside a quoted argument.
                string escapedArchiveName = _archiveName?.Replace("\"", "\\\"");
                // The arguments ask zip for fastest compression (-1), recursion (-r) and a running
                // entry count (-dc), with "." meaning the working directory.
                Process proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = zipPath,
                        Arguments = $@"-1 -r -dc ""{escapedArchiveName}"" .",
                        WorkingDirectory = _rootDir,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        WindowStyle = ProcessWindowStyle.Normal,
                        UseShellExecute = false,
                    },
                    EnableRaisingEvents = true
                };
                // Handles one block of redirected output at a time; empty data, such as the
                // end-of-stream signal, is ignored.
                proc.OutputDataReceived += (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.Data))
                        return;
                    
                    string lastLine = null;
                    using (StringReader reader = new StringReader(e.Data))
                    {
                        string line;
                        // Before total is known only the first line is kept; after that the last
                        // line of the block is used.
                        while ((line = reader.ReadLine()) != null)
                        {
                            lastLine = line;
                            if (total == 0)
                                break;
                        }
                    }
                    
                    if (lastLine == null)
                        return;
                    
                    // Only text before the first ':' is parsed, and it must contain a '/'. For
                    // example, "  3/ 10 adding: a.txt" yields the parts "  3" and " 10 adding".
                    string[] lineParts = lastLine.Split(':');
	                if (lineParts.Length < 2)
	                    return;
	                
	                string[] tailParts = lineParts[0].Split('/');
	                if (tailParts.Length < 2)
                        return;
	                
                    string part1 = tailParts[0];
                    int min = -1;
                    int max = -1;
                    // Finds the first run of digits: in "  3" min and max both become 2, so
                    // Substring(2, 1) gives "3".
                    for (int i = 0; i < part1.Length; i++)
                    {
                        bool digit = char.IsDigit(part1[i]);
                        if (min == -1 & digit)
                        {
                            min = i;
                            max = min;
                        }
                        else if (digit)
                        {
                            max = i;
                        }
                        else if (max != -1)
                        {
                            break;
                        }
                    }
                    // If a side has no digits, min stays -1 and Substring throws inside the
                    // handler.
                    int doneBytes = Convert.ToInt32(part1.Substring(min, (max - min) + 1));
                    
                    part1 = tailParts[1];
                    min = -1;
                    max = -1;
                    for (int i = 0; i < part1.Length; i++)
                    {
                        bool digit = char.IsDigit(part1[i]);
                        if (min == -1 & digit)
                        {
                            min = i;
                            max = min;
                        }
                        else if (digit)
                        {
                            max = i;
                        }
                        else if (max != -1)
                        {
                            break;
                        }
                    }
                    // Same digit scan on the right-hand part, so " 10 adding" yields 10.
                    int totalBytes = Convert.ToInt32(part1.Substring(min, (max - min) + 1));
                    
                    // Math.Max keeps the divisor at least 1. With total 10, a later line starting
                    // "  7/" reports 0.7.
                    if (total == 0)
                        total = Math.Max(1, totalBytes);
                    
                    if (_onprogress != null)
                        _onprogress((float)doneBytes / total);
                };

                // Output reading starts only after Start succeeds, and WaitForExit blocks until
                // the tool ends.
                if (proc.Start())
                {
                    proc.BeginOutputReadLine();
                    proc.WaitForExit();
                    if (proc.ExitCode == 0)
                        return true;
                    _outErrorMsg = "zip exited with code " + proc.ExitCode;
                }

                return false;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Default, "Zip Exception:{0}", e.ToString());
                _outErrorMsg = e.Message;
            }

            return false;
        }   //  CompressDirectoryToZip()

        //Returns true if given file exists within zip file. Requires path to be included in the filename.
        public static bool ZipFileExists(string _zipFile, string _filename)
        {
            // Uses a case-insensitive suffix match, so any entry whose key ends with _filename
            // counts. Any exception, including an unreadable archive, yields false.
            try
            {
                using (var archive = ArchiveFactory.Open(_zipFile))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.Key.EndsWith(_filename, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        //Returns byte array containing a specific zip file's contents, given its full path and filename
        public static byte[] ReadZipFileBytes(string _zipFile, string _filename)
        {
            // Needs an exact, case-sensitive key match and copies only the first matching entry.
            // It returns null when nothing matches or on any exception.
            byte[] result = null;
            try
            {
                using (var archive = ArchiveFactory.Open(_zipFile))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.Key == _filename)
                        {
                            var ms = new MemoryStream();
                            using (var s = entry.OpenEntryStream())
                            {
                                s.CopyTo(ms);
                            }
                            result = ms.ToArray();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        public static bool IsZipFile(string _filename)
        {
            // A 7z file is reported as not zip even though both checks read the same stream.
            bool bSuccess = false;
            try
            {
                using (Stream stream = File.OpenRead(_filename))
                {
                    if (SevenZipArchive.IsSevenZipFile(stream))
                    {
                        bSuccess = false;
                    }
                    else
                    {
                        // The 7z check has read from the stream, so it is rewound before the zip
                        // check.
                        stream.Seek(0, SeekOrigin.Begin);
                        bSuccess = ZipArchive.IsZipFile(stream, null);
                    }
                }
            }
            catch (Exception)
            {
            }

            return bSuccess;
        }

        static void CompressDirectoryToZip_Throttled(List<string> _fileEntries, string _archiveName, string _rootDir, Action<float> _onprogress)
        {
            // Batches stop once the bytes added reach 50 * 1024 * 1024 = 52,428,800. The check
            // runs before each file is added, so the last file can push a batch past that.
            const long MAX_ARCHIVE_SIZE = 50 * 1024 * 1024;

            // Draws four hex characters from a new GUID and keeps trying until the name is not
            // already a file in the archive's folder.
            Func<string> _GetTempFileFullname = () =>
            {
                int limitBreaker = 0;
                string tempFullname = string.Empty;
                string rootDir = Path.GetDirectoryName(_archiveName);
                while (true)
                {
                    Guid guid = Guid.NewGuid();
                    tempFullname = Path.Combine(rootDir, "tempFile_" + guid.ToString().Substring(0, 4) + ".zip");

                    if (!File.Exists(tempFullname))
                    {
                        if (limitBreaker++ <= 100)
                            break;
                    }
                }
                return tempFullname;
            };

            // create empty archive file
            using (var archive = ZipArchive.Create())
                archive.SaveTo(_archiveName, new WriterOptions(CompressionType.Deflate));

            // Index of the next file to add; it carries across passes, so each pass resumes where
            // the last one stopped.
            int progress = 0;
            string tempFullName = _GetTempFileFullname();
            while (progress < _fileEntries.Count)
            {
                long totalSize = 0;

                // Each pass reopens the archive as saved so far and adds the next batch to it.
                using (var archive = ZipArchive.Open(_archiveName))
                {
                    for (; progress < _fileEntries.Count; ++progress)
                    {
                        if (totalSize >= MAX_ARCHIVE_SIZE)
                            break;

                        string fileFullname = _fileEntries[progress];
                        FileInfo fileInfo = new FileInfo(fileFullname);
                        var ms = new MemoryStream();
                        using (FileStream diskFile = fileInfo.OpenRead())
                        {
                            diskFile.CopyTo(ms);
                        }

                        // The entry key is the full name with its first _rootDir.Length characters
                        // removed, so every file must lie under _rootDir.
                        archive.AddEntry(fileFullname.Substring(_rootDir.Length), ms, true, fileInfo.Length, fileInfo.LastWriteTime);

                        totalSize += ms.Length;
                    }
                    // The whole archive is saved to the temp file, then the old archive is deleted
                    // and the temp file renamed over it.
                    archive.SaveTo(tempFullName, new WriterOptions(CompressionType.Deflate));
                    // Reports the fraction of files processed; with 40 files and 10 done, it
                    // reports 0.25.
                    if (_onprogress != null)
                        _onprogress((float)progress / _fileEntries.Count);
                }

                File.Delete(_archiveName);
                File.Move(tempFullName, _archiveName);
            }
        }
    }
}
