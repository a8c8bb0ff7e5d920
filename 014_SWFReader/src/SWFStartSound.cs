/*
 * Reads a start-sound tag: the common header, a 16-bit sound id, and then skips the remaining Size
 * - 2 bytes of the tag body.
 */
namespace SWFReader {
    public class SWFStartSound : SWFBaseTag {
        public ushort SoundId;

        public SWFStartSound() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            bool ok = base.Parse(_br);
            this.SoundId = _br.ReadUInt16();
            _br.ReadBytes((int) (this.Size - 2));
            return ok;
        }
    }
}
