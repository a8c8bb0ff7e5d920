/*
 * A float axis-aligned rectangle kept as min and max on each axis. Besides copying, it offers
 * tests for overlap, exact equality and containment against another Rectf.
 */
namespace SWFReader
{
	using System;

	public sealed class Rectf
	{
		private float mMinX;
		private float mMaxX;
		private float mMinY;
		private float mMaxY;

		public float minX { get { return mMinX; } set { mMinX = value; } }
		public float maxX { get { return mMaxX; } set { mMaxX = value; } }
		public float minY { get { return mMinY; } set { mMinY = value; } }
		public float maxY { get { return mMaxY; } set { mMaxY = value; } }


		public Rectf()
		{
			this.minX = 0;
			this.maxX = 0;
			this.minY = 0;
			this.maxY = 0;
		}

		public Rectf(float _maxX, float _maxY)
		{
			this.minX = 0;
			this.minY = 0;
			this.maxX = _maxX;
			this.maxY = _maxY;
		}

		/// <summary>
		/// Argument order is minX, maxX, minY, maxY, both X values first and then both Y values.
		/// </summary>
		public Rectf(float _minX, float _maxX, float _minY, float _maxY)
		{
			this.minX = _minX;
			this.maxX = _maxX;
			this.maxY = _maxY;
			this.minY = _minY;
		}

		public Rectf(Rectf _src)
		{
			this.minX = _src.minX;
			this.maxX = _src.maxX;
			this.minY = _src.minY;
			this.maxY = _src.maxY;
		}

		/// <summary>
		/// Same asymmetric test as the integer Rect: min edges are strict and max edges inclusive.
		/// Touching edges therefore count as overlapping from one side only.
		/// </summary>
		public Boolean Overlaps(Rectf _other)
		{
			if (this.minX < _other.maxX && this.maxX >= _other.minX &&
			    this.minY < _other.maxY && this.maxY >= _other.minY)
			{
				return true;
			}
			return false;
		}

        /// <summary>
        /// All four edges are compared exactly as floats, and a null argument throws.
        /// </summary>
        public bool Equals(Rectf _other)
        {
            if ((minX == _other.minX) && (maxX == _other.maxX) && (minY == _other.minY) && (maxY == _other.maxY))
                return true;
            return false;
        }

        /// <summary>
        /// Edges are inclusive, so a rectangle contains itself. [0,10]x[0,10] contains [0,10]x[2,5]
        /// but not [0,10.5]x[2,5].
        /// </summary>
        public bool Contains(Rectf _other)
        {
            if (_other.minX >= minX && _other.maxX <= maxX && _other.minY >= minY && _other.maxY <= maxY)
                return true;
            return false;
        }
	}
}
