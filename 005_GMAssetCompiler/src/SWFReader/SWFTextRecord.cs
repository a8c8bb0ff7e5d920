/*
 * Decodes one text record: four flags choose an optional font ID, colour, X and Y offsets and text
 * height, and then a byte-counted list of glyph entries follows. Multi-byte fields are read
 * byte-aligned, while the flags and glyph entries are bit-packed.
 */
using System.Collections.Generic;

namespace SWFReader
{
    public sealed class SWFTextRecord
    {
        public uint TextRecordType;
        public bool HasFont;
        public bool HasColour;
        public bool HasYOffset;
        public bool HasXOffset;
        public ushort FontID;
        public SWFColour TextColour;
        public short XOffset, YOffset;
        public ushort TextHeight;

        public List<SWFGlyphEntry> GlyphEntries;

        public SWFTextRecord()
        {
            FontID = 0x0;
        }

        public bool Parse(BitwiseBinaryReader _br, int _textType, int _glyphBits, int _advanceBits)
        {
            TextRecordType = _br.ReadUInt(1);
            uint StyleFlagsReserved = _br.ReadUInt(3);

            HasFont = _br.ReadBooleanBit();
            HasColour = _br.ReadBooleanBit();
            HasYOffset = _br.ReadBooleanBit();
            HasXOffset =_br.ReadBooleanBit();

            if (HasFont)
            {
                _br.Align();
                FontID = _br.ReadUInt16();
            }

            if (HasColour)
            {
                // A _textType of 33 selects the SWFRGBA reader and any other value the SWFRGB one;
                // without the colour flag TextColour stays null.
                if (_textType == 33)
                    TextColour = new SWFRGBA();
                else
                    TextColour = new SWFRGB();
                TextColour.Parse(_br);
            }

            if (HasXOffset)
            {
                _br.Align();
                XOffset = _br.ReadInt16();
            }

            if (HasYOffset)
            {
                _br.Align();
                YOffset = _br.ReadInt16();
            }

            // The height is gated by the font flag but comes after the offsets in the stream, so
            // this read order must be kept.
            if (HasFont)
            {
                _br.Align();
                TextHeight = _br.ReadUInt16();
            }

            // One byte, so 0 to 255 glyphs; glyphs are not aligned, so for example 3 glyphs at 8
            // index bits and 10 advance bits take 54 bits.
            int GlyphsCount = _br.ReadByte();
            GlyphEntries = new List<SWFGlyphEntry>();
            for (int i = 0; i < GlyphsCount; ++i)
            {
                SWFGlyphEntry Glyph = new SWFGlyphEntry();
                Glyph.Parse(_br, _glyphBits, _advanceBits);
                GlyphEntries.Add(Glyph);
            }

            return true;
        }
    }
}
