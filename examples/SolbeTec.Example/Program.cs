/*
 * Runs a command-line check of the library's services. Host.Start sets up macros, language, log,
 * file system, source control and preferences under a work folder. Eight jobs then each exercise
 * one service and either return a summary line or throw. Jobs that wait on asynchronous work call
 * Host.Complete or Host.TickUntil, which call the FileSystem and SourceControl Tick methods in a
 * loop the way a frame loop would. Run catches each job's exception, counts it in ms_failed and
 * moves on to the next job. Host.Stop runs in a finally block before the totals are printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Core.CoreOS.FileAPI;
using GMSProxy;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;

namespace SolbeTec.Example
{
    /// <summary>
    /// Starts 004's services the way the studio host did and runs one job per service:
    /// SolbeTec.Example [work folder]. Prints one line per job and exits 0 when all passed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Count of jobs whose delegate threw; Run increments it and Main turns it into the exit
        /// code.
        /// </summary>
        static int ms_failed;

        public static int Main(string[] _args)
        {
            // With no argument, a fresh folder under the temp path is used, named with the first 8
            // of the 32 hex digits of a new GUID, e.g. solbetec-example-1a2b3c4d; a given path is
            // made absolute so later Path.Combine results don't depend on the current directory.
            string root = (_args.Length > 0) ? Path.GetFullPath(_args[0]) : Path.Combine(Path.GetTempPath(), "solbetec-example-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // CreateDirectory does nothing if the folder exists, so rerunning with the same
            // argument reuses it.
            Directory.CreateDirectory(root);
            Console.WriteLine("work folder: " + root);

            // Must come before the jobs: it sets Host.SystemDir and starts the services they call.
            Host.Start(root);
            try
            {
                // Jobs run in this order; the preferences job writes to root/user and the proxy
                // job to Host.SystemDir, both folders made by Host.Start.
                Run("file API", () => FileJob(Path.Combine(root, "files")));
                Run("macros", MacroJob);
                Run("preferences", () => PreferencesJob(root));
                Run("log", LogJob);
                Run("images", () => ImageJob(Path.Combine(root, "images")));
                Run("zip", () => ZipJob(root));
                Run("source control", () => SourceControlJob(Path.Combine(root, "repo")));
                Run("network proxy", () => ProxyJob(root));
            }
            finally
            {
                // Runs even if something outside Run throws, so the file system, source control
                // and log are shut down before exit.
                Host.Stop();
            }
            Console.WriteLine(ms_failed == 0 ? "all jobs passed" : ms_failed + " job(s) failed");
            return ms_failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Invokes the job and prints its returned text on success; any exception, including those
        /// from Check, is caught, counted and reported by its message, so one failure does not stop
        /// the remaining jobs.
        /// </summary>
        static void Run(string _name, Func<string> _job)
        {
            try
            {
                Console.WriteLine("[ok]   {0}: {1}", _name, _job());
            }
            catch (Exception e)
            {
                ms_failed++;
                Console.WriteLine("[FAIL] {0}: {1}", _name, e.Message);
            }
        }

        /// <summary>
        /// Assertion used by the jobs: a false condition throws with _what as the message, which
        /// Run prints after [FAIL].
        /// </summary>
        static void Check(bool _condition, string _what)
        {
            if (!_condition)
                throw new Exception(_what);
        }

        // 1. Files through FileSystem; requests complete from the host's tick loop.
        static string FileJob(string _dir)
        {
            // a and b sit directly in _dir, c in the sub folder, which must exist before the move
            // to c.
            string a = Path.Combine(_dir, "a.txt"), b = Path.Combine(_dir, "b.txt"), c = Path.Combine(_dir, "sub", "c.txt");
            // Host.Complete ticks the file system until the request finishes and returns its
            // FileError; each step requires OK.
            Check(Host.Complete(FileSystem.CreateDirectory(Path.Combine(_dir, "sub"))) == FileError.OK, "create directory");
            Check(Host.Complete(FileSystem.WriteText(a, "hello from the file API", null, null)) == FileError.OK, "write");

            string read = null;
            // ReadText delivers the content through the success callback, whose first argument is
            // the text; read stays null if that callback never runs, and the next check then
            // reports it.
            Host.Complete(FileSystem.ReadText(a, (r, u) => read = (string)r, null));
            Check(read == "hello from the file API", "read back gave '" + read + "'");

            Check(Host.Complete(FileSystem.CopyFile(a, b, null, null)) == FileError.OK, "copy");
            // After the move b no longer exists and c does, so _dir holds only a.txt at its top
            // level.
            Check(Host.Complete(FileSystem.MoveFile(b, c)) == FileError.OK && File.Exists(c) && !File.Exists(b), "move");

            object listing = null;
            Host.Complete(FileSystem.GetFiles(_dir, (r, u) => listing = r, null));
            // The listing is cast to a sequence of paths and reduced to file names; the check
            // expects exactly a.txt, so sub/c.txt must not appear in it.
            string names = string.Join(",", ((IEnumerable<string>)listing).Select(Path.GetFileName));
            Check(names == "a.txt", "list gave '" + names + "'");

            Check(Host.Complete(FileSystem.DeleteFile(a)) == FileError.OK && !File.Exists(a), "delete");

            FileError missing = FileError.OK;
            string message = null;
            // A missing file must fail through the error callback: both the returned result and
            // the error passed to the callback have to be FileNotFound, and the callback's message
            // is kept for the report.
            FileError result = Host.Complete(FileSystem.ReadText(Path.Combine(_dir, "missing.txt"), null, (e, m, u) => { missing = e; message = m; }));
            Check(result == FileError.FileNotFound && missing == FileError.FileNotFound, "missing file gave " + result);
            return "wrote, read, copied, moved, listed [" + names + "], deleted; missing file -> " + missing + " (" + message + ")";
        }

        // 2. ${...} macros.
        static string MacroJob()
        {
            // Any ${ left in the result means a macro was not replaced and fails the job.
            string expanded = MacroExpansion.Expand("${program_name}/${asset_compiler_path}");
            Check(!expanded.Contains("${"), "not expanded: " + expanded);
            string sys = MacroExpansion.Expand(DefaultMacros.SystemDirectory);
            // Collapse turns the expanded system directory prefix back into its macro; with sys =
            // root/system, the path root/system/ui.log must become ${system_directory}/ui.log,
            // with / as the separator that Path.Combine uses on Linux.
            string collapsed = MacroExpansion.Collapse("system_directory", Path.Combine(sys, "ui.log"));
            Check(collapsed == "${system_directory}/ui.log", "collapse gave " + collapsed);
            return expanded + " ; " + collapsed;
        }

        /// <summary>
        /// Preference holder registered by PreferencesJob; the property initialiser 3 is the
        /// default the job expects before anything is set.
        /// </summary>
        public class ExamplePrefs
        {
            /// <summary>
            /// example.volume is the key the job uses to get and set this value by name;
            /// Get&lt;ExamplePrefs&gt;() later reads it through the property.
            /// </summary>
            [Prefs("example.volume", "Volume", "Volume", ePrefType.slider)]
            public long volume { get; set; } = 3;
        }

        // 3. Preferences: register, set, save, load again, read back.
        static string PreferencesJob(string _root)
        {
            // Same user folder Host.Start passed to InitialiseUser, so the reload below finds the
            // saved file there.
            string user = Path.Combine(_root, "user");
            Directory.CreateDirectory(user);
            PreferencesManager.Register(typeof(ExamplePrefs));
            long before = PreferencesManager.Get<long>("example.volume");
            // The literal 8L keeps the value a long, matching the property type and the Get<long>
            // read.
            PreferencesManager.Set("example.volume", 8L);
            PreferencesManager.Save(user);
            // Ticks until local_settings.json exists and mentions volume; if it never does within
            // 10 s, TickUntil throws TimeoutException and the job fails.
            Host.TickUntil(() => File.Exists(Path.Combine(user, "local_settings.json")) && File.ReadAllText(Path.Combine(user, "local_settings.json")).Contains("volume"));

            // Quit, then the same Initialise and InitialiseUser calls as start-up, so the next
            // read comes from the saved file; Register is repeated after the restart before the
            // typed Get.
            PreferencesManager.Quit();
            PreferencesManager.Initialise(Host.SystemDir);
            PreferencesManager.InitialiseUser(user, "example-salt");
            PreferencesManager.Register(typeof(ExamplePrefs));
            long after = PreferencesManager.Get<ExamplePrefs>().volume;
            // Passes only if the default was 3 before Set and 8 after the reload.
            Check(before == 3 && after == 8, "default " + before + ", read back " + after);
            return "default 3, set 8, saved to local_settings.json, loaded again: " + after;
        }

        // 4. Log lines reach the log file.
        static string LogJob()
        {
            // A new GUID in the marker keeps lines from earlier runs in the same log from
            // satisfying the check.
            string marker = "example log line " + Guid.NewGuid().ToString("N");
            Log.WriteLine(eLog.Default, marker);
            Log.WriteLine(eLog.Warning, "a warning through the alias name");
            // The file is read right after writing and no ticks run in between, so the check
            // requires WriteLine to have reached Log.LogFile by the time it returns.
            string text = File.ReadAllText(Log.LogFile);
            Check(text.Contains(marker), "line not in " + Log.LogFile);
            return "line found in " + Log.LogFile;
        }

        // 5. TelvoTia reads PNG, JPEG, GIF and BMP files made here.
        static string ImageJob(string _dir)
        {
            Directory.CreateDirectory(_dir);
            // Six values, one per pixel of the 3x2 image built below.
            uint[] pixels = { 0xFF0000FF, 0xFF00FF00, 0xFFFF0000, 0xFFFFFFFF, 0xFF000000, 0xFF808080 };
            TelvoTia source = new TelvoTia(3, 2, pixels);
            // Maps each file name to its encoded bytes: PNG, JPEG and BMP come from the source
            // image, the GIF from TinyGif with six palette indices and a four-colour palette.
            var files = new Dictionary<string, byte[]>
            {
                { "image.png", source.GetBinaryFile(ImageFormat.PNG) },
                { "image.jpg", source.GetBinaryFile(ImageFormat.JPEG) },
                { "image.bmp", source.GetBinaryFile(ImageFormat.BMP) },
                { "image.gif", TinyGif.Make(3, 2, new byte[] { 0, 1, 2, 3, 0, 1 }, new uint[] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFFFF }) },
            };
            var report = new List<string>();
            foreach (var f in files)
            {
                string path = Path.Combine(_dir, f.Key);
                File.WriteAllBytes(path, f.Value);
                // Each file is read back from disk by name; a null result or a size other than 3x2
                // fails with the file name.
                TelvoTia img = TelvoTia.FromFilename(path);
                Check(img != null && img.Width == 3 && img.Height == 2, f.Key + " not read");
                // The first pixel goes into the report as 8-digit hex but is not compared, so
                // lossy JPEG output still passes.
                uint first = img.GetPixelsUint()[0];
                report.Add(string.Format("{0} {1} {2}x{3} first pixel {4:X8}", f.Key, img.Format, img.Width, img.Height, first));
            }
            return string.Join("; ", report);
        }

        // 6. ZipUtil packs a folder with the zip program and unpacks it again.
        static string ZipJob(string _root)
        {
            // src holds one.txt and inner/two.txt, so the archive must keep a subfolder.
            string src = Path.Combine(_root, "zipsrc"), dest = Path.Combine(_root, "zipout"), archive = Path.Combine(_root, "packed.zip");
            Directory.CreateDirectory(Path.Combine(src, "inner"));
            File.WriteAllText(Path.Combine(src, "one.txt"), "first");
            File.WriteAllText(Path.Combine(src, "inner", "two.txt"), "second");
            string error = null;
            float progress = 0;
            // The progress callback overwrites progress each time, so it ends as the last value
            // reported; error is passed by ref and shown in the failure message.
            Check(ZipUtil.CompressDirectoryToZip(archive, src, p => progress = p, ref error) && File.Exists(archive), "zip failed: " + error);
            // two.txt is looked up by its name alone, although it was packed under inner.
            Check(ZipUtil.IsZipFile(archive) && ZipUtil.ZipFileExists(archive, "two.txt"), "archive lacks its entries");
            Check(ZipUtil.ExtractZipArchive(archive, dest, ref error, null), "extract failed: " + error);
            // Reading dest/inner/two.txt checks that extraction recreated the inner folder as well
            // as the content.
            Check(File.ReadAllText(Path.Combine(dest, "inner", "two.txt")) == "second", "extracted content differs");
            return string.Format("{0} ({1} bytes, last progress {2:0.00}) extracted to {3}", archive, new FileInfo(archive).Length, progress, dest);
        }

        /// <summary>
        /// The example's own ISourceControl: it keeps the added paths and commits in memory, as the
        /// git plug-in (012) keeps them in a repository.
        /// </summary>
        public class RecordingSourceControl : ISourceControl
        {
            /// <summary>
            /// Paths handed to add, in call order; remove deletes matching ones.
            /// </summary>
            public readonly List<string> Added = new List<string>();
            /// <summary>
            /// Messages of commits that succeeded.
            /// </summary>
            public readonly List<string> Commits = new List<string>();
            /// <summary>
            /// Folder given to create; null before create and after destroy, and add, status, log
            /// and isActive return false while it is null.
            /// </summary>
            public string Root;
            public bool create(string _path) { Root = _path; Directory.CreateDirectory(_path); return true; }
            public bool destroy(string _path) { Root = null; return true; }
            /// <summary>
            /// Paths are recorded even when it returns false because no repository was created.
            /// </summary>
            public bool add(List<string> _target) { Added.AddRange(_target); return Root != null; }
            public bool clone(string _url, string _path) { return false; }
            /// <summary>
            /// Using _paths.Contains as the predicate removes every recorded path that appears in
            /// _paths, duplicates included.
            /// </summary>
            public bool remove(List<string> _paths) { Added.RemoveAll(_paths.Contains); return true; }
            public bool status(List<string> _paths) { return Root != null; }
            public bool log(string _rev) { return Root != null; }
            /// <summary>
            /// Fails while nothing has been added, recording nothing; Added is never cleared by a
            /// commit, so later commits also succeed.
            /// </summary>
            public bool commit(string _message) { if (Added.Count == 0) return false; Commits.Add(_message); return true; }
            public bool revert_paths(List<string> _paths) { return true; }
            public bool revert_revision(string _revision, List<string> _paths) { return true; }
            public bool isActive() { return Root != null; }
            public bool hasConflicts() { return false; }
            public bool isConflicted(string _path) { return false; }
            public bool useTheirs(string filename) { return true; }
            public bool useOurs(string filename) { return true; }
            public bool merge(string filename) { return true; }
            public bool finalise_merge() { return true; }
            public bool diff(string filename, string currentCommit) { return true; }
        }

        // 7. SourceControl runs an action (create, add a file, commit) with the ISourceControl it
        // was handed.
        static string SourceControlJob(string _repo)
        {
            var scm = new RecordingSourceControl();
            // Hands the recording plug-in to SourceControl so the action below runs its steps
            // against it.
            SourceControl.InitialiseSourceControlPlugin(scm);

            var action = new SourceControlAction("example commit");
            bool completed = false;
            // The completion event sets a flag that is checked alongside action.Succeeded.
            SourceControlActionComplete onDone = (d, u) => completed = true;
            action.OnCompleted += onDone;
            // WaitForPrevious is called between steps so that create, add and commit run in that
            // order, each after the one before.
            action.CreateRepository(_repo);
            action.WaitForPrevious();
            action.AddNewTextFile(Path.Combine(_repo, "readme.txt"), "tracked text");
            action.WaitForPrevious();
            action.Commit("first commit");
            // After End the steps progress as Host.Tick calls SourceControl.Tick, until
            // action.Completed holds or TickUntil times out.
            action.End(false);
            Host.TickUntil(() => action.Completed);

            Check(action.Succeeded && completed, "action did not succeed");
            // The plug-in must have seen exactly one added path and one commit, whose message is
            // the one given to Commit rather than the action's name.
            Check(scm.Added.Count == 1 && scm.Commits.SequenceEqual(new[] { "first commit" }), "plug-in saw " + scm.Added.Count + " adds, " + scm.Commits.Count + " commits");
            return "created, added " + Path.GetFileName(scm.Added[0]) + ", committed '" + scm.Commits[0] + "'";
        }

        // 8. 006's NetworkProxy reads ${system_directory}/proxy_settings.json.
        static string ProxyJob(string _root)
        {
            // Host.Start pointed ${system_directory} at Host.SystemDir, so this is the file
            // NetworkProxy reads.
            string file = Path.Combine(Host.SystemDir, "proxy_settings.json");
            // Starts with an empty password and a comma-separated bypass list of two hosts.
            File.WriteAllText(file, "{ \"proxy\": \"http://127.0.0.1:3128/\", \"username\": \"ann\", \"password\": \"\", \"domain\": \"corp\", \"bypass\": \"localhost,build.internal\" }");
            var first = new NetworkProxy();
            // Setting the password on one instance and saving writes it to the file, from which
            // the second instance must load it.
            first.password = "s3cret";
            first.SaveProxySettings();

            IWebProxy proxy = new NetworkProxy();
            Uri target = new Uri("http://example.invalid/x");
            // A URI not on the bypass list must be sent to the configured proxy address.
            Check(proxy.GetProxy(target) == new Uri("http://127.0.0.1:3128/"), "GetProxy gave " + proxy.GetProxy(target));
            Check(proxy.IsBypassed(new Uri("http://build.internal/")) && !proxy.IsBypassed(target), "bypass list not honoured");
            // A Credentials object of another type throws InvalidCastException here, which Run
            // reports as the failure.
            NetworkCredential cred = (NetworkCredential)proxy.Credentials;
            Check(cred.UserName == "ann" && cred.Password == "s3cret" && cred.Domain == "corp", "credentials differ");
            string saved = File.ReadAllText(file);
            // The saved text must not contain the password, yet the second instance recovered it,
            // so NetworkProxy stores it in a form it can turn back.
            Check(!saved.Contains("s3cret"), "password stored in clear");

            // Unparseable content must leave a new instance with proxy_text, username and bypass
            // all null, not values from the earlier file.
            File.WriteAllText(file, "{ this is not json");
            var broken = new NetworkProxy();
            Check(broken.proxy_text == null && broken.username == null && broken.bypass == null, "broken file kept settings");
            return "proxy " + proxy.GetProxy(target) + ", bypass build.internal, credentials ann@corp, password stored encrypted; broken file -> settings discarded";
        }
    }

    /// <summary>
    /// What the studio host did at start-up and on each frame, for 004's services.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Set by Start to root/system; read by the preferences and proxy jobs.
        /// </summary>
        public static string SystemDir;

        public static void Start(string _root)
        {
            SystemDir = Path.Combine(_root, "system");
            Directory.CreateDirectory(SystemDir);

            // Macros are set up before the other services, and system_directory is added after the
            // defaults, so ${system_directory} paths resolve inside the work folder.
            MacroExpansion.Initialise();
            DefaultMacros.RegisterDefaultMacros();
            MacroExpansion.Add("system_directory", SystemDir);
            Language.Initialise();
            Log.Initialise();
            // File requests go through an AsyncQueue created with
            // FileSystem_Local.MAX_CONCURRENT_REQUESTS over the Linux native file API, and they
            // advance as Tick is called.
            FileSystem.Initialise(new FileSystem_Local(new AsyncQueue(FileSystem_Local.MAX_CONCURRENT_REQUESTS), new NativeFileAPI_Linux()));
            SourceControl.Initialise();
            PreferencesManager.Initialise(SystemDir);
            // PreferencesJob uses this same user folder and salt when it restarts preferences.
            PreferencesManager.InitialiseUser(Path.Combine(_root, "user"), "example-salt");
        }

        public static void Stop()
        {
            // Shuts down source control, the file system and the log; macros and preferences get
            // no Quit call here.
            SourceControl.Quit();
            FileSystem.Quit();
            Log.Quit();
        }

        public static void Tick()
        {
            // One frame's worth of work: file requests are advanced first, then source control
            // actions.
            FileSystem.Tick(false);
            SourceControl.Tick();
        }

        /// <summary>
        /// Ticks like a frame loop until the condition holds (10 s at most).
        /// </summary>
        public static void TickUntil(Func<bool> _done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is checked before each tick, so one that already holds returns without
            // ticking; otherwise ticks repeat every 5 ms, roughly 2000 rounds, until more than 10
            // 000 ms have passed and TimeoutException is thrown.
            while (!_done())
            {
                if (sw.ElapsedMilliseconds > 10000)
                    throw new TimeoutException("not done after 10 s of ticks");
                Tick();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Ticks until the request has called back (either way) and returns its result.
        /// </summary>
        public static FileError Complete(IFileRequest _request)
        {
            // Finished means Result is at or below FileError.OK and the request has been
            // dispatched; an IFileRequest that is not a FileRequest makes the cast throw
            // InvalidCastException.
            TickUntil(() => _request.Result <= FileError.OK && ((FileRequest)_request).Dispatched);
            return _request.Result;
        }
    }

    /// <summary>
    /// Writes a small GIF89a (no 004 class writes GIF); LZW codes are sent uncompressed, with a
    /// clear code before every second pixel so the code width stays at three bits.
    /// </summary>
    public static class TinyGif
    {
        public static byte[] Make(int _w, int _h, byte[] _indices, uint[] _palette)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Header and logical screen size; BinaryWriter writes the ushort fields little-endian,
            // as GIF requires.
            bw.Write(Encoding.ASCII.GetBytes("GIF89a"));
            bw.Write((ushort)_w); bw.Write((ushort)_h);
            // 0xF1 packs a present global colour table, 8-bit colour resolution, no sorting and a
            // table size of 2^(1+1) = 4 entries, so _palette must hold exactly four colours;
            // background index and aspect ratio are 0.
            bw.Write((byte)0xF1); bw.Write((byte)0); bw.Write((byte)0);
            foreach (uint c in _palette)
            {
                // Each entry becomes three bytes from bits 16-23, 8-15 and 0-7; the top byte is
                // dropped.
                bw.Write((byte)(c >> 16)); bw.Write((byte)(c >> 8)); bw.Write((byte)c);
            }
            // Image descriptor: the whole screen from (0,0), with no local colour table and no
            // interlacing.
            bw.Write((byte)0x2C); bw.Write((ushort)0); bw.Write((ushort)0); bw.Write((ushort)_w); bw.Write((ushort)_h); bw.Write((byte)0);
            // An LZW minimum code size of 2 makes the clear code 4 and the end code 5, with codes
            // starting three bits wide, so every index must be below 4.
            bw.Write((byte)2);

            var codes = new List<int>();
            for (int i = 0; i < _indices.Length; i++)
            {
                // After each clear only the second code adds a table entry (6), so the table never
                // reaches 8 entries, which would widen codes to four bits; six indices give
                // 4,i0,i1,4,i2,i3,4,i4,i5 and then 5, ten codes.
                if (i % 2 == 0)
                    codes.Add(4);
                codes.Add(_indices[i]);
            }
            codes.Add(5);
            var data = new List<byte>();
            int acc = 0, bits = 0;
            foreach (int code in codes)
            {
                // Codes are packed least significant bit first, each shifted above the bits
                // already held, and whole bytes leave as soon as eight bits are available; ten
                // 3-bit codes are 30 bits, so three full bytes plus six bits in a fourth.
                acc |= code << bits;
                bits += 3;
                while (bits >= 8) { data.Add((byte)acc); acc >>= 8; bits -= 8; }
            }
            if (bits > 0)
                data.Add((byte)acc);
            // The data goes out as one sub-block with a one-byte length, so it must fit in 255
            // bytes; the zero byte ends the image data and 0x3B ends the file.
            bw.Write((byte)data.Count); bw.Write(data.ToArray()); bw.Write((byte)0);
            bw.Write((byte)0x3B);
            return ms.ToArray();
        }
    }
}
