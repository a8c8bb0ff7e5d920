/*
 * Covers the rules the jobs depend on: error callbacks, queue ordering and concurrency, single
 * callback delivery, preference defaults, salted encryption, JSON escapes and dates, proxy
 * persistence, refusal of zip entries outside the target, and failing source-control actions.
 * Every class here shares the started host from the "host" collection, so state such as the
 * registered source-control plugin or preference registrations carries across tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Example;
using SolbeTec.FileAPI;
using Xunit;

namespace SolbeTec.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    [Collection("host")]
    public class RuleTests
    {
        /// <summary>
        /// Injected shared fixture; only its Root is used, for scratch paths.
        /// </summary>
        readonly HostFixture m_host;

        public RuleTests(HostFixture _host)
        {
            m_host = _host;
        }

        /// <summary>
        /// A read of a missing file must reach only the error callback. The FileError that
        /// Host.Complete returns and the one passed to the callback must agree.
        /// </summary>
        [Fact]
        public void FileApi_MissingFileGoesToErrorCallback()
        {
            // The value starts as OK, so the assertion proves the error callback really ran.
            FileError reported = FileError.OK;
            bool completed = false;
            IFileRequest request = FileSystem.ReadText(Path.Combine(m_host.Root, "no-such-file.txt"), (r, u) => completed = true, (e, m, u) => reported = e);
            Assert.Equal(FileError.FileNotFound, Host.Complete(request));
            Assert.Equal(FileError.FileNotFound, reported);
            Assert.False(completed);
        }

        /// <summary>
        /// With one slot, the first request holds the queue until the gate opens, so "low" and
        /// "high" wait together. "high" was queued later but must run before "low".
        /// </summary>
        [Fact]
        public void AsyncQueue_RunsOneAtATimeMostUrgentFirst()
        {
            var queue = new AsyncQueue(1);
            var order = new List<string>();
            var gate = new ManualResetEventSlim(false);
            Func<string, int, FileRequest> make = (name, priority) =>
            {
                var r = new FileRequest(priority);
                // Operations run off the test thread, so the shared list is locked for each add
                // and each read.
                r.FileOperation = () => { if (name == "first") gate.Wait(); lock (order) order.Add(name); return Task.CompletedTask; };
                r.OnResult = () => r.Complete(name, null);
                return r;
            };
            queue.QueueRequest(make("first", FileOpPriority.Normal));
            queue.QueueRequest(make("low", FileOpPriority.Low));
            queue.QueueRequest(make("high", FileOpPriority.High));
            gate.Set();
            // The five-second limit stops a broken queue from hanging the run; the assertion after
            // it then fails instead.
            SpinWait.SpinUntil(() => { lock (order) return order.Count == 3; }, 5000);
            Assert.Equal(new[] { "first", "high", "low" }, order);
        }

        /// <summary>
        /// wait() runs the operation to its end and fires the done callback once. A later dispatch
        /// of the same completed request must not fire it again.
        /// </summary>
        [Fact]
        public void FileRequest_WaitRunsCallbackOnceAndDispatchSkipsIt()
        {
            var queue = new AsyncQueue(2);
            int calls = 0;
            var request = new FileRequest(0);
            request.done((r, u) => calls++, null);
            // The operation sets the result and the OnResult hook itself, so both exist only after
            // the queue has run it.
            request.FileOperation = () => { request.Result = FileError.OK; request.OnResult = () => request.Complete(null, null); return Task.CompletedTask; };
            queue.QueueRequest(request);
            Assert.Equal(FileError.OK, request.wait());
            Assert.Equal(1, calls);
            // The request stays counted as pending until dispatch. The spin waits for that state
            // and for the dispatch call to return true, so the second count check follows a real
            // dispatch.
            SpinWait.SpinUntil(() => queue.PendingRequestCount == 1 && queue.DispatchCompletedRequests(-1), 5000);
            Assert.Equal(1, calls);
        }

        /// <summary>
        /// A preference holder whose property initialiser, "plain", acts as the default that Reset
        /// returns to.
        /// </summary>
        public class ModePrefs
        {
            [Prefs("tests.mode", "Mode", "Mode", ePrefType.text_string)]
            public string mode { get; set; } = "plain";
        }

        [Fact]
        public void Preferences_ResetDropsUserValueBackToDefault()
        {
            PreferencesManager.Register(typeof(ModePrefs));
            PreferencesManager.Set("tests.mode", "fancy");
            Assert.Equal("fancy", PreferencesManager.Get<string>("tests.mode"));
            PreferencesManager.Reset("tests.mode");
            Assert.Equal("plain", PreferencesManager.Get<string>("tests.mode"));
        }

        [Fact]
        public void Encryption_RoundTripsAndHidesFromAnotherSalt()
        {
            // The WindowsSafeString approach encodes the ciphertext as uppercase hex only, as the
            // pattern checks.
            string hidden = EncryptionUtil.Encrypt("secret", eEncryptionApproach.WindowsSafeString, "salt1");
            Assert.Matches("^[0-9A-F]+$", hidden);
            Assert.Equal("secret", EncryptionUtil.Decrypt(hidden, eEncryptionApproach.WindowsSafeString, "salt1"));
            // Another salt gives another key: the padding check throws, or, now and then, it passes and the text is garbage.
            string other = null;
            try { other = EncryptionUtil.Decrypt(hidden, eEncryptionApproach.WindowsSafeString, "salt2"); }
            catch (System.Security.Cryptography.CryptographicException) { }
            Assert.NotEqual("secret", other);
        }

        [Fact]
        public void Json_FormattedTextKeepsEscapes()
        {
            // Newline, tab, quote and backslash are all included to check that formatted output
            // keeps valid JSON escapes that a standard parser decodes back to the same string.
            string json = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(new Dictionary<string, object> { { "s", "a\nb\t\"c\"\\" } });
            Assert.Equal("a\nb\t\"c\"\\", Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json)["s"]);
        }

        [Fact]
        public void Json_DatesUseMonthAnd24HourClock()
        {
            string error;
            // Hour 14 must stay 14 and not become 2, and the middle field must be the month (03),
            // not the minute.
            Assert.Equal("\"2024-03-05 14:07:09\"", SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(new DateTime(2024, 3, 5, 14, 7, 9)));
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), SolbeTec.Core.Utils.FileAPI.JsonHelper.Deserialize<DateTime>("\"2024-03-05 14:07:09\"", out error));
        }

        /// <summary>
        /// A login holding a backslash must survive a save and reload unchanged. Building an
        /// instance from a broken file must leave that file as it was.
        /// </summary>
        [Fact]
        public void NetworkProxy_BackslashLoginReadsBack_AndABrokenFileIsKept()
        {
            string file = Path.Combine(Host.SystemDir, "proxy_settings.json");
            File.WriteAllText(file, "{ \"proxy\": \"http://127.0.0.1:8888/\" }");
            var writer = new GMSProxy.NetworkProxy();
            writer.username = "CORP\\ann";
            writer.SaveProxySettings();
            Assert.Equal("CORP\\ann", new GMSProxy.NetworkProxy().username);

            File.WriteAllText(file, "{ broken");
            new GMSProxy.NetworkProxy();
            Assert.Equal("{ broken", File.ReadAllText(file));
        }

        [Fact]
        public void Zip_EntryOutsideTargetFolderIsRefused()
        {
            // The archive is built with SharpCompress so it can hold a "../" entry, which the
            // project's own zip writer would not create.
            string archive = Path.Combine(m_host.Root, "evil-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipArchive.Create())
            {
                zip.AddEntry("../evil.txt", new MemoryStream(new byte[] { 1 }), true);
                zip.SaveTo(archive, new WriterOptions(CompressionType.Deflate));
            }
            string dest = Path.Combine(m_host.Root, "evil-out"), error = null;
            // Extraction must fail with an explaining message and must write nothing into the
            // parent of the target folder.
            Assert.False(ZipUtil.ExtractZipArchive(archive, dest, ref error, null));
            Assert.Contains("outside the extraction folder", error);
            Assert.False(File.Exists(Path.Combine(m_host.Root, "evil.txt")));
        }

        /// <summary>
        /// A commit with nothing added must fail the action, reach OnError with a description, and
        /// leave the plugin's commit list empty.
        /// </summary>
        [Fact]
        public void SourceControl_FailingPluginCallMakesActionFail()
        {
            var scm = new Program.RecordingSourceControl();
            SolbeTec.Core.Utils.SourceControl.SourceControl.InitialiseSourceControlPlugin(scm);
            scm.create(Path.Combine(m_host.Root, "repo2"));
            var action = new SourceControlAction("nothing to commit");
            string failure = null;
            SourceControlActionError onError = (d, u) => failure = d;
            action.OnError += onError;
            action.Commit("empty");
            action.End(false);
            Host.TickUntil(() => action.Completed);
            Assert.False(action.Succeeded);
            Assert.NotNull(failure);
            Assert.Empty(scm.Commits);
        }
    }
}
