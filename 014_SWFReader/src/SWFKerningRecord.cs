/*
 * Reads one font kerning pair: two character codes that are 16 bits wide when the caller passes
 * the wide-codes flag and one byte wide otherwise, followed by a signed 16-bit adjustment.
 */
namespace SWFReader {
    public class SWFKerningRecord {
        public ushort KerningCode1;
        public ushort KerningCode2;
        public short KerningAdjustment;

        public SWFKerningRecord() {
        }

        public bool Parse(BitwiseBinaryReader _br, bool _widecodes) {
            _br.Align();
            if (_widecodes) {
                this.KerningCode1 = _br.ReadUInt16();
                this.KerningCode2 = _br.ReadUInt16();
            } else {
                this.KerningCode1 = _br.ReadByte();
                this.KerningCode2 = _br.ReadByte();
            }
            this.KerningAdjustment = _br.ReadInt16();
            return true;
        }
    }
}
