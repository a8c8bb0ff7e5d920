/*
 * Holds a text field's data: bounds, layout settings, text, and style runs that each carry a font
 * ID, colour bytes and positioned glyphs. Each class has a copy constructor that rebuilds nested
 * lists entry by entry and makes new matrix instances, so a copy does not share list or glyph
 * objects with its source.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace SWFReader
{
	public class TextGlyphEntry
	{
		public int glyphIndex { get; set; }
		public Matrix33 transMat { get; set; }

		public TextGlyphEntry()
		{
		}

		public TextGlyphEntry(TextGlyphEntry _src)
		{
			glyphIndex = _src.glyphIndex;
			// If the source has no matrix, the copy's matrix stays null instead of being created.
			if (_src.transMat != null)
			{
				transMat = new Matrix33(_src.transMat);
			}
		}
	}
	
	public class TextStyleEntry
	{
		public int fontID { get; set; }
		public byte red { get; set; }
		public byte green { get; set; }
		public byte blue { get; set; }
		public byte alpha { get; set; }
		public List<TextGlyphEntry> glyphEntries { get; set; }

		public TextStyleEntry()
		{
			glyphEntries = new List<TextGlyphEntry>();
		}

		public TextStyleEntry(TextStyleEntry _src)
		{
			fontID = _src.fontID;
			red = _src.red;
			green = _src.green;
			blue = _src.blue;
			alpha = _src.alpha;
			// The copy constructor does not run the default constructor, so a null source list
			// leaves this list null.
			if (_src.glyphEntries != null)
			{
				glyphEntries = new List<TextGlyphEntry>();
				for (int i = 0; i < _src.glyphEntries.Count; i++)
				{
					glyphEntries.Add(new TextGlyphEntry(_src.glyphEntries[i]));
				}
			}
		}
	}

	/// <summary>
	/// Text placements are expanded by Timeline.BuildFromSprite into one shape object per glyph,
	/// using each style run's font and colour.
	/// </summary>
	public class TextField : DictionaryItem
	{
		public int MinX { get; set; }
		public int MaxX { get; set; }
		public int MinY { get; set; }
		public int MaxY { get; set; }
		public bool wordWrap { get; set; }
		public bool multiline { get; set; }
		public bool border { get; set; }
		public int fontHeight { get; set; }
		public int maxLength { get; set; }
		public eAlignment alignment { get; set; }
		public int leftMargin { get; set; }
		public int rightMargin { get; set; }
		public int indent { get; set; }
		public int leading { get; set; }
		public string text {get; set;}
		public List<TextStyleEntry> styleEntries { get; set; }

		public TextField()
		{
			type = eDictionaryItemType.eTextField;
			// Bounds start inverted, with min at int.MaxValue and max at int.MinValue, so the
			// first compared value replaces both.
			MinX = int.MaxValue;
			MaxX = int.MinValue;
			MinY = int.MaxValue;
			MaxY = int.MinValue;
			wordWrap = false;
			multiline = false;
			border = false;
			// Height, length, margins, indent and leading start at -1 until they are set.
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

		public TextField(TextField _src)
			: base(_src)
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
			// Null text stays null; otherwise String.Copy makes a separate string instance.
			text = (_src.text != null) ? String.Copy(_src.text) : null;
			// A null style list in the source leaves this list null, because the default
			// constructor is not run here.
			if (_src.styleEntries != null)
			{
				styleEntries = new List<TextStyleEntry>();
				for (int i = 0; i < _src.styleEntries.Count; i++)
				{
					styleEntries.Add(new TextStyleEntry(_src.styleEntries[i]));
				}
			}
		}
	}
}
