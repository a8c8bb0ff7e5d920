using System;
using System.Runtime.InteropServices;
using Core.CoreOS.System;
using Xunit;

namespace CoreCoreOS.Tests
{
    /// <summary>
    /// SDL and GTK are process-wide: one start for all tests, which run one after another.
    /// </summary>
    public sealed class PlatformFixture : IDisposable
    {
        public PlatformFixture()
        {
            SystemPlatform.Initialise();
            Gtk.Initialize();
        }

        public void Dispose()
        {
            Gtk.Shutdown();
            SystemPlatform.Shutdown();
        }

        /// <summary>
        /// After _ms, answers _response to every open GTK dialog, from inside gtk_dialog_run; checks again every
        /// _ms until a dialog has been answered (on a busy machine the timer can fire before the dialog opens).
        /// </summary>
        public static void AnswerDialogsAfter(uint _ms, int _response)
        {
            answer = _ => {
                bool answered = false;
                for (IntPtr l = gtk_window_list_toplevels(); l != IntPtr.Zero; l = Marshal.ReadIntPtr(l, IntPtr.Size))
                {
                    IntPtr window = Marshal.ReadIntPtr(l);
                    if (g_type_check_instance_is_a(window, gtk_dialog_get_type()))
                    {
                        gtk_dialog_response(window, _response);
                        answered = true;
                    }
                }
                return !answered;
            };
            g_timeout_add(_ms, answer, IntPtr.Zero);
        }

        static GSourceFunc answer;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool GSourceFunc(IntPtr data);
        const string Lib = "libgtk-x11-2.0.so.0";
        [DllImport(Lib)] static extern uint g_timeout_add(uint interval, GSourceFunc function, IntPtr data);
        [DllImport(Lib)] static extern IntPtr gtk_window_list_toplevels();
        [DllImport(Lib)] static extern IntPtr gtk_dialog_get_type();
        [DllImport(Lib)] static extern bool g_type_check_instance_is_a(IntPtr instance, IntPtr type);
        [DllImport(Lib)] static extern void gtk_dialog_response(IntPtr dialog, int response);
    }

    [CollectionDefinition("Platform")]
    public sealed class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }
}
