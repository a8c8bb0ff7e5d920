/*
 * Holds a text field definition and the styled glyph runs inside it, with copy constructors that
 * deep-copy the whole tree. A TextField owns a list of TextStyleEntry objects, each owning
 * TextGlyphEntry objects with optional transform matrices; copying a field rebuilds every list and
 * matrix, so no list or matrix is shared with the source.
 */
using System;
using System.Collections.Generic;

namespace SWFReader
{
    /// <summary>
    /// One glyph of a styled run: an index and an optional placement matrix.
    /// </summary>
    public sealed class TextGlyphEntry
    {
        private int m_glyphIndex;
        private Matrix33 m_transMat;

        public int glyphIndex { get { return m_glyphIndex; } set { m_glyphIndex = value; } }
        public Matrix33 transMat { get { return m_transMat; } set { m_transMat = value; } }

        public TextGlyphEntry() { }
        /// <summary>
        /// Builds a new Matrix33 rather than sharing the source's instance; a null matrix stays
        /// null.
        /// </summary>
        public TextGlyphEntry(TextGlyphEntry _src)
        {
            glyphIndex = _src.glyphIndex;
            if (_src.transMat != null)
                transMat = new Matrix33(_src.transMat);
        }
    }

    /// <summary>
    /// A run of glyphs sharing one font ID and one RGBA colour.
    /// </summary>
    public sealed class TextStyleEntry
    {
        private int m_fontID;
        private byte m_red;
        private byte m_green;
        private byte m_blue;
        private byte m_alpha;
        private List<TextGlyphEntry> m_glyphEntries;

        public int fontID { get { return m_fontID; } set { m_fontID = value; } }
        public byte red { get { return m_red; } set { m_red = value; } }
        public byte green { get { return m_green; } set { m_green = value; } }
        public byte blue { get { return m_blue; } set { m_blue = value; } }
        public byte alpha { get { return m_alpha; } set { m_alpha = value; } }
        public List<TextGlyphEntry> glyphEntries { get { return m_glyphEntries; } set { m_glyphEntries = value; } }

        /// <summary>
        /// Starts with an empty glyph list so callers can add entries without a null check.
        /// </summary>
        public TextStyleEntry()
        {
            glyphEntries = new List<TextGlyphEntry>();
        }

        /// <summary>
        /// Copies the colour bytes and deep-copies each glyph entry; this constructor does not
        /// chain to the default one, so a null source list leaves the copy's list null rather than
        /// empty.
        /// </summary>
        public TextStyleEntry(TextStyleEntry _src)
        {
            fontID = _src.fontID;
            red = _src.red;
            green = _src.green;
            blue = _src.blue;
            alpha = _src.alpha;

            if (_src.glyphEntries != null)
            {
                glyphEntries = new List<TextGlyphEntry>();
                for (int i = 0; i < _src.glyphEntries.Count; i++)
                    glyphEntries.Add(new TextGlyphEntry(_src.glyphEntries[i]));
            }
        }
    }

    /// <summary>
    /// A dictionary item of type eTextField carrying bounds, layout settings, initial text and
    /// styled glyph runs.
    /// </summary>
    public sealed class TextField : DictionaryItem
    {
        private Int32 m_minX;
        private Int32 m_maxX;
        private Int32 m_minY;
        private Int32 m_maxY;
        private bool m_wordWrap;
        private bool m_multiline;
        private bool m_border;
        private Int32 m_fontHeight;
        private Int32 m_maxLength;
        private eAlignment m_alignment;
        private Int32 m_leftMargin;
        private Int32 m_rightMargin;
        private Int32 m_indent;
        private Int32 m_leading;
        private String m_text;
        private List<TextStyleEntry> m_styleEntries;

        public Int32 MinX { get { return m_minX; } set { m_minX = value; } }
        public Int32 MaxX { get { return m_maxX; } set { m_maxX = value; } }
        public Int32 MinY { get { return m_minY; } set { m_minY = value; } }
        public Int32 MaxY { get { return m_maxY; } set { m_maxY = value; } }
        public bool wordWrap { get { return m_wordWrap; } set { m_wordWrap = value; } }
        public bool multiline { get { return m_multiline; } set { m_multiline = value; } }
        public bool border { get { return m_border; } set { m_border = value; } }
        public int fontHeight { get { return m_fontHeight; } set { m_fontHeight = value; } }
        public int maxLength { get { return m_maxLength; } set { m_maxLength = value; } }
        public eAlignment alignment { get { return m_alignment; } set { m_alignment = value; } }
        public int leftMargin { get { return m_leftMargin; } set { m_leftMargin = value; } }
        public int rightMargin { get { return m_rightMargin; } set { m_rightMargin = value; } }
        public int indent { get { return m_indent; } set { m_indent = value; } }
        public int leading { get { return m_leading; } set { m_leading = value; } }
        public String text { get { return m_text; } set { m_text = value; } }
        public List<TextStyleEntry> styleEntries { get { return m_styleEntries; } set { m_styleEntries = value; } }

        public TextField()
        {
            ItemType = eDictionaryItemType.eTextField;
            // Bounds start inverted, with min at int.MaxValue and max at int.MinValue, so the box
            // is empty until real extents are stored.
            MinX = int.MaxValue;
            MaxX = int.MinValue;
            MinY = int.MaxValue;
            MaxY = int.MinValue;
            wordWrap = false;
            multiline = false;
            border = false;
            // Numeric layout settings default to -1 rather than 0, so a check for an unset value
            // must test against -1.
            fontHeight = -1;
            maxLength = -1;
            alignment = eAlignment.eLeft;
            leftMargin = -1;
            rightMargin = -1;
            indent = -1;
            leading = -1;
            text = null;
            styleEntries = new List<TextStyleEntry>();
        }

        /// <summary>
        /// The base constructor copies the DictionaryItem part; like the TextStyleEntry copy, this
        /// does not run the default constructor, so a null source style list stays null.
        /// </summary>
        public TextField(TextField _src) : base(_src)
        {
            MinX = _src.MinX;
            MaxX = _src.MaxX;
            MinY = _src.MinY;
            MaxY = _src.MaxY;
            wordWrap = _src.wordWrap;
            multiline = _src.multiline;
            border = _src.border;
            fontHeight = _src.fontHeight;
            maxLength = _src.maxLength;
            alignment = _src.alignment;
            leftMargin = _src.leftMargin;
            rightMargin = _src.rightMargin;
            indent = _src.indent;
            leading = _src.leading;
            // String.Copy yields a separate string instance; a null text stays null.
            text = _src.text != null ? String.Copy(_src.text) : null;

            if (_src.styleEntries != null)
            {
                styleEntries = new List<TextStyleEntry>();
                for (int i = 0; i < _src.styleEntries.Count; i++)
                    styleEntries.Add(new TextStyleEntry(_src.styleEntries[i]));
            }
        }
    }
}
