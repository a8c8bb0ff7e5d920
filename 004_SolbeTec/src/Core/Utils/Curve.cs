/// @file  Curve.cs
/// @brief Stores and computes information about a single curve.

using System;
using System.Collections.Generic;

using System.Linq;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Generic curve class. Holds a list of control points and computes curves based on its type.
    /// </summary>
    public class Curve
    {
        /// <summary>
        /// List of control points stored in this curve.
        /// </summary>
        private List<point> m_ControlPoints = new List<point>();

        /// <summary>
        /// Reusable point list for point computations. 
        /// Saves on GC overhead for curves that are frequently updated (e.g. Animation Editor)
        /// </summary>
        private List<point> m_reuseComputeList = null;

        /// <summary>
        /// Type of interpolation performed between control points
        /// </summary>
        private CurveType m_Type = CurveType.Linear;
        /// <summary>
        /// Reconnect start and end points to form complete loop.
        /// </summary>
        private bool m_ClosedPath = false;

        /// <summary>
        /// Interpolation method used in computations and when saving/loading.
        /// </summary>
        public CurveType Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                m_Type = value;
            }
        }
        /// <summary>
        /// Reconnect start and end points to form complete loop.
        /// </summary>
        public bool isClosed
        {
            get
            {
                return m_ClosedPath;
            }
            set
            {
                m_ClosedPath = value;
            }
        }
        /// <summary>
        /// Number of points currently present in this curve. 
        /// This does not include interpolated points.
        /// </summary>
        public int Count
        {
            get
            {
                return m_ControlPoints.Count;
            }
        }

        /// <summary>
        /// List of control points forming this curve.
        /// List can be set to alter content.
        /// </summary>
        public List<point> ControlPoints
        {
            get { return m_ControlPoints; }
            // The assigned list itself becomes the stored list, so later changes made through the
            // caller's reference show up in this curve.
            set { m_ControlPoints = value; }
        }

        /// <summary>
        /// Gets or sets the point at the specified index.
        /// </summary>
        public point this[int _index]
        {
            get
            {
                // Out-of-range reads return a default point, and out-of-range writes are ignored.
                if (_index > -1 && _index < m_ControlPoints.Count)
                    return m_ControlPoints[_index];
                else
                    return new point();
            }
            set
            {
                if (_index > -1 && _index < m_ControlPoints.Count)
                    m_ControlPoints[_index] = value;
            }
        }

        /// <summary>
        /// First control point used in this curve.
        /// </summary>
        public point Start
        {
            get
            {
                // An empty curve yields a default point rather than throwing.
                if (m_ControlPoints.Count() == 0)
                    return new point();
                return m_ControlPoints[0];
            }
        }

        /// <summary>
        /// Last control point used in this curve.
        /// </summary>
        public point End
        {
            get
            {
                if (m_ControlPoints.Count() == 0)
                    return new point();
                return m_ControlPoints[Count - 1];
            }
        }

        /// <summary>
        /// Enable the use of a re-usable point list for calculations rather than creating it from scratch each time.
        /// Allows clearing of the list when modifications are made in real time, without putting too much pressure
        /// on the GC (see animation editor)
        /// </summary>
        public bool ReuseComputeList { get; set; } = false;

        /// <summary>
        ///  Remove all control points.
        /// </summary>
        public void Clear()
        {
            m_ControlPoints.Clear();
        }

        /// <summary>
        /// Adds a point to end of this curve.
        /// </summary>
        /// <param name="_point"></param>
        public void AddPoint(ipoint _point, int _index = -1)
        {
            AddPoint((point)_point, _index);
        }

        /// <summary>
        /// Adds a point to end of this curve.
        /// </summary>
        /// <param name="_point"></param>
        public void AddPoint(point _point, int _index = -1)
        {
            // -1 appends, and an index inside the list inserts before that point. Any other index,
            // including Count, adds nothing.
            if (_index == -1)
                m_ControlPoints.Add(_point);
            if (_index > -1 && _index < m_ControlPoints.Count)
                m_ControlPoints.Insert(_index, _point);
        }

        /// <summary>
        /// Adds points to the end of this curve.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="_index"></param>
        public void AddPoints(IEnumerable<ipoint> points, int _index = -1)
        {
            AddPoints(points.Select(_p => (point)_p).ToList(), _index);
        }

        /// <summary>
        /// Adds points to the end of this curve.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="_index"></param>
        public void AddPoints(List<point> points, int _index = -1)
        {
            // Same index rules as AddPoint.
            if (_index == -1)
                m_ControlPoints.AddRange(points);
            if (_index > -1 && _index < m_ControlPoints.Count)
                m_ControlPoints.InsertRange(_index, points);
        }

        /// <summary>
        /// Removes the specified control point.
        /// </summary>
        /// <param name="_index"></param>
        public void RemovePointAtIndex(int _index)
        {
            if (_index > -1 && _index < m_ControlPoints.Count)
                m_ControlPoints.Remove(m_ControlPoints[_index]);
        }

        /// <summary>
        /// Removes the specified control point
        /// </summary>
        /// <param name="_point"></param>

        public void RemovePoint(point _point)
        {
            m_ControlPoints.Remove(_point);
        }

        /// <summary>
        /// Sets the type of curve interpolation used.
        /// </summary>
        /// <param name="_type"></param>
        public void SetType(CurveType _type)
        {
            m_Type = _type;
        }

        /// <summary>
        /// Computes the combined length of the curve based on control points
        /// </summary>
        /// <returns></returns>
        public float Length()
        {
            float len = 0.0f;

            if (m_ControlPoints.Count == 0)
                return len;

            // Adds the straight-line distance between consecutive control points, whatever the
            // curve type and without a closing segment; (0,0) to (3,4) adds 5.
            for (int iter = 1; iter < m_ControlPoints.Count; iter++)
            {
                len += (float)Math.Sqrt((m_ControlPoints[iter].x - m_ControlPoints[iter - 1].x) * (m_ControlPoints[iter].x - m_ControlPoints[iter - 1].x) +
                                (m_ControlPoints[iter].y - m_ControlPoints[iter - 1].y) * (m_ControlPoints[iter].y - m_ControlPoints[iter - 1].y));
            }

            return len;
        }

        /// <summary>
        /// Calculate interpolated points based on control points and curve type
        /// </summary>
        /// <param name="_iterations"></param>
        /// <returns></returns>
        public List<point> ComputePoints(int _iterations, bool _reuseComputeList = true)
        {
            List<point> _outList;
            if (_reuseComputeList)
            {
                if (ReuseComputeList)
                {
                    // The held list is cleared only when ReuseComputeList is on. It is also only
                    // stored below under that condition.
                    m_reuseComputeList?.Clear();
                }

                _outList = (ReuseComputeList ? m_reuseComputeList : null) ?? new List<point>(m_ControlPoints.Count * _iterations);
            }
            else
                _outList = new List<point>(m_ControlPoints.Count * _iterations);

            switch (m_Type)
            {
                case CurveType.Linear:
                    _outList.AddRange(m_ControlPoints);
                    if (m_ClosedPath && m_ControlPoints.Count > 0)
                        _outList.Add(m_ControlPoints[0]);
                    break;
                case CurveType.Spline:
                    _outList.AddRange(m_ControlPoints);
                    if (m_ControlPoints.Count == 0)
                        break;
                    // The first and last points are doubled so the four-point groups also reach
                    // the first and last control points.
                    _outList.Insert(0, m_ControlPoints[0]);
                    _outList.Add(m_ControlPoints[m_ControlPoints.Count - 1]);
                    var splineInput = new List<point>(_outList);
                    _outList.Clear();
                    ComputeCubicSpline(splineInput, ref _outList, _iterations);
                    break;
                case CurveType.Bezier:
                    ComputeBezierCurve(m_ControlPoints,
                            ref _outList,
                            _iterations);
                    break;
                case CurveType.Path:
                    ComputeGMPath(m_ControlPoints,
                            ref _outList,
                            _iterations, m_ClosedPath);
                    break;
                case CurveType.CentripetalCatmullRom:
                    //don't clamp x; 
                    ComputeCentripetalCatmullRom(m_ControlPoints, ref _outList, _iterations, m_ClosedPath);
                    break;
            }

            // The result is kept only when both the argument and the property allow it, so the
            // next such call fills and returns this same list instance.
            if (_reuseComputeList && ReuseComputeList)
            {
                m_reuseComputeList = _outList;
            }

            return _outList;
        }

        /// <summary>
        /// Computes a simple cubic spline through the control points.
        /// </summary>
        /// <param name="_controlPoints"></param>
        /// <param name="_outList"></param>
        /// <param name="_iterations"></param>
        private static void ComputeCubicSpline(IList<point> _controlPoints, ref List<point> _outList, int _iterations)
        {
            if (_iterations == 0 || _controlPoints.Count < 3)
                return;

            float stepSize = 1.0f / _iterations;

            for (int iter = 0; iter < _controlPoints.Count - 3; iter++)
            {
                //x
                float a3x = _controlPoints[iter + 3].x - _controlPoints[iter + 2].x - _controlPoints[iter].x + _controlPoints[iter + 1].x;
                // These coefficients make each segment run from the second to the third point of
                // its group of four. At u = 0 the value is a0, the second point, and at u = 1 the
                // terms sum to the third point.
                float a2x = _controlPoints[iter].x - _controlPoints[iter + 1].x - a3x;
                float a1x = _controlPoints[iter + 2].x - _controlPoints[iter].x;
                float a0x = _controlPoints[iter + 1].x;
                //y
                float a3y = _controlPoints[iter + 3].y - _controlPoints[iter + 2].y - _controlPoints[iter].y + _controlPoints[iter + 1].y;
                float a2y = _controlPoints[iter].y - _controlPoints[iter + 1].y - a3y;
                float a1y = _controlPoints[iter + 2].y - _controlPoints[iter].y;
                float a0y = _controlPoints[iter + 1].y;

                // index reaches _iterations, so both ends of each segment are emitted and
                // neighbouring segments repeat their shared point. Floor snaps the results to
                // whole units.
                for (int index = 0; index <= _iterations; index++)
                {
                    float u = index * stepSize;
                    _outList.Add(new point()
                    {
                        x = (float)Math.Floor(a3x * u * (u * u) + a2x * (u * u) + a1x * u + a0x),
                        y = (float)Math.Floor(a3y * u * (u * u) + a2y * (u * u) + a1y * u + a0y)
                    });
                }
            }
        }

        /// <summary>
        /// Calculates bezier curve points
        /// </summary>
        /// <param name="_controlPoints"></param>
        /// <param name="_outList"></param>
        /// <param name="_iterations"></param>
        public static void ComputeBezierCurve(IList<point> _controlPoints, ref List<point> _outList, int _iterations)
        {
            if (_iterations == 0 && _controlPoints.Count() % 4 != 0)
                return;

            float stepSize = 1.0f / _iterations;

            // Control points are taken in separate groups of four, with u running from 0 to 1
            // inclusive. Leftovers are dropped, so 9 points give groups 0-3 and 4-7 and point 8 is
            // unused.
            for (int iter = 0; iter < _controlPoints.Count - 3; iter += 4)
            {
                for (int index = 0; index <= _iterations; index++)
                {
                    float u = stepSize * index;
                    float ui = 1 - u;
                    _outList.Add(new point()
                    {
                        x = (float)(_controlPoints[iter + 3].x * u * u * u + _controlPoints[iter + 2].x *
                                         3 * u * u * ui + _controlPoints[iter + 1].x * 3 * u * ui * ui +
                                       _controlPoints[iter + 0].x * ui * ui * ui),
                        y = (float)(_controlPoints[iter + 3].y * u * u * u + _controlPoints[iter + 2].y *
                                  3 * u * u * ui + _controlPoints[iter + 1].y * 3 * u * ui * ui +
                                _controlPoints[iter + 0].y * ui * ui * ui)
                    });
                }
            }
        }

        /// <summary>
        /// Calculates Game Maker style curve with no paramters
        /// </summary>
        /// <param name="_controlPoints"></param>
        /// <param name="_outList"></param>
        /// <param name="_iterations"></param>
        private static void ComputeGMPath(IList<point> _controlPoints, ref List<point> _outList, int _precision, bool _isClosed)
        {
            if (_precision == 0 || _controlPoints.Count == 0)
                return;

            int iterations, pointsSize;
            pointsSize = _controlPoints.Count;

            if (!_isClosed) // If closed, no need for start & end points.
            {
                _outList.Add(_controlPoints[0]);
                // An open path smooths each interior point between the midpoints of its two edges,
                // so 4 points give 2 corners, around points 1 and 2. With fewer than 2 points the
                // loop is skipped and only the first and last points are added. A closed path
                // treats every point as a corner and wraps indices with modulo.
                iterations = pointsSize - 2;
            }
            else
                iterations = pointsSize;

            for (int iter = 0; iter < iterations; ++iter)
            {
                ComputeGMPathPoint(
                    _outList,
                    _precision,
                    (_controlPoints[iter % pointsSize].x + _controlPoints[(iter + 1) % pointsSize].x) * 0.5f,
                    (_controlPoints[iter % pointsSize].y + _controlPoints[(iter + 1) % pointsSize].y) * 0.5f,
                    _controlPoints[(iter + 1) % pointsSize].x,
                    _controlPoints[(iter + 1) % pointsSize].y,
                    (_controlPoints[(iter + 1) % pointsSize].x + _controlPoints[(iter + 2) % pointsSize].x) * 0.5f,
                    (_controlPoints[(iter + 1) % pointsSize].y + _controlPoints[(iter + 2) % pointsSize].y) * 0.5f);
            }

            // A closed path repeats its first generated point to close the loop; an open one ends
            // on the last control point.
            if (_isClosed)
                _outList.Add(_outList[0]);
            else
                _outList.Add(_controlPoints[_controlPoints.Count - 1]);
        }
        /// <summary>
        /// Calculates a centripetal Catmull-Rom curve with no parameters
        /// </summary>
        /// <param name="_controlPoints"></param>
        /// <param name="_outList"></param>
        /// <param name="_iterations"></param>
        /// <param name="_closed"></param>
        /// <param name="_clampX"></param>
        /// <param name="_normaliseY"></param>

        public static void ComputeCentripetalCatmullRom(List<point> _controlPoints, ref List<point> _outList, int _iterations, bool _closed, bool _clampX = false, bool _normaliseY = false)
        {

            ComputeCatmullRom(_controlPoints, ref _outList, _iterations, 0.5f, _closed, _clampX, _normaliseY);
        }


        /// <summary>
        /// Calculates a Catmull-Rom curve with parameters to define the curve's behaviour in regards to node sampling
        /// </summary>
        /// <param name="_controlPoints"></param>
        /// <param name="_outList"></param>
        /// <param name="_iterations"></param>
        /// <param name="_alpha"></param>
        public static void ComputeCatmullRom(List<point> _controlPoints, ref List<point> _outList, int _iterations, float _alpha, bool _closed, bool _clampX = false, bool _normaliseY = false)
        {

            // With zero iterations or fewer than four points there is nothing to interpolate, and
            // the control points are copied as they are.
            if (_iterations == 0 || _controlPoints.Count < 4)
            {
                _outList.AddRange(_controlPoints);
                return;
            }

            // Wraps an index that runs past the end back by one list length, so closed curves
            // reuse the first points; with 5 points, Tik(6) is 1. A closed curve draws one segment
            // per point and an open one draws Count - 3, since each segment needs a point on
            // either side.
            Func<int, int> Tik = (_i) => _i >= _controlPoints.Count ? _i - _controlPoints.Count : _i;

            // Closed or clamped spline?
            int N = _closed ? _controlPoints.Count : _controlPoints.Count - 3;

            //Add a padding to y before / after normalising for precision purposes to indicate
            //which points should have been clamped. Once final points have been calculated,
            //re-normalise back to normal.
            float deltaY = 1.0f;
            float offset = 0.0f;
            List<point> controlPoints = _controlPoints;

            // Works on a copy with y shifted by the minimum and divided by the range, and undoes
            // this per sample. With ys from 10 to 30, offset is 10, deltaY is 20, and y 20 becomes
            // 0.5. A range of 1 or less keeps deltaY at 1 and only shifts.
            if (_normaliseY)
            {
                //Find min and max ys in point list
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                foreach (var pt in _controlPoints)
                {
                    minY = Math.Min(minY, pt.y);
                    maxY = Math.Max(maxY, pt.y);
                }
                float absY = maxY - minY;
                //Set offset
                offset = minY;

                //Only set deltaY and normalise points if absY greater than default deltaY;
                if (Math.Abs(absY) > 1.0f)
                    deltaY = absY;
                float iscale = 1.0f / deltaY;
                controlPoints = _controlPoints.Select(_pt => new point(_pt.x, (_pt.y - offset) * iscale)).ToList();
            }

            for (int i = 0; i < N; i++)
            {
                // Fetch 4 calculated points based on alpha,
                //and the normalised distance from origin.
                point p0 = controlPoints[i];
                point p1 = controlPoints[Tik(i + 1)];
                point p2 = controlPoints[Tik(i + 2)];
                point p3 = controlPoints[Tik(i + 3)];

                // Knot times accumulate distance raised to _alpha, so 0.5 gives the centripetal
                // form. Samples run from t0 to t1, the stretch between p1 and p2; p0 and p3 only
                // shape it.
                double t0 = CatmullRomTime(0.0, p0, p1, _alpha);
                double t1 = CatmullRomTime(t0, p1, p2, _alpha);
                double t2 = CatmullRomTime(t1, p2, p3, _alpha);

                double step = (t1 - t0) / _iterations;

                point localp0 = p0, localp3 = p3;
                float minClampX = p1.x;
                float maxClampX = p2.x;

                // j stops before _iterations, so a segment never emits its own end at p2. The next
                // segment starts there, and the open-curve tail adds the last one.
                for (int j = 0; j < _iterations; j++)
                {
                    double t = t0 + j * step;
                    point a1 = (t0 - t) / t0 * localp0 + t / t0 * p1;
                    point a2 = (t1 - t) / (t1 - t0) * p1 + (t - t0) / (t1 - t0) * p2;
                    point a3 = (t2 - t) / (t2 - t1) * p2 + (t - t1) / (t2 - t1) * localp3;
                    point b1 = (t1 - t) / t1 * a1 + t / t1 * a2;
                    point b2 = (t2 - t) / (t2 - t0) * a2 + (t - t0) / (t2 - t0) * a3;
                    point c = (t1 - t) / (t1 - t0) * b1 + (t - t0) / (t1 - t0) * b2;

                    // Keeps each sample's x between p1.x and p2.x and never below the previous
                    // sample's x, since minClampX follows the last result.
                    if (_clampX)
                    {
                        //make sure new control point's x is not less than 1st control point
                        c.x = Math.Max(c.x, minClampX);
                        c.x = Math.Min(c.x, maxClampX);
                        minClampX = c.x;

                    }
                    // With _normaliseY off, deltaY is 1 and offset is 0, so y is unchanged.
                    c.y = c.y * deltaY + offset;
                    _outList.Add(c);
                }
            }
            // Appends the second-to-last original point, the end of the final open segment, which
            // the sampling loop leaves out. It comes from the original list, so its y is not
            // normalised.
            if (!_closed) // Else, there will be 1 extra point at the end
                _outList.Add(_controlPoints[_controlPoints.Count - 2]);
        }

        private static double CatmullRomTime(double t, point p0, point p1, float alpha)
        {
            double d = (p1.x - p0.x) * (p1.x - p0.x) + (p1.y - p0.y) * (p1.y - p0.y);
            // Coincident points would give a zero time step and a division by zero in the
            // interpolation. The floor makes the step 0.0001 rooted and raised to alpha, which is
            // 0.1 for alpha 0.5.
            if (d == 0.0)
                d = 0.0001;
            // Example: alpha 0.5 and points 4 apart give t + 2.
            return Math.Pow(Math.Sqrt(d), alpha) + t;
        }

        /// <summary>
        /// Traverse line in reverse order
        /// </summary>
        public void Reverse()
        {
            m_ControlPoints.Reverse();
        }

        /// <summary>
        /// Calculates a rectangle containing all points on the curve.
        /// </summary>
        /// <returns></returns>
        public rect Area()
        {
            if (m_ControlPoints == null || m_ControlPoints.Count == 0)
                return new rect(0.0f, 0.0f, 0.0f, 0.0f);
            // Starting from extreme values lets the first point set every edge. w and h hold the
            // maximum x and y during the loop and become sizes afterwards: points (2,3) and (6,5)
            // give left 2, top 3, w 4 and h 2. An empty curve returns an all-zero rect.
            rect _out = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            foreach (point p in m_ControlPoints)
            {
                _out.left = Math.Min(_out.left, p.x);
                _out.top = Math.Min(_out.top, p.y);
                _out.w = Math.Max(_out.w, p.x);
                _out.h = Math.Max(_out.h, p.y);
            }

            _out.w -= _out.left;
            _out.h -= _out.top;
            return _out;
        }

        /// <summary>
        /// Calculates the centre of this curve, not taking mass into account
        /// </summary>
        /// <returns></returns>
        public point Centre()
        {
            rect rect = Area();
            return new point((rect.left + rect.right) * 0.5f, (rect.top + rect.bottom) * 0.5f);
        }

        /// <summary>
        /// Shift this curve by the passed amounts
        /// </summary>
        /// <param name="shift"></param>
        public void Shift(point shift)
        {
            for (int i = 0; i < m_ControlPoints.Count; i++)
            {
                m_ControlPoints[i] = new point(m_ControlPoints[i].x + shift.x,
                                                m_ControlPoints[i].y + shift.y);
            }
        }

        /// <summary>
        /// Mirror (reflect) this curve around its central x axis.
        /// </summary>
        public void Mirror()
        {
            point center = Centre();

            // The centre is taken once, before moving, so the shift back returns the curve to its
            // place with only x negated about that centre.
            Shift(new point(-center.x, -center.y));

            for (int i = 0; i < m_ControlPoints.Count; i++)
            {
                m_ControlPoints[i] = new point(-m_ControlPoints[i].x, m_ControlPoints[i].y);
            }
            Shift(center);
        }

        /// <summary>
        /// Flip this curve around its y axis.
        /// </summary>
        public void Flip()
        {

            point center = Centre();

            // Same order as Mirror, negating y instead.
            Shift(new point(-center.x, -center.y));

            for (int i = 0; i < m_ControlPoints.Count; i++)
            {
                m_ControlPoints[i] = new point(m_ControlPoints[i].x, -m_ControlPoints[i].y);
            }
            Shift(center);
        }

        /// <summary>
        /// Rotate this curve around its centre at a specified angle.
        /// </summary>
        /// <param name="_angle"></param>
        public void Rotate(float _angle)
        {

            // _angle is in degrees, and the curve turns about its bounding-box centre.
            point center = Centre();

            Shift(new point(-center.x, -center.y));

            float sine = (float)Math.Cos(_angle * (Math.PI / 180.0));
            float cos = (float)Math.Sin(_angle * (Math.PI / 180.0));

            for (int i = 0; i < m_ControlPoints.Count; i++)
            {
                m_ControlPoints[i] = new point(
                                        m_ControlPoints[i].x * sine + m_ControlPoints[i].y * cos,
                                        m_ControlPoints[i].y * sine - m_ControlPoints[i].x * cos
                    );
            }
            Shift(center);
        }

        /// <summary>
        /// Scale this curve around its centre by a specified amount.
        /// </summary>
        /// <param name="_scale"></param>
        public void Scale(point _scale)
        {

            point center = Centre();

            // Example: centre (5,5), point (7,5) and scale (2,1) give (9,5).
            Shift(new point(-center.x, -center.y));

            for (int i = 0; i < m_ControlPoints.Count; i++)
            {
                m_ControlPoints[i] = new point(
                                        m_ControlPoints[i].x * _scale.x,
                                        m_ControlPoints[i].y * _scale.y
                    );
            }
            Shift(center);
        }

        /// <summary>
        /// Determines whether the curve calculated from a list of points is concave or convex
        /// </summary>
        /// <param name="_points"></param>
        /// <param name="_clockwise"></param>
        /// <returns></returns>
        public bool IsConvex(IList<point> _points, out bool _clockwise)
        {
            _clockwise = false;
            if (m_ControlPoints.Count < 3)
                return false;

            int sign = 0;
            bool convex = true, xSign = false, xSignD = false;

            for (int i = 0; i < _points.Count; i++)
            {
                // k and k2 wrap, so the last two triples use the first points and every corner is
                // tested once.
                int k = (i + 1) % _points.Count;
                int k2 = (k + 1) % _points.Count;
                float z = CrossProduct(_points[i].x, _points[i].y, _points[k].x, _points[k].y, _points[k2].x, _points[k2].y);
                // Collinear triples, where z is zero, count toward neither sign. One turn of each
                // sign is enough to mark the polygon as not convex. The direction comes from
                // whichever sign occurs more often, with a negative majority meaning clockwise.
                if (z < 0)
                {
                    xSign = true;
                    sign++;
                }
                else if (z > 0)
                {
                    xSignD = true;
                    sign--;
                }
                if (xSign && xSignD)
                {
                    convex = false;
                }
            }
            _clockwise = sign > 0;
            return convex;
        }

        /// <summary>
        /// Computes the geometric midpoint of a line between two points, and then computes the half-way points
        /// between the midpoint and each end point. This process repeats until _precision == 0, at which the points so far are projected
        /// onto a straight line. This creates a gentle curve seeded with respect to actual distances between individual points.
        /// </summary>
        /// <param name="_points"></param>
        /// <param name="_precision"></param>
        /// <param name="_x1"></param>
        /// <param name="_y1"></param>
        /// <param name="_x2"></param>
        /// <param name="_y2"></param>
        /// <param name="_x3"></param>
        /// <param name="_y3"></param>
        private static void ComputeGMPathPoint(List<point> _points, int _precision, float _x1, float _y1, float _x2, float _y2, float _x3, float _y3)
        {

            if (_precision == 0)
            {
                return;
            }
            // The midpoint is the quadratic Bezier at its halfway point, (p1 + 2*p2 + p3) / 4. For
            // (0,0), (4,4) and (8,0) it is (4,2).
            float midx = (_x1 + _x2 + _x2 + _x3) * 0.25f;
            float midy = (_y1 + _y2 + _y2 + _y3) * 0.25f;

            // The limit is a squared length, so a leg of 4 units or less gets no further
            // subdivision, and _precision caps the recursion depth. The left half is emitted
            // before the midpoint and the right half after it, which keeps the points in path
            // order.
            if (((_x2 - _x1) * (_x2 - _x1) + (_y2 - _y1) * (_y2 - _y1)) > 16.0f)
            {
                ComputeGMPathPoint(_points, _precision - 1, _x1, _y1, (_x2 + _x1) * 0.5f, (_y2 + _y1) * 0.5f, midx, midy);
            }

            _points.Add(new point(midx, midy));

            if (((_x2 - _x3) * (_x2 - _x3) + (_y2 - _y3) * (_y2 - _y3)) > 16.0f)
            {
                ComputeGMPathPoint(_points, _precision - 1, midx, midy, (_x3 + _x2) * 0.5f, (_y3 + _y2) * 0.5f, _x3, _y3);
            }



        }

        /// <summary>
        /// Determines the cross product between three points
        /// </summary>
        /// <param name="_ax"></param>
        /// <param name="_ay"></param>
        /// <param name="_bx"></param>
        /// <param name="_by"></param>
        /// <param name="_cx"></param>
        /// <param name="_cy"></param>
        /// <returns></returns>
        private static float CrossProduct(float _ax, float _ay, float _bx, float _by, float _cx, float _cy)
        {
            // This is the cross product of (a - b) and (c - b); for a (1,0), b (0,0) and c (0,1)
            // it is 1.
            float abx = _ax - _bx;
            float aby = _ay - _by;
            float ab2x = _cx - _bx;
            float ab2y = _cy - _by;
            float abxb = abx * ab2y;
            float aby2a = aby * ab2x;
            return abxb - aby2a;
        }
    }
}
