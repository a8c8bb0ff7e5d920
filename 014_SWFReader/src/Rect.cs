/*
 * Integer axis-aligned rectangle, stored as separate min and max bounds per axis, with an overlap
 * test.
 */
namespace SWFReader
{
	public class Rect
	{
		public int minX { get; set; }
		public int maxX { get; set; }
		public int minY { get; set; }
		public int maxY { get; set; }

        public Rect()
        {
            minX = 0;
            maxX = 0;
            minY = 0;
            maxY = 0;
        }

        public Rect(int _maxX, int _maxY)
        {
            minX = 0;
            minY = 0;
            maxX = _maxX;
            maxY = _maxY;
        }

        public Rect(int _minX, int _maxX, int _minY, int _maxY)
        {
            minX = _minX;
            maxX = _maxX;
            maxY = _maxY;
            minY = _minY;
        }

        public Rect(Rect _src)
        {
            minX = _src.minX;
            maxX = _src.maxX;
            minY = _src.minY;
            maxY = _src.maxY;
        }

        /// <summary>
        /// The min-side tests are strict and the max-side tests inclusive, so touching edges count
        /// only one way: a rectangle spanning x 0..10 overlaps one spanning 10..20, but the 10..20
        /// one does not overlap the 0..10 one.
        /// </summary>
        public bool Overlaps(Rect _other)
        {
            if (minX < _other.maxX && maxX >= _other.minX && minY < _other.maxY && maxY >=_other.minY)
            { return true; }
            return false;
        }
    }
}
