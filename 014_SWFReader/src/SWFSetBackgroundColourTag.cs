/*
 * Reads the stage background colour as a 3-byte RGB after the common tag header, so alpha stays
 * 255.
 */
namespace SWFReader {
    public class SWFSetBackgroundColourTag : SWFBaseTag {
        public SWFRGB BackgroundColour;

        public SWFSetBackgroundColourTag() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            bool ok = base.Parse(_br);
            this.BackgroundColour = new SWFRGB();
            this.BackgroundColour.Parse(_br);
            return ok;
        }
    }
}
