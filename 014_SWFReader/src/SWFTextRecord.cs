/*
 * Parses one text record. It reads a type bit, three skipped bits and four presence flags, then
 * optional font ID, colour, X offset, Y offset and text height, then a byte count of glyph
 * entries. Multi-byte fields are read after aligning to a byte boundary, and glyph entries use the
 * bit widths passed in by the caller.
 */
using System.Collections.Generic;

namespace SWFReader
{
	public class SWFTextRecord
	{
		public uint				TextRecordType;
		public bool				HasFont;
		public bool				HasColour;
		public bool				HasYOffset;
		public bool				HasXOffset;
		public ushort			FontID;
		public SWFColour		TextColour;
		public short			XOffset;
		public short			YOffset;
		public ushort			TextHeight;
		public List<SWFGlyphEntry> GlyphEntries;
	
		public SWFTextRecord ()
		{
			FontID = 0;
		}

		public bool Parse(BitwiseBinaryReader _br, int _textType, int _glyphBits, int _advanceBits)
		{
			TextRecordType = _br.ReadUInt (1);
			_br.ReadUInt (3);
			HasFont = _br.ReadBooleanBit ();
			HasColour = _br.ReadBooleanBit ();
			HasYOffset = _br.ReadBooleanBit ();
			HasXOffset = _br.ReadBooleanBit ();
			if (HasFont == true)
			{
				_br.Align ();
				FontID = _br.ReadUInt16 ();
			}
			if (HasColour == true)
			{
				// Colour is read as RGBA only for the DefineText2 tag type; every other text type
				// reads RGB.
				if (_textType == SWFTagTypes.Stag_DefineText2)
				{//DefineText2
					TextColour = new SWFRGBA ();
				}
				else
				{
					TextColour = new SWFRGB ();
				}
				TextColour.Parse (_br);
			}
			// The X offset is read before the Y offset, even though the Y flag comes first in the
			// bit order.
			if (HasXOffset == true)
			{
				_br.Align ();
				XOffset = _br.ReadInt16 ();
			}
			if (HasYOffset == true)
			{
				_br.Align ();
				YOffset = _br.ReadInt16 ();
			}
			// Text height is present only together with a font ID, and it follows the offsets.
			if (HasFont == true)
			{
				_br.Align ();
				TextHeight = _br.ReadUInt16 ();
			}
			// The glyph count is one byte, so a record holds at most 255 entries; a count of 0
			// gives an empty list.
			int glyphCount = _br.ReadByte ();
			GlyphEntries = new List<SWFGlyphEntry> ();
			for (int i = 0; i < glyphCount; i++)
			{
				SWFGlyphEntry glyph = new SWFGlyphEntry ();
				glyph.Parse (_br, _glyphBits, _advanceBits);
				GlyphEntries.Add (glyph);
			}
			return true;
		}
	}
}
