/*
 * Describes a shape's line style: RGBA colour, width, cap and join styles, a no-close flag, a fill
 * style index and a miter limit. Matches treats two styles as equal only when all eleven fields
 * agree. Write emits only the four colour bytes.
 */
namespace SWFReader
{
	using System;
	using System.IO;

	/// <summary>
	/// Defines the width and color of a line.
	/// </summary>
	public sealed class LineStyleData
	{
		public byte red;
		public byte green;
		public byte blue;
		public byte alpha;
		public Int32 width;
		public LineCapStyle startcapstyle;
		public LineCapStyle endcapstyle;
		public LineJoinStyle joinstyle;
		public Boolean noclose;
		/// <summary>
		/// Set to -1 by the default constructor and compared and copied like any other field.
		/// </summary>
		public Int32 FillStyle;

		public float miterlimitfactor;

		/// <summary>
		/// Defaults are opaque white, width 20, round caps and join, closed lines, FillStyle -1 and
		/// a zero miter limit.
		/// </summary>
		public LineStyleData()
		{
			red = 255;
			green = 255;
			blue = 255;
			alpha = 255;
			width = 20;
			startcapstyle = LineCapStyle.Round;
			endcapstyle = LineCapStyle.Round;
			joinstyle = LineJoinStyle.Round;
			noclose = false;
			FillStyle = -1;
            miterlimitfactor = 0;
		}

		public LineStyleData(LineStyleData _src)
		{
			red = _src.red;
			green = _src.green;
			blue = _src.blue;
			alpha = _src.alpha;
			width = _src.width;
			startcapstyle = _src.startcapstyle;
			endcapstyle = _src.endcapstyle;
			joinstyle = _src.joinstyle;
			noclose = _src.noclose;
			FillStyle = _src.FillStyle;
            miterlimitfactor = _src.miterlimitfactor;
		}

		/// <summary>
		/// Fields are compared in declaration order and the first difference returns false; a null
		/// argument also returns false.
		/// </summary>
		public bool Matches(LineStyleData _src)
		{
			if (_src == null)
			{
				return false;
			}

			if (this.red != _src.red)
			{
				return false;
			}
			if (this.green != _src.green)
			{
				return false;
			}
			if (this.blue != _src.blue)
			{
				return false;
			}
			if (this.alpha != _src.alpha)
			{
				return false;
			}
			if (this.width != _src.width)
			{
				return false;
			}
			if (this.startcapstyle != _src.startcapstyle)
			{
				return false;
			}
			if (this.endcapstyle != _src.endcapstyle)
			{
				return false;
			}
			if (this.joinstyle != _src.joinstyle)
			{
				return false;
			}
			if (this.noclose != _src.noclose)
			{
				return false;
			}
			if (this.FillStyle != _src.FillStyle)
			{
				return false;
			}

            // This is an exact float comparison, so limits that differ only by rounding count as
            // different styles.
            if (this.miterlimitfactor != _src.miterlimitfactor)
            {
                return false;
            }

			return true;
		}

		/// <summary>
		/// Only the colour is serialised, in red, green, blue, alpha order, one byte each. Width,
		/// caps, join and the other fields are not written.
		/// </summary>
		public void Write(Stream _s)
		{
			_s.WriteByte(red);
			_s.WriteByte(green);
			_s.WriteByte(blue);
			_s.WriteByte(alpha);
		}
	}
}
