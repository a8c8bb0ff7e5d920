/*
 * Decodes a shape style-change record: five flags choose whether a pen move, fill and line style
 * indices, and new style tables follow. The index widths come in by ref from the caller, and a
 * record with new styles reads replacement widths and writes them back, so records parsed after it
 * use the new widths.
 */
namespace SWFReader
{
    public sealed class SWFStyleChangeRecord : SWFShapeRecord
    {
        public bool NewStyles;
        public bool LineStyleChange;
        public bool FillStyle1Change;
        public bool FillStyle0Change;
        public bool MoveTo;
        public int MoveDeltaX;
        public int MoveDeltaY;
        public uint FillStyle0;
        public uint FillStyle1;
        public uint LineStyle;
        public SWFFillStyleArray FillStyles;
        public SWFLineStyleArray LineStyles;

        public SWFStyleChangeRecord()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
        {
            bool base_result = base.Parse(_br, _shapeType, ref _fillbits, ref _linebits);

            NewStyles = _br.ReadBooleanBit();
            LineStyleChange = _br.ReadBooleanBit();
            FillStyle1Change = _br.ReadBooleanBit();
            FillStyle0Change = _br.ReadBooleanBit();
            MoveTo = _br.ReadBooleanBit();
            // The move deltas carry their own 5-bit width, so 0 to 31 bits each, independent of
            // the style index widths.
            if (MoveTo)
            {
                uint MoveBits = _br.ReadUInt(5);
                MoveDeltaX = _br.ReadSInt(unchecked((int)MoveBits));
                MoveDeltaY = _br.ReadSInt(unchecked((int)MoveBits));
            }

            // Indices are read in the order FillStyle0, FillStyle1, LineStyle, which differs from
            // the order the flags were read in.
            if (FillStyle0Change)
                FillStyle0 = _br.ReadUInt(unchecked((int)_fillbits));

            if (FillStyle1Change)
                FillStyle1 = _br.ReadUInt(unchecked((int)_fillbits));

            if (LineStyleChange)
                LineStyle = _br.ReadUInt(unchecked((int)_linebits));

            if (NewStyles)
            {
                FillStyles = new SWFFillStyleArray();
                FillStyles.Parse(_br, _shapeType);

                LineStyles = new SWFLineStyleArray();
                LineStyles.Parse(_br, _shapeType);

                // The new widths follow both arrays in the stream, so they must be read after
                // them; they overwrite the caller's values for later records.
                _fillbits = _br.ReadUInt(4);
                _linebits = _br.ReadUInt(4);
            }

            return base_result;
        }
    }
}
