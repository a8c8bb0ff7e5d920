/*
 * Collects a vector shape's outline as style groups of sub-shapes and then turns it into
 * render-ready meshes. Each sub-shape is a point path with a fill index for each side and a line
 * style index. A reader drives the builder calls in order: StartStyleGroup, then StartSubShape,
 * AddPoint and AddLine for each path, then FinaliseSubShape. Between these calls, currGroup and
 * currSubShape hold the position and the bounds grow with every stored point. FinaliseShape then
 * runs a fixed pipeline over all groups: it drops empty paths, moves fills to the FillStyle1 side,
 * joins open paths, removes degenerate edges, fixes winding, splits self-crossings, bridges holes
 * into their containers, triangulates, scales down, builds stroke meshes and anti-aliasing data,
 * merges compatible paths and welds duplicate points. The static m_Triangulator serves area, ear
 * and triangulation queries for every instance, and Write serialises the bounds and groups.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
    /// <summary>
    /// Holds one shape's style groups and integer bounds. Every step below edits the SubShape
    /// objects inside StyleGroups in place, so the same objects are changed step by step as
    /// FinaliseShape runs.
    /// </summary>
    public class ShapeData
    {
        /// <summary>
        /// Static, so every ShapeData instance calls through this one Triangulator object for
        /// AreaX2 sign tests, GetAnEar and Process.
        /// </summary>
        public static Triangulator m_Triangulator = new Triangulator();
        /// <summary>
        /// Each group carries its own fill and line style lists. A sub-shape's FillStyle0,
        /// FillStyle1 and LineStyle are indices into the lists of the group that holds it, with -1
        /// meaning none; GenerateLines, for example, reads group.LineStyles[subShape.LineStyle].
        /// </summary>
        public List<StyleGroup> StyleGroups { set; get; }
        /// <summary>
        /// Bounds in the same units as the points. AddPoint raises them, GenerateLines widens them
        /// to cover stroke geometry, and FinaliseShape divides them by the post-scale.
        /// </summary>
        public int MinX { set; get; }
        public int MaxX { set; get; }
        public int MinY { set; get; }
        public int MaxY { set; get; }

        public static bool hack = false;
        public List<Rectf> HDzones = new List<Rectf>();
        /// <summary>
        /// Builder cursor naming the group that StartSubShape adds to. StartStyleGroup sets it and
        /// both constructors leave it null, so StartSubShape does nothing until a group has been
        /// started.
        /// </summary>
        public StyleGroup currGroup;
        /// <summary>
        /// Builder cursor naming the path that AddPoint and AddLine write into. StartStyleGroup
        /// clears it and StartSubShape sets it. FinaliseSubShape clears it only when it discards a
        /// path with fewer than two points.
        /// </summary>
        public SubShape currSubShape;

        public ShapeData()
        {
            StyleGroups = new List<StyleGroup>();

            // The bounds start at inverted extremes, so the first stored point makes MinX = MaxX =
            // x and MinY = MaxY = y. A shape that never stores a point keeps these values, and
            // Write emits them as they are.
            MinX = int.MaxValue;
            MaxX = int.MinValue;
            MinY = int.MaxValue;
            MaxY = int.MinValue;

            currGroup = null;
            currSubShape = null;
        }

        /// <summary>
        /// Deep-copies the style groups through StyleGroup's copy constructor and copies the
        /// bounds. The copy starts with no builder cursor, so it takes no points until
        /// StartStyleGroup and StartSubShape are called on it. When the source has no StyleGroups
        /// list, the copy has none either.
        /// </summary>
        public ShapeData(ShapeData _src)
        {
            if (_src.StyleGroups != null)
            {
                StyleGroups = new List<StyleGroup>();
                for (int j = 0; j < _src.StyleGroups.Count; j++)
                {
                    StyleGroups.Add(new StyleGroup(_src.StyleGroups[j]));
                }
            }

            MinX = _src.MinX;
            MaxX = _src.MaxX;
            MinY = _src.MinY;
            MaxY = _src.MaxY;

            currGroup = null;
            currSubShape = null;
        }

        /// <summary>
        /// Structural equality: the same four bounds and, group by group in the same order,
        /// StyleGroup.Matches on each pair. Two shapes holding the same groups in a different order
        /// do not match. A null argument returns false, and two null StyleGroups lists count as
        /// equal.
        /// </summary>
        public bool Matches(ShapeData _src)
        {
            if (_src == null)
            {
                return false;
            }

            if (MinX != _src.MinX)
            {
                return false;
            }
            if (MaxX != _src.MaxX)
            {
                return false;
            }
            if (MinY != _src.MinY)
            {
                return false;
            }
            if (MaxY != _src.MaxY)
            {
                return false;
            }
            // A null list on exactly one side is a mismatch. This check also keeps the Count
            // comparison below from reading a null list.
            if ((StyleGroups == null) != (_src.StyleGroups == null))
            {
                return false;
            }
            if (StyleGroups != null)
            {
                if (StyleGroups.Count != _src.StyleGroups.Count)
                {
                    return false;
                }
                for (int i = 0; i < StyleGroups.Count; i++)
                {
                    if (!StyleGroups[i].Matches(_src.StyleGroups[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Serialises the four bounds through WriteSingle, then the group count, then each group in
        /// list order; a reader of this stream must expect the same order. StyleGroups must not be
        /// null here.
        /// </summary>
        public void Write(Stream _s)
        {
            StreamHelper.WriteSingle(_s, MinX);
            StreamHelper.WriteSingle(_s, MaxX);
            StreamHelper.WriteSingle(_s, MinY);
            StreamHelper.WriteSingle(_s, MaxY);
            StreamHelper.WriteInteger(_s, StyleGroups.Count);
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroups[i].Write(_s);
            }
        }

        /// <summary>
        /// Appends a point to the current path and returns its index in that path's Points, which
        /// is the index AddLine expects. With no current path, the point is dropped, the bounds
        /// stay as they are and 0 is returned, the same value a genuine first point gets. Example:
        /// a path already holding 3 points stores the new point at index 3, and a point (-4, 7)
        /// lowers MinX to -4 if MinX was larger.
        /// </summary>
        public int AddPoint(int _x, int _y)
        {
            if (currSubShape != null)
            {
                int index = currSubShape.Points.Count;
                currSubShape.Points.Add(new Vec2(_x, _y));

                if (_x < MinX)
                {
                    MinX = _x;
                }
                if (_x > MaxX)
                {
                    MaxX = _x;
                }
                if (_y < MinY)
                {
                    MinY = _y;
                }
                if (_y > MaxY)
                {
                    MaxY = _y;
                }

                return index;
            }

            return 0;
        }

        /// <summary>
        /// Records an edge as a Vec2 whose X and Y are point indices in the current path, not
        /// coordinates, so callers pass indices that AddPoint returned. The call does nothing when
        /// there is no current path. RemoveDegenerateEdges later replaces this list with a plain
        /// chain 0-1, 1-2 and so on, so the stored pairs matter only to the steps that run before
        /// it.
        /// </summary>
        public void AddLine(int _index1, int _index2)
        {
            if (currSubShape != null)
            {
                Vec2 line = new Vec2(_index1, _index2);
                currSubShape.Lines.Add(line);
            }
        }

        /// <summary>
        /// Opens a new group holding private copies of the given fill and line styles, appends it
        /// to StyleGroups and makes it current. The current path is cleared, so AddPoint drops
        /// points that arrive before the next StartSubShape. Each fill style is copied through the
        /// constructor that matches its type field, and an entry whose type is none of the three
        /// handled values is not added.
        /// </summary>
        public void StartStyleGroup(List<FillStyleData> _fillStyles, List<LineStyleData> _lineStyles)
        {
            StyleGroup newGroup = new StyleGroup();
            for (int i = 0; i < _fillStyles.Count; i++)
            {
                FillStyleData fillData = null;
                // The as cast must give the class that the type field names; on a mismatch it
                // yields null, which is then passed to the copy constructor.
                switch (_fillStyles[i].type)
                {
                    case (eFillStyleType.eSolid):
                        fillData = new SolidFillStyleData(_fillStyles[i] as SolidFillStyleData);
                        break;

                    case (eFillStyleType.eGradient):
                        fillData = new GradientFillStyleData(_fillStyles[i] as GradientFillStyleData);
                        break;

                    case (eFillStyleType.eBitmap):
                        fillData = new BitmapFillStyleData(_fillStyles[i] as BitmapFillStyleData);
                        break;
                }

                if (fillData != null)
                {
                    newGroup.FillStyles.Add(fillData);
                }
            }

            for (int j = 0; j < _lineStyles.Count; j++)
            {
                newGroup.LineStyles.Add(new LineStyleData(_lineStyles[j]));
            }

            // Earlier groups stay in StyleGroups unchanged; only the cursor moves to the new
            // group.
            StyleGroups.Add(newGroup);
            currGroup = newGroup;
            currSubShape = null;
        }

        /// <summary>
        /// Begins a new path in the current group with both fill indices and the line index (-1 for
        /// none) and makes it current. Without a current group the call does nothing.
        /// </summary>
        public void StartSubShape(int _fillStyle0, int _fillStyle1, int _lineStyle)
        {
            if (currGroup != null)
            {
                SubShape newSubShape = new SubShape();
                newSubShape.FillStyle0 = _fillStyle0;
                newSubShape.FillStyle1 = _fillStyle1;
                newSubShape.LineStyle = _lineStyle;
                currGroup.SubShapes.Add(newSubShape);
                currSubShape = newSubShape;
            }
        }

        /// <summary>
        /// Ends the current path. A path with at least two points is marked closed exactly when its
        /// first and last points have equal coordinates. A path with zero or one point is removed
        /// from its group and the cursor is cleared. Example: points (0,0), (10,0), (10,10), (0,0)
        /// close the path, while a path ending at (0,1) stays open for MergeSubShapes to join
        /// later.
        /// </summary>
        public void FinaliseSubShape()
        {
            if (currSubShape != null)
            {
                if (currSubShape.Points.Count > 1)
                {
                    Vec2 first = new Vec2(currSubShape.Points[0]);
                    Vec2 last = new Vec2(currSubShape.Points[currSubShape.Points.Count - 1]);
                    if (first.X == last.X && first.Y == last.Y)
                    {
                        currSubShape.IsClosed = true;
                    }
                    else
                    {
                        currSubShape.IsClosed = false;
                    }
                }
                else
                {
                    // Removal goes through currGroup, which is the group StartSubShape added this
                    // path to.
                    currGroup.SubShapes.Remove(currSubShape);
                    currSubShape = null;
                }
            }
        }

        /// <summary>
        /// Chooses, per group, which paths to reverse through SubShape.FlipVerts, collecting them
        /// in newList. _checkWinding selects the rule. At 0 or below nothing changes. Any positive
        /// value reverses a lone closed path whose AreaX2 is not positive. With several paths, 2 or
        /// more reverses the whole group when some shape has no container. A value of 1 classifies
        /// each closed path as hole or solid by nesting and reverses those whose area sign
        /// disagrees with that class.
        /// </summary>
        private void FlipVerts(int _checkWinding)
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                List<SubShape> newList = new List<SubShape>();
                if (_checkWinding > 0)
                {
                    if (group.SubShapes.Count == 1)
                    {
                        // A lone closed path with AreaX2 of zero or below is reversed, which turns
                        // a negative area positive. Open paths are left alone.
                        if (group.SubShapes[0].IsClosed && m_Triangulator.AreaX2(group.SubShapes[0].Points) <= 0)
                        {
                            newList.Add(group.SubShapes[0]);
                        }
                    }
                    else if (_checkWinding >= 2) // pair subshapes up - if any are unpaired, flip all of them
                    {
                        // get a list of positive shapes and a separate list of negative shapes
                        List<SubShape> positiveSubShapes = new List<SubShape>();
                        List<SubShape> negativeSubShapes = new List<SubShape>();
                        // Closed paths are split by the sign of AreaX2: negative ones go into
                        // positiveSubShapes, and zero or positive ones go into negativeSubShapes.
                        // Open paths take no part in this test.
                        for (int j = 0; j < group.SubShapes.Count; j++)
                        {
                            SubShape subShape = group.SubShapes[j];
                            if (!(subShape.IsClosed))
                            {
                                continue;
                            }
                            if (m_Triangulator.AreaX2(subShape.Points) < 0) // HOLE
                            {
                                positiveSubShapes.Add(subShape);
                            }
                            else
                            {
                                negativeSubShapes.Add(subShape);
                            }
                        }

                        // get points for the subshapes we're going to compare
                        List<int> pIndices = new List<int>();

                        // For each shape in positiveSubShapes, finds the index of its largest-X
                        // point. On ties the earliest such point is kept, because the comparison
                        // is strict.
                        for (int j = 0; j < positiveSubShapes.Count; j++)
                        {
                            SubShape subShape = positiveSubShapes[j];
                            int maxIndex = 0;
                            for (int k = 1; k < subShape.Points.Count; k++)
                            {
                                if (subShape.Points[k].X > subShape.Points[maxIndex].X)
                                {
                                    maxIndex = k;
                                }
                            }

                            pIndices.Add(maxIndex);
                        }

                        // sort positive shapes
                        bool sorted = false;
                        // Bubble sort by those rightmost points: largest X first and, for equal X,
                        // smaller Y first. pIndices is swapped in step so each entry stays with
                        // its shape.
                        while (!sorted)
                        {
                            sorted = true;
                            for (int j = 0; j < positiveSubShapes.Count - 1; j++)
                            {
                                if (positiveSubShapes[j].Points[pIndices[j]].X < positiveSubShapes[j + 1].Points[pIndices[j + 1]].X || (positiveSubShapes[j].Points[pIndices[j]].X == positiveSubShapes[j + 1].Points[pIndices[j + 1]].X && positiveSubShapes[j].Points[pIndices[j]].Y > positiveSubShapes[j + 1].Points[pIndices[j + 1]].Y))
                                {
                                    int tempIndex = pIndices[j];
                                    pIndices[j] = pIndices[j + 1];
                                    pIndices[j + 1] = tempIndex;
                                    SubShape temp = positiveSubShapes[j];
                                    positiveSubShapes[j] = positiveSubShapes[j + 1];
                                    positiveSubShapes[j + 1] = temp;
                                    sorted = false;
                                }
                            }
                        }

                        // Each shape in positiveSubShapes must lie inside some closed, non-hole
                        // shape of negativeSubShapes that has the same FillStyle1 and at least 3
                        // points, tested by a ray cast from the shape's rightmost point. The first
                        // shape with no container adds every path of the group, open ones
                        // included, to newList and stops the search, so the whole group is
                        // reversed together.
                        for (int i1 = 0; i1 < positiveSubShapes.Count; i1++)
                        {
                            int subShapeIndex = i1;
                            int pointIndex = pIndices[i1];

                            Vec2 point = positiveSubShapes[subShapeIndex].Points[pointIndex];
                            SubShape subShape = positiveSubShapes[subShapeIndex];
                            int bestNegSubShapeIndex = -1;

                            // find a negative subshape that contains the point

                            for (int j = 0; j < negativeSubShapes.Count; j++)
                            {
                                SubShape negSubShape = negativeSubShapes[j];
                                if (!(negSubShape.IsClosed))
                                {
                                    continue;
                                }
                                // IsHole is whatever an earlier step left on the shape; FlipVerts
                                // itself sets it only in mode 1.
                                if (negSubShape.IsHole)
                                {
                                    continue;
                                }
                                if (negSubShape.FillStyle1 != subShape.FillStyle1)
                                {
                                    continue;
                                }
                                if (negSubShape.Points.Count < 3)
                                {
                                    continue;
                                }

                                // Even-odd ray cast toward +X. Each edge that straddles the
                                // point's Y and meets the ray at or right of the point toggles
                                // winding, so an odd number of crossings leaves it true. The
                                // straddle test uses < on both ends, so an edge that only touches
                                // the ray's height at one vertex is counted once for the pair of
                                // edges sharing that vertex, not twice. Example: point (5,5) and
                                // edge (10,0)-(10,10): the Y test passes, alphax = 5/10 = 0.5, and
                                // the crossing X is 10, which is not left of 5, so winding flips.
                                bool winding = false;
                                for (int k = 0; k < negSubShape.Points.Count; k++)
                                {
                                    Vec2 p0 = negSubShape.Points[k];
                                    Vec2 p1 = negSubShape.Points[(k + 1) % negSubShape.Points.Count];
                                    // An edge with both ends left of the point cannot meet a ray
                                    // going right, so it is skipped before any division.
                                    if (p0.X < point.X && p1.X < point.X)
                                    {
                                        continue;
                                    }
                                    // see if we cross the horizontal ray to the right.
                                    if ((p0.Y < point.Y) != (p1.Y < point.Y))
                                    {
                                        float alphax = 0;
                                        if (p1.Y - p0.Y != 0)
                                        {
                                            alphax = (float)(point.Y - p0.Y) / (float)(p1.Y - p0.Y);
                                            if (alphax < 0 || alphax > 1)
                                            {
                                                continue;
                                            }
                                            // The crossing X is truncated toward zero by the int
                                            // cast before it is compared with the point's X.
                                            if ((int)((p1.X - p0.X) * alphax + p0.X) < point.X)
                                            {
                                                continue;
                                            }
                                        }
                                        winding = !winding;
                                    }
                                }

                                if (winding)
                                {
                                    bestNegSubShapeIndex = j;
                                    break;
                                }
                            }

                            if (bestNegSubShapeIndex == -1)
                            {
                                for (int j = 0; j < group.SubShapes.Count; j++) // no match, flip all subshapes
                                {
                                    newList.Add(group.SubShapes[j]);
                                }
                                break;
                            }
                        }
                    }
                    else if (_checkWinding >= 1) // check subshape independently
                    {
                        // get a list of closed shapes
                        List<SubShape> closedSubShapes = new List<SubShape>();
                        // Mode 1 decides hole or solid for every closed path by nesting. A
                        // container's rightmost point is never left of the rightmost point of a
                        // path inside it, so after the sort below containers normally come before
                        // their contents, and each path is tested only against paths earlier in
                        // the sorted list, whose IsHole is already set.
                        for (int j = 0; j < group.SubShapes.Count; j++)
                        {
                            SubShape subShape = group.SubShapes[j];
                            if (!(subShape.IsClosed))
                            {
                                continue;
                            }
                            closedSubShapes.Add(subShape);
                        }

                        // get the point that's furthest to the right in each of them
                        List<int> pIndices = new List<int>();
                        for (int j = 0; j < closedSubShapes.Count; j++)
                        {
                            SubShape subShape = closedSubShapes[j];
                            int maxIndex = 0;
                            for (int k = 1; k < subShape.Points.Count; k++)
                            {
                                if (subShape.Points[k].X > subShape.Points[maxIndex].X)
                                {
                                    maxIndex = k;
                                }
                            }

                            pIndices.Add(maxIndex);
                        }

                        // sort all the shapes based on those points
                        bool sorted = false;
                        // Same bubble sort as in mode 2, here over all closed paths: largest
                        // rightmost X first, then smaller Y, with pIndices kept in step.
                        while (!sorted)
                        {
                            sorted = true;
                            for (int j = 0; j < closedSubShapes.Count - 1; j++)
                            {
                                if (closedSubShapes[j].Points[pIndices[j]].X < closedSubShapes[j + 1].Points[pIndices[j + 1]].X || (closedSubShapes[j].Points[pIndices[j]].X == closedSubShapes[j + 1].Points[pIndices[j + 1]].X && closedSubShapes[j].Points[pIndices[j]].Y > closedSubShapes[j + 1].Points[pIndices[j + 1]].Y))
                                {
                                    int tempIndex = pIndices[j];
                                    pIndices[j] = pIndices[j + 1];
                                    pIndices[j + 1] = tempIndex;
                                    SubShape temp = closedSubShapes[j];
                                    closedSubShapes[j] = closedSubShapes[j + 1];
                                    closedSubShapes[j + 1] = temp;
                                    sorted = false;
                                }
                            }
                        }

                        for (int i1 = 0; i1 < closedSubShapes.Count; i1++)
                        {
                            int subShapeIndex = i1;
                            int pointIndex = pIndices[i1];

                            Vec2 point = closedSubShapes[subShapeIndex].Points[pointIndex];

                            // The test point becomes the centroid of one ear that GetAnEar
                            // reports, using integer division by 3. If no ear is found, the
                            // rightmost point is used instead. Example: ear (0,0), (9,0), (4,6)
                            // gives centroid (13/3, 6/3) = (4, 2).
                            List<int> tris = new List<int>();
                            if (m_Triangulator.GetAnEar(closedSubShapes[subShapeIndex].Points, tris))
                            {
                                Vec2[] testTriangle = new Vec2[3];
                                testTriangle[0] = closedSubShapes[subShapeIndex].Points[tris[0]];
                                testTriangle[1] = closedSubShapes[subShapeIndex].Points[tris[1]];
                                testTriangle[2] = closedSubShapes[subShapeIndex].Points[tris[2]];

                                // centre of gravity is guaranteed to be inside our triangle.
                                point = new Vec2((testTriangle[0].X + testTriangle[1].X + testTriangle[2].X) / 3, (testTriangle[0].Y + testTriangle[1].Y + testTriangle[2].Y) / 3);
                            }

                            // The search walks backwards from the path just before this one in
                            // sorted order and takes the first closed path with the same
                            // FillStyle1 and at least 3 points whose ray cast contains the test
                            // point.
                            int bestPositiveSubShapeIndex = -1;

                            // find a preceding subshape that contains the point
                            for (int j = subShapeIndex - 1; j >= 0; j--)
                            {
                                SubShape subShape = closedSubShapes[j];

                                if (!(subShape.IsClosed))
                                {
                                    continue;
                                }
                                if (subShape.FillStyle1 != closedSubShapes[subShapeIndex].FillStyle1)
                                {
                                    continue;
                                }
                                if (subShape.Points.Count < 3)
                                {
                                    continue;
                                }

                                bool winding = false;
                                for (int k = 0; k < subShape.Points.Count; k++)
                                {
                                    Vec2 p0 = subShape.Points[k];
                                    Vec2 p1 = subShape.Points[(k + 1) % subShape.Points.Count];
                                    if (p0.X < point.X && p1.X < point.X)
                                    {
                                        continue;
                                    }
                                    // see if we cross the horizontal ray to the right.
                                    if ((p0.Y < point.Y) != (p1.Y < point.Y))
                                    {
                                        float alphax = 0;
                                        if (p1.Y - p0.Y != 0)
                                        {
                                            alphax = (float)(point.Y - p0.Y) / (float)(p1.Y - p0.Y);
                                            if (alphax < 0 || alphax > 1)
                                            {
                                                continue;
                                            }
                                            if ((int)((p1.X - p0.X) * alphax + p0.X) < point.X)
                                            {
                                                continue;
                                            }
                                        }
                                        winding = !winding;
                                    }
                                }

                                if (winding)
                                {
                                    bestPositiveSubShapeIndex = j;
                                    break;
                                }
                            }

                            // Nesting parity decides the class. No container, or a container that
                            // is itself a hole, makes this path solid; a solid container makes it
                            // a hole. Example: three nested squares come out solid, hole, solid
                            // from the outside in.
                            if (bestPositiveSubShapeIndex == -1)    // no match, so we're not a hole.
                            {
                                closedSubShapes[subShapeIndex].IsHole = false;
                            }
                            else if (closedSubShapes[bestPositiveSubShapeIndex].IsHole)
                            {
                                closedSubShapes[subShapeIndex].IsHole = false;
                            }
                            else
                            {
                                closedSubShapes[subShapeIndex].IsHole = true;
                            }

                            // Holes are normalised to negative AreaX2 and solids to positive: a
                            // hole with positive area or a solid with negative area is queued for
                            // reversal. This matches HandleHoles, which later treats negative
                            // AreaX2 as a hole.
                            long area = m_Triangulator.AreaX2(closedSubShapes[subShapeIndex].Points);
                            if (closedSubShapes[subShapeIndex].IsHole)
                            {
                                if (area > 0)
                                {
                                    newList.Add(closedSubShapes[subShapeIndex]);
                                }
                            }
                            else
                            {
                                if (area < 0)
                                {
                                    newList.Add(closedSubShapes[subShapeIndex]);
                                }
                            }
                        }
                    }
                }

                // Reversal waits until every test on the group is done, so no area or containment
                // test above sees a path that has already been reversed.
                for (int j = 0; j < newList.Count; j++)
                {
                    newList[j].FlipVerts();
                }
            }
        }

        /// <summary>
        /// Rewrites every path so that its fill, if any, sits on the FillStyle1 side and FillStyle0
        /// is -1; from here on, steps compare only FillStyle1. Reversing a path swaps the left and
        /// right sides of each edge, so a fill on the FillStyle0 side becomes a fill on the
        /// FillStyle1 side of the reversed path. A path with only FillStyle0 is reversed in place.
        /// A path with both fills gets a reversed copy carrying the old FillStyle0, inserted right
        /// after it.
        /// </summary>
        private void StandardiseFillStyles()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];

                    // Move edges on FS0 to FS1
                    if (subShape.FillStyle0 != -1)
                    {
                        int numPoints = subShape.Points.Count;
                        int numLines = subShape.Lines.Count;

                        // if no FS1, reverse order of vertices and lines (and line indices)
                        if (subShape.FillStyle1 == -1)
                        {
                            // In-place reversal swaps points from both ends toward the middle;
                            // numPoints >> 1 is the number of swaps, so 5 points need 2 swaps and
                            // the middle point stays where it is.
                            for (int j_points = 0; j_points < numPoints >> 1; j_points++)
                            {
                                Vec2 temp = new Vec2(subShape.Points[j_points]);
                                subShape.Points[j_points] = new Vec2(subShape.Points[numPoints - 1 - j_points]);
                                subShape.Points[numPoints - 1 - j_points] = new Vec2(temp);
                            }

                            // reverse order of lines
                            for (int j_lines = 0; j_lines < numLines >> 1; j_lines++)
                            {
                                // Line entries are swapped end for end, and each index i in both
                                // swapped entries is remapped to numPoints - 1 - i, so the entries
                                // still name the same coordinates after the point reversal.
                                // Example with 3 points and lines (0,1),(1,2): the swap gives
                                // (1,2),(0,1), and the remap gives (1,0),(2,1), the same edges
                                // walked backwards.
                                Vec2 temp = new Vec2(subShape.Lines[j_lines]);
                                subShape.Lines[j_lines] = new Vec2(subShape.Lines[numLines - 1 - j_lines]);
                                subShape.Lines[numLines - 1 - j_lines] = new Vec2(temp);

                                subShape.Lines[j_lines].X = (numPoints - 1) - subShape.Lines[j_lines].X;
                                subShape.Lines[j_lines].Y = (numPoints - 1) - subShape.Lines[j_lines].Y;
                                subShape.Lines[numLines - 1 - j_lines].X = (numPoints - 1) - subShape.Lines[numLines - 1 - j_lines].X;
                                subShape.Lines[numLines - 1 - j_lines].Y = (numPoints - 1) - subShape.Lines[numLines - 1 - j_lines].Y;
                            }

                            subShape.FillStyle1 = subShape.FillStyle0;
                            subShape.FillStyle0 = -1;
                        }
                        else
                        {
                            // The copy takes the old FillStyle0 as its FillStyle1 and builds its
                            // points and lines in reverse with the same index remap, so each edge
                            // appears once for each fill.
                            SubShape newSubShape = new SubShape();
                            newSubShape.FillStyle0 = -1;
                            newSubShape.FillStyle1 = subShape.FillStyle0;
                            newSubShape.LineStyle = subShape.LineStyle;
                            newSubShape.IsClosed = subShape.IsClosed;

                            for (int j_points = numPoints - 1; j_points >= 0; j_points--)
                            {
                                newSubShape.Points.Add(new Vec2(subShape.Points[j_points]));
                            }
                            // reverse order of lines
                            for (int j_lines = numLines - 1; j_lines >= 0; j_lines--)
                            {
                                Vec2 newLine = new Vec2(subShape.Lines[j_lines]);
                                newLine.X = (numPoints - 1) - newLine.X;
                                newLine.Y = (numPoints - 1) - newLine.Y;
                                newSubShape.Lines.Add(newLine);
                            }

                            // Inserting at j + 1 and then incrementing j skips the copy, which
                            // already has FillStyle0 = -1 and must not be split again.
                            group.SubShapes.Insert(j + 1, newSubShape);

                            subShape.FillStyle0 = -1;
                            j++;
                        }
                    }

                    // A group whose only path is closed with negative AreaX2 has that path
                    // reversed here whatever _flipVerts is, so a lone closed path reaches
                    // FlipVerts with AreaX2 of zero or more. The check also runs on a path that
                    // was just reversed above.
                    if (group.SubShapes.Count == 1 && subShape.IsClosed &&
                        m_Triangulator.AreaX2(subShape.Points) < 0)
                    {
                        int numPoints = subShape.Points.Count;
                        int numLines = subShape.Lines.Count;

                        for (int j_points = 0; j_points < numPoints >> 1; j_points++)
                        {
                            Vec2 temp = new Vec2(subShape.Points[j_points]);
                            subShape.Points[j_points] = new Vec2(subShape.Points[numPoints - 1 - j_points]);
                            subShape.Points[numPoints - 1 - j_points] = new Vec2(temp);
                        }
                        // reverse order of lines
                        for (int j_lines = 0; j_lines < numLines >> 1; j_lines++)
                        {
                            Vec2 temp = new Vec2(subShape.Lines[j_lines]);
                            subShape.Lines[j_lines] = new Vec2(subShape.Lines[numLines - 1 - j_lines]);
                            subShape.Lines[numLines - 1 - j_lines] = new Vec2(temp);

                            subShape.Lines[j_lines].X = (numPoints - 1) - subShape.Lines[j_lines].X;
                            subShape.Lines[j_lines].Y = (numPoints - 1) - subShape.Lines[j_lines].Y;
                            subShape.Lines[numLines - 1 - j_lines].X = (numPoints - 1) - subShape.Lines[numLines - 1 - j_lines].X;
                            subShape.Lines[numLines - 1 - j_lines].Y = (numPoints - 1) - subShape.Lines[numLines - 1 - j_lines].Y;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins open paths end to start until no join is possible, so chains of edges written as
        /// separate paths become single, possibly closed, paths. Two paths join when both are open,
        /// both have at least two points, they share FillStyle0 and FillStyle1, and the first
        /// path's last point equals the second path's first point. After a join the whole scan
        /// repeats from firstOpen, the first open path found in the previous pass; paths before it
        /// are closed and need no further look.
        /// </summary>
        private void MergeSubShapes()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                bool merged = false;

                int firstOpen = 0;
                while (!merged)
                {
                    merged = true;

                    bool gotFirstOpen = false;
                    for (int j = firstOpen; j < group.SubShapes.Count; j++)
                    {
                        SubShape subShape = group.SubShapes[j];

                        if (subShape.IsClosed)
                        {
                            continue;
                        }

                        if (!gotFirstOpen)
                        {
                            firstOpen = j;
                            gotFirstOpen = true;
                        }

                        if (subShape.Points.Count < 2)
                        {
                            continue;
                        }

                        int bestMergableSubShape = -1;
                        int bestMatchQuality = -1;
                        for (int j2 = firstOpen; j2 < group.SubShapes.Count; j2++)
                        {
                            if (j == j2)
                            {
                                continue;
                            }

                            SubShape subShape2 = group.SubShapes[j2];
                            int matchQuality = -1;      // 1 is a perfect match (same line style), 0 is a shape with no LINESTYLE

                            if (subShape2.IsClosed)
                            {
                                continue;
                            }

                            if (subShape2.Points.Count < 2)
                            {
                                continue;
                            }

                            if (subShape2.FillStyle1 == subShape.FillStyle1 && subShape2.FillStyle0 == subShape.FillStyle0)
                            {
                                // Among candidates, one with the same line style wins at once. One
                                // with LineStyle -1 is taken only if no better candidate is found.
                                // Any other line style cannot join, so a stroke never changes
                                // style partway along a path.
                                if (subShape.Points[subShape.Points.Count - 1].Equals(subShape2.Points[0]))
                                {
                                    if (subShape2.LineStyle == subShape.LineStyle)
                                    {
                                        matchQuality = 1;
                                    }

                                    else if (subShape2.LineStyle == -1)
                                    {
                                        matchQuality = 0;
                                    }
                                    else
                                    {
                                        continue;
                                    }

                                    if (matchQuality > bestMatchQuality)
                                    {
                                        bestMatchQuality = matchQuality;
                                        bestMergableSubShape = j2;
                                        if (matchQuality == 1)
                                            break;
                                    }
                                }
                            }
                        }

                        // The shared joint point is not repeated: mergeShape's points are copied
                        // from index 1, and its line indices move up by pointCount - 1 because its
                        // index 0 now coincides with this path's last index. Example: if this path
                        // has 3 points, a mergeShape line (0,1) becomes (2,3). The joined path
                        // keeps this path's LineStyle even when the partner had -1.
                        if (bestMergableSubShape != -1)
                        {
                            SubShape mergeShape = group.SubShapes[bestMergableSubShape];
                            int pointCount = subShape.Points.Count;
                            for (int j2 = 1; j2 < mergeShape.Points.Count; j2++)
                            {
                                subShape.Points.Add(new Vec2(mergeShape.Points[j2]));
                            }

                            for (int j2 = 0; j2 < mergeShape.Lines.Count; j2++)
                            {
                                Vec2 newLine = new Vec2(mergeShape.Lines[j2]);
                                newLine.X += pointCount - 1;
                                newLine.Y += pointCount - 1;
                                subShape.Lines.Add(newLine);
                            }

                            // Removing an earlier entry shifts this path down one slot, so j is
                            // lowered to keep naming the path that just grew.
                            if (j > bestMergableSubShape)
                            {
                                j--;
                            }
                            group.SubShapes.RemoveAt(bestMergableSubShape);

                            merged = false;
                            // Once the joined path ends where it starts, it is marked closed and
                            // the inner loop stops, so the next pass rescans the changed list.
                            if (subShape.Points[0].Equals(subShape.Points[subShape.Points.Count - 1]))
                            {
                                subShape.IsClosed = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns each hole into part of its container's outline by cutting a two-way bridge from
        /// the hole to the container. The result is one path that triangulation can fill while
        /// leaving the hole empty. Any closed path with negative AreaX2 counts as a hole. Holes are
        /// taken out of the group first, so a hole for which no container or bridge point is found
        /// is dropped from the shape.
        /// </summary>
        private void HandleHoles()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                List<SubShape> holes = new List<SubShape>();
                StyleGroup group = StyleGroups[i];
                int j;
                for (j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    if (!(subShape.IsClosed))
                    {
                        continue;
                    }
                    if (m_Triangulator.AreaX2(subShape.Points) < 0) // HOLE
                    {
                        subShape.IsHole = true;
                        holes.Add(subShape);
                    }
                    else
                    {
                        subShape.IsHole = false;
                    }
                }

                for (j = 0; j < holes.Count; j++)
                {
                    // Holes leave the group list before containers are searched, so a hole is
                    // never picked as another hole's container.
                    group.SubShapes.Remove(holes[j]);
                }

                // For those holes, sort them and save a point on each hole's exterior, in order 
                // from right to left
                // note that we need to compare the right-most points on each shape, or else
                // there could be edge conditions where a shape is to the left of another shape,
                // but its right-most point is also to the right of the right-most point of the
                // first shape - and this can lead to us intersecting the wrong subshape.....

                List<int> rightPointIndicesInEachHole = new List<int>();

                // Finds the index of each hole's largest-X point, keeping the first one on ties;
                // the bridge starts from this point.
                for (j = 0; j < holes.Count; j++)
                {
                    SubShape subShape = holes[j];
                    int maxIndex = 0;
                    for (int j2 = 1; j2 < subShape.Points.Count; j2++)
                    {
                        if (subShape.Points[j2].X > subShape.Points[maxIndex].X)
                        {
                            maxIndex = j2;
                        }
                    }

                    rightPointIndicesInEachHole.Add(maxIndex);
                }

                // Bubble sort: largest rightmost X first and, for equal X, smaller Y first, with
                // rightPointIndicesInEachHole swapped in step. Each splice below changes its
                // container, so later holes are tested against outlines that already include the
                // holes spliced before them.
                bool sorted = false;
                while (!sorted)
                {
                    sorted = true;
                    for (j = 0; j < holes.Count - 1; j++)
                    {
                        if (   holes[j].Points[rightPointIndicesInEachHole[j]].X < holes[j + 1].Points[rightPointIndicesInEachHole[j + 1]].X 
                            || ( holes[j].Points[rightPointIndicesInEachHole[j]].X == holes[j + 1].Points[rightPointIndicesInEachHole[j + 1]].X && holes[j].Points[rightPointIndicesInEachHole[j]].Y > holes[j + 1].Points[rightPointIndicesInEachHole[j + 1]].Y )  )
                        {
                            int tempIndex = rightPointIndicesInEachHole[j];
                            rightPointIndicesInEachHole[j] = rightPointIndicesInEachHole[j + 1];
                            rightPointIndicesInEachHole[j + 1] = tempIndex;
                            SubShape temp = holes[j];
                            holes[j] = holes[j + 1];
                            holes[j + 1] = temp;
                            sorted = false;
                        }
                    }
                }

                for (int j1 = 0; j1 < holes.Count; j1++)
                {
                    int holeIndex = j1;
                    int pointIndex = rightPointIndicesInEachHole[j1];
                    Vec2 point = holes[holeIndex].Points[pointIndex];

                    SubShape subShape = holes[holeIndex];

                    // Uses the same ray cast as FlipVerts. The container is the first closed,
                    // non-hole path in list order that has the same FillStyle1 and at least 3
                    // points and contains the hole's rightmost point. A container that has already
                    // been spliced is tested with its bridge edges included.
                    int bestSubShapeIndex = -1;

                    // find a subshape with the same fill that contains the point
                    for (int j2 = 0; j2 < group.SubShapes.Count; j2++)
                    {
                        SubShape subShape2 = group.SubShapes[j2];

                        if (!(subShape2.IsClosed))
                        {
                            continue;
                        }
                        if (subShape2.IsHole)
                        {
                            continue;
                        }
                        if (subShape2.FillStyle1 != subShape.FillStyle1)
                        {
                            continue;
                        }
                        if (subShape2.Points.Count < 3)
                        {
                            continue;
                        }

                        bool winding = false;
                        for (int k = 0; k < subShape2.Points.Count; k++)
                        {
                            Vec2 p0 = subShape2.Points[k];
                            Vec2 p1 = subShape2.Points[(k + 1) % subShape2.Points.Count];
                            if (p0.X < point.X && p1.X < point.X)
                            {
                                continue;
                            }
                            // see if we cross the horizontal ray to the right.
                            if ((p0.Y < point.Y) != (p1.Y < point.Y))
                            {
                                float alphax = 0;
                                if (p1.Y - p0.Y != 0)
                                {
                                    alphax = (float)(point.Y - p0.Y) / (float)(p1.Y - p0.Y);
                                    if (alphax < 0 || alphax > 1)
                                    {
                                        continue;
                                    }
                                    if ((int)((p1.X - p0.X) * alphax + p0.X) < point.X)
                                    {
                                        continue;
                                    }
                                }
                                winding = !winding;
                            }
                        }

                        if (winding)
                        {
                            bestSubShapeIndex = j2;
                            break;
                        }
                    }

                    if (bestSubShapeIndex == -1)
                    {
                        continue;
                    }

                    SubShape bestSubShape = group.SubShapes[bestSubShapeIndex];

                    // The requirements are:
                    // Closest point to the hole point in the subshape
                    // Make sure the joining line between the two points doesn't intersect exterior lines
                    // Add points

                    int bestHolePointIndex = -1;
                    // Bridge-point search on the container. Only points with X at or right of the
                    // hole point are considered, and a candidate must be no farther, by squared
                    // distance, than the best so far. A later point at an equal distance can still
                    // replace the best if it passes the checks below.
                    long bestDist = long.MaxValue;
                    int bestWinding = 0;
                    for (int i2 = 0; i2 < bestSubShape.Points.Count; i2++)
                    {
                        Vec2 p = bestSubShape.Points[i2];
                        if (p.X < point.X)
                        {
                            continue;
                        }
                        long dist = p.SqDist(point);
                        if (dist > bestDist)
                        {
                            continue;
                        }

                        // check that the line doesn't intersect any other lines
                        bool intersects = false;
                        // Rejects a candidate when the straight bridge from the hole point to it
                        // properly crosses a container edge. The bridge's two ends must lie
                        // strictly on opposite sides of the edge's line, and the edge's two ends
                        // strictly on opposite sides of the bridge's line; touching or collinear
                        // cases give a zero product and do not count. Consecutive point pairs
                        // cover the whole outline because a closed path repeats its first point at
                        // the end.
                        for (int i3 = 0; i3 < bestSubShape.Points.Count-1; i3++)
                        {
                            Vec2 n1 = bestSubShape.Points[i3];
                            Vec2 n2 = bestSubShape.Points[i3 + 1];

                            int dx = point.X - n1.X;
                            int dy = point.Y - n1.Y;
                            int ex = n2.X - n1.X;
                            int ey = n2.Y - n1.Y;

                            long side1 = dx * ey - dy * ex;

                            dx = p.X - n1.X;
                            dy = p.Y - n1.Y;
                            ex = n2.X - n1.X;
                            ey = n2.Y - n1.Y;

                            long side2 = dx * ey - dy * ex;

                            if (side1 * side2 < 0)
                            {
                                dx = n1.X - point.X;
                                dy = n1.Y - point.Y;
                                ex = p.X - point.X;
                                ey = p.Y - point.Y;

                                long side3 = dx * ey - dy * ex;

                                dx = n2.X - point.X;
                                dy = n2.Y - point.Y;
                                ex = p.X - point.X;
                                ey = p.Y - point.Y;

                                long side4 = dx * ey - dy * ex;

                                if (side3 * side4 < 0)
                                {
                                    intersects = true;
                                    break;
                                }
                            }
                        }

                        if (intersects)
                        {
                            continue;
                        }

                        // find out if we're a concave point, or a convex point, or an inflection point
                        long det1 = 0;
                        // det1 and det2 are cross products, taken from the hole point, between the
                        // directions to the previous or next container point and to the candidate.
                        // det3 and det4 are dot products that go negative when that neighbour lies
                        // back toward the hole point. A candidate is skipped when a neighbour is
                        // collinear with the bridge and lies back toward the hole, since the
                        // bridge would then run along that edge. At the first and last index there
                        // is no such neighbour, so the cross product stays 0 and the dot product
                        // stays 1, which passes the check.
                        long det2 = 0;

                        long det3 = 1;
                        long det4 = 1;
                        if( i2 > 0 )
                        {
                            Vec2 prevP = bestSubShape.Points[i2 - 1];

                            Vec2 d2 = new Vec2(prevP.X - point.X, prevP.Y - point.Y);
                            Vec2 d1 = new Vec2(p.X - point.X, p.Y - point.Y);
                            det1 = d2.X * d1.Y - d2.Y * d1.X;
                            d2 = new Vec2(prevP.X - p.X, prevP.Y - p.Y);
                            det3 = d2.X * d1.X + d2.Y * d1.Y;
                        }
                        if( i2 < bestSubShape.Points.Count - 1 )
                        {
                            Vec2 nextP = bestSubShape.Points[i2 + 1];

                            Vec2 d1 = new Vec2(p.X - point.X, p.Y - point.Y);
                            Vec2 d2 = new Vec2(nextP.X - point.X, nextP.Y - point.Y);
                            det2 = d1.X * d2.Y - d1.Y * d2.X;
                            d2 = new Vec2(nextP.X - p.X, nextP.Y - p.Y);
                            det4 = d1.X * d2.X + d1.Y * d2.Y;
                        }

                        // is this point crossed from the hole in either direction?
                        if(     (det1 == 0 && det3 < 0)
                             || (det2 == 0 && det4 < 0)
                           )
                        continue;

                        // winding2 counts how many of det1 and det2 are zero or positive. A
                        // candidate needs at least one, and it replaces the best only when its
                        // count is not lower. Example: a best with count 2 is not displaced by a
                        // nearer candidate with count 1, but an equally near later candidate with
                        // count 2 does replace it.
                        int winding2 = 0;
                        if (det1 >= 0) winding2++;
                        if (det2 >= 0) winding2++;
                        if (det1 >= 0 || det2 >= 0)
                        {
                            if (winding2 >= bestWinding)
                            {
                                bestHolePointIndex = i2;
                                bestDist = dist;
                                bestWinding = winding2;
                            }
                        }
                    }

                    if (bestHolePointIndex == -1)
                    {
                        continue;
                    }

                    // New outline: container points up to the bridge point, then the hole from its
                    // bridge point to its end, then the hole from index 1 back round to its bridge
                    // point, then the container from the bridge point to its end. The hole's index
                    // 0 is skipped on the second run because a closed hole repeats it as its last
                    // point. Example: container c0..c4 with best index 2 and hole h0..h3 with
                    // pointIndex 1 give c0 c1 c2 h1 h2 h3 h1 c2 c3 c4, so the bridge c2-h1 is
                    // walked once in each direction.
                    List<Vec2> points = new List<Vec2>();
                    for (int j2 = 0; j2 <= bestHolePointIndex; j2++)
                    {
                        points.Add(new Vec2(bestSubShape.Points[j2]));
                    }

                    for (int j2 = pointIndex; j2 < subShape.Points.Count; j2++)
                    {
                        points.Add(new Vec2(subShape.Points[j2]));
                    }

                    for (int j2 = 1; j2 <= pointIndex; j2++)
                    {
                        points.Add(new Vec2(subShape.Points[j2]));
                    }

                    for (int j2 = bestHolePointIndex; j2 < bestSubShape.Points.Count; j2++)
                    {
                        points.Add(new Vec2(bestSubShape.Points[j2]));
                    }

                    // Lines are rebuilt as a plain chain over the new point list, discarding the
                    // earlier line indices of both paths.
                    List<Vec2> lines = new List<Vec2>();
                    for (int j2 = 1; j2 < points.Count; j2++)
                    {
                        lines.Add(new Vec2(j2 - 1, j2));
                    }

                    bestSubShape.Points = points;
                    bestSubShape.Lines = lines;
                }
            }
        }

        /// <summary>
        /// Runs two passes over every path with more than one point. Each pass rebuilds Points and
        /// a chain Lines list (0-1, 1-2 and so on), discarding any other line layout. The first
        /// pass drops any point equal to the last point kept, so runs of repeated points collapse
        /// to one. The second pass removes interior points where the path turns straight back on
        /// itself.
        /// </summary>
        public void RemoveDegenerateEdges()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];

                    if (subShape.Points.Count > 1)
                    {
                        List<Vec2> newPoints = new List<Vec2>();
                        List<Vec2> newLines = new List<Vec2>();
                        // The first point is always kept, and each later point is compared with
                        // the last point kept, not with its original neighbour.
                        newPoints.Add(subShape.Points[0]);
                        for (int j2 = 1; j2 < subShape.Points.Count; j2++)
                        {
                            Vec2 p = subShape.Points[j2];

                            if (!p.Equals(newPoints[newPoints.Count - 1]))
                            {
                                newPoints.Add(p);
                            }
                        }

                        for (int j2 = 1; j2 < newPoints.Count; j2++)
                        {
                            newLines.Add(new Vec2(j2 - 1, j2));
                        }

                        subShape.Points = newPoints;
                        subShape.Lines = newLines;
                    }
                }
            }

            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];

                    if (subShape.Points.Count > 1)
                    {
                        List<Vec2> newPoints = new List<Vec2>();
                        List<Vec2> newLines = new List<Vec2>();
                        newPoints.Add(subShape.Points[0]);
                        // Each middle point is tested against the last kept point and the next
                        // original point. If the three are not collinear (non-zero AreaX2), the
                        // point stays. If they are collinear, it stays only when the path keeps
                        // going the same way through it, shown by a positive dot product of the
                        // incoming and outgoing steps. Example: kept (0,0), p (5,0), next (2,0)
                        // are collinear with steps (5,0) and (-3,0); the dot product is -15, so p
                        // is dropped and the path runs from (0,0) to (2,0).
                        for (int j2 = 1; j2 < subShape.Points.Count - 1; j2++)
                        {
                            Vec2 p = subShape.Points[j2];
                            Vec2 n = subShape.Points[j2 + 1];

                            List<Vec2> testPoints = new List<Vec2>();

                            testPoints.Add(newPoints[newPoints.Count - 1]);
                            testPoints.Add(p);
                            testPoints.Add(n);

                            if (Math.Abs(m_Triangulator.AreaX2(testPoints)) > 0)
                            {
                                newPoints.Add(p);
                            }
                            else
                            {
                                Vec2 d1 = new Vec2(p.X - newPoints[newPoints.Count - 1].X, p.Y - newPoints[newPoints.Count - 1].Y);
                                Vec2 d2 = new Vec2(n.X - p.X, n.Y - p.Y);
                                if (d1.X * d2.X + d1.Y * d2.Y > 0)
                                {
                                    newPoints.Add(p);
                                }
                            }
                        }

                        // The last point is always kept, so a closed path still ends on its first
                        // point.
                        newPoints.Add(subShape.Points[subShape.Points.Count - 1]);

                        for (int j2 = 1; j2 < newPoints.Count; j2++)
                        {
                            newLines.Add(new Vec2(j2 - 1, j2));
                        }

                        subShape.Points = newPoints;
                        subShape.Lines = newLines;
                    }
                }
            }
        }

        /// <summary>
        /// Removes paths that have no fill on either side and no line style, then any group left
        /// with no paths. The j-- and i-- keep each loop on the element that slid into the removed
        /// slot.
        /// </summary>
        public void RemoveDummySubShapes()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];

                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    if (subShape.FillStyle0 == -1 && subShape.FillStyle1 == -1 && subShape.LineStyle == -1)
                    {
                        group.SubShapes.RemoveAt(j);
                        j--;
                    }
                }
            }

            for (int i = 0; i < StyleGroups.Count; i++)
            {
                if (StyleGroups[i].SubShapes.Count == 0)
                {
                    StyleGroups.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Keeps a path if it can be filled (FillStyle1 set, closed, at least 3 points and non-zero
        /// AreaX2) or stroked (a line style and at least 2 points), and removes anything else;
        /// empty groups are then removed. Because of short-circuit evaluation, the area is computed
        /// only when the cheaper tests have passed.
        /// </summary>
        public void CleanupSubShapes()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    if (subShape.FillStyle1 == -1 || !subShape.IsClosed || subShape.Points.Count < 3 || m_Triangulator.AreaX2(subShape.Points) == 0)
                    {
                        if (subShape.LineStyle == -1 || subShape.Points.Count < 2)
                        {
                            group.SubShapes.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }

            for (int i = 0; i < StyleGroups.Count; i++)
            {
                if (StyleGroups[i].SubShapes.Count == 0)
                {
                    StyleGroups.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Returns the offset from a vertex to one edge of a stroke of the given width. With two
        /// lines, it is the bisector of their normals (each normal is the line direction turned by
        /// (x, y) -&gt; (y, -x)), lengthened by the inverse of midLength and capped by
        /// _miterLimitFactor when that is positive. With a negative _lineID2, it is the half-width
        /// normal of the single line.
        /// </summary>
        Vec2f CalcMiterOffsetVec(List<Vec2> _points, List<Vec2> _lines, int _lineID1, int _lineID2, int _lineWidth, float _miterLimitFactor)            // returns offset
        {
            Vec2f _v = null;
            if (_lineID2 >= 0)
            {
                Vec2 p0 = _points[_lines[_lineID1].X];
                Vec2 p1 = _points[_lines[_lineID1].Y];
                Vec2 p2 = _points[_lines[_lineID2].X];
                Vec2 p3 = _points[_lines[_lineID2].Y];

                Vec2f l1 = new Vec2f(p1.X - p0.X, p1.Y - p0.Y);
                Vec2f l2 = new Vec2f(p3.X - p2.X, p3.Y - p2.Y);
                l1.Normalise();
                l2.Normalise();
                float temp;

                temp = l1.X;
                l1.X = l1.Y;
                l1.Y = -temp;
                temp = l2.X;
                l2.X = l2.Y;
                l2.Y = -temp;

                Vec2f v = new Vec2f(l1.X + l2.X, l1.Y + l2.Y);
                v.Normalise();

                // midLength is the cosine of half the angle between the two normals, and its
                // inverse is how far the miter tip reaches relative to the half width. Example
                // with width 10: a straight continuation gives midLength 1 and an offset of 5. A
                // right-angle turn gives about 0.707, a factor of about 1.414 and an offset of
                // about 7.07, or 6 when _miterLimitFactor is 1.2.
                float midLength = v.Dot(l1);
                if (midLength > 0)
                {
                    float scaleFactor = 1.0f / midLength;
                    if (_miterLimitFactor > 0 && scaleFactor > _miterLimitFactor) // set max miter length here
                    {
                        scaleFactor = _miterLimitFactor;
                    }
                    v.X *= scaleFactor * 0.5f;
                    v.Y *= scaleFactor * 0.5f;
                }
                v.X *= _lineWidth;
                v.Y *= _lineWidth;

                _v = v;
            }
            else
            {
                Vec2 p0 = _points[_lines[_lineID1].X];
                Vec2 p1 = _points[_lines[_lineID1].Y];

                Vec2f l1 = new Vec2f(p1.X - p0.X, p1.Y - p0.Y);
                l1.Normalise();
                float temp;
                temp = l1.X;
                l1.X = l1.Y;
                l1.Y = -temp;

                l1.X = l1.X * 0.5f;
                l1.Y = l1.Y * 0.5f;
                l1.X = l1.X * _lineWidth;
                l1.Y = l1.Y * _lineWidth;

                _v = l1;
            }

            return (_v);
        }

        /// <summary>
        /// Appends the cross-section at one end of a strip to _outPoints and, at the end of a
        /// strip, the triangles that join it to the previous cross-section. A cap's last two points
        /// are the two sides of the stroke, the minus-normal side first. The next piece builds its
        /// quad from them as (n-4, n-3, n-2) and (n-2, n-3, n-1), where n is the point count after
        /// its own pair is added.
        /// </summary>
        void AddLineCap(
             List<Vec2> _points,
             List<Vec2> _lines,
             List<Vec2> _outPoints,
             List<int> _outTris,
             int _lineID,
             bool _capAtStart,
             int _lineWidth,
             LineCapStyle _capStyle,
             float _curvePrecision
             )
        {
            Vec2 capVertex = null;
            if (_capAtStart)
            {
                capVertex = _points[_lines[_lineID].X];
            }
            else
            {
                capVertex = _points[_lines[_lineID].Y];
            }

            Vec2 p0 = _points[_lines[_lineID].X];
            Vec2 p1 = _points[_lines[_lineID].Y];
            // l1 becomes the half-width normal: the unit direction turned by (x, y) -> (y, -x) and
            // scaled by 0.5 * _lineWidth. For a line running along +X with width 10 it is (0, -5).
            Vec2f l1 = new Vec2f(p1.X - p0.X, p1.Y - p0.Y);
            l1.Normalise();
            float temp;
            temp = l1.X;
            l1.X = l1.Y;
            l1.Y = -temp;

            l1.X = l1.X * 0.5f;
            l1.Y = l1.Y * 0.5f;
            l1.X = l1.X * _lineWidth;
            l1.Y = l1.Y * _lineWidth;

            switch (_capStyle)
            {
                // Flat cap at the vertex itself. A start cap adds only its pair, since nothing
                // comes before it. An end cap also closes the last segment with two triangles over
                // the previous pair and this one.
                case LineCapStyle.None:
                    _outPoints.Add(new Vec2(capVertex.X - l1.X, capVertex.Y - l1.Y));
                    _outPoints.Add(new Vec2(capVertex.X + l1.X, capVertex.Y + l1.Y));
                    if (!_capAtStart)
                    {
                        _outTris.Add(_outPoints.Count - 4);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 1);
                    }
                    break;

                // Square cap: the pair is pushed half a width past the end along the line.
                // unitPerp, (-l1.Y, l1.X), is the line direction scaled to half the width, so it
                // is subtracted at the start and added at the end. Example: for a line along +X
                // with width 10, l1 = (0,-5) and unitPerp = (5,0), so an end cap at (20,0) adds
                // (25,5) and (25,-5).
                case LineCapStyle.Square:
                    Vec2 Point1 = new Vec2(capVertex.X - l1.X, capVertex.Y - l1.Y);
                    Vec2 Point2 = new Vec2(capVertex.X + l1.X, capVertex.Y + l1.Y);
                    Vec2 unitPerp = new Vec2(-l1.Y, l1.X);
                    if (_capAtStart)
                    {
                        _outPoints.Add(new Vec2(Point1.X - unitPerp.X, Point1.Y - unitPerp.Y));
                        _outPoints.Add(new Vec2(Point2.X - unitPerp.X, Point2.Y - unitPerp.Y));
                    }
                    else
                    {
                        _outPoints.Add(new Vec2(Point1.X + unitPerp.X, Point1.Y + unitPerp.Y));
                        _outPoints.Add(new Vec2(Point2.X + unitPerp.X, Point2.Y + unitPerp.Y));
                        _outTris.Add(_outPoints.Count - 4);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 1);
                    }
                    break;

                // Round cap: five points 45 degrees apart on a half circle whose radius is half
                // the width, made by rotating capOffsetDirVec. The sign chosen for start or end
                // puts capPoints[2], the tip, beyond the line's end, for example half a width
                // behind the start point. capPoints[0] and capPoints[4] are the stroke's two sides
                // at the vertex.
                case LineCapStyle.Round:
                    int numCapVertices = 5;
                    // if _capAtStart, add points in this order, else, add points in reverse order
                    float capAngle = (float)(Math.PI / (numCapVertices - 1));
                    Vec2f capOffsetDirVec = null;
                    if (_capAtStart)
                    {
                        capOffsetDirVec = new Vec2f(l1.X, l1.Y);
                    }
                    else
                    {
                        capOffsetDirVec = new Vec2f(-l1.X, -l1.Y);
                    }
                    float angle = capAngle;
                    float[] m2 = new float[4];
                    List<Vec2> capPoints = new List<Vec2>();
                    capPoints.Add(new Vec2(capVertex.X + capOffsetDirVec.X, capVertex.Y + capOffsetDirVec.Y));
                    for (int i = 1; i < numCapVertices - 1; i++)
                    {
                        m2[0] = (float)(Math.Cos(angle));
                        m2[1] = (float)(Math.Sin(angle));
                        m2[2] = -m2[1];
                        m2[3] = m2[0];

                        Vec2f v = new Vec2f(capOffsetDirVec.X * m2[0] + capOffsetDirVec.Y * m2[1], capOffsetDirVec.X * m2[2] + capOffsetDirVec.Y * m2[3]);
                        capPoints.Add(new Vec2(capVertex.X + v.X, capVertex.Y + v.Y));
                        angle += capAngle;
                    }
                    capPoints.Add(new Vec2(capVertex.X - capOffsetDirVec.X, capVertex.Y - capOffsetDirVec.Y));

                    // now add half of pts 
                    if (_capAtStart)
                    {
                        // At the start, the cap is built from the tip outward: first the tip
                        // triangle, then a quad out to capPoints[4] and capPoints[0]. Its last
                        // pair is therefore the minus side then the plus side, the same order the
                        // flat cap leaves for the first join.
                        int numCapSideVertices = numCapVertices / 2;
                        _outPoints.Add(capPoints[numCapSideVertices]);
                        _outPoints.Add(capPoints[numCapSideVertices + 1]);
                        _outPoints.Add(capPoints[numCapSideVertices - 1]);
                        _outTris.Add(_outPoints.Count - 1);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 3);

                        for (int i = 2; i <= numCapSideVertices; i++)
                        {
                            _outPoints.Add(capPoints[numCapSideVertices + i]);
                            _outPoints.Add(capPoints[numCapSideVertices - i]);
                            _outTris.Add(_outPoints.Count - 4);
                            _outTris.Add(_outPoints.Count - 3);
                            _outTris.Add(_outPoints.Count - 2);
                            _outTris.Add(_outPoints.Count - 2);
                            _outTris.Add(_outPoints.Count - 3);
                            _outTris.Add(_outPoints.Count - 1);
                        }
                    }
                    else
                    {
                        // At the end, the order is reversed. The sides capPoints[0] and
                        // capPoints[4] come first, joined to the previous pair, then capPoints[1]
                        // and capPoints[3], and finally a triangle out to the tip capPoints[2].
                        int numCapSideVertices = numCapVertices / 2;
                        // add points in the right order.
                        _outPoints.Add(capPoints[0]);
                        _outPoints.Add(capPoints[capPoints.Count - 1]);
                        _outTris.Add(_outPoints.Count - 4);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 1);

                        for (int i = 1; i < numCapSideVertices; i++)
                        {
                            _outPoints.Add(capPoints[i]);
                            _outPoints.Add(capPoints[capPoints.Count - 1 - i]);
                            _outTris.Add(_outPoints.Count - 4);
                            _outTris.Add(_outPoints.Count - 3);
                            _outTris.Add(_outPoints.Count - 2);
                            _outTris.Add(_outPoints.Count - 2);
                            _outTris.Add(_outPoints.Count - 3);
                            _outTris.Add(_outPoints.Count - 1);
                        }

                        _outPoints.Add(capPoints[numCapSideVertices]);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 1);
                    }
                    break;
            }
        }

        /// <summary>
        /// Appends the cross-section where line _lineIDPrev meets _lineIDCurr, at the previous
        /// line's end point, plus the triangles from the previous cross-section unless _startOfLine
        /// is set. The opening join of a closed strip passes _startOfLine and emits no connecting
        /// quad. The closing join passes _endOfLine and emits only a pair at positions the opening
        /// join also produced, so WeldDuplicateLineVerts can later merge them into one ring.
        /// _curvePrecision plays no part in the geometry below.
        /// </summary>
        void AddLineJoin(
             List<Vec2> _points,
             List<Vec2> _lines,
             List<Vec2> _outPoints,
             List<int> _outTris,
             int _lineIDPrev,
             int _lineIDCurr,
             bool _startOfLine,
             bool _endOfLine,
             int _lineWidth,
             float _miterLimitFactor,
             LineJoinStyle _joinStyle,
             float _curvePrecision)
        {
            Vec2 p0 = _points[_lines[_lineIDPrev].X];
            Vec2 p1 = _points[_lines[_lineIDPrev].Y];
            Vec2 p2 = _points[_lines[_lineIDCurr].X];
            Vec2 p3 = _points[_lines[_lineIDCurr].Y];
            Vec2f l1 = new Vec2f(p1.X - p0.X, p1.Y - p0.Y);
            Vec2f l2 = new Vec2f(p3.X - p2.X, p3.Y - p2.Y);
            l1.Normalise();
            l2.Normalise();

            // l1inv and l2inv are the unit normals of the two lines and v is their bisector. angle
            // = v·l1inv is the cosine of half the turn, and weight = 1/angle is the miter length
            // in half-widths. Example: a right-angle turn gives angle about 0.707 and weight about
            // 1.414; a straight continuation gives 1 and 1.
            Vec2f l1inv = new Vec2f(l1.Y, -l1.X);
            Vec2f l2inv = new Vec2f(l2.Y, -l2.X);
            Vec2f v = new Vec2f(l1inv.X + l2inv.X, l1inv.Y + l2inv.Y);
            v.Normalise();

            float angle = v.Dot(l1inv);
            float weight = 1;
            // Rounding can push the dot product of two unit vectors just above 1. The join is then
            // treated as straight and drawn as a plain miter with no limit.
            if (angle > 1)
            {
                angle = 1;
                _joinStyle = LineJoinStyle.Miter;   // for now, ignore all joins where the normals are in the same direction, and use miter
                _miterLimitFactor = 0;
            }
            if (angle > 0)
            {
                weight = 1f / angle;
            }

            // miterVec is the offset from the vertex to each side along the bisector: weight
            // half-widths long, but never more than two full widths (maxMiterLength is 4
            // half-widths). Example: width 10 and weight 1.414 give about 7.07, while a very sharp
            // turn with weight 10 is held at 20.
            float dist = 0.5f * weight * _lineWidth;        // 0.5 == half line width
            float maxMiterLength = 4;
            if (dist > maxMiterLength * 0.5f * _lineWidth)
            {
                dist = maxMiterLength * 0.5f * _lineWidth;
            }

            Vec2f miterVec = new Vec2f(v.X * dist, v.Y * dist);

            // hack to stop us adding discs when lines are reversing back along themselves.
            bool sameDirWindingTest = true;
            // sameDirWindingTest becomes false when the next line heads toward the side l1inv
            // points to. The round and trimmed joins use it to put the arc or the trim on the
            // outer side of the turn and the plain miter point on the inner side.
            if (l1inv.Dot(l2) > 0)
            {
                sameDirWindingTest = false;
            }


            // The join vertex is the previous line's end point, which equals the current line's
            // start in a chained strip.
            Vec2 p1t = _points[_lines[_lineIDPrev].Y];

            // approximate
            if (_joinStyle == LineJoinStyle.Bevel)
            {
                // Bevel is drawn as a miter whose limit is 2 - weight, never below 0.1. The miter
                // length 1/angle equals weight, which exceeds 2 - weight whenever the lines bend
                // at all, so a bent bevel always takes the trimmed branch. Example: a right-angle
                // turn has weight about 1.414 and a limit of about 0.586.
                _miterLimitFactor = 2 - weight;
                if (_miterLimitFactor < 0.1f)
                {
                    _miterLimitFactor = 0.1f;
                }
                _joinStyle = LineJoinStyle.Miter;
            }

            switch (_joinStyle)
            {
                // Round join: three points on an arc around the vertex, with a radius of half the
                // width. The arc starts on the outer normal of the previous line and steps half
                // the turn each time. maxAngle = 2 * acos(angle) is the full turn, so a right
                // angle gives about 1.571 radians and a step of about 0.785.
                case LineJoinStyle.Round:
                    int numCapEdges = 3;
                    float maxAngle = (float)Math.Acos(angle) * 2;

                    List<Vec2> outside = new List<Vec2>();
                    float angleStep = maxAngle / (numCapEdges - 1);
                    Vec2f miterDir = null;
                    if (sameDirWindingTest)
                    {
                        miterDir = new Vec2f(l1inv.X, l1inv.Y);
                        angleStep = -angleStep;
                    }
                    else
                    {
                        miterDir = new Vec2f(-l1inv.X, -l1inv.Y);
                    }
                    miterDir.X *= 0.5f * _lineWidth;
                    miterDir.Y *= 0.5f * _lineWidth;

                    float ang = angleStep;
                    float[] m = new float[4];
                    outside.Add(new Vec2(p1t.X + miterDir.X, p1t.Y + miterDir.Y));
                    for (int i = 1; i < numCapEdges; i++)
                    {
                        m[0] = (float)(Math.Cos(ang));
                        m[1] = (float)(Math.Sin(ang));
                        m[2] = -m[1];
                        m[3] = m[0];

                        Vec2f v2 = new Vec2f(miterDir.X * m[0] + miterDir.Y * m[1], miterDir.X * m[2] + miterDir.Y * m[3]);
                        outside.Add(new Vec2(p1t.X + v2.X, p1t.Y + v2.Y));
                        ang += angleStep;
                    }
                    // The closing join of a closed strip adds only the inner miter point and the
                    // first arc point, joined to the previous cross-section; the opening join
                    // already built the arc fan at this vertex.
                    if (_endOfLine)
                    {
                        if (sameDirWindingTest)
                        {
                            _outPoints.Add(new Vec2(p1t.X - miterVec.X, p1t.Y - miterVec.Y));
                            _outPoints.Add(outside[0]);
                        }
                        else
                        {
                            _outPoints.Add(outside[0]);
                            _outPoints.Add(new Vec2(p1t.X + miterVec.X, p1t.Y + miterVec.Y));
                        }
                        _outTris.Add(_outPoints.Count - 4);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 2);
                        _outTris.Add(_outPoints.Count - 3);
                        _outTris.Add(_outPoints.Count - 1);
                    }
                    else        // add verts to other
                    {
                        // A non-closing round join adds the arc points except the last, then the
                        // inner miter point and the last arc point as the new pair. Unless this is
                        // the opening join, a quad links the previous pair to the inner point and
                        // the first arc point. A fan from the inner point then covers the arc.
                        int outIndex = _outPoints.Count;

                        for (int i = 0; i < outside.Count - 1; i++)
                        {
                            _outPoints.Add(outside[i]);
                        }

                        if (sameDirWindingTest)
                        {
                            _outPoints.Add(new Vec2(p1t.X - miterVec.X, p1t.Y - miterVec.Y));
                            _outPoints.Add(outside[outside.Count - 1]);
                            if (!_startOfLine)
                            {
                                _outTris.Add(outIndex - 2);
                                _outTris.Add(outIndex - 1);
                                _outTris.Add(outIndex + (outside.Count - 1));
                                _outTris.Add(outIndex + (outside.Count - 1));
                                _outTris.Add(outIndex - 1);
                                _outTris.Add(outIndex);
                            }
                            for (int i = 0; i < outside.Count - 2; i++)
                            {
                                _outTris.Add(outIndex + (outside.Count - 1));
                                _outTris.Add(outIndex + i);
                                _outTris.Add(outIndex + i + 1);
                            }
                            _outTris.Add(outIndex + (outside.Count - 1));
                            _outTris.Add(outIndex + (outside.Count - 2));
                            _outTris.Add(outIndex + outside.Count);

                        }
                        else
                        {
                            _outPoints.Add(outside[outside.Count - 1]);
                            _outPoints.Add(new Vec2(p1t.X + miterVec.X, p1t.Y + miterVec.Y));
                            if (!_startOfLine)
                            {
                                _outTris.Add(outIndex - 2);
                                _outTris.Add(outIndex - 1);
                                _outTris.Add(outIndex);
                                _outTris.Add(outIndex);
                                _outTris.Add(outIndex - 1);
                                _outTris.Add(outIndex + outside.Count);
                            }
                            for (int i = 0; i < outside.Count - 1; i++)
                            {
                                _outTris.Add(outIndex + i);
                                _outTris.Add(outIndex + outside.Count);
                                _outTris.Add(outIndex + i + 1);
                            }
                        }
                    }
                    break;
                case LineJoinStyle.Miter:
                    {
                        // miterDistanceFromBaseline is the miter length in half-widths, 1/angle.
                        // When it exceeds a positive _miterLimitFactor, the join is trimmed
                        // instead. Example: with the default limit 3 from GenerateLines, a join is
                        // trimmed when the half-turn cosine falls below about 0.333, which is a
                        // turn sharper than about 141 degrees.
                        float miterDistanceFromBaseline = 1;
                        bool maxMiterReached = false;

                        if (angle > 0)
                        {
                            miterDistanceFromBaseline = 1f / angle;

                            if (_miterLimitFactor > 0 && miterDistanceFromBaseline > _miterLimitFactor) // set max miter length here
                            {
                                miterDistanceFromBaseline = _miterLimitFactor;
                                maxMiterReached = true;
                            }
                        }

                        // Plain miter: the pair is the vertex minus and plus miterVec, joined to
                        // the previous pair unless this is the opening join.
                        if (!maxMiterReached)                   // normal, standard-issue miter
                        {
                            _outPoints.Add(new Vec2(p1t.X - miterVec.X, p1t.Y - miterVec.Y));
                            _outPoints.Add(new Vec2(p1t.X + miterVec.X, p1t.Y + miterVec.Y));
                            if (!_startOfLine)
                            {
                                _outTris.Add(_outPoints.Count - 4);
                                _outTris.Add(_outPoints.Count - 3);
                                _outTris.Add(_outPoints.Count - 2);
                                _outTris.Add(_outPoints.Count - 2);
                                _outTris.Add(_outPoints.Count - 3);
                                _outTris.Add(_outPoints.Count - 1);
                            }
                        }
                        else // Miter limit reached, so use a miter-trim type join.
                        {
                            // Trimmed miter: the outer side is cut at the limit distance. The two
                            // trim points are computed in units of the width, placed by alpha
                            // between the offset edges and the miter tip, and then multiplied by
                            // _lineWidth. The inner side keeps its full miter point. A non-closing
                            // join adds three points, with a quad to the previous pair and one
                            // triangle filling the cut corner; the closing join adds only a pair.
                            if (sameDirWindingTest)
                            {
                                Vec2f dirVec = new Vec2f(v.X * weight * 0.5f, v.Y * weight * 0.5f);
                                Vec2f fromLine = new Vec2f(-dirVec.X, -dirVec.Y);
                                Vec2f baseline = new Vec2f(fromLine.X + l1inv.X, fromLine.Y + l1inv.Y);
                                Vec2f baseRel = new Vec2f(dirVec.X - baseline.X, dirVec.Y - baseline.Y);
                                float angle1 = v.Dot(baseline);
                                float alpha = (miterDistanceFromBaseline * 0.5f - angle1) / (weight * 0.5f - angle1);

                                Vec2f trimPoint1 = new Vec2f(baseline.X + baseRel.X * alpha, baseline.Y + baseRel.Y * alpha);

                                Vec2f baseline2 = new Vec2f(fromLine.X + l2inv.X, fromLine.Y + l2inv.Y);
                                Vec2f baseRel2 = new Vec2f(dirVec.X - baseline2.X, dirVec.Y - baseline2.Y);

                                Vec2f trimPoint2 = new Vec2f(baseline2.X + baseRel2.X * alpha, baseline2.Y + baseRel2.Y * alpha);

                                if (_endOfLine)
                                {
                                    _outPoints.Add(new Vec2(p1t.X - miterVec.X, p1t.Y - miterVec.Y));
                                    _outPoints.Add(new Vec2(p1t.X + trimPoint1.X * _lineWidth, p1t.Y + trimPoint1.Y * _lineWidth));
                                }
                                else
                                {
                                    _outPoints.Add(new Vec2(p1t.X + trimPoint1.X * _lineWidth, p1t.Y + trimPoint1.Y * _lineWidth));
                                    _outPoints.Add(new Vec2(p1t.X - miterVec.X, p1t.Y - miterVec.Y));
                                    _outPoints.Add(new Vec2(p1t.X + trimPoint2.X * _lineWidth, p1t.Y + trimPoint2.Y * _lineWidth));
                                }

                                if (_endOfLine)
                                {
                                    _outTris.Add(_outPoints.Count - 4);
                                    _outTris.Add(_outPoints.Count - 3);
                                    _outTris.Add(_outPoints.Count - 2);
                                    _outTris.Add(_outPoints.Count - 2);
                                    _outTris.Add(_outPoints.Count - 3);
                                    _outTris.Add(_outPoints.Count - 1);
                                }
                                else
                                {
                                    if (!_startOfLine)
                                    {
                                        _outTris.Add(_outPoints.Count - 5);
                                        _outTris.Add(_outPoints.Count - 4);
                                        _outTris.Add(_outPoints.Count - 2);
                                        _outTris.Add(_outPoints.Count - 2);
                                        _outTris.Add(_outPoints.Count - 4);
                                        _outTris.Add(_outPoints.Count - 3);
                                    }
                                    _outTris.Add(_outPoints.Count - 1);
                                    _outTris.Add(_outPoints.Count - 2);
                                    _outTris.Add(_outPoints.Count - 3);
                                }
                            }
                            else
                            {
                                Vec2f dirVec = new Vec2f(-v.X * weight * 0.5f, -v.Y * weight * 0.5f);
                                Vec2f fromLine = new Vec2f(-dirVec.X, -dirVec.Y);
                                Vec2f baseline = new Vec2f(fromLine.X - l1inv.X, fromLine.Y - l1inv.Y);
                                Vec2f baseRel = new Vec2f(dirVec.X - baseline.X, dirVec.Y - baseline.Y);
                                float angle1 = -v.Dot(baseline);
                                float alpha = (miterDistanceFromBaseline * 0.5f - angle1) / (weight * 0.5f - angle1);

                                Vec2f trimPoint1 = new Vec2f(baseline.X + baseRel.X * alpha, baseline.Y + baseRel.Y * alpha);

                                Vec2f baseline2 = new Vec2f(fromLine.X - l2inv.X, fromLine.Y - l2inv.Y);
                                Vec2f baseRel2 = new Vec2f(dirVec.X - baseline2.X, dirVec.Y - baseline2.Y);

                                Vec2f trimPoint2 = new Vec2f(baseline2.X + baseRel2.X * alpha, baseline2.Y + baseRel2.Y * alpha);

                                if (_endOfLine)
                                {
                                    _outPoints.Add(new Vec2(p1t.X + trimPoint1.X * _lineWidth, p1t.Y + trimPoint1.Y * _lineWidth));
                                    _outPoints.Add(new Vec2(p1t.X + miterVec.X, p1t.Y + miterVec.Y));
                                }
                                else
                                {
                                    _outPoints.Add(new Vec2(p1t.X + trimPoint1.X * _lineWidth, p1t.Y + trimPoint1.Y * _lineWidth));
                                    _outPoints.Add(new Vec2(p1t.X + trimPoint2.X * _lineWidth, p1t.Y + trimPoint2.Y * _lineWidth));
                                    _outPoints.Add(new Vec2(p1t.X + miterVec.X, p1t.Y + miterVec.Y));
                                }

                                if (_endOfLine)
                                {
                                    _outTris.Add(_outPoints.Count - 4);
                                    _outTris.Add(_outPoints.Count - 3);
                                    _outTris.Add(_outPoints.Count - 2);
                                    _outTris.Add(_outPoints.Count - 2);
                                    _outTris.Add(_outPoints.Count - 3);
                                    _outTris.Add(_outPoints.Count - 1);
                                }
                                else
                                {
                                    if (!_startOfLine)
                                    {
                                        _outTris.Add(_outPoints.Count - 5);
                                        _outTris.Add(_outPoints.Count - 4);
                                        _outTris.Add(_outPoints.Count - 3);
                                        _outTris.Add(_outPoints.Count - 3);
                                        _outTris.Add(_outPoints.Count - 4);
                                        _outTris.Add(_outPoints.Count - 1);
                                    }
                                    _outTris.Add(_outPoints.Count - 2);
                                    _outTris.Add(_outPoints.Count - 3);
                                    _outTris.Add(_outPoints.Count - 1);
                                }
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Builds a triangle mesh for the stroke of each path that has a line style and at least
        /// two points, storing it in LinePoints and LineTriangles, and then widens the bounds to
        /// cover it. Every path with two or more points leaves with an empty Lines list, so from
        /// here on the stroke exists only as that mesh.
        /// </summary>
        public void GenerateLines()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];

                    if (subShape.Points.Count > 1)
                    {
                        // Regroup the lines into groups that make continuous strips
                        List<List<Vec2>> strips = new List<List<Vec2>>();
                        List<Vec2> pending = new List<Vec2>();

                        if (subShape.LineStyle != -1)
                        {
                            LineStyleData lineStyleData = group.LineStyles[subShape.LineStyle];
                            for (int j2 = 1; j2 < subShape.Points.Count; j2++)
                            {
                                // reject lines with the same verts (straightened joins)
                                Vec2 p0 = subShape.Points[j2 - 1];
                                Vec2 p1 = subShape.Points[j2];
                                bool continueStrip = false;
                                // A segment is left out when the same two points are walked the
                                // other way elsewhere in the path; this drops the two-way bridges
                                // that HandleHoles adds. A dropped segment ends the current strip,
                                // so the stroke breaks there instead of joining across the gap.
                                for (int j3 = 1; j3 < subShape.Points.Count; j3++)
                                {
                                    if (j2 == j3)
                                    {
                                        continue;
                                    }
                                    Vec2 o0 = subShape.Points[j3 - 1];
                                    Vec2 o1 = subShape.Points[j3];
                                    if (p0.Equals(o1) && p1.Equals(o0))
                                    {
                                        continueStrip = true;   // kick the pending list as the join is straightened and not needed.
                                        break;
                                    }
                                }
                                if (!continueStrip)
                                {
                                    pending.Add(new Vec2(j2 - 1, j2));
                                }
                                else
                                {
                                    if (pending.Count > 0)
                                    {
                                        strips.Add(new List<Vec2>(pending));
                                        pending = new List<Vec2>();
                                    }
                                }
                            }

                            if (pending.Count > 0)
                            {
                                strips.Add(new List<Vec2>(pending));
                            }

                            // Now go through the strips and find out if any of them join up (including ones that join up back on themselves)
                            // and splice them on

                            bool nomatch = false;
                            // Repeatedly appends a strip to another strip whose end point equals
                            // its start point, until a full pass finds no such pair. Strips that
                            // already end where they start are left alone. j2 is lowered when an
                            // earlier strip is removed, so it still names the strip that grew.
                            while (!nomatch)
                            {
                                nomatch = true;
                                for (int j2 = 0; j2 < strips.Count; j2++)
                                {
                                    List<Vec2> strip = strips[j2];
                                    Vec2 p0 = subShape.Points[strip[0].X];
                                    Vec2 p1 = subShape.Points[strip[strip.Count - 1].Y];
                                    if (p0.Equals(p1))
                                    {
                                        continue;
                                    }
                                    for (int j3 = 0; j3 < strips.Count; j3++)
                                    {
                                        if (j3 == j2)
                                        {
                                            continue;
                                        }
                                        List<Vec2> altStrip = strips[j3];
                                        Vec2 p2 = subShape.Points[altStrip[0].X];
                                        Vec2 p3 = subShape.Points[altStrip[altStrip.Count - 1].Y];
                                        if (p2.Equals(p3))
                                        {
                                            continue;
                                        }
                                        if (p1.Equals(p2))
                                        {
                                            for (int j4 = 0; j4 < altStrip.Count; j4++)
                                            {
                                                strip.Add(new Vec2(altStrip[j4]));
                                            }
                                            if (j3 < j2)
                                            {
                                                j2--;
                                            }
                                            strips.RemoveAt(j3);
                                            j3--;
                                            nomatch = false;
                                        }
                                    }
                                }
                            }



                            // If a strip starts at the same place as it ends, then this means we have an closed loop - there is no need to add a join
                            // onto the beginning or end of this strip, because they can just be joined together. So we handle this as a special case
                            // and include the outside edge of the start point in the last join.

                            subShape.Lines = new List<Vec2>();
                            subShape.LinePoints = new List<Vec2>();
                            subShape.LineTriangles = new List<int>();

                            // calc expected miter limit quantity
                            float miterTestLimit = 3;
                            // The miter limit defaults to 3 half-widths when the style's
                            // miterlimitfactor is zero or negative.
                            if (lineStyleData.miterlimitfactor > 0)
                            {
                                miterTestLimit = lineStyleData.miterlimitfactor;
                            }

                            for (int j2 = 0; j2 < strips.Count; j2++)
                            {
                                List<Vec2> strip = strips[j2];
                                List<Vec2> lineMeshPoints = new List<Vec2>();
                                List<int> lineMeshTriangles = new List<int>();

                                // add inner joins

                                Vec2 p0 = subShape.Points[strip[0].X];
                                bool stripIsClosed;
                                Vec2 p1 = subShape.Points[strip[strip.Count - 1].Y];
                                if (p0.Equals(p1))
                                {
                                    stripIsClosed = true;                            // closed strips handle startpoint as an inner join.
                                }
                                else
                                {
                                    stripIsClosed = false;
                                }

                                // A closed strip opens with the join between its own last and
                                // first segments (_startOfLine set, so no quad) and ends with the
                                // same join marked _endOfLine. An open strip gets the style's
                                // start and end caps instead. Every pair of consecutive segments
                                // gets an inner join.
                                if (stripIsClosed)
                                {
                                    AddLineJoin(subShape.Points, strip, lineMeshPoints, lineMeshTriangles, strip.Count - 1, 0, true, false, lineStyleData.width, miterTestLimit, lineStyleData.joinstyle, 0);
                                }
                                else
                                {
                                    AddLineCap(subShape.Points, strip, lineMeshPoints, lineMeshTriangles, 0, true, lineStyleData.width, lineStyleData.startcapstyle, 0);
                                }

                                for (int j3 = 1; j3 < strip.Count; j3++)
                                {
                                    AddLineJoin(subShape.Points, strip, lineMeshPoints, lineMeshTriangles, j3 - 1, j3, false, false, lineStyleData.width, miterTestLimit, lineStyleData.joinstyle, 0);
                                }

                                if (stripIsClosed)
                                {
                                    AddLineJoin(subShape.Points, strip, lineMeshPoints, lineMeshTriangles, strip.Count - 1, 0, false, true, lineStyleData.width, miterTestLimit, lineStyleData.joinstyle, 0);
                                }
                                else
                                {
                                    AddLineCap(subShape.Points, strip, lineMeshPoints, lineMeshTriangles, strip.Count - 1, false, lineStyleData.width, lineStyleData.endcapstyle, 0);
                                }

                                // Each strip's mesh is built with indices starting at 0 and then
                                // shifted by the number of LinePoints already stored, so all
                                // strips of one path share one point list.
                                int numLinePoints = subShape.LinePoints.Count;
                                for (int j3 = 0; j3 < lineMeshPoints.Count; j3++)
                                {
                                    subShape.LinePoints.Add(new Vec2(lineMeshPoints[j3]));
                                }

                                for (int j3 = 0; j3 < lineMeshTriangles.Count; j3++)
                                {
                                    subShape.LineTriangles.Add(lineMeshTriangles[j3] + numLinePoints);
                                }
                            }
                        }
                        else
                        {
                            subShape.Lines = pending;
                        }
                    }
                }
            }

            // Now redo bounding to take into account adjusted lines.

            for (int g = 0; g < StyleGroups.Count; g++)
            {
                // LinePoints can extend up to two widths beyond the path, so the bounds taken from
                // the fill points are widened here. FinaliseShape calls this after its post-scale,
                // so both sets of points are in scaled units.
                StyleGroup group = StyleGroups[g];
                for (int s = 0; s < group.SubShapes.Count; s++)
                {
                    SubShape subShape = group.SubShapes[s];
                    for (int p = 0; p < subShape.LinePoints.Count; p++)
                    {
                        Vec2 point = subShape.LinePoints[p];

                        if (point.X < MinX)
                        {
                            MinX = point.X;
                        }
                        if (point.X > MaxX)
                        {
                            MaxX = point.X;
                        }
                        if (point.Y < MinY)
                        {
                            MinY = point.Y;
                        }
                        if (point.Y > MaxY)
                        {
                            MaxY = point.Y;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges LinePoints with equal coordinates into one entry and rewrites LineTriangles
        /// through the old-to-new index map. The first occurrence keeps its place and the order is
        /// otherwise preserved. Each point is found by a linear search, so cost grows with the
        /// square of the point count. Example: LinePoints A, B, A, C become A, B, C with the map 0,
        /// 1, 0, 2.
        /// </summary>
        public void WeldDuplicateLineVerts()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    List<Vec2> newLinePoints = new List<Vec2>();
                    List<int> newIndexArray = new List<int>();
                    for (int j2 = 0; j2 < subShape.LinePoints.Count; j2++)
                    {
                        Vec2 point = subShape.LinePoints[j2];
                        bool found = false;
                        int k;
                        for (k = 0; k < newLinePoints.Count; k++)
                        {
                            if (newLinePoints[k].Equals(point))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!(found))
                        {
                            newLinePoints.Add(new Vec2(point));
                        }
                        // When the point is new, k equals the list count before the Add, which is
                        // its new index.
                        newIndexArray.Add(k);
                    }

                    subShape.LinePoints = newLinePoints;
                    List<int> newTrianglesArray = new List<int>();
                    for (int j2 = 0; j2 < subShape.LineTriangles.Count; j2++)
                    {
                        newTrianglesArray.Add(newIndexArray[subShape.LineTriangles[j2]]);
                    }
                    subShape.LineTriangles = newTrianglesArray;
                }
            }
        }

        /// <summary>
        /// Splices the given strips end to start, changing _LineList in place, then builds
        /// anti-aliasing data over _Points. _AAvectors gets one vector per point, zero unless the
        /// point is a corner of a closed strip, and _AAlines gets a copy of every segment of each
        /// closed strip. Open strips add no lines and leave their points' vectors at zero.
        /// </summary>
        void BuildAAInfoForLineList(List<List<Vec2>> _LineList, List<Vec2> _Points, out List<Vec2> _AAlines, out List<Vec2f> _AAvectors )
        {
            // See if lines join up, and if so splice them
            bool nomatch = false;
            while (!nomatch)
            {
                nomatch = true;
                for (int j2 = 0; j2 < _LineList.Count; j2++)
                {
                    List<Vec2> strip = _LineList[j2];
                    Vec2 p0 = _Points[strip[0].X];
                    Vec2 p1 = _Points[strip[strip.Count - 1].Y];
                    if (p0.Equals(p1))
                    {
                        continue;
                    }
                    for (int j3 = 0; j3 < _LineList.Count; j3++)
                    {
                        if (j3 == j2)
                        {
                            continue;
                        }
                        List<Vec2> altStrip = _LineList[j3];
                        Vec2 p2 = _Points[altStrip[0].X];
                        Vec2 p3 = _Points[altStrip[altStrip.Count - 1].Y];
                        if (p2.Equals(p3))
                        {
                            continue;
                        }
                        if (p1.Equals(p2))
                        {
                            for (int j4 = 0; j4 < altStrip.Count; j4++)
                            {
                                strip.Add(new Vec2(altStrip[j4]));
                            }
                            if (j3 < j2)
                            {
                                j2--;
                            }
                            _LineList.RemoveAt(j3);
                            j3--;
                            nomatch = false;
                        }
                    }
                }
            }

            // build AAlines, and an AAvector per point

            _AAlines = new List<Vec2>();
            _AAvectors = new List<Vec2f>();

            // The vector list is sized to _Points, so vectors are looked up by the same indices as
            // the lines.
            for (int j = 0; j < _Points.Count; j++)
            {
                _AAvectors.Add(new Vec2f(0.0f, 0.0f));
            }

            for (int j2 = 0; j2 < _LineList.Count; j2++)
            {
                List<Vec2> strip = _LineList[j2];
                Vec2 p0 = _Points[strip[0].X];
                Vec2 p1 = _Points[strip[strip.Count - 1].Y];
                // For each segment and the one after it, wrapping from the last segment back to
                // the first, the corner vector is the bisector of the two unit normals scaled by
                // 1/cos of half the turn and capped at 4. It is stored at both index entries
                // naming that corner. Example: a straight run gives length 1 and a right angle
                // about 1.414; turns sharper than about 151 degrees hit the cap.
                if (p0.Equals(p1))
                {
                    for (int j3 = 0; j3 < strip.Count; j3++)
                    {
                        Vec2 p2 = _Points[strip[j3].X];
                        Vec2 p3 = _Points[strip[j3].Y];
                        Vec2 p4 = _Points[strip[(j3+1)%strip.Count].X];
                        Vec2 p5 = _Points[strip[(j3+1)%strip.Count].Y];
                        Vec2f l1 = new Vec2f(p3.X - p2.X, p3.Y - p2.Y);
                        Vec2f l2 = new Vec2f(p5.X - p4.X, p5.Y - p4.Y);

                        l1.Normalise();
                        l2.Normalise();

                        Vec2f l1inv = new Vec2f(l1.Y, -l1.X);
                        Vec2f l2inv = new Vec2f(l2.Y, -l2.X);
                        Vec2f v = new Vec2f(l1inv.X + l2inv.X, l1inv.Y + l2inv.Y);
                        v.Normalise();

                        float angle = v.Dot(l1inv);
                        float weight = 1;
                        if (angle > 1)
                        {
                            angle = 1;
                        }
                        if (angle > 0)
                        {
                            weight = 1f / angle;
                        }

                        float dist = weight;
                        float maxMiterLength = 4.0f;
                        if (dist > maxMiterLength)
                        {
                            dist = maxMiterLength;
                        }

                        v.X *= dist;
                        v.Y *= dist;
                        _AAvectors[strip[j3].Y] = new Vec2f(v);
                        _AAvectors[strip[(j3 + 1)%strip.Count].X] = new Vec2f(v);
                    }
                    for (int j3 = 0; j3 < strip.Count; j3++)
                    {
                         _AAlines.Add(new Vec2( strip[j3] ));
                    }
                }
            }
        }

        /// <summary>
        /// Builds anti-aliasing data twice. The first pass covers the outline of each closed path
        /// with more than two points, using AAlines and AAvectors over Points. The second covers
        /// the border of each stroke mesh, using LineAAlines and LineAAvectors over LinePoints.
        /// </summary>
        public void GenerateAAinfo()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    // Outlines are cut into strips with the same two-way segment rule as
                    // GenerateLines, so hole bridges get no anti-aliased edge.
                    if( subShape.Points.Count > 2 && subShape.IsClosed )
                    {
                        // build line strip/list
                        List<List<Vec2>> strips = new List<List<Vec2>>();
                        List<Vec2> pending = new List<Vec2>();
                        for (int j2 = 1; j2 < subShape.Points.Count; j2++)
                        {
                            // reject lines with the same verts (straightened joins)
                            Vec2 p0 = subShape.Points[j2 - 1];
                            Vec2 p1 = subShape.Points[j2];
                            bool continueStrip = false;
                            for (int j3 = 1; j3 < subShape.Points.Count; j3++)
                            {
                                if (j2 == j3)
                                {
                                    continue;
                                }
                                Vec2 o0 = subShape.Points[j3 - 1];
                                Vec2 o1 = subShape.Points[j3];
                                if (p0.Equals(o1) && p1.Equals(o0))
                                {
                                    continueStrip = true;   // kick the pending list as the join is straightened and not needed.
                                    break;
                                }
                            }
                            if (!continueStrip)
                            {
                                pending.Add(new Vec2(j2 - 1, j2));
                            }
                            else
                            {
                                if (pending.Count > 0)
                                {
                                    strips.Add(new List<Vec2>(pending));
                                    pending = new List<Vec2>();
                                }
                            }
                        }

                        if (pending.Count > 0)
                        {
                            strips.Add(new List<Vec2>(pending));
                        }

                        // build info
                        List<Vec2> lines;
                        List<Vec2f> vectors;
                        BuildAAInfoForLineList(strips, subShape.Points, out lines, out vectors );

                        // set info
                        subShape.AAlines = lines;
                        subShape.AAvectors = vectors;
                    }
                }
            }

            // Welding first gives triangles that meet at the same position the same index, which
            // the duplicate-edge test below needs in order to find edges shared by two triangles.
            WeldDuplicateLineVerts();

            // now do for "LINESTYLE2" meshes that use splines, loops, thick lines, etc, to create vector meshes
            for (int j = 0; j < StyleGroups.Count; j++)
            {
                StyleGroup group = StyleGroups[j];
                for (int i = 0; i < group.SubShapes.Count; i++)
                {
                    SubShape subShape = group.SubShapes[i];
                    if (subShape.LinePoints.Count > 2)
                    {
                        // Collects all three edges of every stroke triangle as index pairs. Once
                        // every edge that appears more than once, in either direction, is removed,
                        // the edges left are used by one triangle only and form the mesh border.
                        // Example: triangles (0,1,2) and (2,1,3) share edge 1-2, leaving 0-1, 2-0,
                        // 1-3 and 3-2.
                        List<Vec2> lineStrips = new List<Vec2>();
                        for (int t = 0; t < subShape.LineTriangles.Count; t += 3)
                        {
                            int[] incrementTri = new int[] { subShape.LineTriangles[t], subShape.LineTriangles[t + 1], subShape.LineTriangles[t + 2] };
                            for (int e = 0; e < 3; e++)
                            {
                                lineStrips.Add(new Vec2(incrementTri[e], incrementTri[(e + 1) % 3]));
                            }
                        }

                        // When edge t has later copies, all of them and edge t itself are removed.
                        // t advances only when nothing was removed at its position.
                        for (int t = 0; t < lineStrips.Count; )     // remove duplicate lines
                        {
                            Vec2 l0 = lineStrips[t];
                            bool found = false;
                            for ( int t2 = t+1; t2 < lineStrips.Count; )
                            {
                                Vec2 l1 = lineStrips[t2];
                                if ((l0.X == l1.X && l0.Y == l1.Y) || (l0.X == l1.Y && l0.Y == l1.X))
                                {
                                    found = true;
                                    lineStrips.RemoveAt(t2);
                                }
                                else
                                {
                                    t2++; // if we don't increment manually, we may get weirdness.
                                }
                            }
                            if (found)
                            {
                                lineStrips.RemoveAt(t);
                            }
                            else
                            {
                                t++;          // if we don't increment manually, we may get weirdness.
                            }
                        }
                        // create line strips
                        List<List<Vec2>> strips = new List<List<Vec2>>();
                        // Each surviving edge starts as its own one-segment strip.
                        // BuildAAInfoForLineList splices them, and only chains that close into
                        // loops get lines and corner vectors.
                        for (int t = 0; t < lineStrips.Count; t++)
                        {
                            List<Vec2> l = new List<Vec2>();
                            l.Add(new Vec2(lineStrips[t]));
                            strips.Add(l);
                        }
                        // now, do line code generation
                        List<Vec2> lines;
                        List<Vec2f> vectors;

                        BuildAAInfoForLineList(strips, subShape.LinePoints, out lines, out vectors);

                        // and set
                        subShape.LineAAlines = lines;
                        subShape.LineAAvectors = vectors;
                    }
                }
            }
        }

        /// <summary>
        /// Splits each closed path wherever it touches or crosses itself into separate closed
        /// paths. Each segment k is compared with every earlier segment k2, and zero-length
        /// segments are skipped. New loops are inserted right after the path they came from, so the
        /// outer loop visits them later and splits them too.
        /// </summary>
        public void SplitSelfIntersectingShapes()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    if (!(subShape.IsClosed))
                    {
                        continue;
                    }
                    for (int k = 0; k < subShape.Points.Count - 1; k++)
                    {
                        Vec2 p0 = subShape.Points[k];
                        Vec2 p1 = subShape.Points[k + 1];
                        if (p0.Equals(p1))
                        {
                            continue;
                        }
                        for (int k2 = 0; k2 < k; k2++)
                        {
                            Vec2 p2 = subShape.Points[k2];
                            Vec2 p3 = subShape.Points[k2 + 1];
                            if (p2.Equals(p3))
                            {
                                continue;
                            }
                            // Two segments starting at the same coordinates mark a loop. Points
                            // k2..k become a new closed path, and the original keeps 0..k2-1
                            // followed by k..end. Scanning restarts near the beginning (k = 0,
                            // then k++ makes it 1) because the point list changed. Example: A B C
                            // B D A with k2 = 1 and k = 3 gives the loop B C B and leaves A B D A.
                            if (p0.Equals(p2))      // points coincide - break shape at these verts
                            {
                                SubShape newSubShapeIn = new SubShape();
                                newSubShapeIn.FillStyle0 = subShape.FillStyle0;
                                newSubShapeIn.FillStyle1 = subShape.FillStyle1;
                                newSubShapeIn.LineStyle = subShape.LineStyle;
                                newSubShapeIn.IsClosed = true;
                                newSubShapeIn.IsHole = false;

                                for (int n = k2; n <= k; n++)
                                {
                                    newSubShapeIn.Points.Add(new Vec2(subShape.Points[n]));
                                }
                                for (int n = 0; n < newSubShapeIn.Points.Count - 1; n++)
                                {
                                    newSubShapeIn.Lines.Add(new Vec2(n, n + 1));
                                }
                                group.SubShapes.Insert(j + 1, newSubShapeIn);

                                List<Vec2> newSubPointsOut = new List<Vec2>();
                                List<Vec2> newSubLinesOut = new List<Vec2>();
                                for (int n = 0; n < k2; n++)
                                {
                                    newSubPointsOut.Add(new Vec2(subShape.Points[n]));
                                }
                                for (int n = k; n < subShape.Points.Count; n++)
                                {
                                    newSubPointsOut.Add(new Vec2(subShape.Points[n]));
                                }
                                for (int n = 0; n < newSubPointsOut.Count - 1; n++)
                                {
                                    newSubLinesOut.Add(new Vec2(n, n + 1));
                                }
                                subShape.Points = newSubPointsOut;
                                subShape.Lines = newSubLinesOut;
                                k = 0;
                            }
                            else    // see if lines intersect, not just the points
                            {
                                // Otherwise a proper crossing needs p0 and p1 strictly on opposite
                                // sides of the line through p2 and p3, and p2 and p3 strictly on
                                // opposite sides of the line through p0 and p1. Any zero
                                // determinant skips the pair, so segments that only touch, or that
                                // are collinear, are not split here.
                                Vec2 p0Int = subShape.Points[k];
                                Vec2 p1Int = subShape.Points[k + 1];
                                Vec2 p2Int = subShape.Points[k2];
                                Vec2 p3Int = subShape.Points[k2 + 1];
                                Vec2 d0Int1 = new Vec2(p0Int.X - p2Int.X, p0Int.Y - p2Int.Y);                            // vec from p2 to p0
                                Vec2 d2Int0 = new Vec2(p3Int.X - p2Int.X, p3Int.Y - p2Int.Y);                            // vec from p2 to p3
                                long det = d0Int1.X * d2Int0.Y - d0Int1.Y * d2Int0.X;                         // determinant

                                d0Int1 = new Vec2(p1Int.X - p2Int.X, p1Int.Y - p2Int.Y);                            // vec from p2 to p1
                                d2Int0 = new Vec2(p3Int.X - p2Int.X, p3Int.Y - p2Int.Y);                            // vec from p2 to p3
                                long det2 = d0Int1.X * d2Int0.Y - d0Int1.Y * d2Int0.X;

                                if (det * det2 >= 0)		// for case when p0 or p1 == p2, and hte other is on the left, prevent strange points inside lines.
                                {
                                    continue;                                                       // det==0, and det2==0 are both possible !
                                }

                                d0Int1 = new Vec2(p2Int.X - p0Int.X, p2Int.Y - p0Int.Y);                            // pn to p2
                                d2Int0 = new Vec2(p1Int.X - p0Int.X, p1Int.Y - p0Int.Y);                            // pn to p1
                                long det3 = d0Int1.X * d2Int0.Y - d0Int1.Y * d2Int0.X;

                                d0Int1 = new Vec2(p3Int.X - p0Int.X, p3Int.Y - p0Int.Y);                            // pn to p3
                                d2Int0 = new Vec2(p1Int.X - p0Int.X, p1Int.Y - p0Int.Y);                            // pn to p1
                                long det4 = d0Int1.X * d2Int0.Y - d0Int1.Y * d2Int0.X;

                                if (det3 * det4 >= 0)
                                {
                                    continue;					// determinants of both lines on one side of line-point test, so don't intersect
                                }								// can't detect colinear at this test.

                                d2Int0 = new Vec2(p1Int.X - p0Int.X, p1Int.Y - p0Int.Y);                            // pn to p1
                                Vec2 perp = new Vec2(d2Int0.Y, -d2Int0.X);

                                Vec2 d1Int0 = new Vec2(p2Int.X - p0Int.X, p2Int.Y - p0Int.Y);                            // pn to p2
                                Vec2 d1Int2 = new Vec2(p3Int.X - p0Int.X, p3Int.Y - p0Int.Y);                            // pn to p3
                                long dot1 = perp.X * d1Int0.X + perp.Y * d1Int0.Y;
                                long dot2 = perp.X * d1Int2.X + perp.Y * d1Int2.Y;

                                // now gotta interpolate - yay, floats!
                                float alphax = (float)(-dot1) / (float)(dot2 - dot1);
                                // alphax is where the crossing lies along p2 to p3. It comes from
                                // the signed distances of p2 and p3 to the line through p0 and p1,
                                // measured as dot products with its perpendicular, and the point
                                // is truncated to integers. Example: p2 (0,0), p3 (10,0), p0
                                // (5,-5), p1 (5,5) give perp (10,0), dot1 -50, dot2 50, alphax 0.5
                                // and crossing (5,0).
                                Vec2 v0interp = new Vec2((int)((p3Int.X - p2Int.X) * alphax) + p2Int.X, (int)((p3Int.Y - p2Int.Y) * alphax) + p2Int.Y);

                                // The crossing point starts and ends the new loop, which takes
                                // points k2+1..k. The original becomes 0..k2, then the crossing
                                // point, then k+1..end. Setting k = k2 lets the outer loop's k++
                                // resume at k2+1 on the shortened path.
                                SubShape newSubShapeIn = new SubShape();
                                newSubShapeIn.FillStyle0 = subShape.FillStyle0;
                                newSubShapeIn.FillStyle1 = subShape.FillStyle1;
                                newSubShapeIn.LineStyle = subShape.LineStyle;
                                newSubShapeIn.IsClosed = true;
                                newSubShapeIn.IsHole = false;
                                newSubShapeIn.Points.Add(new Vec2(v0interp));
                                for (int n = k2; n < k; n++)
                                {
                                    newSubShapeIn.Points.Add(new Vec2(subShape.Points[n + 1]));
                                }

                                newSubShapeIn.Points.Add(new Vec2(v0interp));
                                for (int n = 0; n < newSubShapeIn.Points.Count - 1; n++)
                                {
                                    newSubShapeIn.Lines.Add(new Vec2(n, n + 1));
                                }

                                group.SubShapes.Insert(j + 1, newSubShapeIn);

                                List<Vec2> newSubPointsOut = new List<Vec2>();
                                List<Vec2> newSubLinesOut = new List<Vec2>();

                                for (int n = 0; n <= k2; n++)
                                {
                                    newSubPointsOut.Add(new Vec2(subShape.Points[n]));
                                }
                                newSubPointsOut.Add(new Vec2(v0interp));
                                for (int n = k + 1; n < subShape.Points.Count; n++)
                                {
                                    newSubPointsOut.Add(new Vec2(subShape.Points[n]));
                                }

                                for (int n = 0; n < newSubPointsOut.Count - 1; n++)
                                {
                                    newSubLinesOut.Add(new Vec2(n, n + 1));
                                }

                                subShape.Points = newSubPointsOut;
                                subShape.Lines = newSubLinesOut;
                                k = k2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates paths of a group that share both fill sides and the line style into fewer,
        /// larger paths, repeating until a pass merges nothing. For each path, only the later paths
        /// up to the first one with a different LineStyle are considered. A path with a line style
        /// only takes the path right after it, which after each merge is the next one in the list.
        /// Index lists are offset by pointCount (Lines, Triangles, AAlines, snapshots) or
        /// linePointCount (LineTriangles, LineAAlines), while the vector lists are appended
        /// unchanged.
        /// </summary>
        public void MergeSimilarSubShapes()
        {
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                bool merged = false;
                while (!merged)
                {
                    merged = true;
                    for (int j = 0; j < group.SubShapes.Count; j++)
                    {
                        SubShape subShape = group.SubShapes[j];
                        if (subShape.Points.Count < 2)
                        {
                            continue;
                        }

                        for (int j2 = j + 1; j2 < group.SubShapes.Count; j2++)
                        {
                            SubShape subShape2 = group.SubShapes[j2];
                            if (subShape2.Points.Count < 2)
                            {
                                continue;
                            }

                            if (subShape.LineStyle != -1 && j2 > j + 1)     // only merge outlines with outlines - other subshape FLAGS are irrelevant
                            {
                                break;
                            }

                            if (subShape2.LineStyle != subShape.LineStyle)        // don't merge degenerate fill shapes with legit shapes.
                            {
                                break;
                            }

                            if (subShape2.FillStyle1 == subShape.FillStyle1 && subShape2.FillStyle0 == subShape.FillStyle0)
                            {
                                // A merge is skipped when the combined data would exceed 16384
                                // triangle indices or 2730 anti-aliasing lines, in either the fill
                                // or the stroke data, which caps the size of any merged path.
                                if ( subShape.Triangles.Count + subShape2.Triangles.Count > 16384
                                     || subShape.LineTriangles.Count + subShape2.LineTriangles.Count > 16384
                                     || subShape.AAlines.Count + subShape2.AAlines.Count > 2730
                                     || subShape.LineAAlines.Count + subShape2.LineAAlines.Count > 2730
                                    )
                                {
                                    continue;
                                }

                                // The offsets are read before appending, so the partner's index 0
                                // maps to the first of its copied points. Example: with 10 points
                                // here, a partner triangle index 3 becomes 13.
                                int pointCount = subShape.Points.Count;
                                int linePointCount = subShape.LinePoints.Count;
                                for (int k = 0; k < subShape2.Points.Count; k++)
                                {
                                    subShape.Points.Add(new Vec2(subShape2.Points[k]));
                                }

                                for (int k = 0; k < subShape2.Lines.Count; k++)
                                {
                                    subShape.Lines.Add(new Vec2(subShape2.Lines[k].X + pointCount, subShape2.Lines[k].Y + pointCount));
                                }

                                for (int k = 0; k < subShape2.Triangles.Count; k++)
                                {
                                    subShape.Triangles.Add(subShape2.Triangles[k] + pointCount);
                                }

                                for (int k = 0; k < subShape2.LinePoints.Count; k++)
                                {
                                    subShape.LinePoints.Add(new Vec2(subShape2.LinePoints[k]));
                                }

                                for (int k = 0; k < subShape2.LineTriangles.Count; k++)
                                {
                                    subShape.LineTriangles.Add(subShape2.LineTriangles[k] + linePointCount);
                                }

                                for (int k = 0; k < subShape2.AAlines.Count; k++)
                                {
                                    subShape.AAlines.Add(new Vec2(subShape2.AAlines[k].X + pointCount, subShape2.AAlines[k].Y + pointCount));
                                }

                                for (int k = 0; k < subShape2.AAvectors.Count; k++)
                                {
                                    subShape.AAvectors.Add(new Vec2f(subShape2.AAvectors[k].X, subShape2.AAvectors[k].Y));
                                }

                                for (int k = 0; k < subShape2.LineAAlines.Count; k++)
                                {
                                    subShape.LineAAlines.Add(new Vec2(subShape2.LineAAlines[k].X + linePointCount, subShape2.LineAAlines[k].Y + linePointCount));
                                }

                                for (int k = 0; k < subShape2.LineAAvectors.Count; k++)
                                {
                                    subShape.LineAAvectors.Add(new Vec2f(subShape2.LineAAvectors[k].X, subShape2.LineAAvectors[k].Y));
                                }

                                // Debug snapshots are shifted by pointCount too, so their indices
                                // keep naming the partner's points in the combined list.
                                for (int k = 0; k < subShape2.DebugSnapshots.Count; k++)
                                {
                                    TriangulatorSnapshot ss = subShape2.DebugSnapshots[k];
                                    TriangulatorSnapshot ss2 = new TriangulatorSnapshot();
                                    for (int k2 = 0; k2 < ss.contourpoints.Count; k2++)
                                    {
                                        ss2.contourpoints.Add(ss.contourpoints[k2] + pointCount);
                                    }
                                    ss2.tri[0] = ss.tri[0] + pointCount;
                                    ss2.tri[1] = ss.tri[1] + pointCount;
                                    ss2.tri[2] = ss.tri[2] + pointCount;
                                    subShape.DebugSnapshots.Add(ss2);
                                }

                                // j2-- keeps the scan on the path that slid into the freed slot,
                                // and merged = false forces another full pass.
                                group.SubShapes.RemoveAt(j2);
                                j2--;
                                merged = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes duplicate coordinates from Points and LinePoints separately, averaging the
        /// anti-aliasing vectors of merged copies. It then rewrites every index list that refers to
        /// those points: Lines, Triangles, AAlines and debug snapshots for Points, and
        /// LineTriangles and LineAAlines for LinePoints. Triangles stay valid because each old
        /// index maps to the surviving copy at the same position.
        /// </summary>
        public void CollapseDuplicatedPoints()
        {
            int ptsBefore = 0;
            int ptsAfter = 0;

            int linePtsBefore = 0;
            int linePtsAfter = 0;

            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];

                    List<Vec2> newPoints = new List<Vec2>();
                    List<Vec2f> newVectors = new List<Vec2f>();
                    List<int> vectorCount = new List<int>();

                    List<int> newIndices = new List<int>();
                    for (int j2 = 0; j2 < subShape.Points.Count; j2++)
                    {
                        Vec2 p = subShape.Points[j2];
                        bool found = false;
                        int i2;
                        for (i2 = 0; i2 < newPoints.Count; i2++)
                        {
                            if (newPoints[i2].Equals(p))
                            {
                                // A vector is summed and counted only when the list has one at
                                // this index, so a path with no AAvectors ends with none.
                                // newVectors holds fresh Vec2f copies, so the sums leave the
                                // source vectors unchanged. Example: two copies carrying (1,0) and
                                // (0,1) average to (0.5,0.5).
                                if (subShape.AAvectors.Count > j2)
                                {
                                    newVectors[i2].X += subShape.AAvectors[j2].X;
                                    newVectors[i2].Y += subShape.AAvectors[j2].Y;
                                    vectorCount[i2]++;
                                }
                                found = true;
                                break;
                            }
                        }
                        if (!(found))
                        {
                            newPoints.Add(new Vec2(p));
                            if (subShape.AAvectors.Count > j2)
                            {
                                newVectors.Add(new Vec2f(subShape.AAvectors[j2]));
                                vectorCount.Add(1);
                            }
                        }
                        // i2 is the surviving index: the match position, or, when the inner loop
                        // ran to the end, the index of the entry just added.
                        newIndices.Add(i2);
                    }

                    ptsBefore += subShape.Points.Count;
                    ptsAfter += newPoints.Count;
                    subShape.Points = newPoints;
                    // Each summed vector is divided by how many copies contributed, giving the
                    // mean.
                    for (int x = 0; x < newVectors.Count; x++)
                    {
                        newVectors[x].X /= vectorCount[x];
                        newVectors[x].Y /= vectorCount[x];
                    }
                    subShape.AAvectors = newVectors;

                    // Now fix up the lines and triangles arrays to use the new indices
                    List<Vec2> newLines = new List<Vec2>();
                    // Every index list is pushed through newIndices, so an edge between two merged
                    // copies becomes a loop on a single index.
                    for (int j2 = 0; j2 < subShape.Lines.Count; j2++)
                    {

                        newLines.Add(new Vec2(newIndices[subShape.Lines[j2].X], newIndices[subShape.Lines[j2].Y]));
                    }
                    subShape.Lines = newLines;

                    List<int> newTriangles = new List<int>();
                    for (int j2 = 0; j2 < subShape.Triangles.Count; j2++)
                    {
                        newTriangles.Add(newIndices[subShape.Triangles[j2]]);
                    }
                    subShape.Triangles = newTriangles;

                    List<Vec2> newAALines = new List<Vec2>();
                    for (int j2 = 0; j2 < subShape.AAlines.Count; j2++)
                    {

                        newAALines.Add(new Vec2(newIndices[subShape.AAlines[j2].X], newIndices[subShape.AAlines[j2].Y]));
                    }
                    subShape.AAlines = newAALines;

                    List<TriangulatorSnapshot> newDebugSnapshots = new List<TriangulatorSnapshot>();
                    for (int j2 = 0; j2 < subShape.DebugSnapshots.Count; j2++)
                    {
                        TriangulatorSnapshot oldss = subShape.DebugSnapshots[j2];
                        TriangulatorSnapshot newss = new TriangulatorSnapshot();
                        for (int j3 = 0; j3 < oldss.contourpoints.Count; j3++)
                        {
                            newss.contourpoints.Add(newIndices[oldss.contourpoints[j3]]);
                        }
                        newss.tri[0] = newIndices[oldss.tri[0]];
                        newss.tri[1] = newIndices[oldss.tri[1]];
                        newss.tri[2] = newIndices[oldss.tri[2]];
                        newDebugSnapshots.Add(newss);
                    }
                    subShape.DebugSnapshots = newDebugSnapshots;

                    // LinePoints get the same treatment with their own map, because stroke indices
                    // refer to LinePoints rather than Points.
                    List<Vec2> newLinePoints = new List<Vec2>();
                    List<Vec2f> newLineVectors = new List<Vec2f>();
                    List<int> linevectorCount = new List<int>();
                    List<int> newLineIndices = new List<int>();
                    for (int j2 = 0; j2 < subShape.LinePoints.Count; j2++)
                    {
                        Vec2 p = subShape.LinePoints[j2];
                        bool found = false;
                        int i2;
                        for (i2 = 0; i2 < newLinePoints.Count; i2++)
                        {
                            if (newLinePoints[i2].Equals(p))
                            {
                                if (subShape.LineAAvectors.Count > j2)
                                {
                                    newLineVectors[i2].X += subShape.LineAAvectors[j2].X;
                                    newLineVectors[i2].Y += subShape.LineAAvectors[j2].Y;
                                    linevectorCount[i2]++;
                                }
                                found = true;
                                break;
                            }
                        }
                        if (!(found))
                        {
                            newLinePoints.Add(new Vec2(p));
                            if (subShape.LineAAvectors.Count > j2)
                            {
                                newLineVectors.Add(new Vec2f(subShape.LineAAvectors[j2]));
                                linevectorCount.Add(1);
                            }
                        }
                        newLineIndices.Add(i2);
                    }

                    linePtsBefore += subShape.LinePoints.Count;
                    linePtsAfter += newLinePoints.Count;
                    subShape.LinePoints = newLinePoints;
                    for (int x = 0; x < newLineVectors.Count; x++)
                    {
                        newLineVectors[x].X /= linevectorCount[x];
                        newLineVectors[x].Y /= linevectorCount[x];
                    }
                    subShape.LineAAvectors = newLineVectors;



                    List<int> newLineTriangles = new List<int>();
                    for (int j2 = 0; j2 < subShape.LineTriangles.Count; j2++)
                    {
                        newLineTriangles.Add(newLineIndices[subShape.LineTriangles[j2]]);
                    }
                    subShape.LineTriangles = newLineTriangles;

                    List<Vec2> newLineAALines = new List<Vec2>();
                    for (int j2 = 0; j2 < subShape.LineAAlines.Count; j2++)
                    {

                        newLineAALines.Add(new Vec2(newLineIndices[subShape.LineAAlines[j2].X], newLineIndices[subShape.LineAAlines[j2].Y]));
                    }
                    subShape.LineAAlines = newLineAALines;
                }
            }
        }

        /// <summary>
        /// Runs the whole clean-up and meshing pipeline once the builder calls are done, and the
        /// order matters. Fill sides are standardised before merging, so only FillStyle1 needs
        /// comparing. Open paths are joined before winding, splitting and hole handling, which act
        /// only on closed paths, and RemoveDegenerateEdges runs again after each step that reshapes
        /// outlines. _flipVerts selects the FlipVerts mode, and _fudgeTriangulation is passed to
        /// Process. The method returns false when Process failed on at least one path, but every
        /// remaining step still runs.
        /// </summary>
        public bool FinaliseShape(int _flipVerts, int _postScale, bool _fudgeTriangulation)
        {
            RemoveDummySubShapes();
            StandardiseFillStyles();
            MergeSubShapes();
            RemoveDegenerateEdges();
            if (_flipVerts > 0)
            {
                FlipVerts(_flipVerts);
            }
            SplitSelfIntersectingShapes();
            RemoveDegenerateEdges();
            HandleHoles();
            RemoveDegenerateEdges();
            CleanupSubShapes();
            bool success = true;
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    // Only closed paths that have a fill and no triangles yet are handed to
                    // Process, together with their Triangles and DebugSnapshots lists.
                    if (group.SubShapes[j].Triangles.Count == 0 && group.SubShapes[j].IsClosed && group.SubShapes[j].FillStyle1 != -1)
                    {
                        if (!(m_Triangulator.Process(group.SubShapes[j].Points, group.SubShapes[j].Triangles, group.SubShapes[j].DebugSnapshots, _fudgeTriangulation)))
                        {
                            success = false;
                        }
                    }
                }
            }
            CleanupSubShapes();

            // Post-scale
            for (int i = 0; i < StyleGroups.Count; i++)
            {
                // Post-scale divides every coordinate and the bounds by _postScale using integer
                // division, which truncates toward zero: 7 / 2 = 3 and -7 / 2 = -3. _postScale
                // must therefore be non-zero. Triangle indices are unaffected, and points that
                // become equal here are merged later by CollapseDuplicatedPoints.
                StyleGroup group = StyleGroups[i];
                for (int j = 0; j < group.SubShapes.Count; j++)
                {
                    SubShape subShape = group.SubShapes[j];
                    for (int k = 0; k < subShape.Points.Count; k++)
                    {
                        subShape.Points[k].X /= _postScale;
                        subShape.Points[k].Y /= _postScale;
                    }
                }
            }
            MinX /= _postScale;
            MaxX /= _postScale;
            MinY /= _postScale;
            MaxY /= _postScale;

            // Set line drawing data from subshape end/start/midpoint cap/join styles, including joins to other lines
			
			// Line generation happens after post-scale so that the correct width is calculated

            GenerateLines();
            // Anti-aliasing data is built before MergeSimilarSubShapes, whose size caps read the
            // AA line counts. CollapseDuplicatedPoints runs last so it can remap every index list
            // the earlier steps produced.
            GenerateAAinfo();
            MergeSimilarSubShapes();
            CollapseDuplicatedPoints();
            return success;
        }

        public void Triangulate() { }
    }
}
