/*
 * Reads one glyph entry: an unsigned glyph index, then a signed advance, at bit widths the caller
 * supplies, with no byte alignment.
 */
namespace SWFReader
{
    public sealed class SWFGlyphEntry
    {
        public uint GlyphIndex;
        public int GlyphAdvance;

        public SWFGlyphEntry()
        {
        }

        public bool Parse(BitwiseBinaryReader _br, int _glyphBits, int _advanceBits)
        {
            GlyphIndex = _br.ReadUInt(_glyphBits);
            GlyphAdvance = _br.ReadSInt(_advanceBits);

            return true;
        }
    }
}
