using System;
using FendaRen.Text;
using FendaRen.Config;


/*
Holds any extra information about a document line, extra metrics that aren't usually generated
when it is added to the document, such as syntax colouring, formatting settings etc
*/
namespace FendaRen
{
	/// <summary>
	/// Extra per-line data kept as the line's UserData; colour spans and display metrics may be
	/// null until they are generated.
	/// </summary>
	public class LineData
	{
		public ColourSpan[] colourSpans;
		public Config.eColourType endColour;

		public LineDisplayMetrics displayMetrics;

		//see if this point exists in any of our colour spans, return that span if it does
		internal bool GetSpanForPos(int _pos, out ColourSpan _cspan)
		{
			if (colourSpans != null)
			{
				for (int i = 0; i < colourSpans.Length; i++)
				{
					ColourSpan cs = colourSpans[i];
					// The last span also claims a position equal to its End, so a caret sitting
					// after the final character still gets a colour.
					if (_pos >= cs.span.Start && ((_pos < cs.span.End) || (_pos == cs.span.End && i == colourSpans.Length - 1)))
					{
						_cspan = cs;
						return true;
					}
				}
			}
			// On a miss the out value is a default span and must not be used; check the return
			// value.
			_cspan = new ColourSpan();
			return false;
		}
	}


	public struct ColourSpan
	{
		public FendaRen.Text.Span span;
		public FendaRen.Config.eColourType type;

		public ColourSpan(FendaRen.Text.Span _span, FendaRen.Config.eColourType _type)
		{
			span = _span;
			type = _type;
		}
		public ColourSpan(int _start, int _length, FendaRen.Config.eColourType _type)
		{
			span = new FendaRen.Text.Span(_start, _length);
			type = _type;
		}
	}



	//Extra line metrics available if we need to render the line
	public class LineDisplayMetrics
	{
		/// <summary>
		/// One row per character: column 0 is its start pixel, column 1 its end pixel, both
		/// measured from the line start.
		/// </summary>
		private int[,] m_displayWidths;

		public LineDisplayMetrics(int[,] _data)
		{
			m_displayWidths = _data;
		}

		public int GetLineWidth()
		{
			int cnt = m_displayWidths.GetLength(0);
			if (cnt > 0)
			{
				// The end pixel of the last character is the line's full width.
				return m_displayWidths[cnt - 1, 1];
			}

			return 0;
		}

		public int GetWidthAtPos(int _charPos, int _spaceWidth, bool _useStartPos)
		{
			int cnt = m_displayWidths.GetLength(0);

			//allow the cursor to move to positions before and after the text
			if (0 > _charPos)
			{
				_charPos = 0;
			}

			if (_charPos < cnt)
			{
				return m_displayWidths[_charPos, _useStartPos ? 0 : 1];
			}

			int line_width = GetLineWidth();
			// Positions past the text are padded with space widths. With 5 characters, a line
			// width of 40 and a space width of 8, position 7 gives (7-4)*8+40 = 64.
			int remaining = (_charPos - (cnt-1));
			return remaining * _spaceWidth + line_width;
		}

		public int GetCharWidth(int _charPos)
		{
			int cnt = m_displayWidths.GetLength(0);
			if (_charPos >= 0 && _charPos < cnt)
			{
				int start_pos = m_displayWidths[_charPos, 0];
				// Abs keeps the width positive even if a row's end is stored before its start.
				return Math.Abs(m_displayWidths[_charPos, 1] - start_pos);
			}

			return 0;
		}

		public int GetPosAtWidth(int _displayWidth, int _spaceWidth, string _originalText)
		{
			_displayWidth = Math.Max(_displayWidth, 0);

			int cnt = m_displayWidths.GetLength(0);
			int line_width = GetLineWidth();

			if (_displayWidth >= line_width)
			{
				//width past the end of the text, calculate the number of spaces from there...
				int remains = (_displayWidth - line_width) / Math.Max(1, _spaceWidth);
				return cnt - 1 + remains;
			}
			else
			{
				int start_pos = 0;
				int end_pos = 0;

				for (int i = 0; i < cnt; i++)
				{
					start_pos = m_displayWidths[i, 0];
					end_pos = m_displayWidths[i, 1];
					if (_displayWidth >= start_pos && _displayWidth < end_pos)
					{
						//wider than a single space and in the right half
						//skip to the next character
						if (i < _originalText.Length && _originalText[i] == '\t' && _displayWidth > (start_pos + end_pos) * 0.5f)
						{
							return i + 1;
						}
						else if (_displayWidth > (int)Math.Ceiling((start_pos + end_pos) * 0.5))
						{
							// Past the midpoint, move to whichever neighbouring row starts where
							// this one ends, so the caret lands on the next drawn character.
							if (i < cnt - 1 && m_displayWidths[i + 1, 0] == end_pos)
							{
								return i + 1;
							}
							else if (i < cnt - 2 && m_displayWidths[i + 2, 0] == end_pos)
							{
								return i + 2;
							}
							else if (i > 0 && m_displayWidths[i - 1, 0] == end_pos)
							{
								return i - 1;
							}
						}
						return i;
					}
				}
			}

			// Reached only when no row contains the width, for example if the rows leave gaps.
			return cnt;
		}
	}//LineDisplayMetrics
}//ns FendaRen
