using System;

namespace Core.CoreOS.System.MacOS
{
    #region Public Enums

    /* Only one lookup flag, RTLD_LOCAL or RTLD_LAZY, may be specified in flags. */
    // https://opensource.apple.com/source/dyld/dyld-195.5/include/mach-o/dyld_priv.h.auto.html
    [Flags]
    public enum AddImageFlags : Int32
    {
        /// <summary>
        /// Values are bits OR-ed into one native options argument, e.g. 0x1 | 0x2 = 0x3 returns on
        /// error and searches.
        /// </summary>
        ReturnOnError = 0x1,         // Cause NSAddImage to return NULL if any error. This option is over ridden by the environment variable DYLD_BIND_AT_LAUNCH
        WithSearching = 0x2,         // If the file is not found, look for it in the standard locations
        ReturnOnlyIfLoaded = 0x4     // don't load the image if it is not already loaded
    }

    #endregion
}
