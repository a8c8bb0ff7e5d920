/*
 * Holds the data for one glyph: a character code, an X/Y/W/H rectangle, Shift and Offset values,
 * and a list of GMKerning entries. Every property reads or writes its backing field directly, with
 * no checks, and the constructor fills all of them at once, so the object stays mutable
 * afterwards.
 */
using System.Collections.Generic;

namespace GMAssetCompiler
{
    public sealed class GMGlyph
    {
        private int m_x;

        private int m_y;

        private int m_w;

        private int m_h;

        private int m_shift;

        private int m_offset;

        /// <summary>
        /// The constructor and setter store the caller's List reference, not a copy, so later edits
        /// to that list show up here; null is also kept as given.
        /// </summary>
        private List<GMKerning> m_kerning;

        private int m_char;

        public int X
        {
            get
            {
                return m_x;
            }
            set
            {
                m_x = value;
            }
        }

        public int Y
        {
            get
            {
                return m_y;
            }
            set
            {
                m_y = value;
            }
        }

        public int W
        {
            get
            {
                return m_w;
            }
            set
            {
                m_w = value;
            }
        }

        public int H
        {
            get
            {
                return m_h;
            }
            set
            {
                m_h = value;
            }
        }

        public int Shift
        {
            get
            {
                return m_shift;
            }
            set
            {
                m_shift = value;
            }
        }

        public int Offset
        {
            get
            {
                return m_offset;
            }
            set
            {
                m_offset = value;
            }
        }

        public List<GMKerning> Kerning
        {
            get
            {
                return m_kerning;
            }
            set
            {
                m_kerning = value;
            }
        }

        public int Char
        {
            get
            {
                return m_char;
            }
            set
            {
                m_char = value;
            }
        }

        /// <summary>
        /// Sets each field through its property setter, so any value is accepted, including
        /// negative or zero sizes.
        /// </summary>
        public GMGlyph(int _char, int _x, int _y, int _w, int _h, int _shift, int _offset, List<GMKerning> _kerning)
        {
            Char = _char;
            X = _x;
            Y = _y;
            W = _w;
            H = _h;
            Shift = _shift;
            Offset = _offset;
            Kerning = _kerning;
        }
    }
}
