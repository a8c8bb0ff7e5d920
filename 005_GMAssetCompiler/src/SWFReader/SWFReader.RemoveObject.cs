/*
 * Parses the two object-removal tags. After SWFBaseTag.Parse, the first reads a character id and
 * then a depth as UInt16 values, and the second reads only a depth.
 */
namespace SWFReader
{
    public sealed class SWFRemoveObjectTag : SWFBaseTag
    {
        public ushort CharacterId;
        public ushort Depth;

        public SWFRemoveObjectTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool bRet = base.Parse(_br);
            CharacterId = _br.ReadUInt16();
            Depth = _br.ReadUInt16();
            return bRet;
        }
    }

    public sealed class SWFRemoveObject2Tag : SWFBaseTag
    {
        public ushort Depth;

        public SWFRemoveObject2Tag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool bRet = base.Parse(_br);
            Depth = _br.ReadUInt16();
            return bRet;
        }
    }
}
