/*
 * Stores one line style: an RGBA colour, a width, start and end caps, a join, a no-close flag, a
 * fill-style index and a miter limit factor. New instances are opaque white with width 20, round
 * caps and join, and a fill-style index of -1. Matches compares all eleven fields, while Write
 * serialises only the colour.
 */
using System.IO;

namespace SWFReader
{
    public class LineStyleData
    {
        public byte red;
        public byte green;
        public byte blue;
        public byte alpha;
        public int width;
        public LineCapStyle startcapstyle;
        public LineCapStyle endcapstyle;
        public LineJoinStyle joinstyle;
        public bool noclose;
        /// <summary>
        /// Defaults to -1; compared in Matches but never written by Write.
        /// </summary>
        public int FillStyle;
        public float miterlimitfactor;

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
            miterlimitfactor = 0f;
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
        /// Stops at the first differing field, and a null argument never matches. The miter limit
        /// is a float compared exactly, so values that differ only by rounding do not match.
        /// </summary>
        public bool Matches(LineStyleData _src)
        {
            if (_src == null)
            {
                return false;
            }
            if (red != _src.red)
            {
                return false;
            }
            if (green != _src.green)
            {
                return false;
            }
            if (blue != _src.blue)
            {
                return false;
            }
            if (alpha != _src.alpha)
            {
                return false;
            }
            if (width != _src.width)
            {
                return false;
            }
            if (startcapstyle != _src.startcapstyle)
            {
                return false;
            }
            if (endcapstyle != _src.endcapstyle)
            {
                return false;
            }
            if (joinstyle != _src.joinstyle)
            {
                return false;
            }
            if (noclose != _src.noclose)
            {
                return false;
            }
            if (FillStyle != _src.FillStyle)
            {
                return false;
            }
            if (miterlimitfactor != _src.miterlimitfactor)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Emits red, green, blue and alpha as one byte each, so each style takes four bytes.
        /// Width, caps, join, flags and fill index are not written, so StyleGroup.Write produces
        /// four bytes for each line style.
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
