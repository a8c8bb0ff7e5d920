/*
 * A mutable integer 2-D point that serialises as a data contract, with value equality, arithmetic
 * and an explicit conversion to point. Two instances are equal when both x and y match, whatever
 * their identity.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Integer 2-D point; a reference type like point (callers compare it to null).
    /// </summary>
    [DataContract]
    public class ipoint : ICloneable
    {
        [DataMember]
        public int x { get; set; }
        [DataMember]
        public int y { get; set; }

        public ipoint()
        {
        }

        public ipoint(int _x, int _y)
        {
            x = _x;
            y = _y;
        }

        public ipoint(ipoint _point)
        {
            x = _point.x;
            y = _point.y;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public ipoint Clone()
        {
            return new ipoint(this);
        }

        /// <summary>
        /// A null ipoint converts to a null point instead of throwing.
        /// </summary>
        public static explicit operator point(ipoint _p)
        {
            return (_p == null) ? null : new point(_p);
        }

        public static ipoint operator +(ipoint _a, ipoint _b)
        {
            return new ipoint(_a.x + _b.x, _a.y + _b.y);
        }

        public static ipoint operator -(ipoint _a, ipoint _b)
        {
            return new ipoint(_a.x - _b.x, _a.y - _b.y);
        }

        /// <summary>
        /// ReferenceEquals makes two nulls equal, and the object casts stop the null checks from
        /// calling this operator again.
        /// </summary>
        public static bool operator ==(ipoint _lhs, ipoint _rhs)
        {
            if (Object.ReferenceEquals(_lhs, _rhs))
                return true;
            if ((object)_lhs == null || (object)_rhs == null)
                return false;
            return _lhs.x == _rhs.x && _lhs.y == _rhs.y;
        }

        public static bool operator !=(ipoint _lhs, ipoint _rhs)
        {
            return !(_lhs == _rhs);
        }

        public override bool Equals(object _obj)
        {
            // A null or non-ipoint argument becomes null through the cast, so the result is false.
            return this == (_obj as ipoint);
        }

        public override int GetHashCode()
        {
            // Points with the same x and y hash alike, as equality needs; for example, (1, 2)
            // gives 397 ^ 2 = 399.
            return (x * 397) ^ y;
        }

        public override string ToString()
        {
            // The invariant culture keeps the text the same in every locale, for example "[3,
            // -4]".
            return "[" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + "]";
        }
    }
}
