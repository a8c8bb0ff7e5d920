// Runs 010_CoreCoreOS's platform jobs on this machine (under X or Xvfb; SDL_AUDIODRIVER=dummy for
// a machine without sound): a window and the platform loop, platform facts and the GTK clipboard,
// the SDL2 audio device, and the GTK file dialog and file explorer.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SDL2;
using Core.CoreOS.Audio;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using Core.CoreOS.System;

static class Program
{
    static int Main()
    {
        // The platform is initialised before any step runs. The finally block shuts down GTK and
        // then the platform even if a step throws.
        SystemPlatform.Initialise();
        try
        {
            WindowAndLoop();
            PlatformFacts();
            Audio();
            FileDialogs();
        }
        finally
        {
            Gtk.Shutdown();
            SystemPlatform.Shutdown();
        }
        return 0;
    }

    // 1. A window, a key event pushed through SDL's queue, and the platform loop that hands it on.
    static void WindowAndLoop()
    {
        WindowDetails window = Windowing.CreateWindow("CoreCoreOS example", 320, 200, WindowState.Normal);
        Windowing.PrimaryWindowDetails = window;
        Key received = Key.None;
        // The handler keeps the keysym it is given, so the line printed below shows whether the
        // pushed event reached it.
        SystemPlatform.OnKeyboardDown += (w, mod, scancode, sym, repeat, unicode) => received = sym;

        // A synthetic SDL_KEYDOWN aimed at this window's id, with sym A, so no real keyboard is
        // needed.
        SDL.SDL_Event e = new SDL.SDL_Event();
        e.type = SDL.SDL_EventType.SDL_KEYDOWN;
        e.key.windowID = window.WindowId;
        e.key.keysym.sym = (SDL.SDL_Keycode) Key.A;
        SDL.SDL_PushEvent(ref e);
        // Update is pumped several times so that the queued event is taken off SDL's queue and
        // handed to the handler before the result is printed.
        for (int i = 0; i < 3; i++)
        {
            SystemPlatform.Update();
        }
        Console.WriteLine("window {0} ({1}), key received: {2}", window.WindowId, Windowing.GetWindowState(window), received);

        Renderer.SetViewport(window.Renderer, 0, 0, 320, 200);
        Renderer.Clear(window.Renderer, RendererClearFlags.RendererClearColour);
        Renderer.SwapBuffers(window.Renderer, window.Window);
        SystemErrorSound.Play();
        Windowing.DismissIME();
        Windowing.DestroyWindow(window);
    }

    // 2. Platform facts and the GTK clipboard set and read back.
    static void PlatformFacts()
    {
        Console.WriteLine("OS {0} ({1}): {2}", Platform.OSType, Platform.OSTypeName, Platform.OSVersionNumber);
        Console.WriteLine("user language: {0}", SystemLanguage.GetUserLanguage());

        Gtk.Initialize();
        string text = null;
        // The clipboard work runs on the GTK thread, and the main thread blocks on this event for
        // at most 5000 ms. On a timeout, text stays null and the printed value is empty.
        var done = new ManualResetEventSlim();
        Gtk.InvokeOnGtkThread(() =>
        {
            IntPtr clipboard = Gtk.ClipboardGet(Gtk.GTK_SELECTION_CLIPBOARD);
            // A length of -1 tells GTK that the text is NUL-terminated.
            Gtk.ClipboardSetText(clipboard, "copied through GTK", -1);
            // GTK returns a pointer to UTF-8 text, so it is read with PtrToStringUTF8.
            text = Marshal.PtrToStringUTF8(Gtk.ClipboardWaitForText(clipboard));
            done.Set();
        });
        done.Wait(5000);
        Console.WriteLine("clipboard read back: {0}", text);
    }

    // 3. The SDL2 audio device mixing one stream of a 440 Hz tone.
    static void Audio()
    {
        var device = new SDL2AudioDevice(null);
        var tone = new ToneStream();
        device.AttachStream(tone);
        // Each 4096-byte buffer holds 1024 frames, which is about 23 ms at 44100 Hz, so the device
        // can pull many buffers during the 300 ms.
        Thread.Sleep(300);
        // The detach task is awaited before Close, so the device is not closed while it is still
        // detaching the stream.
        device.DetachStream(tone).Wait();
        device.Close();
        Console.WriteLine("audio device {0}: {1} buffers mixed, stopped: {2}", device.FriendlyName, tone.BuffersFilled, !tone.IsStreaming);
    }

