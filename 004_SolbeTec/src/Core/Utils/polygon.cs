/*
 * Represents a shape as an array of points and moves, rotates, grows and hit-tests it in place.
 * Center, Extrude and Rotate all work from the axis-aligned bounding box that Area builds, and
 * Hits(rect) tests only that box. The constructor taking an array keeps that array rather than
 * copying it, so Shift, Extrude and Rotate also change what the caller holds; the copy constructor
 * makes new points instead. Vertices may be null, and the methods guard against that.
 */
using System;
using System.Linq;

namespace SolbeTec.Core.Utils
{
    public class polygon : IEquatable<polygon>
    {
        public point[] vertices { get; set; }

        public polygon()
        {
        }

        public polygon(int size)
        {
            vertices = new point[size];
            for (int i = 0; i < size; i++)
                vertices[i] = new point();
        }

        public polygon(point[] vertices)
        {
            this.vertices = vertices;
        }

        public polygon(polygon other)
        {
            // A null source, or one with null vertices, leaves this polygon's vertices null.
            if (other?.vertices == null) {
                return;
            }

            vertices = new point[other.vertices.Length];
            for (int a = 0; a < other.vertices.Length; a++)
            {
                vertices[a] = new point(other.vertices[a]);
            }
        }

        public polygon(float x, float y, float x2, float y2)
        {
            // Corners run (x,y), (x2,y), (x2,y2), (x,y2), so consecutive vertices form the edges
            // that Hits walks.
            vertices = new point[4] { new point(x, y), new point(x2, y), new point(x2, y2), new point(x, y2) };
        }

        public polygon(rect area)
        {
            vertices = new point[] { new point(area.x, area.y), new point(area.right, area.y), new point(area.right, area.bottom), new point(area.x, area.bottom) };
        }

        public void Extrude(float magnitudeX, float magnitudeY)
        {
            if (vertices == null) return;
            if (magnitudeX == 0.0f && magnitudeY == 0.0f) return;

            point center = Center();
            for (int i = 0; i < vertices.Length; i++)
            {
                // Direction is treated as degrees and converted to radians; each vertex moves by
                // the magnitudes along the line from the box center, with the sine term subtracted
                // from y.
                double dir = center.Direction(vertices[i]) * (Math.PI / 180.0);
                vertices[i].x += (float)(magnitudeX * Math.Cos(dir));
                vertices[i].y -= (float)(magnitudeY * Math.Sin(dir));
            }
        }

        public void Rotate(float angle)
        {
            if (vertices == null) return;
            if (angle == 0.0f) return;

            point center = Center();
            // Moving the center to the origin first makes the turn happen about the center; with
            // angle 90, a vertex offset (1,0) becomes (0,-1) before the shift back.
            Shift(-center.x, -center.y);

            float cos = (float)Math.Cos(angle * (Math.PI / 180.0));
            float sin = (float)Math.Sin(angle * (Math.PI / 180.0));

            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = new point(vertices[i].x * cos + vertices[i].y * sin, vertices[i].y * cos - vertices[i].x * sin);

            Shift(center.x, center.y);
        }

        public point Center()
        {
            rect r = Area();
            return new point((r.left + r.right) * 0.5f, (r.top + r.bottom) * 0.5f);
        }
        
        public rect Area()
        {
            //We return floats so that collision checking can correctly determine what is/isn't within an area
            if (vertices == null || vertices.Length == 0)
                return new rect(0f, 0f, 0f, 0f, false);

            // left and top start at float.MaxValue and collect minimums, while w and h start at
            // float.MinValue and collect the largest x and y; the subtraction at the end turns
            // those into width and height.
            rect r = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, false);
            int n = vertices.Length;
            if (n == 4)
            {
                r.left = Math.Min(r.left, vertices[0].x);
                r.top = Math.Min(r.top, vertices[0].y);
                r.w = Math.Max(r.w, vertices[0].x);
                r.h = Math.Max(r.h, vertices[0].y);

                r.left = Math.Min(r.left, vertices[1].x);
                r.top = Math.Min(r.top, vertices[1].y);
                r.w = Math.Max(r.w, vertices[1].x);
                r.h = Math.Max(r.h, vertices[1].y);

                r.left = Math.Min(r.left, vertices[2].x);
                r.top = Math.Min(r.top, vertices[2].y);
                r.w = Math.Max(r.w, vertices[2].x);
                r.h = Math.Max(r.h, vertices[2].y);

                r.left = Math.Min(r.left, vertices[3].x);
                r.top = Math.Min(r.top, vertices[3].y);
                r.w = Math.Max(r.w, vertices[3].x);
                r.h = Math.Max(r.h, vertices[3].y);
            }
            else
            {
                foreach (point p in vertices)
                {
                    r.left = Math.Min(r.left, p.x);
                    r.top = Math.Min(r.top, p.y);
                    r.w = Math.Max(r.w, p.x);
                    r.h = Math.Max(r.h, p.y);
                }
            }
            // For (1,2), (5,2), (5,6), (1,6) the largest values 5 and 6 become w 4 and h 4, with
            // left 1 and top 2.
            r.w -= r.left;
            r.h -= r.top;
            return r;
        }

        public void Shift(float x, float y)
        {
            if (vertices == null) return;
            foreach (point p in vertices)
            {
                p.x += x;
                p.y += y;
            }
        }

        public bool Hits(float x, float y)
        {
            return Hits(new point(x, y));
        }

        public bool Hits(point vertex)
        {
            if (vertices == null || vertices.Length < 3)
            {
                return false;
            }

            // It's a convex polygon, and they're on the same side
            // 3 is the properly signed cross-product
            bool firstSigned = CheckDirection(vertices[0], vertices[1], vertices[2]);
            // The point is inside when each edge from vertex i to the next, wrapping to 0, sees it
            // on the same side as the first corner's turn; a zero cross product counts as not
            // negative, so points on an edge count only when that turn is not negative.
            for (int i=0; i<vertices.Length; i++)
            {

                if (CheckDirection(vertices[i], vertices[(i + 1) % vertices.Length], vertex) != firstSigned)
                    return false;

            }
            return true;
        }

        public bool Hits (rect area)
        {
            // The AABBs are valid for the entire rectangle, even if this is a quad
            // It still checks in 2 points, as opposed to variable
            // But it is a shortcut that's useful in many cases
            return Area().Overlaps(area);
        }

        static private bool CheckDirection(point _a, point _b, point _c)
        {
            // < 0 vs >0 doesn't matter for correctness
            // Just need to be consistent.
            return CrossProduct(_a.x, _a.y, _b.x, _b.y, _c.x, _c.y) < 0;
        }

        static private float CrossProduct(float _ax, float _ay, float _bx, float _by, float _cx, float _cy)
        {
            // Gives the z part of (a-b) x (c-b); its sign says which way the path a, b, c turns.
            float ab_x = _ax - _bx;
            float ab_y = _ay - _by;
            float cb_x = _cx - _bx;
            float cb_y = _cy - _by;
            return ab_x * cb_y - ab_y * cb_x;
        }

        public bool Equals(polygon other)
        {
            if (other == null) return false;
            if (vertices == null && other.vertices == null) return true;
            if ((vertices == null) != (other.vertices == null)) return false;
            if (vertices == other.vertices) return true;
            // After an equal-length check, vertices are compared pairwise with point's ==
            // operator; the same array or two null arrays count as equal.
            return vertices.Length == other.vertices.Length && vertices.Zip(other.vertices, (p, q) => p == q).All(b => b);
        }
    }
}
