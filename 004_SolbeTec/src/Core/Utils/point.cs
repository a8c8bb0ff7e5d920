/*
 * Defines a serializable two-dimensional point with float coordinates. It offers arithmetic
 * operators, exact value equality, distance, direction and rotation helpers, and a text form.
 * ToString writes the form "[x, y]" using the invariant culture, and both the string constructor
 * and TryParse read that form back. Every operator and helper returns a new point and leaves its
 * operands unchanged.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// DataContract with DataMember on x and y means only these two properties take part in
    /// data-contract serialization.
    /// </summary>
    [DataContract]
    public class point : ICloneable
    {
        [DataMember]
        public float x { get; set; }
        [DataMember]
        public float y { get; set; }

        public point()
        {

        }

        public point(float _x, float _y)
        {
            x = _x;
            y = _y;

        }
        public point(ipoint _point)
        {
            x = _point.x;
            y = _point.y;
        }
        public point(point _point)
        {
            x = _point.x;
            y = _point.y;
        }

		/// <summary>
		/// If the text does not split into exactly two tokens, the point stays at (0,0). A token
		/// that float.TryParse rejects also becomes 0.
		/// </summary>
		public point(string _point) // Inverse of ToString really
		{
			// Splitting on "[", ", " and "]" with empty entries removed turns "[1.5, -2]" into
			// "1.5" and "-2". A comma with no following space, as in "1,000", stays inside its
			// token, and AllowThousands then reads it as 1000.
			var Tokens = _point.Split(new string[] {"[", ", ", "]"} , StringSplitOptions.RemoveEmptyEntries);
			if(Tokens.Length != 2)
			{
				return;
			}
			float TkX = 0, TkY = 0;
			
			float.TryParse(Tokens[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out TkX);
			float.TryParse(Tokens[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out TkY);
			x = TkX;
			y = TkY;
		}
		
		/// <summary>
		/// Returns true whenever exactly two tokens are found, even if a token does not parse as a
		/// number; that coordinate becomes 0.
		/// </summary>
		public static bool TryParse(string _value, out point _point)
		{
			_point = null;
			try
			{
				var Tokens = _value.Split(new string[] {"[", ", ", "]"} , StringSplitOptions.RemoveEmptyEntries);
				if(Tokens.Length != 2)
				{
					return false;
				}
				float TkX, TkY;
			
				float.TryParse(Tokens[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out TkX);
				float.TryParse(Tokens[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out TkY);
				_point = new point(TkX, TkY);
				return true;
			}
			catch(Exception Ex)
			{
				// A null _value makes Split throw, so the call lands here and TryParse returns
				// false with _point still null.
				YYDebug.PrintException("point.TryParse failed", Ex);
			}
			
			return false;
		}

        object ICloneable.Clone()
        {
            return Clone();
        }

        public point Clone()
        {
            return new point(this);
        }

        public static point operator +(point _a, point _b)
        {
            return new point(_a.x + _b.x, _a.y + _b.y);
        }
        public static point operator +(point _a, float _b)
        {
            return new point(_a.x + _b, _a.y + _b);
        }
        public static point operator +(float _b, point _a)
        {
            return new point(_b + _a.x, _b + _a.y);
        }
        public static point operator +(point _a, ipoint _b)
        {
            return new point(_a.x + _b.x, _a.y + _b.y);
        }
        public static point operator -(point _a, point _b)
        {
            return new point(_a.x - _b.x, _a.y - _b.y);
        }
        public static point operator -(point _a, float _b)
        {
            return new point(_a.x - _b, _a.y - _b);
        }
        public static point operator -(float _b, point _a)
        {
            return new point(_b - _a.x, _b - _a.y);
        }

        /// <summary>
        /// Arithmetic is done in double and narrowed back to float for each coordinate.
        /// </summary>
        public static point operator /(point _a, double _b)
        {
            return new point((float)(_a.x / _b), (float)(_a.y / _b));
        }
        public static point operator *(point _a, double _b)
        {
            return new point((float)(_a.x * _b), (float)(_a.y * _b));
        }
        public static point operator *(double _b, point _a)
        {
            return new point((float)(_a.x * _b), (float)(_a.y * _b));
        }

        public static bool operator ==(point _lhs, point _rhs)
        {
            // Checking reference equality first makes two null operands compare equal without
            // dereferencing either one.
            if (Object.ReferenceEquals(_lhs, _rhs))
            {
                return true;
            }
            if ((object)_lhs == null || (object)_rhs == null)
            {
                return false;
            }

            // Coordinates are compared exactly, so values that differ only by rounding are
            // unequal.
            return _lhs.x == _rhs.x && _lhs.y == _rhs.y;
        }

        public static bool operator !=(point _lhs, point _rhs)
        {
            return !(_lhs == _rhs);
        }

        //Calculates angle between this point in another in degrees. Assumes an image space (i.e. starts at 90 and goes clockwise to 360)
        public double Direction(point pt)
        {
            // Atan2 gives a value in (-180,180], so the result falls in [0,360). For example, a
            // target at dx=0, dy=-1 gives atan2 = -90, and (360+90)%360 = 90. A target at dy=+1
            // gives 270, and one at dx=+1, dy=0 gives 0.
            return (360.0d - Math.Atan2(pt.y - y, pt.x - x) * (180.0d / Math.PI)) % 360.0d;
        }

        //Skips the square root, more efficient when only comparing distances.
        public double DistanceSquared(point pt)
        {
            double distX = (pt.x - x);
            distX *= distX;

            double distY = (pt.y - y);
            distY *= distY;


            return distX + distY;
        }

        //See DistanceSquared, for efficiency
        public double Distance(point pt)
        {
            return Math.Sqrt(DistanceSquared(pt));
        }
        //See DistanceSquared, for efficiency
        public double Distance(float _x, float _y)
        {
            return Math.Sqrt(DistanceSquared(new point(_x, _y)));
        }

        public point Rotate(point origin, float angle)
        {
            double rad = angle * (Math.PI / 180.0d);
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            // The point is rotated about origin by angle degrees. At 90 degrees, cos is 0 and sin
            // is 1, so (1,0) about (0,0) maps to about (0,-1), with float rounding.
            return new point((float)((x - origin.x) * cosA + (y - origin.y) * sinA),
                             (float)((y - origin.y) * cosA - (x - origin.x) * sinA)) + origin;
        }

        public override string ToString()
        {
            return "[" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + "]";
        }
    }
}
