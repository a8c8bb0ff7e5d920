/*
 * Command-line entry point that runs one pass over the crash-dump upload queue. It parses options
 * into static settings and falls back to a queue file under the common application data folder. It
 * then loads the queue, appends any newly given dump, and stops early if the queue's upload log
 * shows the attempt limit for the time window was reached. Otherwise it calls
 * MinidumpUploader.Process up to the per-launch limit, deletes uploaded files when asked, and
 * saves the queue at the end. The exit code is 0, 1 when any attempt failed, or -1 when the limit
 * was hit.
 */
using NDesk.Options;
using System;
using System.IO;
using System.Reflection;


namespace MiniDumpUploader
{
    internal class Program
    {
        // Vars
        private enum ReturnStatus
        {
            ErrorUnknown = -1,
            NoError = 0,
            AnUploadFailed = 1
        };

        private static string NewMinidumpPath = string.Empty;
        private static string MinidumpQueuePath = string.Empty;
        /// <summary>
        /// int.MaxValue acts as no limit unless -ma is given.
        /// </summary>
        private static int MaxAttemptsPerTimespan = int.MaxValue;
        /// <summary>
        /// In seconds; it is both the look-back window for the attempt limit and the cutoff for
        /// pruning the upload log.
        /// </summary>
        private static int MaxAttemptsTimespan = 24 * 60 * 60; // one day.
        private static int MaxUploadsPerLaunch = int.MaxValue;
        private static string MinidumpAuthEndpoint = "https://minidump-auth.example/Dev/auth";
        private static bool DeletePostUpload = true;

        private static OptionSet m_options;

        private static MinidumpQueue m_queue;

        private static MinidumpUploader m_uploader;

        private const string DEFAULT_QUEUE_FILE_NAME = "mdqueue.ini";

        // Functions
        private static void InitCommandLineOptions(string[] _args)
        {
            // Each name ending in = takes a value. int.TryParse and bool.TryParse write 0 or false
            // on bad input, so -ma=abc sets the limit to 0, and every run then stops at the
            // attempt check.
            m_options = new OptionSet() {
                { "md=|minidumpFile", "New minidump to process",
                  (string arg) => { NewMinidumpPath = arg; } },
                { "q=|minidumpQueue", "Minidump queue file",
                  (string arg) => { MinidumpQueuePath = arg; } },
                { "au=|apiURL", "API URL",
                  (string arg) => { MinidumpAuthEndpoint = arg; } },
                { "ma=|maxAttempts", "Max upload attempts per timespan",
                  (string arg) => { int.TryParse(arg, out MaxAttemptsPerTimespan); } },
                { "mat=|maxAttemptsTimespan", "Max upload attempts timespan",
                  (string arg) => { int.TryParse(arg, out MaxAttemptsTimespan); } },
                { "mu=|maxUploads", "Max upload attempts per run",
                  (string arg) => { int.TryParse(arg, out MaxUploadsPerLaunch); } },
                { "du=|deletePostUpload", "Delete minidump files after upload",
                  (string arg) => { bool.TryParse(arg, out DeletePostUpload); } },
                { "d=|debugOutput", "Enable debug output",
                  (string arg) => { bool.TryParse(arg, out DebugHelper.Enabled); } }
                 
            };

            m_options.Parse(_args);
        }
        
        private static void SetUpDefaults()
        {
            if (string.IsNullOrEmpty(MinidumpQueuePath))
            {
                string PROGRAM_DIR_NAME = DefaultMacros.ProgramDirName;

                // On Windows this is typically C:\ProgramData, then the ProgramDirName folder,
                // then mdqueue.ini.
                MinidumpQueuePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PROGRAM_DIR_NAME, DEFAULT_QUEUE_FILE_NAME);
                DebugHelper.Log("Updated default queue path: " + MinidumpQueuePath);
            }
        }

