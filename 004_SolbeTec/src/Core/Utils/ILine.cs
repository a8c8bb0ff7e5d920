/*
 * Keeps a line segment's slope, a flag for lines that are neither vertical nor horizontal, and its
 * y-intercept in step with its two endpoints. Assigning either endpoint through its property
 * reruns Calculate, which does nothing until both endpoints are set. IntersectsWith first rejects
 * points outside the segment's bounding box widened by the allowed offset, then measures the
 * perpendicular distance to the infinite line through both points. PointDistance returns a signed
 * distance plus the projection onto the segment, and copies clone each endpoint.
 */
using System;
using System.Net;
using System.Xml.Serialization;

namespace SolbeTec.Core.Utils
{
    public class iline : ICloneable, IEquatable <iline> 
    {
        /// <summary>
        /// Rise over run between the left and right endpoints; it stays 0 for vertical and
        /// horizontal lines, so Sloped tells which of those cases applies.
        /// </summary>
        public float  Slope { get; private set; }
        public bool     Sloped { get; private set; }
        /// <summary>
        /// For a vertical line Slope is 0, so this is just StartPoint.y.
        /// </summary>
        public float  YIntersect { get; private set; }

        ipoint m_startPoint;
        ipoint m_endPoint;

        /// <summary>
        /// Each assignment calls Calculate, so the derived values follow any newly assigned point.
        /// </summary>
        public ipoint StartPoint 
        { 
            get { return m_startPoint; }
            set 
            { 
                m_startPoint = value;
            Calculate();
        }
        }
        public ipoint EndPoint 
        { 
            get { return m_endPoint; }
            set 
            { 
                m_endPoint = value;
            Calculate();
        }
        }
        #region ### Constructors #####################################################################
        public iline() { }
        public iline(ipoint _start) : this() { StartPoint = _start; }
        /// <summary>
        /// StartPoint is assigned first, and Calculate returns early; assigning EndPoint then
        /// computes the values.
        /// </summary>
        public iline(ipoint _start, ipoint _end) : this(_start) { EndPoint = _end; }
        /// <summary>
        /// Reads both endpoints of _other and clones each through ipoint.Clone, so a line with a
        /// missing endpoint cannot be copied here.
        /// </summary>
        public iline(iline _other): this()
        {
            StartPoint=(ipoint)_other.StartPoint.Clone();
            EndPoint=(ipoint)_other.EndPoint.Clone();
        }
        #endregion
        #region ### IntersectsWith(ipoint _point, float _allowedOffset) ################################
        public bool IntersectsWith(ipoint _point, float _allowedOffset = 1f)
		{
			float dist;
			return IntersectsWith(_point, out dist, _allowedOffset);
		}
        #endregion
		#region ### IntersectsWith(ipoint _point, out float _distance, float _allowedOffset) ################################
		/// <summary>
		/// _distance stays -1 when the bounding-box test rejects the point. Example: segment
		/// (0,0)-(10,0), point (5,1), offset 2: the box test passes, the cross term is |0*5 - 10*1
		/// + 0 - 0| = 10, the length is 10, and the distance is 1 &lt; 2, so the result is true.
		/// </summary>
		public bool IntersectsWith(ipoint _point, out float _distance, float _allowedOffset = 1f)
		{
			_distance = -1f;
			ipoint sp, ep;

			// Order points so that x.smaller = sp.x
			if (StartPoint.x <= EndPoint.x) { sp = StartPoint; ep = EndPoint; }
			else { sp = EndPoint; ep = StartPoint; }

			// Quick test
			if (_point.x + _allowedOffset < sp.x || ep.x < _point.x - _allowedOffset) return false;
			// The points were ordered by x only, so the y range needs Min and Max.
			if (_point.y + _allowedOffset < Math.Min(sp.y, ep.y) || Math.Max(sp.y, ep.y) < _point.y - _allowedOffset) return false;

			ipoint p0 = StartPoint;
			ipoint p1 = EndPoint;

			// The absolute cross term is twice the triangle area. Dividing it by the segment
			// length gives the perpendicular distance. When both endpoints coincide the divisor is
			// 0, the float result is infinity or NaN, and the comparison below is false.
			int crossProduct = System.Math.Abs((p1.y - p0.y) * _point.x - (p1.x - p0.x) * _point.y + p1.x * p0.y - p1.y * p0.x);
			_distance = crossProduct / (float)Math.Sqrt((p1.y - p0.y)* (p1.y - p0.y) + (p1.x - p0.x) * (p1.x - p0.x));
			return _distance < _allowedOffset;
		}
		#endregion
		//Calculates the distance between a given point and this line.
		//Also returns the distance from StartPoint of the closest point on the line to the given point (_distanceAlong)
		public float PointDistance(ipoint _point, out float _distanceAlong)
		{
			// The distance is signed by side, and _distanceAlong is a fraction of the segment
			// length. Example: start (0,0), end (10,0), point (5,3): cross = 5*0 + 3*-10 = -30, so
			// the distance is -30/10 = -3, and the projection is 50/100 = 0.5, the midpoint.
			float dx = _point.x - StartPoint.x;
			float dy = _point.y - StartPoint.y;

			float kvx = EndPoint.x - StartPoint.x;
			float kvy = EndPoint.y - StartPoint.y;

			float cross = dx * kvy + dy * -kvx;

			float len_sqr = kvx * kvx + kvy * kvy;

			float distance = cross / (float)Math.Sqrt(len_sqr);

			float projection = (dx * kvx + dy * kvy) / len_sqr;

			_distanceAlong = projection;

			return distance;
		}
        #region ### Calculate ############################################################################
        /// <summary>
        /// Example: start (4,6), end (0,2) orders to sp (0,2), ep (4,6). Slope = 4/4f = 1 and
        /// YIntersect = 6 - 1*4 = 2. The float cast avoids integer division.
        /// </summary>
        public void Calculate()
        {
            // We can't calculate values which aren't even there
            if (EndPoint == null || StartPoint == null) return;

            ipoint sp, ep;

            // Order points so that x.smaller = sp.x
            if (StartPoint.x <= EndPoint.x) { sp = StartPoint; ep = EndPoint; }
            else { sp = EndPoint; ep = StartPoint; }


            // Validations for a valid start- and endstart (not vertical, not horizontal)
            Sloped = (StartPoint.x == EndPoint.x || StartPoint.y == EndPoint.y) ? false : true;
            Slope = (Sloped) ? (ep.y - sp.y) / (float)(ep.x - sp.x) : 0;

            YIntersect = StartPoint.y - (Slope * StartPoint.x);
        }
        #endregion

		public object Clone()
		{
		    return new iline(this);
		}

        /// <summary>
        /// Endpoints are compared in order, so a reversed segment is not equal. A null argument
        /// throws when its StartPoint is read.
        /// </summary>
        public bool Equals(iline _compare)
        {
            return _compare.StartPoint.Equals(StartPoint) &&
                _compare.EndPoint.Equals(EndPoint);
        }
    }
}
