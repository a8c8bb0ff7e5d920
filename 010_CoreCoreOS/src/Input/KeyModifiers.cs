using System;

namespace Core.CoreOS.Input
{
    // The value needs to fit in an SDL_Keysym unsigned short
    // May not be changed.
    [Flags]
    public enum KeyModifiers : ushort
    {
        None = 0,

        /// <summary>
        /// Bits 0x004 to 0x020 are unused.
        /// </summary>
        LShift = 0x001,
        RShift = 0x002,
        LControl = 0x040,
        RControl = 0x080,
        LAlt = 0x100,
        RAlt = 0x200,
        LMeta = 0x400,
        RMeta = 0x800,
        Numlock = 0x1000,
        CapsLock = 0x2000,
        Function = 0x4000,
        RESERVED = 0x8000,

        /// <summary>
        /// Combined masks cover either side: test with (mods &amp; Control) != 0, since
        /// HasFlag(Control) needs both keys.
        /// </summary>
        Control = LControl | RControl,
        Shift = LShift | RShift,
        Alt = LAlt | RAlt,
        Meta = LMeta | RMeta,

        // Aliases
        Option = LAlt | RAlt,
        Windows = LMeta | RMeta,
        Command = LMeta | RMeta
    }
}
