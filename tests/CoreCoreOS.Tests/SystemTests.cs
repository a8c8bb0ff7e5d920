/*
 * Exercises the platform layer on Linux: OS detection, the user language taken from the
 * environment, the GTK clipboard and the native open-file dialog. All tests share the Platform
 * collection's one SDL and GTK start-up. The dialog test depends on the fixture's timer to answer
 * the dialog it blocks on.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;
using Xunit;

namespace CoreCoreOS.Tests
{
    [Collection("Platform")]
    public sealed class SystemTests
    {
        [Fact]
        public void DetectsLinux()
        {
            Assert.Equal(Platform.Linux, Platform.OSType);
            Assert.Equal("linux", Platform.OSTypeName);
            Assert.Contains(" kernel ", Platform.OSVersionNumber);
        }

        [Fact]
        public void UserLanguageFollowsGettextOrder()
        {
            string[] names = { "LANGUAGE", "LC_ALL", "LANG" };
            // The three variables are saved first and written back in the finally block, so the
            // process environment is restored for later tests even when an assert fails.
            string[] saved = Array.ConvertAll(names, Environment.GetEnvironmentVariable);
            try
            {
                // An empty LANGUAGE is passed over, so LC_ALL wins, then LANG once LC_ALL is
                // unset, and en-US with neither. The encoding suffix is dropped and the underscore
                // becomes a hyphen.
                Environment.SetEnvironmentVariable("LANGUAGE", "");
                Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
                Environment.SetEnvironmentVariable("LANG", "fr_FR");
                Assert.Equal("de-DE", SystemLanguage.GetUserLanguage());

                Environment.SetEnvironmentVariable("LC_ALL", null);
                Assert.Equal("fr-FR", SystemLanguage.GetUserLanguage());

                Environment.SetEnvironmentVariable("LANG", null);
                Assert.Equal("en-US", SystemLanguage.GetUserLanguage());
            }
            finally
            {
                for (int i = 0; i < names.Length; i++)
                    Environment.SetEnvironmentVariable(names[i], saved[i]);
            }
        }

        [Fact]
        public void ClipboardTextRoundTrip()
        {
            string text = null;
            var done = new ManualResetEventSlim();
            // The clipboard calls run on the GTK thread, and the test waits up to five seconds for
            // them before reading the captured text.
            Gtk.InvokeOnGtkThread(() =>
            {
                IntPtr clipboard = Gtk.ClipboardGet(Gtk.GTK_SELECTION_CLIPBOARD);
                Gtk.ClipboardSetText(clipboard, "round trip", -1);
                text = Marshal.PtrToStringUTF8(Gtk.ClipboardWaitForText(clipboard));
                done.Set();
            });
            Assert.True(done.Wait(5000));
            Assert.Equal("round trip", text);
        }

        [Fact]
        public void CancelledOpenDialogReportsCancelled()
        {
            FileError error = FileError.OK;
            object result = null;
            // The timer is armed before ShowDialog, which blocks until the response arrives. The
            // response must come back through the error callback as Cancelled, with no result.
            PlatformFixture.AnswerDialogsAfter(300, -6);
            new OpenFileDialog_Linux().ShowDialog((r, u) => result = r, (e, m, u) => error = e);
            Assert.Equal(FileError.Cancelled, error);
            Assert.Null(result);
        }
    }
}
