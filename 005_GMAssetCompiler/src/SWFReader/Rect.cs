/*
 * An integer axis-aligned rectangle kept as min and max on each axis, with a copy constructor and
 * an overlap test.
 */
namespace SWFReader
{
	using System;

	public sealed class Rect
	{
		private Int32 mMinX;
		private Int32 mMaxX;
		private Int32 mMinY;
		private Int32 mMaxY;

		public Int32 minX { get { return mMinX; } set { mMinX = value; } }
		public Int32 maxX { get { return mMaxX; } set { mMaxX = value; } }
		public Int32 minY { get { return mMinY; } set { mMinY = value; } }
		public Int32 maxY { get { return mMaxY; } set { mMaxY = value; } }


		public Rect()
		{
			this.minX = 0;
			this.maxX = 0;
			this.minY = 0;
			this.maxY = 0;
		}

		/// <summary>
		/// Anchors the rectangle at the origin and uses the arguments as its far corner.
		/// </summary>
		public Rect(Int32 _maxX, Int32 _maxY)
		{
			this.minX = 0;
			this.minY = 0;
			this.maxX = _maxX;
			this.maxY = _maxY;
		}

		/// <summary>
		/// Argument order is minX, maxX, minY, maxY, both X values first and then both Y values.
		/// </summary>
		public Rect(Int32 _minX, Int32 _maxX, Int32 _minY, Int32 _maxY)
		{
			this.minX = _minX;
			this.maxX = _maxX;
			this.maxY = _maxY;
			this.minY = _minY;
		}

		public Rect(Rect _src)
		{
			this.minX = _src.minX;
			this.maxX = _src.maxX;
			this.minY = _src.minY;
			this.maxY = _src.maxY;
		}

		/// <summary>
		/// Min edges are tested strictly and max edges inclusively, so the answer can depend on the
		/// receiver. On x, [0,10] against [10,20] overlaps because 0&lt;20 and 10&gt;=10. The
		/// reverse, [10,20] against [0,10], fails because 10&lt;10 is false.
		/// </summary>
		public Boolean Overlaps(Rect _other)
		{
			if (this.minX < _other.maxX && this.maxX >= _other.minX &&
			    this.minY < _other.maxY && this.maxY >= _other.minY)
			{
				return true;
			}
			return false;
		}
	}
}
