/*
 * Reads colour transform records: a shared header of two presence flags and a 4-bit field width,
 * then the multiply terms and then the add terms, each packed as signed fields of that width.
 * Terms that are absent keep their defaults, which are 256 for multipliers and 0 for adds. The
 * alpha variant reads the same header but places an alpha term after blue in each group.
 */
namespace SWFReader {
    /* CXFORM */
    public class SWFColourTransform {
        /* CXFORM HEADER: */
        public bool HasAddTerms;
        public bool HasMultTerms;
        /* CXFORM BODY: */
        public int RedMult = 256;
        public int GreenMult = 256;
        public int BlueMult = 256;
        public int RedAdd;
        public int GreenAdd;
        public int BlueAdd;

        public SWFColourTransform() {
        }

        public virtual bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            this.HasAddTerms = _br.ReadBooleanBit();
            this.HasMultTerms = _br.ReadBooleanBit();
            // The width is a 4-bit field, so every present term is 0..15 bits wide. All terms in
            // the record share this one width.
            int bits = (int) _br.ReadUInt(4);
            if (this.HasMultTerms) {
                this.RedMult = _br.ReadSInt(bits);
                this.GreenMult = _br.ReadSInt(bits);
                this.BlueMult = _br.ReadSInt(bits);
            }
            if (this.HasAddTerms) {
                this.RedAdd = _br.ReadSInt(bits);
                this.GreenAdd = _br.ReadSInt(bits);
                this.BlueAdd = _br.ReadSInt(bits);
            }
            return true;
        }
    }

    /* CXFORMWITHALPHA */
    public class SWFColourTransformWithAlpha : SWFColourTransform {
        public int AlphaMult = 256;
        public int AlphaAdd;

        /// <summary>
        /// The header is read again here instead of calling the base Parse. The base would read the
        /// three colour add terms straight after the multipliers, which would consume the alpha
        /// multiplier as the red add term.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            this.HasAddTerms = _br.ReadBooleanBit();
            this.HasMultTerms = _br.ReadBooleanBit();
            int bits = (int) _br.ReadUInt(4);
            if (this.HasMultTerms) {
                this.RedMult = _br.ReadSInt(bits);
                this.GreenMult = _br.ReadSInt(bits);
                this.BlueMult = _br.ReadSInt(bits);
                this.AlphaMult = _br.ReadSInt(bits);
            }
            if (this.HasAddTerms) {
                this.RedAdd = _br.ReadSInt(bits);
                this.GreenAdd = _br.ReadSInt(bits);
                this.BlueAdd = _br.ReadSInt(bits);
                this.AlphaAdd = _br.ReadSInt(bits);
            }
            return true;
        }
    }
}
