using System;

namespace Core.CoreOS.System.MacOS
{
    /// <summary>
    /// UInt64 width matches the native NSUInteger on 64-bit macOS.
    /// </summary>
    [Flags]
    public enum NSBitmapFormat : UInt64
    {
        AlphaFirst = 1 << 0,           // 0 means is alpha last (RGBA, CMYKA, etc.)
        AlphaNonpremultiplied = 1 << 1,           // 0 means is premultiplied
        FloatingPointSamples = 1 << 2,           // 0 is integer
    }
}
