using System;

namespace Core.CoreOS.System
{
    /// <summary>
    /// A bitmap taken from or put on the system clipboard: Width x Height pixels of 32-bit RGBA,
    /// Stride bytes per row.
    /// </summary>
    public class SystemClipboardBitmapInfo
    {
        public int Width;
        public int Height;
        public int Stride;
        public byte[] Data;
    }
}
