/*
 * Holds one font character's size, advance, bearing, texture coordinates and kerning table,
 * together with a texture-page slot that records the glyph's location and region size. The glyph
 * and its slot can point at each other.
 */
namespace SolbeTec.Graphics
{
    using System.Collections.Generic;
    using Core.Utils;

    public class CachedGlyph
    {
        public int width { get; set; }
        public int height { get; set; }
        public int advance { get; set; }

        public ipoint bearing { get; set; }

        public point[] uv { get; set; }

        public uint character { get; set; }
        public uint index { get; set; }
        public FontTTF font { get; set; }

        public Dictionary<uint, int> Kerning { get; set; }

        public GlyphTextureSlot slot { get; set; }

        /// <summary>
        /// Only font is set here, so every other property keeps its default until assigned: uv and
        /// Kerning start null and slot is unset.
        /// </summary>
        public CachedGlyph(FontTTF _font) { font = _font; }
    }

    public class GlyphTextureSlot
    {
        public TextureRef TexturePage { get; set; }
        public ipoint loc { get; set; }

        public int regionWidth { get; set; }
        public int regionHeight { get; set; }
        public CachedGlyph glyph { get; set; }
    }
}
