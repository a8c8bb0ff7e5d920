/*
 * Runs each job of the example end to end through the library's own classes, against the one host
 * that HostFixture starts under a temporary root and shares with every test class in the "host"
 * collection. File operations return requests, and Host.Complete drives each request to its end
 * and returns its FileError. The result is handed to the completion callback before Complete
 * returns, so a local the callback sets can be asserted on the next line. Work that lands on disk
 * later, such as saving preferences or a source-control action, is awaited with Host.TickUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Core.CoreOS.FileAPI;
using GMSProxy;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Example;
using SolbeTec.FileAPI;
using Xunit;

namespace SolbeTec.Tests
{
    /// <summary>
    /// One test per job of the example, through 004's and 006's own classes.
    /// </summary>
    [Collection("host")]
    public class JobTests
    {
        /// <summary>
        /// The shared fixture that xUnit injects. Only its Root is used here, as the parent folder
        /// for every scratch folder.
        /// </summary>
        readonly HostFixture m_host;

        public JobTests(HostFixture _host)
        {
            m_host = _host;
        }

        /// <summary>
        /// Makes a fresh folder under the shared root. The six-hex-character GUID suffix keeps
        /// folders apart when several tests ask for the same name, for example two calls with
        /// "files".
        /// </summary>
        string NewDir(string _name)
        {
            string dir = Path.Combine(m_host.Root, _name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Walks one file through write, read, copy, move and delete, checking each step's
        /// FileError on the way.
        /// </summary>
        [Fact]
        public void FileApi_WriteReadCopyMoveListDelete()
        {
            string dir = NewDir("files");
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt"), c = Path.Combine(dir, "c.txt");
            Assert.Equal(FileError.OK, Host.Complete(FileSystem.WriteText(a, "text", null, null)));
            string read = null;
            // The callback receives the request's result as an object plus user data; for ReadText
            // that result is the file's text.
            Host.Complete(FileSystem.ReadText(a, (r, u) => read = (string)r, null));
            Assert.Equal("text", read);
            Assert.Equal(FileError.OK, Host.Complete(FileSystem.CopyFile(a, b, null, null)));
            Assert.Equal(FileError.OK, Host.Complete(FileSystem.MoveFile(b, c)));
            object listing = null;
            // After the move, b.txt is gone, so only a.txt and c.txt remain.
            Host.Complete(FileSystem.GetFiles(dir, (r, u) => listing = r, null));
            // The listing is reduced to bare names and sorted, so the assertion depends on neither
            // full paths nor the order GetFiles returns.
            Assert.Equal(new[] { "a.txt", "c.txt" }, ((IEnumerable<string>)listing).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(FileError.OK, Host.Complete(FileSystem.DeleteFile(a)));
            Assert.False(File.Exists(a));
        }

        /// <summary>
        /// Open mode must replace the old contents and not overwrite in place. Writing "new" over
        /// the 15-character "old longer text" has to leave exactly "new", with no old bytes left
        /// after it.
        /// </summary>
        [Fact]
        public void FileApi_WriteInOpenModeReplacesExistingFile()
        {
            string a = Path.Combine(NewDir("open"), "a.txt");
            File.WriteAllText(a, "old longer text");
            Assert.Equal(FileError.OK, Host.Complete(FileSystem.WriteText(a, "new", eFileMode.Open)));
            Assert.Equal("new", File.ReadAllText(a));
        }

        /// <summary>
        /// The quoted argument mixes hex, unicode and octal escapes. ifeq returns "yes" only if all
        /// three decode so the argument equals the unquoted literal it is compared against.
        /// </summary>
        [Fact]
        public void Macros_QuotedArgumentEscapesDecode()
        {
            Assert.Equal("yes", MacroExpansion.Expand("${ifeq(\"\\x41\\u0042\\103\",ABC,yes,no)}"));
        }

        [Fact]
        public void Macros_ExpandDefaultsAndCollapse()
        {
            // A default macro expands with no setup beyond the host.
            Assert.Equal("GameMakerStudio2", MacroExpansion.Expand("${program_name}"));
            string log = Path.Combine(MacroExpansion.Expand(DefaultMacros.SystemDirectory), "ui.log");
            // Collapse swaps the expanded system-directory prefix back for its token and joins the
            // rest with "/", whatever separator Path.Combine used.
            Assert.Equal("${system_directory}/ui.log", MacroExpansion.Collapse("system_directory", log));
        }

        /// <summary>
        /// Saving preferences is asynchronous, so the test ticks the host until the file exists and
        /// holds the value. It then tears the manager down and rebuilds it the way a host starts it
        /// before reading the value back.
        /// </summary>
        [Fact]
        public void Preferences_SetSaveReloadReadBack()
        {
            string user = NewDir("user");
            PreferencesManager.Register(typeof(Program.ExamplePrefs));
            // The value is a long, matching the type that is compared after the reload.
            PreferencesManager.Set("example.volume", 9L);
            PreferencesManager.Save(user);
            string file = Path.Combine(user, "local_settings.json");
            Host.TickUntil(() => File.Exists(file) && File.ReadAllText(file).Contains("9"));

            PreferencesManager.Quit();
            PreferencesManager.Initialise(Host.SystemDir);
            PreferencesManager.InitialiseUser(user, "salt");
            PreferencesManager.Register(typeof(Program.ExamplePrefs));
            // The 9 can only come from local_settings.json, because the manager was quit and built
            // again after Set.
            Assert.Equal(9L, PreferencesManager.Get<Program.ExamplePrefs>().volume);
        }

        /// <summary>
        /// The file is read straight after WriteLine with no ticking, so an Error line has to be in
        /// the log file at once. A fresh GUID marker cannot match older lines.
        /// </summary>
        [Fact]
        public void Log_LineReachesLogFile()
        {
            string marker = Guid.NewGuid().ToString("N");
            Log.WriteLine(eLog.Error, marker);
            Assert.Contains(marker, File.ReadAllText(Log.LogFile));
        }

        /// <summary>
        /// Each format is written to disk and read back through FromFilename, checking the detected
        /// format, the size, and one pixel. The pixel test uses a range rather than an exact value
        /// because JPEG is lossy.
        /// </summary>
        [Fact]
        public void Images_TelvoTiaReadsPngJpegGifBmp()
        {
            string dir = NewDir("images");
            // A 4x2 image has 8 pixels, all set to one value.
            TelvoTia source = new TelvoTia(4, 2, Enumerable.Repeat(0xFF0000FFu, 8).ToArray());
            var files = new Dictionary<ImageFormat, byte[]>
            {
                { ImageFormat.PNG, source.GetBinaryFile(ImageFormat.PNG) },
                { ImageFormat.JPEG, source.GetBinaryFile(ImageFormat.JPEG) },
                { ImageFormat.BMP, source.GetBinaryFile(ImageFormat.BMP) },
                { ImageFormat.GIF_89a, TinyGif.Make(4, 2, new byte[8], new uint[] { 0xFF0000, 0, 0, 0 }) },
            };
            foreach (var f in files)
            {
                string path = Path.Combine(dir, "image." + f.Key);
                File.WriteAllBytes(path, f.Value);
                TelvoTia image = TelvoTia.FromFilename(path);
                Assert.Equal(f.Key, image.Format);
                Assert.Equal((4, 2), (image.Width, image.Height));
                // Index 5 is the second pixel of the second row in a 4-wide image.
                uint px = image.GetPixelsUint()[5];
                // The low byte must be near full, the next byte near zero and the top byte fully
                // set. The thresholds leave room for JPEG rounding.
                Assert.True((px & 0xFF) > 0xE0 && ((px >> 8) & 0xFF) < 0x20 && (px >> 24) == 0xFF, f.Key + " pixel " + px.ToString("X8"));
            }
        }

        /// <summary>
        /// A nested folder checks that subfolders survive the round trip. Each failing call puts
        /// its error text in the assertion message.
        /// </summary>
        [Fact]
        public void Zip_CompressFolderAndExtract()
        {
            string src = NewDir("zipsrc"), dest = Path.Combine(m_host.Root, "zipout-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(src, "inner"));
            File.WriteAllText(Path.Combine(src, "inner", "two.txt"), "second");
            string archive = Path.Combine(m_host.Root, Guid.NewGuid().ToString("N") + ".zip"), error = null;
            Assert.True(ZipUtil.CompressDirectoryToZip(archive, src, null, ref error), error);
            Assert.True(ZipUtil.ExtractZipArchive(archive, dest, ref error, null), error);
            Assert.Equal("second", File.ReadAllText(Path.Combine(dest, "inner", "two.txt")));
        }

        /// <summary>
        /// Queues create, add and commit on one action. Each WaitForPrevious sits between steps
        /// that depend on the one before. Once End is called, the host is ticked until the queued
        /// work has finished.
        /// </summary>
        [Fact]
        public void SourceControl_ActionRunsToItsEnd()
        {
            // The recording plugin lists every added path and commit message, which the assertions
            // at the end compare against.
            var scm = new Program.RecordingSourceControl();
            SolbeTec.Core.Utils.SourceControl.SourceControl.InitialiseSourceControlPlugin(scm);
            string repo = NewDir("repo");
            var action = new SourceControlAction("test");
            action.CreateRepository(repo);
            action.WaitForPrevious();
            action.AddNewTextFile(Path.Combine(repo, "f.txt"), "x");
            action.WaitForPrevious();
            action.Commit("msg");
            action.End(false);
            Host.TickUntil(() => action.Completed);
            Assert.True(action.Succeeded);
            Assert.Equal(new[] { Path.Combine(repo, "f.txt") }, scm.Added);
            Assert.Equal(new[] { "msg" }, scm.Commits);
        }

        /// <summary>
        /// Starts from a settings file with an empty password. Saving a password must not leave it
        /// readable, but a fresh instance must decrypt it again.
        /// </summary>
        [Fact]
        public void NetworkProxy_ReadsSettingsAndRewritesThemEncrypted()
        {
            string file = Path.Combine(Host.SystemDir, "proxy_settings.json");
            File.WriteAllText(file, "{ \"proxy\": \"http://127.0.0.1:8888/\", \"username\": \"u\", \"password\": \"\", \"domain\": \"d\", \"bypass\": \"a.test,b.test\" }");
            var writer = new NetworkProxy();
            writer.password = "pw";
            writer.SaveProxySettings();
            // The plaintext password followed by a closing quote must not appear, so the saved
            // value cannot be the bare string.
            Assert.DoesNotContain("pw\"", File.ReadAllText(file));

            IWebProxy proxy = new NetworkProxy();
            Assert.Equal(new Uri("http://127.0.0.1:8888/"), proxy.GetProxy(new Uri("http://c.test/")));
            // The bypass entry is a comma-separated list; b.test is on it and c.test is not.
            Assert.True(proxy.IsBypassed(new Uri("http://b.test/")));
            Assert.False(proxy.IsBypassed(new Uri("http://c.test/")));
            var cred = (NetworkCredential)proxy.Credentials;
            Assert.Equal(("u", "pw", "d"), (cred.UserName, cred.Password, cred.Domain));

            // An unparsable file leaves the fields null instead of throwing from the constructor.
            File.WriteAllText(file, "{ broken");
            var broken = new NetworkProxy();
            Assert.Null(broken.proxy_text);
            Assert.Null(broken.password);
        }
    }
}
