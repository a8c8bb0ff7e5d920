/*
 * Mutable two-component float vector offering length, dot product, in-place normalisation and
 * exact component equality.
 */
using System;

namespace SWFReader
{
    public sealed class Vec2f
    {
        private float _x;

        private float _y;

        public Vec2f()
        {
            X = 0.0f;
            Y = 0.0f;
        }

        public Vec2f(float _x, float _y)
        {
            X = _x;
            Y = _y;
        }

        public Vec2f(int _x, int _y)
        {
            X = _x;
            Y = _y;
        }

        public Vec2f(Vec2f _src)
        {
            X = _src.X;
            Y = _src.Y;
        }

        public float X
        {
            get
            {
                return _x;
            }
            set
            {
                _x = value;
            }
        }

        public float Y
        {
            get
            {
                return _y;
            }
            set
            {
                _y = value;
            }
        }

        /// <summary>
        /// Divides both components by the length, e.g. (3,4) has length 5 and becomes (0.6,0.8),
        /// returning false; a zero-length vector would divide by zero, so it is left at (0,0) and
        /// true is returned.
        /// </summary>
        public bool Normalise()
        {
            var num = Length();
            if (num == 0.0)
            {
                X = 0.0f;
                Y = 0.0f;
                return true;
            }
            X /= num;
            Y /= num;
            return false;
        }

        public float Dot(Vec2f _vec)
        {
            return (X * _vec.X) + (Y * _vec.Y);
        }

        /// <summary>
        /// Squares and sums in float, takes the root in double, then narrows back to float.
        /// </summary>
        public float Length()
        {
            return (float) Math.Sqrt((double)(X * X + Y * Y));
        }

        /// <summary>
        /// Exact float comparison of both components; this overload does not override object.Equals
        /// or GetHashCode, and a null argument throws.
        /// </summary>
        public bool Equals(Vec2f _othervec)
        {
            return X == _othervec.X && Y == _othervec.Y;
        }
    }
}
