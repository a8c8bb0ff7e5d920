using System;
using System.Linq.Expressions;
using System.Text;

namespace SWFReader
{
    public class SWFHeader
    {
        public static int MAX_VERSION = 20;

        public string Signature; //“FWS”, “CWS” or “ZWS”
        public byte Version;
        public uint FileLength;

        // RECT: frame size
        public SWFRect FrameSize;
        // FIXED8: frame delay in 8.8 fixed number of frames per second
        public float FrameRate;
        // UI16: total number of frames in file
        public UInt16 FrameCount;

        public bool Parse(BitwiseBinaryReader _br)
        {
            StringBuilder sig = new StringBuilder();
            sig.Append(_br.ReadChar());
            sig.Append(_br.ReadChar());
            sig.Append(_br.ReadChar());
            Signature = sig.ToString();

            Version = _br.ReadByte();
            FileLength = _br.ReadUInt32();

            FrameSize = new SWFRect();
            FrameSize.Parse(_br);
            _br.Align();
            
            FrameRate = _br.ReadFixed16();
            FrameCount = _br.ReadUInt16();

            return true;
        }
    }
}
