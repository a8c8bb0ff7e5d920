using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System
{
    /// <summary>
    /// Plays the platform's alert sound; does nothing on an unknown OS type.
    /// </summary>
    public static class SystemErrorSound
    {
        /// <summary>
        /// The two characters of a predefined alias id, high byte first; they are combined into the
        /// id (0x2153 here) that PlaySound takes with SND_ALIAS_ID.
        /// </summary>
        static byte[] SND_ALIAS_SYSTEMEXCLAMATION = new byte[] {0x21, 0x53}; // !S
        static byte[] SND_ALIAS_SYSTEMASTERISK = new byte[] {0x2A, 0x53}; // *S
        static byte[] SND_ALIAS_SYSTEMQUESTION = new byte[] {0x3F, 0x53}; // ?S
        static byte[] SND_ALIAS_SYSTEMDEFAULT = new byte[] {0x44, 0x53}; // DS
        static byte[] SND_ALIAS_SYSTEMEXIT = new byte[] {0x45, 0x53}; // ES
        static byte[] SND_ALIAS_SYSTEMHAND = new byte[] {0x48, 0x53}; // HS
        static byte[] SND_ALIAS_SYSTEMSTART = new byte[] {0x53, 0x53}; // SS
        static byte[] SND_ALIAS_SYSTEMWELCOME = new byte[] {0x57, 0x53}; // WS

        [DllImport("System/Library/Frameworks/AppKit.framework/AppKit")]
        private static extern void NSBeep();

        [Flags]
        public enum SoundFlags : int
        {
            SND_SYNC           = 0x0000, // play synchronously (default)
            SND_ASYNC          = 0x0001, // play asynchronously
            SND_NODEFAULT      = 0x0002, // silence (!default) if sound not found
            SND_MEMORY         = 0x0004, // pszSound points to a memory file
            SND_LOOP           = 0x0008, // loop the sound until next sndPlaySound
            SND_NOSTOP         = 0x0010, // don't stop any currently playing sound
            SND_PURGE          = 0x0040, // purge non-static events for task
            SND_APPLICATION    = 0x0080, // look for application specific association
            SND_NOWAIT         = 0x00002000, // don't wait if the driver is busy
            SND_ALIAS          = 0x00010000, // name is a registry alias
            SND_ALIAS_ID       = 0x00110000, // alias is a predefined id
            SND_FILENAME       = 0x00020000, // name is file name
            SND_RESOURCE       = 0x00040004  // name is resource name or atom
        }

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(IntPtr pszSound, IntPtr hmod, SoundFlags fdwSound);

        public static void Play()
        {
            switch (Platform.OSType)
            {
                case Platform.Windows:
                    WindowsPlaySystemErrorSound();
                    break;
                case Platform.macOS:
                    MacPlaySystemErrorSound();
                    break;
                case Platform.Linux:
                    LinuxPlaySystemErrorSound();
                    break;
            }
        }

        private static void LinuxPlaySystemErrorSound()
        {
            var wmInfo = SystemPlatformSDL2.PrimaryWMInfo;
            // Rings the X keyboard bell on the primary SDL window; needs an SDL window running
            // under X11.
            SystemXLib.XkbBell(wmInfo.info.x11.display,wmInfo.info.x11.window,0,IntPtr.Zero);
        }

        private static void MacPlaySystemErrorSound()
        {
            NSBeep();
        }

        private static void WindowsPlaySystemErrorSound()
        {
            // Async so the caller is not blocked; the result is ignored, so a missing sound device
            // fails silently.
            PlaySound(new IntPtr((SND_ALIAS_SYSTEMEXCLAMATION[0] << 8) | SND_ALIAS_SYSTEMEXCLAMATION[1]), IntPtr.Zero, SoundFlags.SND_ALIAS_ID | SoundFlags.SND_ASYNC);
        }
    }
}
