using System;
using System.Linq;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	// --- --- --- --- --- --- --- --- --- --- --- --- --- --- --- --- 
	// integer rect struct and function
	// --- --- --- --- --- --- --- --- --- --- --- --- --- --- --- --- 
	public class irect : ICloneable
	{
		int		m_X = 0;
		public int left { set { m_X = value; } get { return m_X; } }
		public int x { set { m_X = value; } get { return m_X; } }

		/// <summary>
		/// Setting right keeps left fixed and changes the width, so set left before right, e.g.
		/// left 10 then right 30 gives w 20.
		/// </summary>
		public int right { set { m_W = value - m_X; } get { return m_X + m_W; } }

		int		m_W = 0;
		public int w { set { m_W = value; } get { return m_W; } }

		int		m_Y = 0;
		public int top { set { m_Y = value; } get { return m_Y; } }
		public int y { set { m_Y = value; } get { return m_Y; } }

		/// <summary>
		/// Setting bottom keeps top fixed and changes the height, so set top before bottom.
		/// </summary>
		public int bottom { set { m_H = value - m_Y; } get { return m_Y + m_H; } }

		int		m_H = 0;
		public int h { set { m_H = value; } get { return m_H; } }

		public ipoint	position	{ get { return new ipoint(m_X, m_Y); } }		//!< the location of the rect
		public ipoint	dimension	{ get { return new ipoint(m_W, m_H); } }		//!< the size of the rect
		public int		area		{ get { return m_W*m_H; } }		//!< the area within the rect

		//----------------------------------
		//!< Constructors
		//----------------------------------
		public irect()
		{

		}

		/// <summary>
		/// With _UseSize false the last two values are right and bottom edges, e.g. (10, 5, 30, 25)
		/// gives w 20, h 20; with true they are the width and height.
		/// </summary>
		public irect(int _left_x, int _top_y, int _right_w, int _bottom_h, bool _UseSize = false)
		{
			if(_UseSize)
			{
				x = _left_x;
				y = _top_y;
				w = _right_w;
				h = _bottom_h;
			}
			else
			{
				// Left must be set before right and top before bottom, because each edge setter
				// subtracts the current origin.
				left = _left_x;
				right = _right_w;
				top = _top_y;
				bottom = _bottom_h;
			}
		}

		public irect(irect _r)
		{
			x = _r.x;
			y = _r.y;
			w = _r.w;
			h = _r.h;
		}

		/// <summary>
		/// The cast truncates toward zero, so a float x of -1.5 becomes -1, not -2.
		/// </summary>
		public irect(rect _r)
		{
			x = (int)_r.x;
			y = (int)_r.y;
			w = (int)_r.w;
			h = (int)_r.h;
		}

		//----------------------------------
		//!< Functions
		//----------------------------------

		//!< get the centre of the rect as float point rect
		public point Centre() { return new point(x + (w * 0.5f), y + (h * 0.5f)); }

		//!< make a copy of this rect
		object ICloneable.Clone() { return new irect(this); }
		public irect Clone() { return new irect(this); }

		//!< checks the x,y relative to the rect to see if the point is within it
		public bool Contains(int _x, int _y)
		{
			// Both edges are inclusive, so a rect at 0 with w 10 contains x 0 through 10, eleven
			// values.
			return (_x >= x &&
					_x <= x + w &&
					_y >= y &&
					_y <= y + h);
		}
		public bool Contains(ipoint _pt)
		{
			if(_pt.x >= x &&
				_pt.x <= x + w &&
				_pt.y >= y &&
				_pt.y <= y + h)
			{
				return true;
			}
			return false;
		}

		//!< compares with another rect to see if it is the equivalent
		public bool Equals(irect _compare) { return (_compare.x == x && _compare.y == y && _compare.w == w && _compare.h == h); }

		//!< simple output region as a string
		public override string ToString() { return "["+x+", "+y+", "+w+", "+h+"]"; }

		/// <summary>
		/// Returns the smallest rect holding both, e.g. [0,0,10,10] and [5,5,10,10] give
		/// [0,0,15,15].
		/// </summary>
		public static irect MergeRects(irect		_r0,
									   irect		_r1)
		{
			int _l = Math.Min(_r0.left, _r1.left);
			int _r = Math.Max(_r0.right, _r1.right);
			int _t = Math.Min(_r0.top, _r1.top);
			int _b = Math.Max(_r0.bottom, _r1.bottom);

			return new irect(_l, _t, _r, _b, false);
		}

		/// <summary>
		/// The list must hold at least one rect, or indexing the first element throws; a single
		/// rect is returned as the same instance, not a copy.
		/// </summary>
		public static irect MergeRects(IList<irect> _rects)
		{
			irect _start_rect = _rects[0];
			return _rects.Skip(1).Aggregate(_start_rect, MergeRects);
		}
	}
}
