using System;

namespace OSTypes
{
    /// <summary>Wintab's FIX32: a 16.16 fixed point number in a DWORD.</summary>
    public struct FIX32
    {
        public UInt32 value;
    }

    /// <summary>Wintab's WTPKT: a DWORD of packet bits or packet data.</summary>
    public struct WTPKT
    {
        public UInt32 value;
    }

    /// <summary>Wintab's HCTX: the handle of a tablet context.</summary>
    public struct HCTX
    {
        public IntPtr value;
    }
}
