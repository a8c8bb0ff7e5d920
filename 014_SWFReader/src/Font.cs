/*
 * Holds one font as a dictionary item: glyphs as ShapeData, glyphToCodeTable as ushort values,
 * ascent, descent and leading, advanceTable as Int16 values, kerning records and an integer scale
 * factor. The default constructor starts every list empty with zero metrics and a scale factor of
 * 1. The copy constructor builds an independent deep copy.
 */
using System;
using System.Collections.Generic;

namespace SWFReader
{
    public class Font : DictionaryItem
    {
        #region Classes
        #endregion Classes

        #region Members
        #endregion Members

        #region Properties
        public List<ShapeData> glyphs { get; set; }
        public List<ushort> glyphToCodeTable { get; set; }
        public UInt16 ascent { get; set; }
        public UInt16 descent { get; set; }
        public Int16 leading { get; set; }
        public List<Int16> advanceTable { get; set; }
        public List<FontKerningRecord> kerningTable { get; set; }
        /// <summary>
        /// Starts at 1 and is copied as-is; nothing in this class applies it.
        /// </summary>
        public int scaleFactor { get; set; }
        #endregion Properties

        #region Constructor
        public Font()
        {
            type = DictionaryItem.eDictionaryItemType.eFont;
            glyphs = new List<ShapeData>();
            glyphToCodeTable = new List<ushort>();
            advanceTable = new List<Int16>();
            kerningTable = new List<FontKerningRecord>();
            ascent = 0;
            descent = 0;
            leading = 0;
            scaleFactor = 1;
        }
        /// <summary>
        /// Deep copy: glyphs and kerning records are rebuilt through their own copy constructors,
        /// and the number lists are copied value by value, so editing the copy's lists leaves the
        /// source untouched. A list that is null in the source is left null in the copy rather than
        /// made empty.
        /// </summary>
        public Font(Font _src) : base(_src)
        {
            type = _src.type;
            if (_src.glyphs != null)
            {
                glyphs = new List<ShapeData>();
                for (int i = 0; i < _src.glyphs.Count; i++)
                {
                    glyphs.Add(new ShapeData(_src.glyphs[i]));
                }
            }
            if (_src.glyphToCodeTable != null)
            {
                glyphToCodeTable = new List<ushort>();
                for (int i = 0; i < _src.glyphToCodeTable.Count; i++)
                {
                    glyphToCodeTable.Add(_src.glyphToCodeTable[i]);
                }
            }
            ascent = _src.ascent;
            descent = _src.descent;
            leading = _src.leading;
            if (_src.advanceTable != null)
            {
                advanceTable = new List<Int16>();
                for (int i = 0; i < _src.advanceTable.Count; i++)
                {
                    advanceTable.Add(_src.advanceTable[i]);
                }
            }
            if (_src.kerningTable != null)
            {
                kerningTable = new List<FontKerningRecord>();
                for (int i = 0; i < _src.kerningTable.Count; i++)
                {
                    kerningTable.Add(new FontKerningRecord(_src.kerningTable[i]));
                }
            }
            scaleFactor = _src.scaleFactor;
        }
        #endregion Constructor

        #region Methods
        #endregion Methods
    }
}
