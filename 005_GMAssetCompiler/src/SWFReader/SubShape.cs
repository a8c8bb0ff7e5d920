/*
 * Holds the geometry of one piece of a shape: vertex points, integer pairs that FlipVerts treats
 * as indices into those points, triangle index lists for fill and line geometry, and extra point
 * and vector lists, along with three style indices and closed and hole flags. The copy constructor
 * deep-copies every list, and Matches compares all data except the debug members. Write emits a
 * fixed header of style indices and counts, then each list in the same order as the header.
 * FlipVerts reverses the point order and renumbers the Lines entries so that they still name the
 * same points.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
    public sealed class SubShape
    {
        private List<Vec2> points;
        /// <summary>
        /// Each entry's X and Y are integers. FlipVerts renumbers them as indices into Points, and
        /// Write stores them as integers rather than as coordinates.
        /// </summary>
        private List<Vec2> lines;
        /// <summary>
        /// Vertex indices read in groups of three. The Write header stores Count / 3, so 9 entries
        /// give a triangle count of 3.
        /// </summary>
        private List<int> triangles;
        private List<Vec2> linePoints;
        /// <summary>
        /// Same layout as Triangles, but for the line geometry in LinePoints. Its header value is
        /// also Count / 3.
        /// </summary>
        private List<int> lineTriangles;
        private List<Vec2> aaLines;
        /// <summary>
        /// Float vectors kept beside AAlines. Write stores their components as singles, and the
        /// integer pairs in AAlines as integers.
        /// </summary>
        private List<Vec2f> aaVectors;
        private List<Vec2> lineAALines;
        private List<Vec2f> lineAAVectors;
        private bool isClosed;
        private bool isHole;
        /// <summary>
        /// fillStyle0, fillStyle1 and lineStyle are copied, compared and written as plain integers.
        /// The default constructor sets them to -1, a value no list index takes.
        /// </summary>
        private int fillStyle0;
        private int fillStyle1;
        private int lineStyle;
        /// <summary>
        /// debugSnapshots and currSnapshot take no part in Matches or Write. Only the copy
        /// constructor touches them.
        /// </summary>
        private List<TriangulatorSnapshot> debugSnapshots;
        private int currSnapshot;
        /// <summary>
        /// debughighlight is not copied, compared or written, so a copy always starts with it
        /// false.
        /// </summary>
        public bool debughighlight;

        public List<Vec2> Points
        {
            get
            {
                return points;
            }
            set
            {
                points = value;
                return;
            }
        }

        public List<Vec2> Lines
        {
            get
            {
                return lines;
            }
            set
            {
                lines = value;
                return;
            }
        }

        public List<int> Triangles
        {
            get
            {
                return triangles;
            }
            set
            {
                triangles = value;
                return;
            }
        }

        public List<Vec2> LinePoints
        {
            get
            {
                return linePoints;
            }
            set
            {
                linePoints = value;
                return;
            }
        }

        public List<int> LineTriangles
        {
            get
            {
                return lineTriangles;
            }
            set
            {
                lineTriangles = value;
                return;
            }
        }

        public List<Vec2> AAlines
        {
            get
            {
                return aaLines;
            }
            set
            {
                aaLines = value;
                return;
            }
        }

        public List<Vec2f> AAvectors
        {
            get
            {
                return aaVectors;
            }
            set
            {
                aaVectors = value;
                return;
            }
        }

        public List<Vec2> LineAAlines
        {
            get
            {
                return lineAALines;
            }
            set
            {
                lineAALines = value;
                return;
            }
        }

        public List<Vec2f> LineAAvectors
        {
            get
            {
                return lineAAVectors;
            }
            set
            {
                lineAAVectors = value;
                return;
            }
        }

        public bool IsClosed
        {
            get
            {
                return isClosed;
            }
            set
            {
                isClosed = value;
                return;
            }
        }

        public bool IsHole
        {
            get
            {
                return isHole;
            }
            set
            {
                isHole = value;
                return;
            }
        }

        public int FillStyle0
        {
            get
            {
                return fillStyle0;
            }
            set
            {
                fillStyle0 = value;
                return;
            }
        }

        public int FillStyle1
        {
            get
            {
                return fillStyle1;
            }
            set
            {
                fillStyle1 = value;
                return;
            }
        }

        public int LineStyle
        {
            get
            {
                return lineStyle;
            }
            set
            {
                lineStyle = value;
                return;
            }
        }

        public List<TriangulatorSnapshot> DebugSnapshots
        {
            get
            {
                return debugSnapshots;
            }
            set
            {
                debugSnapshots = value;
                return;
            }
        }

        public int CurrSnapshot
        {
            get
            {
                return currSnapshot;
            }
            set
            {
                currSnapshot = value;
                return;
            }
        }

        /// <summary>
        /// Starts with every list empty and non-null, both flags false, and all three style indices
        /// at -1, so Write can run at once and emits empty sections.
        /// </summary>
        public SubShape()
        {
            Points = new List<Vec2>();
            Lines = new List<Vec2>();
            Triangles = new List<int>();
            LinePoints = new List<Vec2>();
            LineTriangles = new List<int>();
            AAlines = new List<Vec2>();
            AAvectors = new List<Vec2f>();
            LineAAlines = new List<Vec2>();
            LineAAvectors = new List<Vec2f>();
            IsClosed = false;
            IsHole = false;
            FillStyle0 = -1;
            FillStyle1 = -1;
            LineStyle = -1;
            DebugSnapshots = new List<TriangulatorSnapshot>();
            CurrSnapshot = 0;
            return;
        }

        /// <summary>
        /// Every non-null list of _src is rebuilt entry by entry. Vec2 and Vec2f entries go through
        /// their copy constructors and indices are copied by value. This matters because FlipVerts
        /// changes Lines entries in place, so shared entries would change both shapes. A list that
        /// is null in _src is skipped and stays null here.
        /// </summary>
        public SubShape(SubShape _src)
        {
            int a;
            int num;
            int singleton;
            int singleton2;
            int singleton3;
            if (_src.Points != null)
            {
                Points = new List<Vec2>();
                a = 0;
                // Each loop here is a plain index walk from 0 to Count - 1; the extra variables
                // only carry the incremented index.
                while (a < _src.Points.Count)
                {
                    Points.Add(new Vec2(_src.Points[a]));
                    singleton = a + 1;
                    a = singleton;
                }
            }
            if (_src.Lines != null)
            {
                Lines = new List<Vec2>();
                num = 0;
                while (num < _src.Lines.Count)
                {
                    Lines.Add(new Vec2(_src.Lines[num]));
                    singleton2 = num + 1;
                    num = singleton2;
                }
            }
            if (_src.Triangles != null)
            {
                Triangles = new List<int>();
                for (int i = 0; i < _src.Triangles.Count; i++)
                {
                    Triangles.Add(_src.Triangles[i]);
                }
            }
            if (_src.LinePoints != null)
            {
                LinePoints = new List<Vec2>();
                int a2 = 0;
                while (a2 < _src.LinePoints.Count)
                {
                    LinePoints.Add(new Vec2(_src.LinePoints[a2]));
                    singleton3 = a2 + 1;
                    a2 = singleton3;
                }
            }
            if (_src.LineTriangles != null)
            {
                LineTriangles = new List<int>();
                for (int i2 = 0; i2 < _src.LineTriangles.Count; i2++)
                {
                    LineTriangles.Add(_src.LineTriangles[i2]);
                }
            }
            if (_src.AAlines != null)
            {
                AAlines = new List<Vec2>();
                int num2 = 0;
                while (num2 < _src.AAlines.Count)
                {
                    AAlines.Add(new Vec2(_src.AAlines[num2]));
                    singleton2 = num2 + 1;
                    num2 = singleton2;
                }
            }
            if (_src.AAvectors != null)
            {
                AAvectors = new List<Vec2f>();
                int b = 0;
                while (b < _src.AAvectors.Count)
                {
                    AAvectors.Add(new Vec2f(_src.AAvectors[b]));
                    singleton = b + 1;
                    b = singleton;
                }
            }
            if (_src.LineAAlines != null)
            {
                LineAAlines = new List<Vec2>();
                int c = 0;
                while (c < _src.LineAAlines.Count)
                {
                    LineAAlines.Add(new Vec2(_src.LineAAlines[c]));
                    singleton = c + 1;
                    c = singleton;
                }
            }
            if (_src.LineAAvectors != null)
            {
                LineAAvectors = new List<Vec2f>();
                int num3 = 0;
                while (num3 < _src.LineAAvectors.Count)
                {
                    LineAAvectors.Add(new Vec2f(_src.LineAAvectors[num3]));
                    singleton2 = num3 + 1;
                    num3 = singleton2;
                }
            }
            IsClosed = _src.IsClosed;
            IsHole = _src.IsHole;
            FillStyle0 = _src.FillStyle0;
            FillStyle1 = _src.FillStyle1;
            LineStyle = _src.LineStyle;
            // The new snapshot list holds the same snapshot objects as the source list. A null
            // source list becomes an empty list rather than null, and CurrSnapshot restarts at 0
            // instead of being copied.
            if (_src.DebugSnapshots != null)
            {
                DebugSnapshots = new List<TriangulatorSnapshot>(_src.DebugSnapshots);
            }
            else
            {
                DebugSnapshots = new List<TriangulatorSnapshot>();
            }
            CurrSnapshot = 0;
            return;
        }

        /// <summary>
        /// Compares the flags and the three style indices first, then checks that each of the nine
        /// lists is null in both or in neither, then compares counts and entries in order. It
        /// returns false at the first difference. Debug snapshots, CurrSnapshot and debughighlight
        /// are ignored, so two shapes that differ only in those still match.
        /// </summary>
        public bool Matches(SubShape _src)
        {
            int singleton;
            int singleton2;
            int singleton3;
            int singleton4;
            int singleton5;
            if (_src == null)
            {
                return false;
            }
            if (IsClosed != _src.IsClosed)
            {
                return false;
            }
            if (IsHole != _src.IsHole)
            {
                return false;
            }
            if (FillStyle0 != _src.FillStyle0)
            {
                return false;
            }
            if (FillStyle1 != _src.FillStyle1)
            {
                return false;
            }
            if (LineStyle != _src.LineStyle)
            {
                return false;
            }
            // Every null-state check finishes before the first Count read, so the per-list blocks
            // below never read Count on a null list of _src.
            if (Points == null != (_src.Points == null))
            {
                return false;
            }
            if (Lines == null != (_src.Lines == null))
            {
                return false;
            }
            if (Triangles == null != (_src.Triangles == null))
            {
                return false;
            }
            if (LinePoints == null != (_src.LinePoints == null))
            {
                return false;
            }
            if (LineTriangles == null != (_src.LineTriangles == null))
            {
                return false;
            }
            if (AAlines == null != (_src.AAlines == null))
            {
                return false;
            }
            if (AAvectors == null != (_src.AAvectors == null))
            {
                return false;
            }
            if (LineAAlines == null != (_src.LineAAlines == null))
            {
                return false;
            }
            if (LineAAvectors == null != (_src.LineAAvectors == null))
            {
                return false;
            }
            // Order counts: the same points in reverse order do not match, so a shape and its
            // FlipVerts result compare as different unless the lists are symmetric.
            if (Points != null)
            {
                if (Points.Count != _src.Points.Count)
                {
                    return false;
                }
                int a2 = 0;
                while (a2 < Points.Count)
                {
                    if (Points[a2].Equals(_src.Points[a2]))
                    {
                        singleton = a2 + 1;
                        a2 = singleton;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (Lines != null)
            {
                if (Lines.Count != _src.Lines.Count)
                {
                    return false;
                }
                int num2 = 0;
                while (num2 < Lines.Count)
                {
                    if (Lines[num2] == _src.Lines[num2])
                    {
                        singleton = num2 + 1;
                        num2 = singleton;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            // Triangle and LineTriangles entries are plain integers, so they are compared by value
            // with != rather than with Equals.
            if (Triangles != null)
            {
                if (Triangles.Count != _src.Triangles.Count)
                {
                    return false;
                }
                int b = 0;
                while (b < Triangles.Count)
                {
                    if (Triangles[b] != _src.Triangles[b])
                    {
                        return false;
                    }
                    singleton2 = b + 1;
                    b = singleton2;
                }
            }
            if (LinePoints != null)
            {
                if (LinePoints.Count != _src.LinePoints.Count)
                {
                    return false;
                }
                int c = 0;
                while (c < LinePoints.Count)
                {
                    if (LinePoints[c].Equals(_src.LinePoints[c]))
                    {
                        singleton = c + 1;
                        c = singleton;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (LineTriangles != null)
            {
                if (LineTriangles.Count != _src.LineTriangles.Count)
                {
                    return false;
                }
                int num3 = 0;
                while (num3 < LineTriangles.Count)
                {
                    if (LineTriangles[num3] != _src.LineTriangles[num3])
                    {
                        return false;
                    }
                    singleton3 = num3 + 1;
                    num3 = singleton3;
                }
            }
            if (AAlines != null)
            {
                if (AAlines.Count != _src.AAlines.Count)
                {
                    return false;
                }
                int d = 0;
                while (d < AAlines.Count)
                {
                    if (AAlines[d].Equals(_src.AAlines[d]))
                    {
                        singleton = d + 1;
                        d = singleton;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (AAvectors != null)
            {
                if (AAvectors.Count != _src.AAvectors.Count)
                {
                    return false;
                }
                int e = 0;
                while (e < AAvectors.Count)
                {
                    if (AAvectors[e].Equals(_src.AAvectors[e]))
                    {
                        singleton4 = e + 1;
                        e = singleton4;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (LineAAlines != null)
            {
                if (LineAAlines.Count != _src.LineAAlines.Count)
                {
                    return false;
                }
                int f = 0;
                while (f < LineAAlines.Count)
                {
                    if (LineAAlines[f].Equals(_src.LineAAlines[f]))
                    {
                        singleton5 = f + 1;
                        f = singleton5;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (LineAAvectors != null)
            {
                if (LineAAvectors.Count != _src.LineAAvectors.Count)
                {
                    return false;
                }
                int b2 = 0;
                while (b2 < LineAAvectors.Count)
                {
                    if (LineAAvectors[b2].Equals(_src.LineAAvectors[b2]))
                    {
                        singleton = b2 + 1;
                        b2 = singleton;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The header is the three style indices followed by nine counts, the two triangle lists
        /// counted in triangles rather than entries. The lists follow in header order, each entry
        /// as two values, or one value for triangle indices. Count is read on every list, so all
        /// nine must be non-null.
        /// </summary>
        public void Write(Stream _s)
        {
            // Dividing by a scale of 1 leaves every point coordinate's value as it is. The scale
            // touches only Points and LinePoints, not the vectors or the integer pairs.
            float scale = 1f;
            StreamHelper.WriteInteger(_s, FillStyle0);
            StreamHelper.WriteInteger(_s, FillStyle1);
            StreamHelper.WriteInteger(_s, LineStyle);
            StreamHelper.WriteInteger(_s, Points.Count);
            StreamHelper.WriteInteger(_s, Lines.Count);
            // Integer division: 7 entries would give a header value of 2, while the loop below
            // still writes all 7 indices.
            StreamHelper.WriteInteger(_s, Triangles.Count / 3);
            StreamHelper.WriteInteger(_s, LinePoints.Count);
            StreamHelper.WriteInteger(_s, LineTriangles.Count / 3);
            StreamHelper.WriteInteger(_s, AAlines.Count);
            StreamHelper.WriteInteger(_s, AAvectors.Count);
            StreamHelper.WriteInteger(_s, LineAAlines.Count);
            StreamHelper.WriteInteger(_s, LineAAvectors.Count);
            for (int i = 0; i < Points.Count; i++)
            {
                // Points and LinePoints go out as two singles per entry. Lines, AAlines and
                // LineAAlines go out as two integers per entry.
                StreamHelper.WriteSingle(_s, Points[i].X / scale);
                StreamHelper.WriteSingle(_s, Points[i].Y / scale);
            }
            for (int j = 0; j < Lines.Count; j++)
            {
                StreamHelper.WriteInteger(_s, Lines[j].X);
                StreamHelper.WriteInteger(_s, Lines[j].Y);
            }
            for (int k = 0; k < Triangles.Count; k++)
            {
                StreamHelper.WriteInteger(_s, Triangles[k]);
            }
            for (int l = 0; l < LinePoints.Count; l++)
            {
                StreamHelper.WriteSingle(_s, LinePoints[l].X / scale);
                StreamHelper.WriteSingle(_s, LinePoints[l].Y / scale);
            }
            for (int m = 0; m < LineTriangles.Count; m++)
            {
                StreamHelper.WriteInteger(_s, LineTriangles[m]);
            }
            for (int n = 0; n < AAlines.Count; n++)
            {
                StreamHelper.WriteInteger(_s, AAlines[n].X);
                StreamHelper.WriteInteger(_s, AAlines[n].Y);
            }
            for (int num = 0; num < AAvectors.Count; num++)
            {
                StreamHelper.WriteSingle(_s, AAvectors[num].X);
                StreamHelper.WriteSingle(_s, AAvectors[num].Y);
            }
            for (int num1 = 0; num1 < LineAAlines.Count; num1++)
            {
                StreamHelper.WriteInteger(_s, LineAAlines[num1].X);
                StreamHelper.WriteInteger(_s, LineAAlines[num1].Y);
            }
            for (int num2 = 0; num2 < LineAAvectors.Count; num2++)
            {
                StreamHelper.WriteSingle(_s, LineAAvectors[num2].X);
                StreamHelper.WriteSingle(_s, LineAAvectors[num2].Y);
            }
            return;
        }

        /// <summary>
        /// Reverses the order of Points and Lines together. Each Lines index v becomes count - 1 -
        /// v, so every entry still names the same point after the reversal. Example with 5 points:
        /// point 0 moves to slot 4, and a Lines entry (0,1) becomes (4,3) and moves to the opposite
        /// end of Lines. The same outline is thus walked in the opposite direction. No other list
        /// is changed.
        /// </summary>
        public void FlipVerts()
        {
            int count = Points.Count;
            int num = Lines.Count;
            // count >> 1 is the number of swaps. With 5 points, i takes 0 and 1, so slots 0 and 4
            // swap, slots 1 and 3 swap, and the middle slot 2 stays.
            for (int i = 0; i < (count >> 1); i++)
            {
                // The swap goes through new Vec2 copies, so after it each slot holds its own
                // object and no two slots share one.
                Vec2 points = new Vec2(Points[i]);
                Points[i] = new Vec2(Points[count - 1 - i]);
                Points[count - 1 - i] = new Vec2(points);
            }
            for (int j = 0; j < (num >> 1); j++)
            {
                Vec2 lines = new Vec2(Lines[j]);
                Lines[j] = new Vec2(Lines[num - 1 - j]);
                Lines[num - 1 - j] = new Vec2(lines);
                // Both entries just swapped are renumbered here, once each. Together with the odd
                // case below, every Lines entry is renumbered exactly once.
                Lines[j].X = count - 1 - Lines[j].X;
                Lines[j].Y = count - 1 - Lines[j].Y;
                Lines[num - 1 - j].X = count - 1 - Lines[num - 1 - j].X;
                Lines[num - 1 - j].Y = count - 1 - Lines[num - 1 - j].Y;
            }
            // With an odd number of Lines entries the swap loop never reaches the middle entry, so
            // it is renumbered alone. For example, with num = 3 the loop swaps entries 0 and 2 and
            // entry 1 is handled here. With an even count the loop has already covered every
            // entry.
            if ((num & 1) != 0)
            {
                int mid = num >> 1;
                Lines[mid].X = count - 1 - Lines[mid].X;
                Lines[mid].Y = count - 1 - Lines[mid].Y;
            }
            return;
        }
    }
}
