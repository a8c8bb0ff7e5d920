/*
 * Reads SWF colour records from a bit-level reader into four channel bytes. The abstract base
 * starts every channel at 255, so alpha stays opaque unless a subclass reads it. The RGB form
 * reads three bytes. The ARGB form reads alpha first and then hands off to the RGB reader. The
 * 15-bit form unpacks two bytes into three 5-bit channels.
 */
namespace SWFReader {
    public abstract class SWFColour {
        public byte red;
        public byte green;
        public byte blue;
        public byte alpha;

        public abstract bool Parse(BitwiseBinaryReader _br);

        public SWFColour() {
            this.red = 255;
            this.green = 255;
            this.blue = 255;
            this.alpha = 255;
        }
    }

    public class SWFRGB : SWFColour {
        public SWFRGB() {
        }

        public SWFRGB(byte _red, byte _green, byte _blue) {
            this.red = _red;
            this.green = _green;
            this.blue = _blue;
            this.alpha = 255;
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            // Colour records begin on a byte boundary, so any bits left over from an earlier bit
            // field are dropped before the bytes are read.
            _br.Align();
            this.red = _br.ReadByte();
            this.green = _br.ReadByte();
            this.blue = _br.ReadByte();
            return true;
        }
    }

    public class SWFARGB : SWFRGB {
        public SWFARGB(byte _alpha, byte _red, byte _green, byte _blue) {
            this.red = _red;
            this.green = _green;
            this.blue = _blue;
            this.alpha = _alpha;
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            this.alpha = _br.ReadByte();
            // The base call aligns again, which has no effect here because the alpha read left the
            // reader on a byte boundary.
            return base.Parse(_br);
        }
    }

    public class SWFRGB15 : SWFColour {
        public SWFRGB15(byte _byte1, byte _byte2) {
            // Bit 7 of the first byte is unused. Red takes bits 6-2. Green takes the low 2 bits of
            // the first byte plus the top 3 bits of the second byte. For example, bytes 0x7C,0x1F
            // give red 31, green 0 and blue 31. The channels stay in 0..31 and are not scaled up
            // to 255.
            this.red = (byte) ((_byte1 >> 2) & 0x1F);
            this.green = (byte) (((_byte1 << 3) | (_byte2 >> 5)) & 0x1F);
            this.blue = (byte) (_byte2 & 0x1F);
            this.alpha = 255;
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            byte byte1 = _br.ReadByte();
            byte byte2 = _br.ReadByte();
            this.red = (byte) ((byte1 >> 2) & 0x1F);
            this.green = (byte) (((byte1 << 3) | (byte2 >> 5)) & 0x1F);
            this.blue = (byte) (byte2 & 0x1F);
            this.alpha = 255;
            return true;
        }
    }
}
