/*
 * Reads one glyph entry: an unsigned index and a signed advance, with bit widths supplied by the
 * caller. It always reports success.
 */
namespace SWFReader
{
	public class SWFGlyphEntry
	{
		public uint				GlyphIndex;
		public int				GlyphAdvance;
	
		public SWFGlyphEntry ()
		{
		}

		public bool Parse(BitwiseBinaryReader _br, int _glyphBits, int _advanceBits)
		{
			GlyphIndex = _br.ReadUInt (_glyphBits);
			GlyphAdvance = _br.ReadSInt (_advanceBits);
			return true;
		}
	}
}
