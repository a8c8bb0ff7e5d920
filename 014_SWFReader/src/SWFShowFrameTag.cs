/*
 * Frame marker tag whose Parse reads only the common tag header.
 */
namespace SWFReader {
    public class SWFShowFrameTag : SWFBaseTag {
        public SWFShowFrameTag() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            return base.Parse(_br);
        }
    }
}
