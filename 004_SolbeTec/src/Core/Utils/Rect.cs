/*
 * A mutable float rectangle stored as a position and a size. left and top alias x and y, while
 * right and bottom are derived edges whose setters change the size and keep the origin. It offers
 * containment, overlap, union, centre and extrusion helpers.
 */
using System;

namespace SolbeTec.Core.Utils
{
	public class rect : ICloneable
	{
		private float m_X; // Private Backing field for X
		private float m_Y; // Private Backing field for Y
		private float m_W; // Private Backing field for W
		private float m_H; // Private Backing field for H

		public float left
		{
			get { return m_X; }
			set { m_X = value; }
		}

		public float x
		{
			get { return m_X; }
			set { m_X = value; }
		}

		/// <summary>
		/// The setter keeps x and derives the width: with x = 10, setting right to 30 gives w = 20,
		/// and moving left afterwards shifts the right edge too.
		/// </summary>
		public float right
		{
			get { return m_X + m_W; }
			set { m_W = value - m_X; }
		}

		public float w
		{
			get { return m_W; }
			set { m_W = value; }
		}

		public float top
		{
			get { return m_Y; }
			set { m_Y = value; }
		}

		public float y
		{
			get { return m_Y; }
			set { m_Y = value; }
		}

		public float bottom
		{
			get { return m_Y + m_H; }
			set { m_H = value - m_Y; }
		}

		public float h
		{
			get { return m_H; }
			set { m_H = value; }
		}

		public point position
		{
			get { return new point( m_X, m_Y ); }
		}

		public point dimension
		{
			get { return new point( m_W, m_H ); }
		}

		/// <summary>
		/// Absolute values keep the area positive for a rectangle with negative width or height.
		/// </summary>
		public float surface
		{
			get { return Math.Abs( m_W ) * Math.Abs( m_H ); }
		}

		public rect( ) { }

		/// <summary>
		/// With _UseSize false the arguments are edges, and left and top are set before right and
		/// bottom because those setters subtract the current x and y: (10, 20, 50, 80) gives w 40
		/// and h 60, while with true it gives w 50 and h 80.
		/// </summary>
		public rect( float _left_x, float _top_y, float _right_w, float _bottom_h, Boolean _UseSize = false )
		{
			if( _UseSize == true )
			{
				x = _left_x;
				y = _top_y;
				w = _right_w;
				h = _bottom_h;
			}
			else
			{
				left = _left_x;
				right = _right_w;
				top = _top_y;
				bottom = _bottom_h;
			}
		}

		public rect( rect _r )
		{
			x = _r.x;
			y = _r.y;
			w = _r.w;
			h = _r.h;

		}

		public rect( irect _r )
		{
			x = _r.x;
			y = _r.y;
			w = _r.w;
			h = _r.h;
		}

		public rect( point xy, point wh )
		{
			x = xy.x; // left_x ;
			y = xy.y; // top_y ;
			w = wh.x; // width ;
			h = wh.y; // height;
		}

		public rect Clone( )
        {
			return new rect( this );
        }


		object ICloneable.Clone( )
		{
			return new rect( this );
		}

		/// <summary>
		/// Edges are inclusive, and the test assumes a non-negative width and height.
		/// </summary>
		public bool Contains( point _pt ) => ( _pt.x >= x ) && ( _pt.x <= ( x + w ) ) && ( _pt.y >= y ) && ( _pt.y <= ( y + h ) );

		/// <summary>
		/// Per axis, compares the distance between centres with the sum of the half extents; Max
		/// keeps a half extent positive when the size is negative. Touching counts: (0,0,10,10) and
		/// (10,0,10,10) have centres 10 apart and half widths 5 + 5, giving 0, so the result is
		/// true.
		/// </summary>
		public bool Overlaps( rect _r )
		{
			rect r1 = this;
			rect r2 = _r;

			/* are the sides of one rectangle touching the other? */

			point center1 = r1.Centre( );
			float halfW1 = Math.Max( center1.x - r1.x, r1.right - center1.x );
			float halfH1 = Math.Max( center1.y - r1.y, r1.bottom - center1.y );
			point center2 = r2.Centre( );
			float halfW2 = Math.Max( center2.x - r2.x, r2.right - center2.x );
			float halfH2 = Math.Max( center2.y - r2.y, r2.bottom - center2.y );

			if( ( Math.Abs( center1.x - center2.x ) - halfW1 - halfW2 ) <= 0f && ( Math.Abs( center1.y - center2.y ) - halfH1 - halfH2 ) <= 0f )
				return true;
			/* they are not */
			return false;
		}

		public bool Contains( float _x, float _y ) => ( _x >= x ) && ( _x <= ( x + w ) ) && ( _y >= y ) && ( _y <= ( y + h ) );


		public point Centre( ) => new point( x + ( w * 0.5f ), y + ( h * 0.5f ) );

		public void Centre( out float _x, out float _y )
		{
			_x = x + ( w * 0.5f );
			_y = y + ( h * 0.5f );
		}

		/// <summary>
		/// Compares the four floats exactly, with no tolerance.
		/// </summary>
		public Boolean Equals( rect _compare )
		{
			if( _compare == null )
				return ( false );

			return (
				( _compare.x == x ) &&
				( _compare.y == y ) &&
				( _compare.w == w ) &&
				( _compare.h == h )
				);
		}

		/// <summary>
		/// Width and height are floored separately from the origin, so the right and bottom edges
		/// can move by up to one unit.
		/// </summary>
		public void Floor( )
		{
			x = ( float )Math.Floor( x );
			y = ( float )Math.Floor( y );
			w = ( float )Math.Floor( w );
			h = ( float )Math.Floor( h );
		}

		/// <summary>
		/// Returns a new rectangle grown by _extrusion on every side, leaving this one unchanged; a
		/// negative value shrinks it.
		/// </summary>
		public rect Extrude( float _extrusion )
		{
			var r = new rect( this );
			r.x -= _extrusion;
			r.y -= _extrusion;
			r.w += _extrusion * 2;
			r.h += _extrusion * 2;
			return ( r );
		}

		public override String ToString( )
		{
			return ( "[" + x.ToString( ) + ", " + y.ToString( ) + ", " + w.ToString( ) + ", " + h.ToString( ) + "]" );
		}

		/// <summary>
		/// Builds the bounding box through the edge-based constructor.
		/// </summary>
		public static rect Union( rect _r0, rect _r1 )
		{
			float l = Math.Min( _r0.left, _r1.left );
			float r = Math.Max( _r0.right, _r1.right );
			float t = Math.Min( _r0.top, _r1.top );
			float b = Math.Max( _r0.bottom, _r1.bottom );
			return new rect( l, t, r, b );
		}
	}
}
