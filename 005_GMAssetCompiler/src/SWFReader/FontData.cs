/*
 * Holds a parsed font definition and the kerning pairs used with it. Font keeps lists of glyph
 * shapes, glyph-to-code entries and advances, plus ascent, descent, leading, a kerning list and a
 * scale factor. The copy constructors duplicate their sources so that edits to a copy leave the
 * original untouched. Glyph shapes and kerning records are cloned one by one, and the value lists
 * are rebuilt element by element.
 */
namespace SWFReader
{
    using System;
    using System.Collections.Generic;

	/// <summary>
	/// Kerning between a pair of characters. e.g. 'AV' where the 'V' slightly underlaps the 'A'
	/// </summary>
	public sealed class FontKerningRecord
	{
		/// <summary>
		/// The two character codes of the pair, in left-to-right order.
		/// </summary>
		private UInt16 mLeftChar;
		private UInt16 mRightChar;
		/// <summary>
		/// Signed, so a pair can be pulled closer with a negative value or pushed apart with a
		/// positive one.
		/// </summary>
		private Int16 mAdjustment;

		public UInt16 leftChar { get { return mLeftChar; } set { mLeftChar = value; } }
		public UInt16 rightChar { get { return mRightChar; } set { mRightChar = value; } }
		public Int16 adjustment { get { return mAdjustment; } set { mAdjustment = value; } }

        public FontKerningRecord() { }

        /// <summary>
        /// Copies the three values; all are value types, so nothing is shared with the source.
        /// </summary>
        public FontKerningRecord(FontKerningRecord _src)
		{
			this.leftChar = _src.leftChar;
			this.rightChar = _src.rightChar;
			this.adjustment = _src.adjustment;
		}

		public FontKerningRecord(UInt16 _left, UInt16 _right, Int16 _adjustment)
		{
			this.leftChar = _left;
			this.rightChar = _right;
			this.adjustment = _adjustment;
		}
	}

	/// <summary>
	/// Contains information for a flash font defininition.
	/// </summary>
	public sealed class Font : DictionaryItem
	{
		private List<ShapeData> mGlyphs;
		private List<UInt16> mGlyphToCodeTable;
		private UInt16 mAscent;
		private UInt16 mDescent;
		private Int16 mLeading;
		private List<Int16> mAdvanceTable;
		private List<FontKerningRecord> mKerningTable;
		/// <summary>
		/// Defaults to 1, so scaling by it leaves sizes unchanged until a reader sets another
		/// value.
		/// </summary>
		private Int32 mScaleFactor;

		public List<ShapeData> glyphs { get { return mGlyphs; } set { mGlyphs = value; } }
		public List<UInt16> glyphToCodeTable { get { return mGlyphToCodeTable; } set { mGlyphToCodeTable = value; } }
		public UInt16 ascent { get { return mAscent; } set { mAscent = value; } }
		public UInt16 descent { get { return mDescent; } set { mDescent = value; } }
		public Int16 leading { get { return mLeading; } set { mLeading = value; } }
		public List<Int16> advanceTable { get { return mAdvanceTable; } set { mAdvanceTable = value; } }
		public List<FontKerningRecord> kerningTable { get { return mKerningTable; } set { mKerningTable = value; } }
		public Int32 scaleFactor { get { return mScaleFactor; } set { mScaleFactor = value; } }

		/// <summary>
		/// Lists start empty rather than null, so callers can append glyphs, advances and kerning
		/// pairs straight away.
		/// </summary>
		public Font()
		{
			ItemType = eDictionaryItemType.eFont;
			this.glyphs = new List<ShapeData>();
			this.glyphToCodeTable = new List<UInt16>();
			this.advanceTable = new List<Int16>();
			this.kerningTable = new List<FontKerningRecord>();
			this.ascent = 0;
			this.descent = 0;
			this.leading = 0;
			this.scaleFactor = 1;
		}

		// Copy constructor.
		public Font(Font _src) : base(_src)
		{
			this.ItemType = _src.ItemType;

			if (_src.glyphs != null)
			{
				this.glyphs = new List<ShapeData>();
				for (int i = 0; i < _src.glyphs.Count; i++)
				{
					// Each glyph is cloned through ShapeData's copy constructor instead of sharing
					// the reference.
					this.glyphs.Add(new ShapeData(_src.glyphs[i]));
				}
			}

			if (_src.glyphToCodeTable != null)
			{
				this.glyphToCodeTable = new List<UInt16>();
				for (int i = 0; i < _src.glyphToCodeTable.Count; i++)
				{
					this.glyphToCodeTable.Add(_src.glyphToCodeTable[i]);
				}
			}

			this.ascent = _src.ascent;
			this.descent = _src.descent;
			this.leading = _src.leading;

			if (_src.advanceTable != null)
			{
				this.advanceTable = new List<Int16>();
				for (int i = 0; i < _src.advanceTable.Count; i++)
				{
					this.advanceTable.Add(_src.advanceTable[i]);
				}
			}

			if (_src.kerningTable != null)
			{
				this.kerningTable = new List<FontKerningRecord>();
				for (int i = 0; i < _src.kerningTable.Count; i++)
				{
					// Kerning records are mutable classes, so each one is cloned rather than
					// shared.
					this.kerningTable.Add(new FontKerningRecord(_src.kerningTable[i]));
				}
			}

			this.scaleFactor = _src.scaleFactor;
		}
	}
}
