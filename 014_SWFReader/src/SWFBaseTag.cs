using System;
using System.Linq.Expressions;

namespace SWFReader
{
    public class SWFBaseTag
    {
        public int Type; // Type of tag, set to -1 if unknown/unsupported
        public uint Size;
        public bool LongTag; // Whether tag is long (uses DWORD size instead of WORD size)

        public SWFBaseTag()
        {
            Type = -1;
        }

        public virtual bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align(); // Align the bit stream - data should be byte aligned anyway

            UInt16 tagdata = _br.ReadUInt16();
            Type = tagdata >> 6;
            if ((tagdata & 0x3F) == 0x3F)
            {
                // Long tag uses DWORD size field after type header
                Size = _br.ReadUInt32();
                LongTag = true;
            }
            else
            {
                // Short tag
                Size = ((uint)tagdata & 0x3F);
                LongTag = false;
            }

            return true;
        }
    }
}