    // 4. The GTK open dialog (closed again by a GLib timer, as no one is there to click) and the
    //    file explorer.
    static void FileDialogs()
    {
        // The timer is set before ShowDialog because the dialog blocks inside gtk_dialog_run until
        // someone answers it. After 500 ms, cancelDialog answers.
        g_timeout_add(500, cancelDialog, IntPtr.Zero);
        var dialog = new OpenFileDialog_Linux { InitialDirectory = Path.GetTempPath() };
        dialog.Filters.Add(Tuple.Create("Text", "*.txt;*.md"));
        dialog.ShowDialog((result, user) => Console.WriteLine("dialog chose {0}", result),
            (error, message, user) => Console.WriteLine("dialog ended: {0}", error));

        FileExplorer_Linux.OpenLocation(Path.Combine(Path.GetTempPath(), "no-such-file.txt"));
        Console.WriteLine("file explorer asked GTK to show {0}", Path.GetTempPath());
    }

    // Answers "cancel" to every GTK dialog open; runs on the GTK thread inside gtk_dialog_run.
    static readonly GSourceFunc cancelDialog = data =>
    {
        IntPtr list = gtk_window_list_toplevels();
        // GLib's GList node starts with the data pointer, followed by the next pointer at offset
        // IntPtr.Size.
        for (IntPtr l = list; l != IntPtr.Zero; l = Marshal.ReadIntPtr(l, IntPtr.Size))
        {
            IntPtr window = Marshal.ReadIntPtr(l);
            if (g_type_check_instance_is_a(window, gtk_dialog_get_type()))
            {
                // -6 is GTK_RESPONSE_CANCEL.
                gtk_dialog_response(window, -6);
            }
        }
        // Returning false removes the GLib source, so the timer fires only once.
        return false;
    };

    /// <summary>
    /// Cdecl matches the C calling convention that GLib uses to call the callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate bool GSourceFunc(IntPtr data);

    [DllImport("libgtk-x11-2.0.so.0")]
    static extern uint g_timeout_add(uint interval, GSourceFunc function, IntPtr data);

    [DllImport("libgtk-x11-2.0.so.0")]
    static extern IntPtr gtk_window_list_toplevels();

    [DllImport("libgtk-x11-2.0.so.0")]
    static extern IntPtr gtk_dialog_get_type();

    [DllImport("libgtk-x11-2.0.so.0")]
    static extern bool g_type_check_instance_is_a(IntPtr instance, IntPtr type);

    [DllImport("libgtk-x11-2.0.so.0")]
    static extern void gtk_dialog_response(IntPtr dialog, int response);

    /// <summary>
    /// An endless tone generator: Duration and TotalBytes are 0, and phase counts stereo frames, so
    /// StreamPosition is in frames and StreamPositionInSeconds is phase/44100.
    /// </summary>
    sealed class ToneStream : IAudioStream
    {
        int phase;
        public int BuffersFilled;
        public bool HasRetrievedProperties => true;
        public bool IsStreamable => true;
        public bool IsStreaming { get; set; } = true;
        public float Volume { get; set; } = 0.5f;
        public float Duration => 0;
        public int SampleRate => 44100;
        public int Channels => 2;
        public int BitsPerSample => 16;
        /// <summary>
        /// 44100 × 2 × 16 = 1,411,200 bits per second.
        /// </summary>
        public int BitRate => SampleRate * Channels * BitsPerSample;
        public int TotalBytes => 0;
        public float StreamPosition => phase;
        public float StreamPositionInSeconds => phase / (float) SampleRate;
        public bool IsLooping { get; set; }
        public Task<bool> RetrieveAudioStreamProperties(string path) => Task.FromResult(true);
        public Task<bool> PrepareAudioStream(string path, bool destroyCache = false) => Task.FromResult(true);
        /// <summary>
        /// Converts seconds to frames: for example, 1.5 s gives phase 66150.
        /// </summary>
        public void SeekAudioStream(float timeInSeconds) => phase = (int) (timeInSeconds * SampleRate);
        public void StopStream() => IsStreaming = false;

        // 1024 stereo frames of 16-bit samples: the 4096 bytes the device asks for.
        public Task<byte[]> FillAudioBuffer()
        {
            byte[] buffer = new byte[4096];
            for (int i = 0; i < 1024; i++, phase++)
            {
                // An amplitude of 8000 is about a quarter of a short's full range;
                // phase/SampleRate is the time of this frame in seconds.
                short s = (short) (Math.Sin(2 * Math.PI * 440 * phase / SampleRate) * 8000);
                // Each 4-byte frame holds the same 16-bit sample twice, left at i*4 and right at
                // i*4+2.
                BitConverter.TryWriteBytes(new Span<byte>(buffer, i * 4, 2), s);
                BitConverter.TryWriteBytes(new Span<byte>(buffer, i * 4 + 2, 2), s);
            }
            BuffersFilled++;
            return Task.FromResult(buffer);
        }
    }
}
