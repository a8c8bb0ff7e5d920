/*
 * Holds the drawing geometry of one piece of a shape: Vec2 vertices, edges as pairs of vertex
 * indices and triangles as runs of three ints. It adds a separate vertex and triangle set for line
 * geometry and four anti-aliasing lists of integer points and float vectors, plus fill and line
 * style indices that default to -1 and closed and hole flags. StyleGroup keeps a list of these,
 * copying them through the copy constructor, comparing them with Matches and serialising them with
 * Write. FlipVerts reverses the vertex order while keeping each edge on the same two vertices.
 */
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
    public class SubShape
    {
        /// <summary>
        /// Not copied by the copy constructor, not compared by Matches and not written, so a copy
        /// always starts with it false.
        /// </summary>
        public bool debughighlight;

        // Shape to be rendered directly, e.g. GL_TRIANGLES or GL_TRIANGLE_STRIP
        public List<Vec2> Points { get; set; }
        /// <summary>
        /// Each entry is a pair of indices into Points held in X and Y; FlipVerts remaps both as
        /// point indices.
        /// </summary>
        public List<Vec2> Lines { get; set; }
        /// <summary>
        /// Read in groups of three: Write records Count / 3 as the triangle count but writes every
        /// int, so the length should stay a multiple of three. For 7 ints the header says 2 while 7
        /// ints follow.
        /// </summary>
        public List<int> Triangles { get; set; }

        // Shape to be rendered with anti-aliasing to reduce pixel-noise next to lines
        public List<Vec2> LinePoints { get; set; }
        /// <summary>
        /// Same grouping rule as Triangles; Write stores Count / 3 in the header.
        /// </summary>
        public List<int> LineTriangles { get; set; }
        /// <summary>
        /// Written as int pairs. AAvectors is a separate float list with its own count, and nothing
        /// here ties the two lengths together.
        /// </summary>
        public List<Vec2> AAlines { get; set; }
        public List<Vec2f> AAvectors { get; set; }

        // Shape to be rendered with anti-aliasing to aometime help line-joins
        public List<Vec2> LineAAlines { get; set; }
        /// <summary>
        /// Written as float pairs after LineAAlines, with its own header count.
        /// </summary>
        public List<Vec2f> LineAAvectors { get; set; }

        // Misc
        public bool IsClosed { get; set; }
        /// <summary>
        /// Like IsClosed, copied and compared but not written by Write.
        /// </summary>
        public bool IsHole { get; set; }
        /// <summary>
        /// The style indices default to -1 and are written as the first three header ints.
        /// </summary>
        public int FillStyle0 { get; set; }
        public int FillStyle1 { get; set; }
        public int LineStyle { get; set; }

        /// <summary>
        /// The copy constructor gives a new list holding the same snapshot objects; Matches and
        /// Write ignore this list.
        /// </summary>
        public List<TriangulatorSnapshot> DebugSnapshots { get; set; }
        /// <summary>
        /// Reset to 0 in both constructors rather than copied.
        /// </summary>
        public int CurrSnapshot { get; set; }

        #region Constructor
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
        }

        /// <summary>
        /// Every Vec2 and Vec2f is rebuilt through its copy constructor, so moving a point in the
        /// copy leaves the source unchanged. A null list in the source stays null here, except
        /// DebugSnapshots, which becomes an empty list.
        /// </summary>
        public SubShape(SubShape _src)
        {
            if (_src.Points != null)
            {
                Points = new List<Vec2>();
                for (int i = 0; i < _src.Points.Count; i++)
                {
                    Points.Add(new Vec2(_src.Points[i]));
                }
            }
            if (_src.Lines != null)
            {
                Lines = new List<Vec2>();
                for (int i = 0; i < _src.Lines.Count; i++)
                {
                    Lines.Add(new Vec2(_src.Lines[i]));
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
                for (int i = 0; i < _src.LinePoints.Count; i++)
                {
                    LinePoints.Add(new Vec2(_src.LinePoints[i]));
                }
            }
            if (_src.LineTriangles != null)
            {
                LineTriangles = new List<int>();
                for (int i = 0; i < _src.LineTriangles.Count; i++)
                {
                    LineTriangles.Add(_src.LineTriangles[i]);
                }
            }
            if (_src.AAlines != null)
            {
                AAlines = new List<Vec2>();
                for (int i = 0; i < _src.AAlines.Count; i++)
                {
                    AAlines.Add(new Vec2(_src.AAlines[i]));
                }
            }
            if (_src.AAvectors != null)
            {
                AAvectors = new List<Vec2f>();
                for (int i = 0; i < _src.AAvectors.Count; i++)
                {
                    AAvectors.Add(new Vec2f(_src.AAvectors[i]));
                }
            }
            if (_src.LineAAlines != null)
            {
                LineAAlines = new List<Vec2>();
                for (int i = 0; i < _src.LineAAlines.Count; i++)
                {
                    LineAAlines.Add(new Vec2(_src.LineAAlines[i]));
                }
            }
            if (_src.LineAAvectors != null)
            {
                LineAAvectors = new List<Vec2f>();
                for (int i = 0; i < _src.LineAAvectors.Count; i++)
                {
                    LineAAvectors.Add(new Vec2f(_src.LineAAvectors[i]));
                }
            }
            IsClosed = _src.IsClosed;
            IsHole = _src.IsHole;
            FillStyle0 = _src.FillStyle0;
            FillStyle1 = _src.FillStyle1;
            LineStyle = _src.LineStyle;
            if (_src.DebugSnapshots != null)
            {
                // Only the list is new; the snapshot objects are shared with the source.
                DebugSnapshots = new List<TriangulatorSnapshot>(_src.DebugSnapshots);
            }
            else
            {
                DebugSnapshots = new List<TriangulatorSnapshot>();
            }
            CurrSnapshot = 0;
        }
        #endregion Constructor

        /// <summary>
        /// Checks the flags and style indices first. It then checks that each of the nine geometry
        /// lists is null on both sides or on neither, and finally compares lengths and elements in
        /// order. Points and vectors go through their Equals and indices through int comparison,
        /// while the debug fields are ignored.
        /// </summary>
        public bool Matches(SubShape _src)
        {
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
            // Null-ness is settled for every list before any element loop, so the later loops can
            // read _src's list whenever this one is non-null.
            if (Points == null && _src.Points != null || Points != null && _src.Points == null)
            {
                return false;
            }
            if (Lines == null && _src.Lines != null || Lines != null && _src.Lines == null)
            {
                return false;
            }
            if (Triangles == null && _src.Triangles != null || Triangles != null && _src.Triangles == null)
            {
                return false;
            }
            if (LinePoints == null && _src.LinePoints != null || LinePoints != null && _src.LinePoints == null)
            {
                return false;
            }
            if (LineTriangles == null && _src.LineTriangles != null || LineTriangles != null && _src.LineTriangles == null)
            {
                return false;
            }
            if (AAlines == null && _src.AAlines != null || AAlines != null && _src.AAlines == null)
            {
                return false;
            }
            if (AAvectors == null && _src.AAvectors != null || AAvectors != null && _src.AAvectors == null)
            {
                return false;
            }
            if (LineAAlines == null && _src.LineAAlines != null || LineAAlines != null && _src.LineAAlines == null)
            {
                return false;
            }
            if (LineAAvectors == null && _src.LineAAvectors != null || LineAAvectors != null && _src.LineAAvectors == null)
            {
                return false;
            }
            if (Points != null)
            {
                if (Points.Count != _src.Points.Count)
                {
                    return false;
                }
                for (int i = 0; i < Points.Count; i++)
                {
                    if (!Points[i].Equals(_src.Points[i]))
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
                for (int i = 0; i < Lines.Count; i++)
                {
                    if (!Lines[i].Equals(_src.Lines[i]))
                    {
                        return false;
                    }
                }
            }
            if (Triangles != null)
            {
                if (Triangles.Count != _src.Triangles.Count)
                {
                    return false;
                }
                for (int i = 0; i < Triangles.Count; i++)
                {
                    if (Triangles[i] != _src.Triangles[i])
                    {
                        return false;
                    }
                }
            }
            if (LinePoints != null)
            {
                if (LinePoints.Count != _src.LinePoints.Count)
                {
                    return false;
                }
                for (int i = 0; i < LinePoints.Count; i++)
                {
                    if (!LinePoints[i].Equals(_src.LinePoints[i]))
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
                for (int i = 0; i < LineTriangles.Count; i++)
                {
                    if (LineTriangles[i] != _src.LineTriangles[i])
                    {
                        return false;
                    }
                }
            }
            if (AAlines != null)
            {
                if (AAlines.Count != _src.AAlines.Count)
                {
                    return false;
                }
                for (int i = 0; i < AAlines.Count; i++)
                {
                    if (!AAlines[i].Equals(_src.AAlines[i]))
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
                for (int i = 0; i < AAvectors.Count; i++)
                {
                    if (!AAvectors[i].Equals(_src.AAvectors[i]))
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
                for (int i = 0; i < LineAAlines.Count; i++)
                {
                    if (!LineAAlines[i].Equals(_src.LineAAlines[i]))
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
                for (int i = 0; i < LineAAvectors.Count; i++)
                {
                    if (!LineAAvectors[i].Equals(_src.LineAAvectors[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Layout: twelve header ints (FillStyle0, FillStyle1, LineStyle, then the counts of
        /// Points, Lines, triangles, LinePoints, line triangles, AAlines, AAvectors, LineAAlines
        /// and LineAAvectors), followed by each list's data in that same order. Every list must be
        /// non-null here, while the copy constructor can leave one null.
        /// </summary>
        public void Write(Stream _s)
        {
            // Fixed at 1, so Points and LinePoints go out unscaled: a point with X = 35 is written
            // as 35.0f.
            float scale = 1.0f;
            StreamHelper.WriteInteger(_s, (int)FillStyle0);
            StreamHelper.WriteInteger(_s, (int)FillStyle1);
            StreamHelper.WriteInteger(_s, (int)LineStyle);
            StreamHelper.WriteInteger(_s, (int)Points.Count);
            StreamHelper.WriteInteger(_s, (int)Lines.Count);
            StreamHelper.WriteInteger(_s, (int)(Triangles.Count / 3));
            StreamHelper.WriteInteger(_s, (int)LinePoints.Count);
            StreamHelper.WriteInteger(_s, (int)(LineTriangles.Count / 3));
            StreamHelper.WriteInteger(_s, (int)AAlines.Count);
            StreamHelper.WriteInteger(_s, (int)AAvectors.Count);
            StreamHelper.WriteInteger(_s, (int)LineAAlines.Count);
            StreamHelper.WriteInteger(_s, (int)LineAAvectors.Count);
            for (int i = 0; i < Points.Count; i++)
            {
                // Vertices go out as floats, while the coordinates of Lines, AAlines and
                // LineAAlines go out as ints.
                StreamHelper.WriteSingle(_s, Points[i].X / scale);
                StreamHelper.WriteSingle(_s, Points[i].Y / scale);
            }
            for (int i = 0; i < Lines.Count; i++)
            {
                StreamHelper.WriteInteger(_s, Lines[i].X);
                StreamHelper.WriteInteger(_s, Lines[i].Y);
            }
            for (int i = 0; i < Triangles.Count; i++)
            {
                // Every index is written, three for each triangle counted in the header, so a
                // reader takes three times the header count.
                StreamHelper.WriteInteger(_s, Triangles[i]);
            }
            for (int i = 0; i < LinePoints.Count; i++)
            {
                StreamHelper.WriteSingle(_s, LinePoints[i].X / scale);
                StreamHelper.WriteSingle(_s, LinePoints[i].Y / scale);
            }
            for (int i = 0; i < LineTriangles.Count; i++)
            {
                StreamHelper.WriteInteger(_s, LineTriangles[i]);
            }
            for (int i = 0; i < AAlines.Count; i++)
            {
                StreamHelper.WriteInteger(_s, AAlines[i].X);
                StreamHelper.WriteInteger(_s, AAlines[i].Y);
            }
            for (int i = 0; i < AAvectors.Count; i++)
            {
                StreamHelper.WriteSingle(_s, AAvectors[i].X);
                StreamHelper.WriteSingle(_s, AAvectors[i].Y);
            }
            for (int i = 0; i < LineAAlines.Count; i++)
            {
                StreamHelper.WriteInteger(_s, LineAAlines[i].X);
                StreamHelper.WriteInteger(_s, LineAAlines[i].Y);
            }
            for (int i = 0; i < LineAAvectors.Count; i++)
            {
                StreamHelper.WriteSingle(_s, LineAAvectors[i].X);
                StreamHelper.WriteSingle(_s, LineAAvectors[i].Y);
            }
        }

        /// <summary>
        /// Reverses the order of Points in place and remaps Lines so each edge still joins the same
        /// two vertices; Triangles, LinePoints, LineTriangles and the anti-aliasing lists are not
        /// touched. Example with 4 points and edges (0,1),(1,2): the points come out in order
        /// 3,2,1,0 and the edges become (2,1),(3,2).
        /// </summary>
        public void FlipVerts()
        {
            int numPoints = Points.Count;
            int numLines = Lines.Count;
            // Swaps mirror pairs up to the middle. With an odd count the middle point stays in
            // place, which matches the index map because numPoints - 1 - mid equals mid.
            for (int i = 0; i < numPoints/2; i++)
            {
                // The copy is needed because Points[i] is overwritten before its old value is
                // stored at the other end.
                Vec2 temp = new Vec2(Points[i]);
                Points[i] = new Vec2(Points[numPoints - 1 - i]);
                Points[numPoints - 1 - i] = new Vec2(temp);
            }
            for (int i = 0; i < numLines / 2; i++)
            {
                Vec2 temp = new Vec2(Lines[i]);
                Lines[i] = new Vec2(Lines[numLines - 1 - i]);
                Lines[numLines - 1 - i] = new Vec2(temp);
                // Both swapped edges are remapped exactly once in this pass, so each index i
                // becomes numPoints - 1 - i.
                Lines[i].X = numPoints - 1 - Lines[i].X;
                Lines[i].Y = numPoints - 1 - Lines[i].Y;
                Lines[numLines - 1 - i].X = numPoints - 1 - Lines[numLines - 1 - i].X;
                Lines[numLines - 1 - i].Y = numPoints - 1 - Lines[numLines - 1 - i].Y;
            }
            // With an odd number of edges the middle one is never swapped, so its indices are
            // remapped here; for 3 edges that is Lines[1]. Without this step that edge would still
            // point at the old vertex positions.
            if (numLines % 2 == 1)
            {
                int mid = numLines / 2;
                Lines[mid].X = numPoints - 1 - Lines[mid].X;
                Lines[mid].Y = numPoints - 1 - Lines[mid].Y;
            }
        }
    }
}
