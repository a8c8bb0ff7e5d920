/*
 * Static logger that filters each message against two thresholds, Level for the console and
 * FileLevel for the file; a message passes when its level is at or below the threshold. Messages
 * that pass either filter are also copied into an in-memory stream whose text GetLog returns. The
 * first file write calls Initialise, which needs MacroExpansion ready, picks a session tag and the
 * ui.log path, merges any crash log and archives an oversized log. A failed file write makes
 * MakeLogFileName choose another path and is retried.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace SolbeTec.Core.Utils
{
    public static class Log
    {
        /// <summary>
        /// Four hex characters set in Initialise and stamped into every time prefix. The tag is
        /// empty for anything formatted earlier.
        /// </summary>
        private static string SessionID = string.Empty;

        /// <summary>
        /// The millisecond count is not zero-padded, and the time text follows the current culture.
        /// </summary>
        private static string CurrentTime { get { return "[" + DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond.ToString() + "(" + SessionID + ")] "; } }

        #region TEXT
        /// <summary>
        /// Both thresholds start fully open; Quit narrows them.
        /// </summary>
        public static eLog Level = eLog.Verbose;
        public static eLog FileLevel = eLog.Verbose;
        public static string LogFile { get; private set; }
        #endregion

        /// <summary>
        /// Separate locks for console, file and memory let one output proceed while another is
        /// busy.
        /// </summary>
        private static object lockConsoleObject = new object();
        private static object lockFileObject = new object();
        private static object lockInMemoryLogObject = new object();


        // store all the log messages into a memory stream so that we can retrieve it later for sending it somewhere    
        static MemoryStream LogMemoryStream = new MemoryStream(65536);
        /// <summary>
        /// The writer buffers, so GetLog must flush it before reading the stream.
        /// </summary>
        static StreamWriter InMemoryLog = new StreamWriter(LogMemoryStream);

        /// <summary>
        /// Created in Initialise, which runs before any file write can reach MakeLogFileName.
        /// </summary>
        static Random log_rnd;


        #region ### Construction / Destruction ########################################################
        #region ### MakeLogFileName ( ) ##########################################################
            // Append any previous log file name and increment a private value to try and make another file
        internal static bool MakeLogFileName()
        {
            // cnt numbers the candidates ui1.log, ui2.log and so on in the system directory.
            // maxAttempts bounds how many of them are tried before falling back.
            int cnt = 1;
            int maxAttempts = 100;

            bool problem = false;
            // The loop ends only through a return. Each pass opens the candidate, appending if it
            // exists, and writes a marker line.
            while (!problem)
            {
                FileMode fMode = FileMode.Create;
                LogFile = MacroPath.Combine(MacroExpansion.Expand("${system_directory}"), ("ui" + cnt + ".log"));
                cnt++;

                try
                {
                    if (File.Exists(LogFile))
                    {
                        fMode = FileMode.Append;
                    }

                    FileStream fs = File.Open(LogFile, fMode, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(CurrentTime + "Critical error:  Logfile locked");
                    sw.Close();
                    fs.Close();
                    return true;
                }
                catch
                {
                    // If a new file could not be created, maxAttempts is forced to -100, which
                    // becomes -101 after the decrement below, so this pass goes straight to the
                    // fallback. Failures on existing files use up one of the 100 attempts each.
                    if (fMode == FileMode.Create)
                    {
                        maxAttempts = -100;
                        cnt = log_rnd.Next();
                    }
                }
                maxAttempts--;
                // Creation of the primary log exhausted - now try creating one in Local App Data
                if (maxAttempts <= 0)
                {
                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                    {
                        try
                        {
                            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                        }
                        catch (Exception)
                        {
                            InMemoryLog.WriteLine("Critical Error: Can't write to log file, all locations are write protected.");
                            System.Console.WriteLine("Critical Error: Can't write to log file, all locations are write protected.");
                            return false;
                        }
                    }

                    // Fixed-name file in the local application data folder. A successful write
                    // there returns false, yet LogFile stays pointing at it for later writes.
                    LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameMakerStudio2FatalError.log");

                    try
                    {
                        if (File.Exists(LogFile))
                        {
                            fMode = FileMode.Append;
                        }

                        FileStream fs = File.Open(LogFile, fMode, FileAccess.Write, FileShare.ReadWrite);
                        StreamWriter sw = new StreamWriter(fs);
                        sw.WriteLine(CurrentTime + "Fatal error:  Can not write to log file location.");
                        sw.Close();
                        fs.Close();
                        return false;
                    }
                    catch
                    {
                        try
                        {
                            // We're now ready to create a logfile in the windows Temp directory
                            LogFile = Path.GetTempFileName();
                        }
                        catch
                        {
                            InMemoryLog.WriteLine("Critical Error: Can't create log file anywhere. Path to log: " + LogFile);
                        }
                    }
                    // Reached after the temp-file fallback, whether or not a temp name was
                    // obtained.
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region ### Initialise ( ) ############################################################
        /// <summary>
        /// WriteToFile calls this lazily while LogFile is still null.
        /// </summary>
        internal static void Initialise()
        {
            // Check for double initialisation
            if (LogFile != null)
                return;

            log_rnd = new System.Random();

            // We need to have initialised MacroExpansion before this, otherwise there'll be an all but irritating cross platform breakage.
            if (!MacroExpansion.IsReady())
                throw new Exception("Error: MacroExpansion system needs to be initialised before Log system");

            string sid = Guid.NewGuid().ToString().Replace("-", "");
            // The GUID without hyphens has 32 characters, and Next(0, 28) yields starts 0 to 27.
            // Even start 27 leaves room for 4 characters (27 to 30).
            SessionID = sid.Substring(log_rnd.Next(0, sid.Length - 4), 4);
            var logfilePath = MacroExpansion.Expand("${system_directory}");
            // LogFile is set before the crash-log merge, so the WriteToFile call below does not
            // re-enter Initialise.
            LogFile = MacroPath.Combine(logfilePath, "ui.log");

            // Make sure the path exists to where our log file is going to be created as well.
            if (!Directory.Exists(logfilePath))
                Directory.CreateDirectory(logfilePath);

            // Pick out anything in the ui_crash.log and add it to the ui.log
            try
            {
                var fn = MacroPath.Combine(MacroExpansion.Expand("${system_directory}"), "ui_crash.log");
                if (File.Exists(fn))
                {
                    // The crash log's whole text becomes one entry behind the current time prefix.
                    WriteToFile(File.ReadAllText(fn), true);
                    File.Delete(fn);
                }
            }
            catch (Exception)
            {
                // No crash log or possibly locked
            }

            try
            {
                // Archive the old log files
                CheckAndArchiveLogFile(LogFile, 512000, 5184000);
            }
            catch (UnauthorizedAccessException uae)
            {
                // LogFile is already set, so this goes through WriteToFile without re-entering
                // Initialise.
                Log.WriteLine(eLog.Developer, "WARNING: Unable to archive '" + LogFile + "', " + uae.Message);
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Log.WriteLine(eLog.Developer, "Log file directory does not exist " + dnfe.Message);
            }
            catch (Exception e2)
            {
                YYDebug.PrintException("Log Initialise failed archiving log files", e2);
            }

            string shortDateStr = DateTime.Now.ToShortDateString();
            Log.WriteLine(eLog.Default, "**************************************  " + shortDateStr + "  **************************************");
            Log.WriteLine(eLog.Default, "Log.Initialise");
        }

        /// <summary>
        /// When the log exceeds _maxSize bytes, it is gzip-compressed to
        /// "&lt;name&gt;-&lt;timestamp&gt;.gz" in the same folder and deleted, so the next write
        /// starts a new file. Then every "&lt;name&gt;*.gz" there last written more than _oldest
        /// seconds ago is deleted.
        /// </summary>
        static void CheckAndArchiveLogFile(string _logFile, long _maxSize, long _oldest)
        {
            var filename = MacroPath.GetFileNameWithoutExtension(_logFile);
            var directoryName = MacroPath.GetDirectoryName(_logFile);
            if (File.Exists(_logFile))
            {
                FileInfo fi = new FileInfo(_logFile);
                if (fi.Length > _maxSize)
                {
                    var datetime = DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss");
                    string archiveFile = string.Format("{1}-{0}.gz", datetime, filename);
                    using (var fileSource = fi.OpenRead())
                    {
                        using (var fileTarget = new FileStream(MacroPath.Combine(directoryName, archiveFile), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {

                            using (var outStream = new GZipStream(fileTarget, CompressionMode.Compress))
                            {
                                var buffer = new byte[2048];
                                var done = false;
                                while (!done)
                                {
                                    // The finally sets done after the first pass whether or not
                                    // copying throws, so this body runs once. An exception still
                                    // reaches Initialise's handlers.
                                    fileSource.Position = 0;
                                    fileTarget.Position = 0;
                                    try
                                    {
                                        long cur = 0;
                                        // Copies in 2048-byte chunks. Example: 600000 bytes take
                                        // 292 full reads plus one of 1984 bytes.
                                        while (cur < fi.Length)
                                        {
                                            var read = fileSource.Read(buffer, 0, buffer.Length);
                                            outStream.Write(buffer, 0, read);
                                            cur += read;
                                        }
                                    }
                                    finally
                                    {
                                        done = true;
                                    }
                                }
                            }
                        }
                    }
                    // Runs after the using blocks close, so the gzip data is flushed and the
                    // source handle released first.
                    File.Delete(_logFile);
                }
            }

            // Clear out the archives that are really old
            var archives = Directory.GetFiles(directoryName, string.Format("{0}*.gz",filename), SearchOption.TopDirectoryOnly);
            var utcNow = DateTime.UtcNow;
            foreach (var archive in archives)
            {
                var fi = new FileInfo(archive);
                if ( (utcNow - fi.LastWriteTimeUtc).TotalSeconds > _oldest)
                {
                    WriteLine(eLog.Verbose, "!!!!!****!!!!! - Deleting old log archive - {0}", archive);
                    File.Delete(archive);
                }
            }
        }
        #endregion
        #region ### Quit ( ) ################################################################################
        /// <summary>
        /// After this, only Critical or lower reaches the file and Default or lower the console.
        /// The memory copy still gets whatever passes either.
        /// </summary>
        internal static void Quit()
        {
            Log.Level = eLog.Default;

            Log.FileLevel = eLog.Critical;
        }
        #endregion
        #endregion

        #region ### Write / WriteLine / String ##################################################################
    static bool ShouldWriteToFile(eLog _level)
    {
        return (_level <= Log.FileLevel);
    }

    static bool ShouldWriteToConsole(eLog _level)
    {
        return (_level <= Log.Level);
    }

    /// <summary>
    /// A message that passes either threshold is formatted and kept in memory, even if only one
    /// output prints it.
    /// </summary>
    static bool ShouldWrite(eLog _level)
    {
        return (ShouldWriteToConsole(_level) || ShouldWriteToFile(_level));
    }

    /// <summary>
    /// Writes to the log file
    /// </summary>
    /// <param name="_text">The text to write to the log file</param>
    /// <param name="_append">True to append it to an existing one</param>
    static void WriteToFile(string _text, bool _append = true)
    {
        // Initialise's own merge write cannot recurse here, because it sets LogFile first.
        if (LogFile == null)
            Log.Initialise();  // The log file locations etc, don't actually get setup until we call Log.Initialise - The Projects won't have switched to IDE mode yet

        lock (lockFileObject)
        {
            // As multiple IDEs mostly have individual log files (theory) write issues should be non-existent,
            // however to be safe multiple write attempts are made, and if a failure is detected
            // the log is rolled over

            Int32 attempts = 10;
            // Up to 10 tries. Each failure prints the error, switches LogFile through
            // MakeLogFileName and tries again. If all fail, the text reaches only the console and
            // memory copies.
            while (attempts > 0)
            {
                try
                {
                    FileMode fMode = FileMode.Create;
                    // With _append false an existing file is truncated.
                    if (_append) fMode = FileMode.Append;

                    bool fileExisted = File.Exists(LogFile);

                    using (FileStream fs = File.Open(LogFile, fMode, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // Each entry is written as its own line with the time prefix, so Write
                        // calls also end lines in the file.
                        StreamWriter sw = new StreamWriter(fs);
                        sw.WriteLine(CurrentTime + _text);
                        sw.Close();
                    }
                    // The access grant is applied only to a file this write created.
                    if(!fileExisted)
                    {
                        SolbeTec.FileAPI.FileSystem.GrantEveryoneAccess(LogFile);
                    }
                    break; // Write succeeded, so no need to loop round
                }
                catch (Exception ex)
                {
                    // Write failed - so try another log file name
                    try
                    {
                        Console.WriteLine(ex.Message);
                    }
                    catch { }

                    Log.MakeLogFileName();
                    attempts--;
                }
            }
        }
    }

    /// <summary>
    /// String.Format runs even with no arguments, so literal braces in _text must be doubled. The
    /// console gets no line break.
    /// </summary>
    public static void Write(eLog _level, String _text, params Object[] _list)
    {
        if (ShouldWrite(_level))
        {
            String text = String.Format(_text, _list);
            if (ShouldWriteToConsole(_level))
            {
                lock (lockConsoleObject)
                {
                    Console.Write(text);
                }
            }
            if (ShouldWriteToFile(_level))
                WriteToFile(text);
            lock (lockInMemoryLogObject)
            {
                InMemoryLog.Write(text);
            }
        }
    }

    public static void WriteLine(eLog _level, String _text, params Object[] _list)
    {
        if (ShouldWrite(_level))
        {
            // Formatting is skipped when there are no arguments, so literal braces pass through
            // unchanged.
            String text = _list.Length > 0 ? String.Format(_text, _list) : _text;
            if (ShouldWriteToConsole(_level))
            {
                lock (lockConsoleObject)
                {
                    Console.WriteLine(text);
                }
            }
            if (ShouldWriteToFile(_level))
                WriteToFile(text);

            lock (lockInMemoryLogObject)
            {
                InMemoryLog.WriteLine(text);
            }
        }
    }

    public static String GetLog()
    {
        lock (lockInMemoryLogObject)
        {
            // The flush moves buffered text into the stream before it is copied.
            InMemoryLog.Flush();
        }
        // The writer's default encoding is UTF-8, and ASCII decoding turns each byte above 127
        // into '?'.
        return Encoding.ASCII.GetString(LogMemoryStream.ToArray());
    }

    #endregion
    }
}
