namespace SWFReader {
    /// <summary>
    /// 32-bit colour: red, green and blue are read by the base parser, then alpha follows in the
    /// stream.
    /// </summary>
    public class SWFRGBA : SWFRGB {
        public SWFRGBA() {
        }

        public SWFRGBA(byte _red, byte _green, byte _blue, byte _alpha) {
            this.red = _red;
            this.green = _green;
            this.blue = _blue;
            this.alpha = _alpha;
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            this.alpha = _br.ReadByte();
            return true;
        }
    }
}
