/*
 * Parses a style-change shape record. Five flag bits decide which optional fields follow, in a
 * fixed order: move deltas, fill style 0, fill style 1, line style, then new style arrays. The
 * caller's fill and line index widths size the style indices. These widths are passed by ref and
 * replaced when new styles appear, so later records in the same shape read indices with the new
 * widths.
 */
namespace SWFReader
{
	public class SWFStyleChangeRecord : SWFShapeRecord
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

		public SWFStyleChangeRecord ()
		{
		}

		public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
		{
			bool result = base.Parse (_br, _shapeType, ref _fillbits, ref _linebits);

			NewStyles = _br.ReadBooleanBit ();
			LineStyleChange = _br.ReadBooleanBit ();
			FillStyle1Change = _br.ReadBooleanBit ();
			FillStyle0Change = _br.ReadBooleanBit ();
			MoveTo = _br.ReadBooleanBit ();
			if (MoveTo == true)
			{
				// The move deltas carry their own 5-bit width, which is separate from the fill and
				// line index widths.
				uint moveBits = _br.ReadUInt (5);
				MoveDeltaX = _br.ReadSInt ((int)moveBits);
				MoveDeltaY = _br.ReadSInt ((int)moveBits);
			}
			if (FillStyle0Change == true)
			{
				FillStyle0 = _br.ReadUInt ((int)_fillbits);
			}
			if (FillStyle1Change == true)
			{
				FillStyle1 = _br.ReadUInt ((int)_fillbits);
			}
			if (LineStyleChange == true)
			{
				LineStyle = _br.ReadUInt ((int)_linebits);
			}
			// Style indices read above still used the old widths. The new array contents and
			// widths apply only to records that follow this one.
			if (NewStyles == true)
			{
				FillStyles = new SWFFillStyleArray ();
				FillStyles.Parse (_br, _shapeType);
				LineStyles = new SWFLineStyleArray ();
				LineStyles.Parse (_br, _shapeType);
				_fillbits = _br.ReadUInt (4);
				_linebits = _br.ReadUInt (4);
			}

			return result;
		}
	}
}
