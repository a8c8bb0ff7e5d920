using System;

namespace Core.CoreOS.System.MacOS
{
    #region Public Enums

    /* Only one lookup flag, RTLD_LOCAL or RTLD_LAZY, may be specified in flags. */
    // https://opensource.apple.com/source/dyld/dyld-195.5/include/mach-o/dyld_priv.h.auto.html
    [Flags]
    public enum SymbolLookupFlags : Int32
    {
        /// <summary>
        /// Bind is 0, so it has no bit of its own and HasFlag(Bind) is always true.
        /// </summary>
        Bind                = 0x0,
        BindNow             = 0x1,
        BindFully           = 0x2,  // Resolve symbols used by dylibs on dlopen()
        ReturnOnError       = 0x4,
    }

    #endregion
}