        static void InitDlls()
        {
            // The runtime calls this handler only when it cannot find an assembly. The handler
            // looks for an embedded resource whose name ends in "<name>.dll", such as
            // "Newtonsoft.Json.dll", and returns null when none matches, so the normal load
            // failure follows.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string resourceName = new AssemblyName(args.Name).Name + ".dll";
                string resource = Array.Find(Assembly.GetExecutingAssembly().GetManifestResourceNames(), element => element.EndsWith(resourceName));
                if (resource == null)
                {
                    return null;
                }

                // 'using' statements guarantee the stream is closed properly which prevents deadlock.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    // Read the embedded assembly.
                    byte[] buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);

                    // Load it into memory.
                    return Assembly.Load(buffer);
                }
            };
        }
        
        private static int Main(string[] _args)
        {
            // Runs first so the resolver is in place before any code that needs an embedded
            // assembly is reached.
            InitDlls();
            InitCommandLineOptions(_args);
            SetUpDefaults();

            if (string.IsNullOrEmpty(MinidumpQueuePath))
            {
                DebugHelper.Log("Minidump queue file not provided.");
                return (int)ReturnStatus.ErrorUnknown;
            }

            m_queue = new MinidumpQueue();
            // A missing file is only logged, and the run carries on with whatever the queue holds.
            if (!m_queue.Load(MinidumpQueuePath))
            {
                DebugHelper.Log("Minidump queue file does not exist: " + MinidumpQueuePath);
            }

            // Add the minidump file since it failed to upload before, if specified
            if (!string.IsNullOrEmpty(NewMinidumpPath))
            {
                // Saving at once keeps the new dump recorded even if the attempt limit below ends
                // the run.
                m_queue.Add(NewMinidumpPath);
                m_queue.Save(MinidumpQueuePath);
            }
            

            // Prevent spamming, check queue log to see if we've reached max number of attempts in the time window
            DateTime prevTimeSpan = DateTime.UtcNow.AddSeconds(-MaxAttemptsTimespan);
            var attempts = m_queue.CountUploadsSinceDate(prevTimeSpan);
            // The default limit of int.MaxValue is never reached. When a lower limit is reached,
            // -1 is returned before any upload starts.
            if (attempts >= MaxAttemptsPerTimespan)
            {
                DebugHelper.Log("Reached max upload attempts of " + MaxAttemptsPerTimespan + " in allowed span of " + MaxAttemptsTimespan + " seconds.");
                return (int)ReturnStatus.ErrorUnknown;
            }

            // Housekeeping for upload queue log
            m_queue.CleanupUploads(prevTimeSpan);

            // Start and attempt to upload a minidump file. If we have more the continue until we hit our max per launch.
            ReturnStatus returnStatus = ReturnStatus.NoError;
            int numUploaded = 0;
            m_uploader = new MinidumpUploader(m_queue, MinidumpAuthEndpoint);
            // numUploaded counts attempts, failed ones included, so -mu=2 allows at most two
            // Process calls.
            while (numUploaded < MaxUploadsPerLaunch && m_queue.HasFiles())
            {
                var task = m_uploader.Process();
                // Main is synchronous, so each upload finishes before the next one starts.
                task.Wait();
                var uploadResult = task.Result;
                if (uploadResult.Success)
                {
                    if (DeletePostUpload)
                    {
                        try
                        {
                            File.Delete(uploadResult.FileUploaded);
                        }
                        catch (Exception e)
                        {
                            DebugHelper.Log("Failed to delete minidump file post-upload: " + uploadResult.FileUploaded + ". Exception: " + e);
                        }
                    }
                }
                else
                {
                    // A single failure makes the exit code 1 even if later attempts succeed.
                    returnStatus = ReturnStatus.AnUploadFailed;
                }

                ++numUploaded;
            }

            // Persists the removals and logged uploads that Process made during the loop.
            m_queue.Save(MinidumpQueuePath);

            return (int)returnStatus;
        }
    }
}
