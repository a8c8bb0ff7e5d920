/*
 * Reads remove-object tags after the common header. The first form reads a 16-bit character id and
 * then a 16-bit depth, and the second form reads only the depth.
 */
namespace SWFReader {
    public class SWFRemoveObjectTag : SWFBaseTag {
        public ushort CharacterId;
        public ushort Depth;

        public SWFRemoveObjectTag() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            bool ok = base.Parse(_br);
            this.CharacterId = _br.ReadUInt16();
            this.Depth = _br.ReadUInt16();
            return ok;
        }
    }

    public class SWFRemoveObject2Tag : SWFBaseTag {
        public ushort Depth;

        public SWFRemoveObject2Tag() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            bool ok = base.Parse(_br);
            this.Depth = _br.ReadUInt16();
            return ok;
        }
    }
}
