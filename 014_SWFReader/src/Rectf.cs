/*
 * Float version of Rect with the same bounds and overlap rule, plus exact equality and containment
 * tests.
 */
namespace SWFReader
{
	public class Rectf
	{
		public float minX { get; set; }
		public float maxX { get; set; }
		public float minY { get; set; }
		public float maxY { get; set; }

        public Rectf()
        {
            minX = 0;
            maxX = 0;
            minY = 0;
            maxY = 0;
        }

        public Rectf(float _maxX, float _maxY)
        {
            minX = 0;
            minY = 0;
            maxX = _maxX;
            maxY = _maxY;
        }

        /// <summary>
        /// Arguments come as minX, maxX, minY, maxY, not as two corner points.
        /// </summary>
        public Rectf(float _minX, float _maxX, float _minY, float _maxY)
        {
            minX = _minX;
            maxX = _maxX;
            maxY = _maxY;
            minY = _minY;
        }

        public Rectf(Rectf _src)
        {
            minX = _src.minX;
            maxX = _src.maxX;
            minY = _src.minY;
            maxY = _src.maxY;
        }

        public bool Overlaps(Rectf _other)
        {
            if (minX < _other.maxX && maxX >= _other.minX && minY < _other.maxY && maxY >=_other.minY)
            { return true; }
            return false;
        }

        /// <summary>
        /// Compares all four bounds with exact float equality. This overloads rather than overrides
        /// object.Equals, so collections that use default equality do not call it.
        /// </summary>
        public bool Equals(Rectf _other)
        {
            if (minX == _other.minX && maxX == _other.maxX && minY == _other.minY && maxY == _other.maxY)
            { return true; }
            return false;
        }

        /// <summary>
        /// All bounds are inclusive, so a rectangle contains itself and also contains one that
        /// shares its edges.
        /// </summary>
        public bool Contains(Rectf _other)
        {
            if (_other.minX >= minX && _other.maxX <= maxX && _other.minY >= minY && _other.maxY <= maxY)
            { return true; }
            return false;
        }
    }
}
