using System.Collections.Generic;

namespace SWFReader {
    /// <summary>
    /// Defines the line style that shapes use to stroke edges.
    /// </summary>
    public class SWFLineStyle {
        public ushort Width;
        public SWFColour Colour;
        public byte StartCapStyle;
        public byte JoinStyle;
        public bool HasFill;
        public bool NoHScale;
        public bool NoVScale;
        public bool PixelHinting;
        public bool NoClose;
        public byte EndCapStyle;
        public ushort MiterLimitFactor;
        public SWFFillStyle Fill;

        public SWFLineStyle() {
        }

        /// <summary>
        /// Reads one line style, with a layout that depends on the shape tag type. DefineShape
        /// through DefineShape3 store only a width and a colour. Later shape tags store a width,
        /// two bytes of cap, join and scaling flags, an optional miter limit, and then either a
        /// colour or a full fill style. The array reader reads a count and that many styles.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            _br.Align();
            this.Width = _br.ReadUInt16();
            // For the first three shape tag types, only width and colour are stored. The remaining
            // fields are set to fixed defaults so they hold known values: a miter factor of 256,
            // no fill, and all flags false.
            if (_shapeType == SWFTagTypes.Stag_DefineShape || _shapeType == SWFTagTypes.Stag_DefineShape2 || _shapeType == SWFTagTypes.Stag_DefineShape3) {
                if (_shapeType == SWFTagTypes.Stag_DefineShape || _shapeType == SWFTagTypes.Stag_DefineShape2) {
                    this.Colour = new SWFRGB();
                } else {
                    this.Colour = new SWFRGBA();
                }
                this.Colour.Parse(_br);
                this.StartCapStyle = 0;
                this.JoinStyle = 0;
                this.HasFill = false;
                this.NoHScale = false;
                this.NoVScale = false;
                this.PixelHinting = false;
                this.NoClose = false;
                this.EndCapStyle = 0;
                this.MiterLimitFactor = 256;
                this.Fill = null;
            } else {
                // Cap and join (2 bits each), four flags, 5 skipped bits, the close flag and the
                // end cap fill exactly two bytes.
                this.StartCapStyle = (byte) _br.ReadUInt(2);
                this.JoinStyle = (byte) _br.ReadUInt(2);
                this.HasFill = _br.ReadBooleanBit();
                this.NoHScale = _br.ReadBooleanBit();
                this.NoVScale = _br.ReadBooleanBit();
                this.PixelHinting = _br.ReadBooleanBit();
                _br.ReadUInt(5);
                this.NoClose = _br.ReadBooleanBit();
                this.EndCapStyle = (byte) _br.ReadUInt(2);
                // Only join style 2 carries a miter limit. In every other case the value stays at
                // the field's default.
                if (this.JoinStyle == 0x2) {
                    _br.Align();
                    this.MiterLimitFactor = _br.ReadUInt16();
                }
                // Exactly one of Colour and Fill is set in this branch, depending on HasFill. The
                // other one stays null.
                if (!this.HasFill) {
                    this.Colour = new SWFRGBA();
                    this.Colour.Parse(_br);
                }
                if (this.HasFill) {
                    this.Fill = new SWFFillStyle();
                    this.Fill.Parse(_br, _shapeType);
                }
            }
            return true;
        }
    }

    public class SWFLineStyleArray {
        public List<SWFLineStyle> LineStyles;

        public SWFLineStyleArray() {
            this.LineStyles = new List<SWFLineStyle>();
        }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            _br.Align();
            uint Count = _br.ReadByte();
            // Unlike fill style arrays, the 0xFF escape to a 16-bit count applies here for every
            // shape type, including DefineShape.
            if (Count == 0xFF) {
                Count = _br.ReadUInt16();
            }
            // A count of zero keeps the constructor's empty list, so LineStyles is never null
            // after construction.
            if (Count > 0) {
                this.LineStyles = new List<SWFLineStyle>();
                for (int i = 0; i < Count; i++) {
                    var l = new SWFLineStyle();
                    l.Parse(_br, _shapeType);
                    this.LineStyles.Add(l);
                }
            }
            return true;
        }
    }
}
