/*
 * Builds a vector shape out of edge records and turns it into render data: filled contours become
 * triangle meshes, stroked paths become extruded triangle strips, and both get anti-aliasing
 * fringe data. Building runs through a stateful cursor. StartStyleGroup sets currGroup,
 * StartSubShape sets currSubShape, AddPoint and AddLine append to that subshape and grow the
 * bounding box, and FinaliseSubShape marks the subshape closed or drops it. FinaliseShape then
 * runs a fixed sequence of passes over m_StyleGroups, in an order that matters, ending with
 * triangle and point lists ready for batching. The static m_Triangulator is shared by every
 * instance for signed-area tests and triangulation, and Write serialises the bounds and groups.
 */
namespace SWFReader {
using System.Collections.Generic;
using System;
using System.IO;

// Class holding an identical set of ShapeRecords from either a defineshape
// or a defineshapemorph
public sealed class ShapeData {
    // The list of styling groups all defining a single bounding/visibility edge path
    private List<StyleGroup> m_StyleGroups;

    // Total visible bounding box of all its shaperecords
    int m_MinX;
    /// <summary>
    /// Together with m_MinX these hold the box around every point added through AddPoint;
    /// GenerateLines later widens it to include stroke geometry, and FinaliseShape divides all four
    /// by the post-scale factor.
    /// </summary>
    int m_MaxX;
    int m_MinY;
    int m_MaxY;

    /// <summary>
    /// Static, so every ShapeData uses this one instance; the winding tests call its AreaX2 and
    /// treat the sign of the result as the contour's orientation, and FinaliseShape calls its
    /// Process to triangulate filled contours.
    /// </summary>
    public static Triangulator m_Triangulator = new Triangulator();
    public static bool hack = false;
    public List<Rectf> HDzones = new List<Rectf>();

    /// <summary>
    /// The getter hands out the internal list itself, not a copy, so callers that add or remove
    /// groups change this shape directly; Write and every finalise pass dereference it, so it must
    /// not be set to null on a shape that will be finalised or written.
    /// </summary>
    public List<StyleGroup> StyleGroups {
        get { return m_StyleGroups; }
        set { m_StyleGroups = value; }
    }
    // Total visible bounding box of all its shaperecords
    public int MinX {
        // Before any point is added MinX holds int.MaxValue and MaxX holds int.MinValue, so an
        // empty shape reports MinX greater than MaxX rather than a zero-sized box.
        get { return m_MinX; }
        set { m_MinX = value; }
    }
    public int MaxX {
        get { return m_MaxX; }
        set { m_MaxX = value; }
    }
    public int MinY {
        get { return m_MinY; }
        set { m_MinY = value; }
    }
    public int MaxY {
        get { return m_MaxY; }
        set { m_MaxY = value; }
    }

    // The styling group currently receiving points and lines
    public StyleGroup currGroup;

    // The currently defining subshape
    public SubShape currSubShape;

    /// <summary>
    /// The bounds start inverted (min at int.MaxValue, max at int.MinValue) so the first AddPoint
    /// overwrites all four; no group or subshape is open until StartStyleGroup and StartSubShape
    /// are called.
    /// </summary>
    public ShapeData() {
        m_StyleGroups = new List<StyleGroup>();

        m_MinX = int.MaxValue;
        m_MaxX = int.MinValue;
        m_MinY = int.MaxValue;
        m_MaxY = int.MinValue;

        currGroup = null;
        currSubShape = null;
    }

    /// <summary>
    /// Each StyleGroup is rebuilt through its own copy constructor, so edits to the copy's groups
    /// do not reach the source's list; if the source's list is null the copy's list stays null, and
    /// HDzones starts as the copy's own empty list rather than the source's zones.
    /// </summary>
    public ShapeData(ShapeData _src) {
        if (_src.m_StyleGroups != null) {
            m_StyleGroups = new List<StyleGroup>();

            for (int i = 0; i < _src.m_StyleGroups.Count; i++) {
                m_StyleGroups.Add(new StyleGroup(_src.m_StyleGroups[i]));
            }
        }

        m_MinX = _src.m_MinX;
        m_MaxX = _src.m_MaxX;
        m_MinY = _src.m_MinY;
        m_MaxY = _src.m_MaxY;

        // The building cursor is cleared so the copy never points at a group or subshape owned by
        // the source; StartStyleGroup must be called before anything is added to the copy.
        currGroup = null;
        currSubShape = null;
    }

    /// <summary>
    /// Equality is positional: the four bounds must match exactly, and the groups must match
    /// pairwise in the same order through StyleGroup.Matches, so the same groups in a different
    /// order do not match; two null group lists count as a match, one null and one not does not.
    /// </summary>
    public bool Matches(ShapeData _src) {
        if (_src == null) {
            return false;
        }

        if (m_MinX != _src.m_MinX) return false;
        if (m_MaxX != _src.m_MaxX) return false;
        if (m_MinY != _src.m_MinY) return false;
        if (m_MaxY != _src.m_MaxY) return false;

        if ((m_StyleGroups == null) != (_src.m_StyleGroups == null)) return false;
        if (m_StyleGroups != null) {
            if (m_StyleGroups.Count != _src.m_StyleGroups.Count) return false;

            for (int i = 0; i < m_StyleGroups.Count; i++) {
                if (!m_StyleGroups[i].Matches(_src.m_StyleGroups[i])) return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Output layout is four bounds (min X, max X, min Y, max Y) passed through
    /// StreamHelper.WriteSingle, then the group count as an integer, then each group's own Write in
    /// list order; a reader has to consume the fields in exactly this order.
    /// </summary>
    public void Write(Stream _s) {
        StreamHelper.WriteSingle(_s, m_MinX);
        StreamHelper.WriteSingle(_s, m_MaxX);
        StreamHelper.WriteSingle(_s, m_MinY);
        StreamHelper.WriteSingle(_s, m_MaxY);

        StreamHelper.WriteInteger(_s, m_StyleGroups.Count);
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            m_StyleGroups[i].Write(_s);
        }
    }

    // Add a single point to the shape and return the index of the point
    public int AddPoint(int _x, int _y) {
        // The returned value is the new point's position in the current subshape's Points list,
        // which is what AddLine expects. For example, with three points already stored the new
        // point gets index 3. Without a current subshape nothing is stored, the bounds do not
        // change and 0 is returned.
        if (currSubShape != null) {
            int ret = currSubShape.Points.Count;

            currSubShape.Points.Add(new Vec2(_x, _y));

            // The bounds grow only from points that were really stored, so points sent while no
            // subshape is open never affect MinX, MaxX, MinY or MaxY.
            if (_x < m_MinX) {
                m_MinX = _x;
            }
            if (_x > m_MaxX) {
                m_MaxX = _x;
            }
            if (_y < m_MinY) {
                m_MinY = _y;
            }
            if (_y > m_MaxY) {
                m_MaxY = _y;
            }

            return ret;
        }
        return 0;
    }

    // Add a single line defined by the indices _index1 -> _index2
    public void AddLine(int _index1, int _index2) {
        // The Vec2 is used as an index pair, X the start point and Y the end point within the
        // current subshape's Points; the indices are not checked against the point count here.
        if (currSubShape != null) {
            Vec2 line = new Vec2(_index1, _index2);
            currSubShape.Lines.Add(line);
        }
    }

    // Start a new styling group of the shapedata using a new set of fillstyles or linestyles
    // in place of the previous one (if any) - This function is only called for a StyleChangeRecord
    // that has the new fillstyle or new linestyle flag set.
    public void StartStyleGroup(List<FillStyleData> _fillStyles, List<LineStyleData> _lineStyles) {
        // Each incoming fill style is copied through the constructor of its concrete type, chosen
        // by its type field; a style whose type is none of the three cases gets no entry, so the
        // next style takes its slot in FillStyles. Line styles are copied one for one.
        StyleGroup aGroup = new StyleGroup();
        for (int i = 0; i < _fillStyles.Count; i++) {
            FillStyleData aFillStyle = null;
            switch (_fillStyles[i].type) {
                case eFillStyleType.eSolid:
                    aFillStyle = new SolidFillStyleData(_fillStyles[i] as SolidFillStyleData);
                break;
                case eFillStyleType.eGradient:
                    aFillStyle = new GradientFillStyleData(_fillStyles[i] as GradientFillStyleData);
                break;
                case eFillStyleType.eBitmap:   
                    aFillStyle = new BitmapFillStyleData(_fillStyles[i] as BitmapFillStyleData);
                break;
            }
            if (aFillStyle != null) aGroup.FillStyles.Add(aFillStyle);
        }
        for (int i = 0; i < _lineStyles.Count; i++) {
            aGroup.LineStyles.Add(new LineStyleData(_lineStyles[i]));
        }
        // The new group becomes the target for StartSubShape, and the subshape cursor is cleared,
        // so points sent before the next StartSubShape are dropped by AddPoint.
        m_StyleGroups.Add(aGroup);
        currGroup = aGroup;
        currSubShape = null;
    }

    // Start a new edge path that is filled and/or has lines - defined by fgstyleindex0 and/or
    // fillstyleindex1 and/or the linestyleindex. Those style indices reference the fillstyle and
    // linestyle lists defined by StartStyleGroup(...) Use -1 index values if that fillstyle or
    // linestyle is NOT to be used
    public void StartSubShape(int _fillStyle0, int _fillStyle1, int _lineStyle) {
        // Nothing happens without a current group. The three indices are stored as given, with -1
        // meaning unused; later passes such as StandardiseFillStyles, CleanupSubShapes and
        // GenerateLines rely on that -1 convention.
        if (currGroup != null) {
            SubShape aSubShape = new SubShape();
            aSubShape.FillStyle0 = _fillStyle0;
            aSubShape.FillStyle1 = _fillStyle1;
            aSubShape.LineStyle = _lineStyle;
            currGroup.SubShapes.Add(aSubShape);
            currSubShape = aSubShape;
        }
    }

    // Finish the current subshape - mark it closed if its first and last points coincide,
    // or discard it if it has fewer than two points
    public void FinaliseSubShape() {
        // After a kept subshape is finalised, currSubShape still refers to it, so further AddPoint
        // calls without a new StartSubShape keep appending to it.
        if (currSubShape != null) {
            // Discard SubShape we created if it ended up empty
            if (currSubShape.Points.Count > 1) {
                // Determine if the finalised SubShape is an edge-path or a closed shape
                Vec2 first = new Vec2(currSubShape.Points[0]);
                Vec2 last = new Vec2(currSubShape.Points[currSubShape.Points.Count - 1]);
                // IsClosed is decided purely by coordinates, so a path whose last point lands back
                // on its first counts as closed even if it was drawn as separate edges. For
                // example, (0,0),(10,0),(10,10),(0,0) is closed.
                if (first.X == last.X && first.Y == last.Y) {
                    currSubShape.IsClosed = true;
                } else {
                    currSubShape.IsClosed = false;
                }
            } else {
                // A subshape with zero or one point cannot form an edge, so it is removed from its
                // group. currGroup is non-null here because StartSubShape only sets currSubShape
                // when a group exists.
                currGroup.SubShapes.Remove(currSubShape);
                currSubShape = null;
            }
        }
    }

    // NOTE: This is a bit rubbish but the best I could come up with
    // So far it seems all well defined shapes are filled in clockwise winding order already
    // HOWEVER, there are *some* simple shapes that aren't that end up with the winding inverted
    // Unfortunatley, it's not just a case of changing the winding of each fill per se - in the 
    // case of shapes that are made up of multiple simple shapes, they all need to be reversed?
    // Which is what this does...
    private void FlipVerts(int _checkWinding) {
        // _checkWinding selects the test per group. At 1, a group whose single subshape is closed
        // with a positive AreaX2 is left alone and every other single-subshape group is flipped,
        // while multi-subshape groups are never flipped. At 2 or more, multi-subshape groups are
        // flipped when a negative-area contour lies inside no positive one. Values of 0 or below
        // flip every group. A flip calls FlipVerts on every subshape in the group, never on just
        // one.
        for (int i = 0; i < m_StyleGroups.Count; i++)
        {
            StyleGroup aGroup = m_StyleGroups[i];
            bool flip = true;
            if (_checkWinding > 0) {
                if (aGroup.SubShapes.Count == 1) {
                    // An open subshape, or one whose AreaX2 is zero or negative, fails this test,
                    // so the lone subshape gets flipped.
                    if (aGroup.SubShapes[0].IsClosed && m_Triangulator.AreaX2(aGroup.SubShapes[0].Points) > 0) {
                        flip = false;
                    }
                } else {
                    if (_checkWinding >= 2) {
                        // Only closed subshapes are sorted here. A negative AreaX2 goes to the CW
                        // list, and anything else goes to the CCW list, including a zero area.
                        List<SubShape> CWsubshapes = new List<SubShape>();
                        List<SubShape> CCWsubshapes = new List<SubShape>();
                        for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                            SubShape subshape = aGroup.SubShapes[j];
                            if (subshape.IsClosed) {
                                if (m_Triangulator.AreaX2(subshape.Points) < 0) {
                                    CWsubshapes.Add(subshape);
                                } else {
                                    CCWsubshapes.Add(subshape);
                                }
                            }
                        }
                        flip = false;
                        List<int> CWmaxindexes = new List<int>();
                        for (int j = 0; j < CWsubshapes.Count; j++) {
                            SubShape subshape = CWsubshapes[j];
                            int maxindex = 0;
                            // This finds the point with the greatest X in each negative-area
                            // contour; on a tie the earliest index wins because the comparison is
                            // strict.
                            for (int k = 1; k < subshape.Points.Count; k++) {
                                if (subshape.Points[k].X > subshape.Points[maxindex].X) {
                                    maxindex = k;
                                }
                            }
                            CWmaxindexes.Add(maxindex);
                        }
                        bool sorted = false;
                        // A bubble sort puts the negative-area contours in descending order of
                        // that point's X, with ties ordered by ascending Y; the paired index list
                        // is swapped in step so each entry still refers to its own contour.
                        while (!sorted) {
                            sorted = true;
                            for (int j = 0; j < CWsubshapes.Count - 1; j++) {
                                int p = CWsubshapes[j].Points[CWmaxindexes[j]].X;
                                int p1 = CWsubshapes[j+1].Points[CWmaxindexes[j+1]].X;
                                int py = CWsubshapes[j].Points[CWmaxindexes[j]].Y;
                                int p1y = CWsubshapes[j+1].Points[CWmaxindexes[j+1]].Y;
                                // For example, extreme points (5,2) and (9,1) are swapped, because
                                // 5 < 9, so the contour reaching X 9 comes first.
                                if (p < p1 || ((p == p1) && (py > p1y))) {
                                    int tempi = CWmaxindexes[j];
                                    CWmaxindexes[j] = CWmaxindexes[j+1];
                                    CWmaxindexes[j+1] = tempi;
                                    SubShape tempss = CWsubshapes[j];
                                    CWsubshapes[j] = CWsubshapes[j+1];
                                    CWsubshapes[j+1] = tempss;
                                    sorted = false;
                                }
                            }
                        }
                        // A clockwise subshape that lies inside no counter-clockwise one means the winding is inverted
                        for (int j = 0; j < CWsubshapes.Count; j++) {
                            int CWsubshapeindex = j;
                            int CWmaxpointindex = CWmaxindexes[j];
                            Vec2 maxpoint = CWsubshapes[CWsubshapeindex].Points[CWmaxpointindex];
                            SubShape CWsubshape = CWsubshapes[CWsubshapeindex];
                            int closestcwsubshapeindex = -1;
                            for (int k = 0; k < CCWsubshapes.Count; k++) {
                                SubShape CCWsubshape = CCWsubshapes[k];
                                // A candidate container must be closed, not already marked as a
                                // hole, share FillStyle1 with the negative contour and have at
                                // least three points, or it cannot enclose anything.
                                if (CCWsubshape.IsClosed && !CCWsubshape.IsHole && CCWsubshape.FillStyle1 == CWsubshape.FillStyle1 && CCWsubshape.Points.Count >= 3) {
                                    bool inside = false;
                                    // This is an even-odd ray cast from the extreme point toward
                                    // increasing X: each edge whose endpoints lie on opposite
                                    // sides of the point's Y, and whose crossing X is at or beyond
                                    // the point, toggles inside. For example, for the square
                                    // (0,0),(10,0),(10,10),(0,10) and the point (5,5), edge
                                    // (10,0)-(10,10) crosses at X 10 and toggles, while edge
                                    // (0,10)-(0,0) is skipped because both its X values are below
                                    // 5, so the result is inside.
                                    for (int l = 0; l < CCWsubshape.Points.Count; l++) {
                                        Vec2 pa = CCWsubshape.Points[l];
                                        Vec2 pb = CCWsubshape.Points[(l+1) % CCWsubshape.Points.Count];
                                        if (pa.X >= maxpoint.X || pb.X >= maxpoint.X) {
                                            if ((pa.Y < maxpoint.Y) != (pb.Y < maxpoint.Y)) {
                                                float beta = 0.0f;
                                                if ((pb.Y - pa.Y) != 0) {
                                                    // beta is how far along the edge the crossing lies;
                                                    // the crossing X is then truncated to int before it
                                                    // is compared with the point's X.
                                                    beta = (float)(maxpoint.Y - pa.Y) / (float)(pb.Y - pa.Y);
                                                    if (beta < 0 || beta > 1.0f || ((int)(((float)(pb.X - pa.X) * beta + pa.X)) < maxpoint.X))
                                                    {
                                                        continue;
                                                    }
                                                }
                                                inside = !inside;
                                            }
                                        }
                                    }
                                    if (inside) {
                                        closestcwsubshapeindex = k;
                                        break;
                                    }
                                }
                            }
                            // One negative contour outside every positive contour of the same fill
                            // is enough to flip the whole group; contours already matched do not
                            // prevent this.
                            if (closestcwsubshapeindex == -1) {
                                flip = true;
                                break;
                            }
                        }
                    } else {
                        // With _checkWinding at 1, a group of several subshapes is never flipped.
                        flip = false;
                    }
                }
            }
            // The flip covers every subshape in the group, including open ones, so the group's
            // relative windings stay consistent.
            if (flip) {
                for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                    aGroup.SubShapes[j].FlipVerts();
                }
            }
        }
    }

    // Standardise fill styles so that the FillStyle1 definition is the main one
    // and FillStyle 0 is only ever used for holes
    private void StandardiseFillStyles() {
        // After this pass a subshape uses FillStyle0 only when it is -1. A fill on the 0 side
        // alone is moved to the 1 side by reversing the path. When both sides are filled, a
        // reversed copy carrying the 0-side fill as its FillStyle1 is inserted right after the
        // subshape. Later passes such as MergeSubShapes, HandleHoles and CleanupSubShapes look
        // only at FillStyle1 for fills.
        for (int j = 0; j < m_StyleGroups.Count; j++) {
            StyleGroup aGroup = m_StyleGroups[j];
            for (int k = 0; k < aGroup.SubShapes.Count; k++) {
                SubShape aSubShape = aGroup.SubShapes[k];
                if (aSubShape.FillStyle0 != -1) {
                    // The counts are taken before any reversal, because the remap formula for line
                    // indices needs the original point count.
                    int numPoints = aSubShape.Points.Count;
                    int numLines = aSubShape.Lines.Count;

                    // If this edge path has no fill1, we swap the fill style indexes
                    if (aSubShape.FillStyle1 == -1) {
                        // Reverse Points
                        for (int index = 0; index < numPoints >> 1; index++)
                        {
                            // The loop swaps mirrored pairs up to half the count; with an odd
                            // count the middle point already sits in its reversed position and is
                            // left alone.
                            Vec2 p = new Vec2(aSubShape.Points[index]);
                            aSubShape.Points[index] = new Vec2(aSubShape.Points[numPoints - 1 - index]);
                            aSubShape.Points[numPoints - 1 - index] = new Vec2(p);
                        }
                        // Reverse Lines
                        for (int index = 0; index < numLines >> 1; index++) {
                            Vec2 l = new Vec2(aSubShape.Lines[index]);
                            aSubShape.Lines[index] = new Vec2(aSubShape.Lines[numLines - 1 - index]);
                            aSubShape.Lines[numLines - 1 - index] = new Vec2(l);
                            // Reversing the points moves point i to position n-1-i, so each
                            // swapped line's indices are rewritten the same way. For example, with
                            // 5 points the line (0,1) becomes (4,3), which joins the same two
                            // coordinates in the new order.
                            aSubShape.Lines[index].X = numPoints - 1 - aSubShape.Lines[index].X;
                            aSubShape.Lines[index].Y = numPoints - 1 - aSubShape.Lines[index].Y;
                            aSubShape.Lines[numLines - 1 - index].X = numPoints - 1 - aSubShape.Lines[numLines - 1 - index].X;
                            aSubShape.Lines[numLines - 1 - index].Y = numPoints - 1 - aSubShape.Lines[numLines - 1 - index].Y;
                        }

                        // Reversing the path swaps which side of it is inside, so the fill moves
                        // from side 0 to side 1 and side 0 is cleared.
                        aSubShape.FillStyle1 = aSubShape.FillStyle0;
                        aSubShape.FillStyle0 = -1;
                    } else {
                        // Otherwise, we create what should be an opposing hole which is just a reversal of both
                        // the points and lines arrays.

                        SubShape aHole = new SubShape();
                        // The copy carries the original's 0-side fill as its own 1-side fill and
                        // keeps the line style and closed flag, so it can be filled and stroked on
                        // its own.
                        aHole.FillStyle0 = -1;
                        aHole.FillStyle1 = aSubShape.FillStyle0;
                        aHole.LineStyle = aSubShape.LineStyle;
                        aHole.IsClosed = aSubShape.IsClosed;
                        // Reverse Points
                        for (int index = numPoints - 1; index >= 0; index--) {
                            // Points are copied in reverse order, so the copy runs the opposite
                            // way around from the original.
                            aHole.Points.Add(new Vec2(aSubShape.Points[index]));
                        }
                        // Reverse Lines
                        for (int index = numLines - 1; index >= 0; index--)
                        {
                            Vec2 l = new Vec2(aSubShape.Lines[index]);
                            // Each line's indices go through the same n-1-i mapping used for the
                            // in-place reversal, so they refer to the right points in the reversed
                            // copy.
                            l.X = numPoints - 1 - l.X;
                            l.Y = numPoints - 1 - l.Y;
                            aHole.Lines.Add(l);
                        }
                        // Inserting the copy directly after its source keeps related paths next to
                        // each other, which matters for the adjacency-based merging in
                        // MergeSimilarSubShapes.
                        aGroup.SubShapes.Insert(k + 1, aHole);

                        aSubShape.FillStyle0 = -1;

                        // The index is advanced past the inserted copy so it is not processed
                        // again in this loop.
                        k++;        // skip past our new hole
                    }
                }
                // The group count is read after any insertion above. A group made of one closed
                // subshape with a negative AreaX2 is reversed so that HandleHoles, which pulls out
                // every negative-area contour as a hole, does not take the group's only contour.
                if (aGroup.SubShapes.Count == 1 && aSubShape.IsClosed && m_Triangulator.AreaX2(aSubShape.Points) < 0) {
                    int numPoints = aSubShape.Points.Count;
                    int numLines = aSubShape.Lines.Count;
                    // Reverse Points
                    for (int index = 0; index < numPoints >> 1; index++)
                    {
                        Vec2 p = new Vec2(aSubShape.Points[index]);
                        aSubShape.Points[index] = new Vec2(aSubShape.Points[numPoints - 1 - index]);
                        aSubShape.Points[numPoints - 1 - index] = new Vec2(p);
                    }
                    // Reverse Lines
                    for (int index = 0; index < numLines >> 1; index++) {
                        Vec2 l = new Vec2(aSubShape.Lines[index]);
                        aSubShape.Lines[index] = new Vec2(aSubShape.Lines[numLines - 1 - index]);
                        aSubShape.Lines[numLines - 1 - index] = new Vec2(l);
                        aSubShape.Lines[index].X = numPoints - 1 - aSubShape.Lines[index].X;
                        aSubShape.Lines[index].Y = numPoints - 1 - aSubShape.Lines[index].Y;
                        aSubShape.Lines[numLines - 1 - index].X = numPoints - 1 - aSubShape.Lines[numLines - 1 - index].X;
                        aSubShape.Lines[numLines - 1 - index].Y = numPoints - 1 - aSubShape.Lines[numLines - 1 - index].Y;
                    }
                }
            }
        }
    }
    
    // Merge unclosed subshapes whose end point joins the start point of another unclosed subshape
    private void MergeSubShapes() {
        // Per group, the passes repeat until one finds nothing to join. An open subshape with at
        // least two points is extended by another open subshape that has the same two fill indices
        // and starts at its last point. A candidate with the same line style is preferred and ends
        // the search at once. Otherwise the first candidate with line style -1 is taken, and
        // candidates with a different real line style are skipped. The joined subshape is removed
        // from the group.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            bool complete = false;
            // start is the index of the first open subshape found in the most recent pass; the
            // scan and the candidate search both begin there, because every subshape before it was
            // closed when that pass reached it.
            int start = 0;
            while (!complete) {
                complete = true;
                bool openshapes = false;
                // Merge any unclosed shapes that have the same fillstyle/linestyle
                for (int j = start; j < aGroup.SubShapes.Count; j++) {
                    SubShape subshape = aGroup.SubShapes[j];
                    if (!subshape.IsClosed) {
                        if (!openshapes) {
                            start = j;
                            openshapes = true;
                        }
                        if (subshape.Points.Count >= 2) {
                            int valid = -1;
                            int equalitylevel = -1;
                            for (int k = start; k < aGroup.SubShapes.Count; k++) {
                                if (j == k) continue;
                                SubShape endSubShape = aGroup.SubShapes[k];
                                int eq = -1;
                                if (!endSubShape.IsClosed && endSubShape.Points.Count >= 2 && endSubShape.FillStyle1 == subshape.FillStyle1 && endSubShape.FillStyle0 == subshape.FillStyle0 && subshape.Points[subshape.Points.Count - 1].Equals(endSubShape.Points[0])) {
                                    if (endSubShape.LineStyle == subshape.LineStyle) {
                                        eq = 1;
                                    } else if (endSubShape.LineStyle != -1) {
                                        continue;
                                    } else {
                                        eq = 0;
                                    }
                                    // Because eq can only be 0 or 1 and the comparison is strict,
                                    // the first unstyled candidate is kept until a same-style
                                    // candidate replaces it.
                                    if (eq > equalitylevel) {
                                        equalitylevel = eq;
                                        valid = k;
                                        if (eq == 1) break;
                                    }
                                }
                            }
                            if (valid != -1) {
                                SubShape endSubShape = aGroup.SubShapes[valid];
                                // The appended subshape's first point is the same as the current
                                // last point, so it is skipped and its line indices shift by
                                // insertindex-1. For example, joining a 4-point path onto a
                                // 3-point path appends its points 1 to 3 at positions 3 to 5, and
                                // its line (0,1) becomes (2,3).
                                int insertindex = subshape.Points.Count;
                                for (int l = 1; l < endSubShape.Points.Count; l++) {
                                    subshape.Points.Add(new Vec2(endSubShape.Points[l]));
                                }
                                for (int l = 0; l < endSubShape.Lines.Count; l++) {
                                    Vec2 line = new Vec2(endSubShape.Lines[l]);
                                    line.X += insertindex - 1;
                                    line.Y += insertindex - 1;
                                    subshape.Lines.Add(line);
                                }
                                // Removing an entry before j shifts the current subshape down by
                                // one, so j is decremented to keep pointing at it.
                                if (j > valid) {
                                    j--;
                                }
                                aGroup.SubShapes.RemoveAt(valid);
                                // Any join forces another full pass, because the longer path may
                                // now reach a start point it could not reach before.
                                complete = false;
                                // A path that returns to its own start becomes closed, and the
                                // pass is restarted so the changed list is rescanned from start.
                                if (subshape.Points[0].Equals(subshape.Points[subshape.Points.Count - 1])) {
                                    subshape.IsClosed = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // Handle any holes by checking for any counter-clockwise wound subshapes
    private void HandleHoles() {
        // Per group, every closed subshape with a negative AreaX2 is marked IsHole and taken out
        // of the group. Each hole is then stitched into the first container that encloses its
        // greatest-X point, through a two-way bridge to a vertex of that container, which yields a
        // single contour for triangulation. A hole with no enclosing container, or with no usable
        // bridge vertex, is not put back, so it is discarded.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            List<SubShape> holes = new List<SubShape>();
            StyleGroup aGroup = m_StyleGroups[i];
            // Determine which subshapes represent holes in other subshapes
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                if (subshape.IsClosed && m_Triangulator.AreaX2(subshape.Points) < 0) {
                    subshape.IsHole = true;
                    holes.Add(subshape);
                }
            }
            for (int j = 0; j < holes.Count; j++) {
                aGroup.SubShapes.Remove(holes[j]);
            }
                
            // Determine the right-most point in all of the holes
            List<int> holelefts = new List<int>();
            for (int j = 0; j < holes.Count; j++)
            {
                SubShape hole = holes[j];
                int leftmost = 0;
                for (int k = 1; k < hole.Points.Count; k++) {
                    if (hole.Points[k].X > hole.Points[leftmost].X)
                    {
                        leftmost = k;
                    }
                }
                holelefts.Add(leftmost);
            }
            // Sort holes from right->left based on their right-most vertex
            bool sorted = false;
            // Holes are processed from greatest X downward, with ties taken in ascending Y,
            // because each stitch rewrites the container's points. A later hole may then bridge to
            // vertices of a hole that was stitched earlier.
            while (!sorted) {
                sorted = true;
                for (int j = 0; j < holes.Count - 1; j++)
                {
                    int p = holes[j].Points[holelefts[j]].X;
                    int p1 = holes[j + 1].Points[holelefts[j + 1]].X;
                    int py = holes[j].Points[holelefts[j]].Y;
                    int p1y = holes[j + 1].Points[holelefts[j + 1]].Y;
                    if (p < p1 || ((p == p1) && (py > p1y))) {
                        int tempi = holelefts[j];
                        holelefts[j] = holelefts[j + 1];
                        holelefts[j + 1] = tempi;
                        SubShape temphole = holes[j];
                        holes[j] = holes[j + 1];
                        holes[j + 1] = temphole;
                        sorted = false;
                    }
                }
            }
            // For each hole take the point on its right-most edge, intersect with the aGroup looking for an edge to join to
            for (int j = 0; j < holes.Count; j++)
            {
                int holeindex = j;
                int leftindex = holelefts[j];
                Vec2 pholeleft = holes[holeindex].Points[leftindex];
                SubShape hole = holes[holeindex];
                int matching = -1;
                for (int k = 0; k < aGroup.SubShapes.Count; k++) {
                    SubShape target = aGroup.SubShapes[k];
                    // A container must be closed, not a hole, share the hole's FillStyle1 and have
                    // at least three points. The first one whose even-odd ray cast from the hole's
                    // extreme point comes out inside is used, not necessarily the innermost one.
                    if (target.IsClosed && !target.IsHole && target.FillStyle1 == hole.FillStyle1 && target.Points.Count >= 3) {
                        bool inside = false;
                        for (int l = 0; l < target.Points.Count; l++) {
                            Vec2 pa = target.Points[l];
                            Vec2 pb = target.Points[(l+1) % target.Points.Count];
                            if (pa.X >= pholeleft.X || pb.X >= pholeleft.X) {
                                if ((pa.Y < pholeleft.Y) != (pb.Y < pholeleft.Y))
                                {
                                    float beta = 0.0f;
                                    if ((pb.Y - pa.Y) != 0) {
                                        beta = ((float)(pholeleft.Y - pa.Y) / (float)(pb.Y - pa.Y));
                                        if (beta < 0 || beta > 1.0f || ((int)(((float)(pb.X - pa.X) * beta + pa.X)) < pholeleft.X))
                                        {
                                            continue;
                                        }
                                    }
                                    inside = !inside;
                                }
                            }
                        }
                        if (inside) {
                            matching = k;
                            break;
                        }
                    }
                }
                if (matching != -1) {
                    // Find the point on the external shape that is closest to the right-most point of the hole
                    // that is greater than or equal to the x-positon
                    SubShape ext = aGroup.SubShapes[matching];
                    int extindex = -1;
                    // The search covers container vertices at or beyond the hole point's X,
                    // looking for the closest one. Because the distance comparison is <=, a later
                    // vertex at equal distance is also evaluated and can replace the current best.
                    long extsqdist = long.MaxValue;
                    int numdone = 0;
                    for (int l = 0; l < ext.Points.Count; l++) {
                        Vec2 point = ext.Points[l];
                        if (point.X >= pholeleft.X) {
                            long sqdist = point.SqDist(pholeleft);
                            if (sqdist <= extsqdist) {
                                bool intersectseg = false;
                                // The bridge from the hole point to the candidate vertex is
                                // rejected if it strictly crosses any container edge m to m+1.
                                // Each pair of opposite-sign cross products shows that the
                                // endpoints lie on opposite sides; a product of zero (touching or
                                // collinear) does not count as a crossing, and the closing edge
                                // from the last point back to the first is not tested.
                                for (int m = 0; m < ext.Points.Count-1; m++) {
                                    Vec2 seg0 = ext.Points[m];
                                    Vec2 seg1 = ext.Points[m+1];
                                    int tx = pholeleft.X - seg0.X, ty = pholeleft.Y - seg0.Y;
                                    int sx = seg1.X - seg0.X, sy = seg1.Y - seg0.Y;
                                    long ps = tx * sy - ty * sx;
                                    tx = point.X - seg0.X; ty = point.Y - seg0.Y;
                                    long sp = tx * sy - ty * sx;
                                    if (ps * sp < 0) {
                                        tx = seg0.X - pholeleft.X; ty = seg0.Y - pholeleft.Y;
                                        sx = point.X - pholeleft.X; sy = point.Y - pholeleft.Y;
                                        long ps2 = tx * sy - ty * sx;
                                        tx = seg1.X - pholeleft.X; ty = seg1.Y - pholeleft.Y;
                                        long sp2 = tx * sy - ty * sx;
                                        if (ps2 * sp2 < 0) {
                                            intersectseg = true;
                                        }
                                    }
                                }
                                if (!intersectseg) {
                                    // With no previous or next vertex (the first or last point),
                                    // the cross stays 0 and the dot stays 1, so that side passes
                                    // the tests below by default.
                                    long interacos0 = 0, interacos1 = 0;
                                    long interacos01 = 1, interacos11 = 1;
                                    if (l > 0) {
                                        Vec2 p1 = ext.Points[l-1];
                                        Vec2 ts = new Vec2(p1.X - pholeleft.X, p1.Y - pholeleft.Y);
                                        Vec2 s = new Vec2(point.X - pholeleft.X, point.Y - pholeleft.Y);
                                        interacos0 = ts.X * s.Y - ts.Y * s.X;
                                        ts = new Vec2(p1.X - point.X, p1.Y - point.Y);
                                        interacos01 = ts.X * s.X + ts.Y * s.Y;
                                    }
                                    if (l < ext.Points.Count-1) {
                                        Vec2 p1 = ext.Points[l+1];
                                        Vec2 ts = new Vec2(point.X - pholeleft.X, point.Y - pholeleft.Y);
                                        Vec2 s = new Vec2(p1.X - pholeleft.X, p1.Y - pholeleft.Y);
                                        interacos1 = ts.X * s.Y - ts.Y * s.X;
                                        s = new Vec2(p1.X - point.X, p1.Y - point.Y);
                                        interacos11 = ts.X * s.X + ts.Y * s.Y;
                                    }
                                    // A side rejects the candidate only when its cross is zero and
                                    // its dot is negative, that is, when the neighbouring vertex
                                    // lies on the bridge line on the hole side of the candidate.
                                    if (interacos0 != 0 || interacos01 >= 0) {
                                        if (interacos1 != 0 || interacos11 >= 0) {
                                            // both angles have to be concave - both zero cross-product and positive dot product
                                            int numconcave = 0;
                                            if (interacos0 >= 0) numconcave++;
                                            if (interacos1 >= 0) numconcave++;
                                            // numconcave counts the sides with a non-negative
                                            // cross, and at least one is required. A candidate
                                            // replaces the current best only if its count is at
                                            // least as high, so a nearer vertex with fewer such
                                            // sides is passed over. For example, a best with count
                                            // 2 is kept over a closer vertex with count 1.
                                            if (interacos0 >= 0 || interacos1 >= 0) {
                                                if (numconcave >= numdone) {
                                                    extindex = l;
                                                    extsqdist = sqdist;
                                                    numdone = numconcave;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Create a new external by replacing the original with a version containing slices from the hole
                    if (extindex != -1) {
                        // The new contour runs: container 0 to extindex, the hole from its extreme
                        // point to its end, the hole from index 1 back to the extreme point, then
                        // the container from extindex again. For example, with hole H0..H4 (H4
                        // equal to H0), extreme index 2, container T0..T5 and extindex 3, the
                        // result is T0..T3, H2, H3, H4, H1, H2, T3, T4, T5. Index 0 of the hole is
                        // skipped because the last hole point already repeats it.
                        List<Vec2> newpoints = new List<Vec2>();
                        for (int l = 0; l <= extindex; l++) {
                            newpoints.Add(new Vec2(ext.Points[l]));
                        }
                        for (int l = leftindex; l < hole.Points.Count; l++) {
                            newpoints.Add(new Vec2(hole.Points[l]));
                        }
                        for (int l = 1; l <= leftindex; l++) {
                            newpoints.Add(new Vec2(hole.Points[l]));
                        }
                        for (int l = extindex; l < ext.Points.Count; l++) {
                            newpoints.Add(new Vec2(ext.Points[l]));
                        }
                        // Lines are rebuilt as a plain chain over the new point list, so any
                        // earlier line list for this container is discarded.
                        List<Vec2> newlines = new List<Vec2>();
                        for (int l = 1; l < newpoints.Count; l++) {
                            newlines.Add(new Vec2(l-1,l));
                        }
                        ext.Points = newpoints;
                        ext.Lines = newlines;
                    }
                }
            }
        }
    }

    // Remove edges with almost zero length
    public void RemoveDegenerateEdges() {
        // The first pass drops each point that compares equal to the last kept point, so runs of
        // repeated points shrink to one. Lines are rebuilt as a plain chain, so any non-chain line
        // list is replaced. Subshapes with fewer than two points are not touched, and IsClosed is
        // not recomputed.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                if (subshape.Points.Count > 1) {
                    List<Vec2> newpoints = new List<Vec2>();
                    List<Vec2> newlines = new List<Vec2>();
                    newpoints.Add(subshape.Points[0]);
                    for (int k = 1; k < subshape.Points.Count; k++) {
                        Vec2 newvert = subshape.Points[k];
                        if (!newvert.Equals(newpoints[newpoints.Count-1])) {
                            newpoints.Add(newvert);
                        }
                    }
                    // For example, points (0,0),(0,0),(5,0) become (0,0),(5,0) with the single
                    // line (0,1).
                    for (int k = 1; k < newpoints.Count; k++) {
                        newlines.Add(new Vec2(k-1,k));
                    }
                    subshape.Points = newpoints;
                    subshape.Lines = newlines;
                }
            }
        }
        // The second pass drops interior points that sit on a straight run: a point is removed
        // when it, the last kept point and the next point have zero AreaX2 and the path keeps
        // going the same way. The first and last points are always kept, so a closing point equal
        // to the first survives.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                if (subshape.Points.Count > 1) {
                    List<Vec2> newpoints = new List<Vec2>();
                    List<Vec2> newlines = new List<Vec2>();
                    newpoints.Add(subshape.Points[0]);
                    for (int k = 1; k < subshape.Points.Count - 1; k++) {
                        Vec2 prev = subshape.Points[k];
                        Vec2 curr = subshape.Points[k+1];
                        List<Vec2> tempverts = new List<Vec2>();
                        tempverts.Add(newpoints[newpoints.Count-1]);
                        tempverts.Add(prev);
                        tempverts.Add(curr);
                        if (Math.Abs(m_Triangulator.AreaX2(tempverts)) > 0) {
                            newpoints.Add(prev);
                        } else {
                            Vec2 a = new Vec2(prev.X - newpoints[newpoints.Count-1].X, prev.Y - newpoints[newpoints.Count-1].Y);
                            Vec2 b = new Vec2(curr.X - prev.X, curr.Y - prev.Y);
                            // A collinear point is kept only where the path turns back on itself
                            // (negative dot product). For example, in (0,0),(5,0),(10,0) the point
                            // (5,0) is dropped, while in (0,0),(10,0),(5,0) the dot product
                            // (10,0)·(-5,0) = -50 keeps (10,0) as a spike tip.
                            if (a.X * b.X + a.Y * b.Y < 0) {
                                newpoints.Add(prev);
                            }
                        }
                    }
                    newpoints.Add(subshape.Points[subshape.Points.Count - 1]);
                    for (int k = 1; k < newpoints.Count; k++) {
                        newlines.Add(new Vec2(k-1,k));
                    }
                    subshape.Points = newpoints;
                    subshape.Lines = newlines;
                }
            }
        }
    }

    // Remove dummy subshapes that are completely empty and any empty groups
    public void RemoveDummySubShapes()
    {
        // A subshape with no fill on either side and no line style would produce nothing, so it is
        // removed, and j is stepped back to stay in place after RemoveAt. Groups left with no
        // subshapes are then removed the same way.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape aSubShape = aGroup.SubShapes[j];
                if ((aSubShape.FillStyle0 == -1) &&
                    (aSubShape.FillStyle1 == -1) &&
                    (aSubShape.LineStyle == -1)) {
                    aGroup.SubShapes.RemoveAt(j);
                    j--;
                }
            }
        }
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            if (m_StyleGroups[i].SubShapes.Count == 0) {
                m_StyleGroups.RemoveAt(i);
                i--;
            }
        }
    }

    // Clean up subshapes by removing subshapes with less than two points or where the computed
    // triangulation area is zero and by removing groups with less than one subshape
    public void CleanupSubShapes()
    {
        // A subshape can be filled only if it has FillStyle1, is closed, has at least three points
        // and has a non-zero AreaX2. One that fails any of these is kept only when it can still be
        // stroked, which needs a line style and at least two points; otherwise it is removed.
        // Groups left empty are removed afterward.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++)
            {
                SubShape aSubShape = aGroup.SubShapes[j];
                if (aSubShape.FillStyle1 == -1 || !aSubShape.IsClosed || (aSubShape.Points.Count <3) || (m_Triangulator.AreaX2(aSubShape.Points) == 0)) {
                    if (aSubShape.LineStyle == -1 || (aSubShape.Points.Count < 2)) {
                        aGroup.SubShapes.RemoveAt(j);
                        j--;
                    }
                }
            }
        }
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            if (m_StyleGroups[i].SubShapes.Count == 0) {
                m_StyleGroups.RemoveAt(i);
                i--;
            }
        }
    }

    // Calculate the vector position for the two given lines (line indices indicate two verts in the pointlist)
    private Vec2f CalcMiterOffsetVec(List<Vec2> _points, List<Vec2> _lines, int _lineID1, int _lineID2, int _lineWidth, float _miterLimitFactor) {
        // With two lines, each direction is rotated to its normal (x,y) to (y,-x), and the two
        // normals are summed and normalised into the corner bisector. cos_theta against the first
        // normal gives the miter length 1/cos_theta, capped by _miterLimitFactor when that is
        // positive, then halved and scaled by _lineWidth. For example, at a right angle with width
        // 10, cos_theta is about 0.707, the length is 1.414 and the offset is about 7.07 long.
        // When cos_theta is not positive the halving is skipped, so the vector is _lineWidth long.
        // With _lineID2 negative, the result is the first line's normal at half width.
        Vec2f offsetVec = null;
        if (_lineID2 >= 0) {
            Vec2 p0 = _points[_lines[_lineID1].X];
            Vec2 p1 = _points[_lines[_lineID1].Y];
            Vec2 p2 = _points[_lines[_lineID2].X];
            Vec2 p3 = _points[_lines[_lineID2].Y];
            Vec2f line0 = new Vec2f((float)p1.X - p0.X, (float)p1.Y - p0.Y);
            Vec2f line1 = new Vec2f((float)p3.X - p2.X, (float)p3.Y - p2.Y);
            line0.Normalise();
            line1.Normalise();
            float temp = line0.X;
            line0.X = line0.Y;
            line0.Y = -temp;
            temp = line1.X;
            line1.X = line1.Y;
            line1.Y = -temp;
            Vec2f cornervector = new Vec2f(line0.X + line1.X, line0.Y + line1.Y);
            cornervector.Normalise();
            float cos_theta = cornervector.Dot(line0);
            if (cos_theta > 0) {
                float distance = 1.0f / cos_theta;
                if (_miterLimitFactor > 0 && distance > _miterLimitFactor) {
                    distance = _miterLimitFactor;
                }
                cornervector.X *= distance * 0.5f;
                cornervector.Y *= distance * 0.5f;
            }
            cornervector.X *= _lineWidth;
            cornervector.Y *= _lineWidth;
            offsetVec = cornervector;
        } else {
            Vec2 p0 = _points[_lines[_lineID1].X];
            Vec2 p1 = _points[_lines[_lineID1].Y];
            Vec2f line0 = new Vec2f((float)p1.X - p0.X, (float)p1.Y - p0.Y);
            line0.Normalise();
            float temp = line0.X;
            line0.X = line0.Y;
            line0.Y = -temp;
            line0.X *= 0.5f;
            line0.Y *= 0.5f;
            line0.X *= _lineWidth;
            line0.Y *= _lineWidth;
            offsetVec = line0;
        }
        return offsetVec;
    }

    private void AddLineCap(List<Vec2> _points, List<Vec2> _lines, List<Vec2> _outPoints, List<int> _outTris, int _lineID, bool _capAtStart, int _lineWidth, LineCapStyle _capStyle, float _curvePrecision) {
        // A start cap sits at the line's first point and an end cap at its last. line0 becomes the
        // line's normal scaled to half the width, giving the two side points of the stroke at that
        // end.
        Vec2 cornerp = null;
        if (_capAtStart) {
            cornerp = _points[_lines[_lineID].X];
        } else {
            cornerp = _points[_lines[_lineID].Y];
        }
        Vec2 p0 = _points[_lines[_lineID].X];
        Vec2 p1 = _points[_lines[_lineID].Y];
        Vec2f line0 = new Vec2f((float)p1.X - p0.X, (float)p1.Y - p0.Y);
        line0.Normalise();
        float temp = line0.X;
        line0.X = line0.Y;
        line0.Y = -temp;
        line0.X *= 0.5f;
        line0.Y *= 0.5f;
        line0.X *= _lineWidth;
        line0.Y *= _lineWidth;
        // Every style leaves its last two emitted points as the pair (corner minus normal, corner
        // plus normal), the same order the joins use. An end cap adds the quad between the
        // previous pair and its own first pair as triangles (n-4, n-3, n-2) and (n-2, n-3, n-1),
        // where n is the point count after adding.
        switch (_capStyle) {
            case LineCapStyle.Round: {
                // Five vertices are placed every 0.7853982 radians, which is a quarter of pi, so
                // the four steps sweep half a turn from the offset to its negation around the
                // corner.
                int vertsincircle = 5;
                float step = 0.7853982f;
                Vec2f offset = null;
                if (_capAtStart) {
                    offset = new Vec2f(line0.X, line0.Y);
                } else {
                    offset = new Vec2f(-line0.X, -line0.Y);
                }
                float angle = step;
                float[] mat = new float[4];
                List<Vec2> capverts = new List<Vec2>();
                capverts.Add( new Vec2( cornerp.X + offset.X, cornerp.Y + offset.Y ) );
                for (int i = 1; i < vertsincircle - 1; i++) {
                    mat[0] = (float)Math.Cos(angle);
                    mat[1] = (float)Math.Sin(angle);
                    mat[2] = -mat[1];
                    mat[3] = mat[0];
                    Vec2f noffset = new Vec2f(offset.X * mat[0] + offset.Y * mat[1], offset.X * mat[2] + offset.Y * mat[3]);
                    capverts.Add( new Vec2( cornerp.X + noffset.X, cornerp.Y + noffset.Y ) );
                    angle += step;
                }
                capverts.Add( new Vec2( cornerp.X - offset.X, cornerp.Y - offset.Y ) );
                // A start cap begins with a triangle at the tip (middle vertex and its two
                // neighbours), then widens in quads toward the base. Its final pair is
                // capverts[4], capverts[0], which is corner minus normal then corner plus normal,
                // so the first join can attach to it.
                if (_capAtStart) {
                    int half = vertsincircle / 2;
                    _outPoints.Add(capverts[half]);
                    _outPoints.Add(capverts[half+1]);
                    _outPoints.Add(capverts[half-1]);
                    _outTris.Add(_outPoints.Count-1);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-3);
                    for (int i = 2; i <= half; i++) {
                        _outPoints.Add(capverts[half+i]);
                        _outPoints.Add(capverts[half-i]);
                        _outTris.Add(_outPoints.Count-4);
                        _outTris.Add(_outPoints.Count-3);
                        _outTris.Add(_outPoints.Count-2);
                        _outTris.Add(_outPoints.Count-2);
                        _outTris.Add(_outPoints.Count-3);
                        _outTris.Add(_outPoints.Count-1);
                    }
                } else {
                    // An end cap begins with its base pair, capverts[0] and capverts[4], joined to
                    // the previous pair by a quad; it then narrows in quads and ends with a single
                    // triangle to the tip vertex capverts[2].
                    int half = vertsincircle / 2;
                    _outPoints.Add(capverts[0]);
                    _outPoints.Add(capverts[capverts.Count - 1]);
                    _outTris.Add(_outPoints.Count-4);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-1);
                    for (int i = 1; i < half; i++) {
                        _outPoints.Add(capverts[i]);
                        _outPoints.Add(capverts[capverts.Count - 1 - i]);
                        _outTris.Add(_outPoints.Count-4);
                        _outTris.Add(_outPoints.Count-3);
                        _outTris.Add(_outPoints.Count-2);
                        _outTris.Add(_outPoints.Count-2);
                        _outTris.Add(_outPoints.Count-3);
                        _outTris.Add(_outPoints.Count-1);
                    }
                    _outPoints.Add(capverts[half]);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-1);
                }
            }
            break;
            case LineCapStyle.None: {
                // A flat cap is just the pair of side points. A start cap adds no triangles
                // because nothing comes before it, while an end cap closes the quad from the
                // previous pair.
                _outPoints.Add(new Vec2( cornerp.X - line0.X, cornerp.Y - line0.Y ) );
                _outPoints.Add(new Vec2( cornerp.X + line0.X, cornerp.Y + line0.Y ) );
                if (!_capAtStart) {
                    _outTris.Add(_outPoints.Count-4);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-1);
                }
            }
            break;
            case LineCapStyle.Square: {
                Vec2 side0 = new Vec2( cornerp.X - line0.X, cornerp.Y - line0.Y );
                Vec2 side1 = new Vec2( cornerp.X + line0.X, cornerp.Y + line0.Y );
                // square is the half-width normal rotated back onto the line's direction, so the
                // square cap pushes both side points half a width past the line's end: backward at
                // the start, forward at the end.
                Vec2 square = new Vec2( -line0.Y, line0.X );
                if (_capAtStart) {
                    _outPoints.Add(new Vec2( (float)side0.X - (float)square.X, (float)side0.Y - (float)square.Y));
                    _outPoints.Add(new Vec2( (float)side1.X - (float)square.X, (float)side1.Y - (float)square.Y));
                } else {
                    _outPoints.Add(new Vec2( (float)side0.X + (float)square.X, (float)side0.Y + (float)square.Y));
                    _outPoints.Add(new Vec2( (float)side1.X + (float)square.X, (float)side1.Y + (float)square.Y));
                    _outTris.Add(_outPoints.Count-4);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-1);
                }
            }
            break;
        }
    }

    private void AddLineJoin(List<Vec2> _points, List<Vec2> _lines, List<Vec2> _outPoints, List<int> _outTris, int _lineIDPrev, int _lineIDCurr, bool _startOfLine, bool _endOfLine, int _lineWidth, float _miterLimitFactor, LineJoinStyle _joinStyle, float _curvePrecision) {
        // The corner lies at the end of the previous line (p1). A join emits points for that
        // corner and the triangles back to the previous pair, and leaves its last two points as
        // the (minus side, plus side) pair the next join or cap attaches to. _startOfLine
        // suppresses the link back, and _endOfLine emits only a closing pair.
        Vec2 p0 = _points[_lines[_lineIDPrev].X];
        Vec2 p1 = _points[_lines[_lineIDPrev].Y];
        Vec2 p2 = _points[_lines[_lineIDCurr].X];
        Vec2 p3 = _points[_lines[_lineIDCurr].Y];
        Vec2f line0 = new Vec2f((float)p1.X - p0.X, (float)p1.Y - p0.Y);
        Vec2f line1 = new Vec2f((float)p3.X - p2.X, (float)p3.Y - p2.Y);
        line0.Normalise();
        line1.Normalise();

        Vec2f norm0 = new Vec2f(line0.Y, -line0.X);
        Vec2f norm1 = new Vec2f(line1.Y, -line1.X);
        Vec2f normSum = new Vec2f(norm0.X + norm1.X, norm0.Y + norm1.Y);
        normSum.Normalise();
        float cos_theta = normSum.Dot(norm0);
        float dist = 1.0f;
        // A rounding overshoot above 1 means the lines continue almost straight, so the join is
        // forced to a plain miter with no limit.
        if (cos_theta > 1.0f) {
            cos_theta = 1.0f;
            _joinStyle = LineJoinStyle.Miter;
            _miterLimitFactor = 0;
        }
        if (cos_theta > 0) {
            dist = 1.0f / cos_theta;
        }
        // The corner offset is the bisector scaled to half the miter length times the width,
        // capped at twice the width. For example, with width 10, a right angle gives 7.07, which
        // is kept, while cos_theta 0.1 gives 50, which is cut to 20.
        float tempDist = dist * 0.5f * (float)_lineWidth;
        float halfWidth = 4.0f;
        if (tempDist > 2.0f * (float)_lineWidth) {
            tempDist = halfWidth * 0.5f * (float)_lineWidth;
        }
        Vec2f cornervector = new Vec2f( normSum.X * tempDist, normSum.Y * tempDist );
        // flip records which side the turn bends toward, by the sign of the first normal against
        // the second direction; it decides which side gets the bevel or round corner and which
        // side uses the inner miter point.
        bool flip = true;
        if (norm0.Dot(line1) > 0) {
            flip = false;
        }
        Vec2 cornerp = _points[_lines[_lineIDPrev].Y];
        // A bevel is drawn as a miter with a limit of 2 minus the miter length, but at least 0.1.
        // Since the length is at least 1, the limit is at most 1, so any real corner exceeds it
        // and is clipped. For example, a right angle has length 1.414 and limit 0.586, while a
        // perfectly straight join (length 1, limit 1) stays a plain miter.
        if (_joinStyle == LineJoinStyle.Bevel) {
            _miterLimitFactor = 2.0f - dist;
            if (_miterLimitFactor < 0.1f) {
                _miterLimitFactor = 0.1f;
            }
            _joinStyle = LineJoinStyle.Miter;
        }
        switch (_joinStyle) {
            case LineJoinStyle.Miter: {
                float distance = 1.0f;
                bool bevelcap = false;
                if (cos_theta > 0) {
                    distance = 1.0f / cos_theta;
                    if (_miterLimitFactor > 0 && distance > _miterLimitFactor) {
                        distance = _miterLimitFactor;
                        bevelcap = true;
                    }
                }
                // An unclipped miter emits one pair at the corner, offset both ways along the
                // bisector, and joins it to the previous pair with a quad unless this is the start
                // of the line.
                if (!bevelcap) {
                    _outPoints.Add(new Vec2( cornerp.X - cornervector.X, cornerp.Y - cornervector.Y ) );
                    _outPoints.Add(new Vec2( cornerp.X + cornervector.X, cornerp.Y + cornervector.Y ) );
                    if (!_startOfLine) {
                        _outTris.Add(_outPoints.Count-4);
                        _outTris.Add(_outPoints.Count-3);
                        _outTris.Add(_outPoints.Count-2);
                        _outTris.Add(_outPoints.Count-2);
                        _outTris.Add(_outPoints.Count-3);
                        _outTris.Add(_outPoints.Count-1);
                    }
                } else {
                    if (flip) {
                        // For a clipped corner, offset3 and offset4 are points along each line's
                        // outer normal, pulled back toward the bisector by interp, the clamped
                        // miter distance against the full one. They are the two ends of the bevel
                        // edge, while the inner side keeps the full miter point.
                        Vec2f initOffset = new Vec2f(normSum.X * dist * 0.5f, normSum.Y * dist * 0.5f);
                        Vec2f offset2 = new Vec2f(-initOffset.X, -initOffset.Y);
                        Vec2f newNorm = new Vec2f(offset2.X + norm0.X, offset2.Y + norm0.Y);
                        Vec2f offDiff = new Vec2f(initOffset.X - newNorm.X, initOffset.Y - newNorm.Y);
                        float dotp = normSum.Dot(newNorm);
                        float interp = ((float)distance*0.5f - dotp) / ((float)dist*0.5f - dotp);
                        Vec2f offset3 = new Vec2f( newNorm.X + offDiff.X * interp, newNorm.Y + offDiff.Y * interp );
                        Vec2f offset4 = new Vec2f(offset2.X + norm1.X + (initOffset.X - (offset2.X + norm1.X)) * interp, offset2.Y + norm1.Y + (initOffset.Y - (offset2.Y + norm1.Y)) * interp);
                        if (!_endOfLine) {
                            // Three points are added here: the bevel point on the first line's
                            // side, the inner miter point and the bevel point on the second line's
                            // side. The quad links the previous pair to the first two, the single
                            // triangle fills the bevel wedge, and the last two (inner, offset4)
                            // become the pair for the next segment.
                            _outPoints.Add(new Vec2( cornerp.X + offset3.X * _lineWidth, cornerp.Y + offset3.Y * _lineWidth ) );
                            _outPoints.Add(new Vec2( cornerp.X - cornervector.X, cornerp.Y - cornervector.Y ) );
                            _outPoints.Add(new Vec2( cornerp.X + offset4.X * _lineWidth, cornerp.Y + offset4.Y * _lineWidth ) );
                            if (!_startOfLine) {
                                _outTris.Add(_outPoints.Count-5);
                                _outTris.Add(_outPoints.Count-4);
                                _outTris.Add(_outPoints.Count-2);
                                _outTris.Add(_outPoints.Count-2);
                                _outTris.Add(_outPoints.Count-4);
                                _outTris.Add(_outPoints.Count-3);
                            }
                            _outTris.Add(_outPoints.Count-1);
                            _outTris.Add(_outPoints.Count-2);
                            _outTris.Add(_outPoints.Count-3);
                        } else {
                            // At the end of a line only the closing pair is needed, inner point
                            // then first-side bevel point; the wedge was already added by the
                            // _startOfLine call at this same corner.
                            _outPoints.Add(new Vec2( cornerp.X - cornervector.X, cornerp.Y - cornervector.Y ) );
                            _outPoints.Add(new Vec2( cornerp.X + offset3.X * _lineWidth, cornerp.Y + offset3.Y * _lineWidth ) );
                            _outTris.Add(_outPoints.Count-4);
                            _outTris.Add(_outPoints.Count-3);
                            _outTris.Add(_outPoints.Count-2);
                            _outTris.Add(_outPoints.Count-2);
                            _outTris.Add(_outPoints.Count-3);
                            _outTris.Add(_outPoints.Count-1);
                        }
                    } else {
                        // This mirrors the flipped branch with the outer side on the minus side:
                        // the bevel points come first and the inner miter point, on the plus side,
                        // comes last, so (offset4, inner) is the pair left for the next segment.
                        Vec2f initOffset = new Vec2f(-normSum.X * dist * 0.5f, -normSum.Y * dist * 0.5f);
                        Vec2f offset2 = new Vec2f(-initOffset.X, -initOffset.Y);
                        Vec2f newNorm = new Vec2f(offset2.X - norm0.X, offset2.Y - norm0.Y);
                        Vec2f offDiff = new Vec2f(initOffset.X - newNorm.X, initOffset.Y - newNorm.Y);
                        float dotp = -normSum.Dot(newNorm);
                        float interp = ((float)distance*0.5f - dotp) / ((float)dist*0.5f - dotp);
                        Vec2f offset3 = new Vec2f( newNorm.X + offDiff.X * interp, newNorm.Y + offDiff.Y * interp );
                        Vec2f offset4 = new Vec2f(offset2.X - norm1.X + (initOffset.X - (offset2.X - norm1.X)) * interp, offset2.Y - norm1.Y + (initOffset.Y - (offset2.Y - norm1.Y)) * interp);
                        if (_endOfLine) {
                            _outPoints.Add(new Vec2( cornerp.X + offset3.X * _lineWidth, cornerp.Y + offset3.Y * _lineWidth ) );
                            _outPoints.Add(new Vec2( cornerp.X + cornervector.X, cornerp.Y + cornervector.Y ) );
                        } else {
                            _outPoints.Add(new Vec2( cornerp.X + offset3.X * _lineWidth, cornerp.Y + offset3.Y * _lineWidth ) );
                            _outPoints.Add(new Vec2( cornerp.X + offset4.X * _lineWidth, cornerp.Y + offset4.Y * _lineWidth ) );
                            _outPoints.Add(new Vec2( cornerp.X + cornervector.X, cornerp.Y + cornervector.Y ) );
                        }
                        if (_endOfLine) {
                            _outTris.Add(_outPoints.Count-4);
                            _outTris.Add(_outPoints.Count-3);
                            _outTris.Add(_outPoints.Count-2);
                            _outTris.Add(_outPoints.Count-2);
                            _outTris.Add(_outPoints.Count-3);
                            _outTris.Add(_outPoints.Count-1);
                        } else {
                            if (!_startOfLine) {
                                _outTris.Add(_outPoints.Count-5);
                                _outTris.Add(_outPoints.Count-4);
                                _outTris.Add(_outPoints.Count-3);
                                _outTris.Add(_outPoints.Count-3);
                                _outTris.Add(_outPoints.Count-4);
                                _outTris.Add(_outPoints.Count-1);
                            }
                            _outTris.Add(_outPoints.Count-2);
                            _outTris.Add(_outPoints.Count-3);
                            _outTris.Add(_outPoints.Count-1);
                        }
                    }                       
                }
            }
            break;
            case LineJoinStyle.Round: {
                int verts = 3;
                // theta is the angle between the two normals, and with three vertices the arc is
                // split into two steps of theta/2. The arc starts at the first line's normal on
                // the outer side, and the sign of the step follows flip so it turns toward the
                // second line's normal.
                float theta = (float)Math.Acos(cos_theta) * 2.0f;
                List<Vec2> verts2 = new List<Vec2>();
                float step = theta / 2.0f;
                Vec2f offset = null;
                if (flip) {
                    offset = new Vec2f(norm0.X, norm0.Y);
                    step = -step;
                } else {
                    offset = new Vec2f(-norm0.X, -norm0.Y);
                }
                offset.X *= 0.5f * (float)_lineWidth;
                offset.Y *= 0.5f * (float)_lineWidth;
                float angle = step;
                float[] mat = new float[4];
                verts2.Add( new Vec2( cornerp.X + offset.X, cornerp.Y + offset.Y ) );
                for (int i = 1; i < verts; i++) {
                    mat[0] = (float)Math.Cos(angle);
                    mat[1] = (float)Math.Sin(angle);
                    mat[2] = -mat[1];
                    mat[3] = mat[0];
                    Vec2f noffset = new Vec2f(offset.X * mat[0] + offset.Y * mat[1], offset.X * mat[2] + offset.Y * mat[3]);
                    verts2.Add( new Vec2( cornerp.X + noffset.X, cornerp.Y + noffset.Y ) );
                    angle += step;
                }
                // At the end of a line only the closing pair is emitted: the inner miter point and
                // the arc's first vertex, ordered so the minus side comes first. The arc itself
                // was emitted by the _startOfLine call at this corner.
                if (_endOfLine) {
                    if (flip) {
                        _outPoints.Add(new Vec2( cornerp.X - cornervector.X, cornerp.Y - cornervector.Y ) );
                        _outPoints.Add(verts2[0]);
                    } else {
                        _outPoints.Add(verts2[0]);
                        _outPoints.Add(new Vec2( cornerp.X + cornervector.X, cornerp.Y + cornervector.Y ) );
                    }
                    _outTris.Add(_outPoints.Count-4);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-2);
                    _outTris.Add(_outPoints.Count-3);
                    _outTris.Add(_outPoints.Count-1);
                } else {
                    // In the flipped case the layout from indstart is: arc vertex 0, arc vertex 1,
                    // inner point, arc vertex 2. The arc is fanned from the inner point, and the
                    // last two points (inner, arc end) are left as the next pair. The other case
                    // emits arc 0, arc 1, arc 2, inner point, with the fan around the inner point
                    // and (arc end, inner) left as the pair.
                    int indstart = _outPoints.Count;
                    for (int i = 0; i < verts2.Count - 1; i++) {
                        _outPoints.Add(verts2[i]);
                    }
                    if (flip) {
                        _outPoints.Add(new Vec2( cornerp.X - cornervector.X, cornerp.Y - cornervector.Y ) );
                        _outPoints.Add(verts2[verts2.Count - 1]);
                        if (!_startOfLine) {
                            _outTris.Add(indstart-2);
                            _outTris.Add(indstart-1);
                            _outTris.Add(indstart+verts2.Count-1);
                            _outTris.Add(indstart+verts2.Count-1);
                            _outTris.Add(indstart-1);
                            _outTris.Add(indstart);
                        }
                        for (int i = 0; i < verts2.Count - 2; i++) {
                            _outTris.Add(indstart+verts2.Count-1);
                            _outTris.Add(indstart+i);
                            _outTris.Add(indstart+i+1);
                        }
                        _outTris.Add(indstart+verts2.Count-1);
                        _outTris.Add(indstart+verts2.Count-2);
                        _outTris.Add(indstart+verts2.Count);
                    } else {
                        _outPoints.Add(verts2[verts2.Count - 1]);
                        _outPoints.Add(new Vec2( cornerp.X + cornervector.X, cornerp.Y + cornervector.Y ) );
                        if (!_startOfLine) {
                            _outTris.Add(indstart-2);
                            _outTris.Add(indstart-1);
                            _outTris.Add(indstart);
                            _outTris.Add(indstart);
                            _outTris.Add(indstart-1);
                            _outTris.Add(indstart+verts2.Count);
                        }
                        for (int i = 0; i < verts2.Count - 1; i++) {
                            _outTris.Add(indstart+i);
                            _outTris.Add(indstart+verts2.Count);
                            _outTris.Add(indstart+i+1);
                        }
                    }
                }                     
            }
            break;
        }
    }

    // Generate points and triangles for lines
    public void GenerateLines() {
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                // Each subshape with at least two points is processed; those without a line style
                // only get their Lines rebuilt as the full chain of consecutive point pairs.
                if (subshape.Points.Count > 1) {
                    List<List<Vec2>> contours = new List<List<Vec2>>();
                    List<Vec2> contour0 = new List<Vec2>();
                    if (subshape.LineStyle != -1) {
                        LineStyleData linestyle = aGroup.LineStyles[subshape.LineStyle];
                        for (int k = 1; k < subshape.Points.Count; k++) {
                            Vec2 p0 = subshape.Points[k - 1];
                            Vec2 p1 = subshape.Points[k];
                            bool isreversed = false;
                            // A segment is left out of the stroke when another segment of the same
                            // subshape runs between the same two points in the opposite direction;
                            // such back-and-forth pairs include the hole bridges spliced in by
                            // HandleHoles. A skipped segment ends the current contour.
                            for (int l = 1; l < subshape.Points.Count; l++) {
                                if (k == l) continue;
                                Vec2 p0b = subshape.Points[l - 1];
                                Vec2 p1b = subshape.Points[l];
                                if (p0.Equals(p1b) && p1.Equals(p0b)) {
                                    isreversed = true;
                                }
                            }
                            if (!isreversed) {
                                contour0.Add(new Vec2((int)(k - 1), (int)k));
                            } else {
                                if (contour0.Count > 0) {
                                    contours.Add(new List<Vec2>(contour0));
                                    contour0 = new List<Vec2>();
                                }
                            }
                        }
                        if (contour0.Count > 0) {
                            contours.Add(new List<Vec2>(contour0));
                        }
                        // Open contours are joined end to start, repeating until a pass joins
                        // nothing, so a stroke split only by point order is drawn as one run with
                        // joins instead of caps.
                        bool mergesdone = false;
                        while (!mergesdone) {
                            mergesdone = true;
                            for (int k = 0; k < contours.Count; k++) {
                                List<Vec2> contour = contours[k];
                                Vec2 start = subshape.Points[contour[0].X];
                                Vec2 end = subshape.Points[contour[contour.Count - 1].Y];
                                if (!start.Equals(end)) {
                                    for (int l = 0; l < contours.Count; l++) {
                                        if (l == k) continue;
                                        List<Vec2> contour2 = contours[l];
                                        Vec2 start2 = subshape.Points[contour2[0].X];
                                        Vec2 end2 = subshape.Points[contour2[contour2.Count - 1].Y];
                                        if (!start2.Equals(end2) && end.Equals(start2)) {
                                            for (int m = 0; m < contour2.Count; m++) {
                                                contour.Add(new Vec2(contour2[m]));
                                            }
                                            // Removing an earlier contour shifts k down, so k is
                                            // stepped back to keep referring to the same contour,
                                            // and l is stepped back so the loop does not skip the
                                            // next entry.
                                            if (l < k) {
                                                k--;
                                            }
                                            contours.RemoveAt(l);
                                            l--;
                                            mergesdone = false;
                                        }
                                    }
                                }
                            }
                        }
                        List<Vec2> lines = new List<Vec2>();
                        // For a stroked subshape Lines is set to a new empty list, and LinePoints
                        // and LineTriangles are replaced, so running this twice does not stack
                        // stroke geometry.
                        subshape.Lines = lines;
                        subshape.LinePoints = new List<Vec2>();
                        subshape.LineTriangles = new List<int>();
                        // The line style's miter limit is used when it is positive; otherwise a
                        // limit of 3 applies, and it is passed to AddLineJoin as its miter limit
                        // factor.
                        float halfWidth = 3.0f;
                        if (linestyle.miterlimitfactor > 0) {
                            halfWidth = linestyle.miterlimitfactor;
                        }
                        for (int k = 0; k < contours.Count; k++) {
                            List<Vec2> contour = contours[k];
                            List<Vec2> newpoints = new List<Vec2>();
                            List<int> verts2 = new List<int>();
                            Vec2 cstart = subshape.Points[contour[0].X];
                            Vec2 cend = subshape.Points[contour[contour.Count - 1].Y];
                            bool iscircular = false;
                            if (cstart.Equals(cend)) {
                                iscircular = true;
                            }
                            // A closed contour starts with a join at its first corner (last
                            // segment into first) marked _startOfLine and ends with the same join
                            // marked _endOfLine, so the ring closes with no caps; an open contour
                            // uses the style's start and end caps instead.
                            if (iscircular) {
                                AddLineJoin(subshape.Points, contour, newpoints, verts2, contour.Count - 1, 0, true, false, linestyle.width, halfWidth, linestyle.joinstyle, 0);
                            } else {
                                AddLineCap(subshape.Points, contour, newpoints, verts2, 0, true, linestyle.width, linestyle.startcapstyle, 0);
                            }
                            // Each interior corner gets one join between consecutive segments,
                            // each attaching to the pair left by the call before it.
                            for (int l = 1; l < contour.Count; l++) {
                                AddLineJoin(subshape.Points, contour, newpoints, verts2, l - 1, l, false, false, linestyle.width, halfWidth, linestyle.joinstyle, 0);
                            }
                            if (iscircular) {
                                AddLineJoin(subshape.Points, contour, newpoints, verts2, contour.Count - 1, 0, false, true, linestyle.width, halfWidth, linestyle.joinstyle, 0);
                            } else {
                                AddLineCap(subshape.Points, contour, newpoints, verts2, contour.Count - 1, false, linestyle.width, linestyle.endcapstyle, 0);
                            }
                            // Each contour builds its points and triangles in local lists whose
                            // indices start at 0, so the triangle indices are shifted by the
                            // number of LinePoints already present before they are appended.
                            int startindex = subshape.LinePoints.Count;
                            for (int l = 0; l < newpoints.Count; l++) {
                                subshape.LinePoints.Add(new Vec2(newpoints[l]));
                            }
                            for (int l = 0; l < verts2.Count; l++) {
                                subshape.LineTriangles.Add(verts2[l] + startindex);
                            }
                        }
                    } else {
                        subshape.Lines = contour0;
                    }
                }
            }
        }
        // The bounds are widened by every stroke point, because strokes extend half a width or
        // more beyond the path; this runs on the already post-scaled coordinates when called from
        // FinaliseShape.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                for (int k = 0; k < subshape.LinePoints.Count; k++) {
                    Vec2 pt = subshape.LinePoints[k];
                    if (pt.X < MinX)
                    {
                        MinX = pt.X;
                    }
                    if (pt.X > MaxX)
                    {
                        MaxX = pt.X;
                    }
                    if (pt.Y < MinY)
                    {
                        MinY = pt.Y;
                    }
                    if (pt.Y > MaxY)
                    {
                        MaxY = pt.Y;
                    }
                }
            }
        }
    }

    // Weld duplicate verts in the LinePoints array, and re-direct the LineTriangle references appropriately
    public void WeldDuplicateLineVerts() {
        // Welding is quadratic: each point is compared with every point kept so far. vertmap
        // records each original point's new index and LineTriangles is rewritten through it; the
        // triangle count stays the same and only the indices change.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                List<Vec2> newLinePoints = new List<Vec2>();
                List<int> vertmap = new List<int>();
                for (int k = 0; k < subshape.LinePoints.Count; k++) {
                    Vec2 pt = subshape.LinePoints[k];
                    bool found = false;
                    int dup = 0;
                    // When no match is found, the loop leaves dup equal to the count before the
                    // Add, which is exactly the index the new point receives. For example, the
                    // points A, B, A map to 0, 1, 0.
                    for (dup = 0; dup < newLinePoints.Count; dup++) {
                        if (newLinePoints[dup].Equals(pt)) {
                            found = true;
                            break;
                        }
                    }
                    if (!found) {
                        newLinePoints.Add(new Vec2(pt));
                    }
                    vertmap.Add(dup);
                }
                subshape.LinePoints = newLinePoints;
                List<int> newLineTriangles = new List<int>();
                for (int k = 0; k < subshape.LineTriangles.Count; k++) {
                    newLineTriangles.Add(vertmap[subshape.LineTriangles[k]]);
                }
                subshape.LineTriangles = newLineTriangles;
            }
        }
    }

    // Build AA fringe info - both points for individual fringe lines and normalised vectors 
    // for vertex displacement for the two verts from a line segment
    private void BuildAAInfoForLineList(List<List<Vec2>> _LineList, List<Vec2> _Points, out List<Vec2> _AAlines, out List<Vec2f> _AAvectors) {
        // First, open contours are joined end to start until no more joins happen, the same way
        // GenerateLines does it, which modifies the caller's list in place.
        bool fixeddups = false;
        while (!fixeddups) {
            fixeddups = true;
            for (int i = 0; i < _LineList.Count; i++) {
                List<Vec2> t0 = _LineList[i];
                Vec2 t0s = _Points[t0[0].X];
                Vec2 t0e = _Points[t0[t0.Count - 1].Y];
                if (!t0s.Equals(t0e)) {
                    for (int j = 0; j < _LineList.Count; j++) {
                        if (j == i) continue;
                        List<Vec2> t1 = _LineList[j];
                        Vec2 t1s = _Points[t1[0].X];
                        Vec2 t1e = _Points[t1[t1.Count - 1].Y];
                        if (!t1s.Equals(t1e) && t0e.Equals(t1s)) {
                            for (int k = 0; k < t1.Count; k++) {
                                t0.Add(new Vec2(t1[k]));
                            }
                            if (j < i) {
                                i--;
                            }
                            _LineList.RemoveAt(j);
                            j--;
                            fixeddups = false;
                        }
                    }
                }
            }
        }
        // There is one AA vector per point, and it stays zero for points not on a closed contour.
        // Only contours whose first and last points match produce AA lines or vectors; open
        // contours add nothing.
        _AAlines = new List<Vec2>();
        _AAvectors = new List<Vec2f>();
        for (int i = 0; i < _Points.Count; i++)
        {
            _AAvectors.Add(new Vec2f(0.0f, 0.0f));
        }
        for (int i = 0; i < _LineList.Count; i++) {
            List<Vec2> contour = _LineList[i];
            Vec2 cstart = _Points[contour[0].X];
            Vec2 cend = _Points[contour[contour.Count - 1].Y];
            if (cstart.Equals(cend)) {
                for (int j = 0; j < contour.Count; j++) {
                    Vec2 p0 = _Points[contour[j].X];
                    Vec2 p1 = _Points[contour[j].Y];
                    // The modulo wraps the last segment onto the first, so the corner where the
                    // ring closes gets a vector too; this relies on the contour being closed.
                    Vec2 p2 = _Points[contour[(j+1)%contour.Count].X];
                    Vec2 p3 = _Points[contour[(j+1)%contour.Count].Y];
                    Vec2f line0 = new Vec2f((float)p1.X - p0.X, (float)p1.Y - p0.Y);
                    Vec2f line1 = new Vec2f((float)p3.X - p2.X, (float)p3.Y - p2.Y);
                    line0.Normalise();
                    line1.Normalise();
                    Vec2f norm0 = new Vec2f(line0.Y, -line0.X);
                    Vec2f norm1 = new Vec2f(line1.Y, -line1.X);
                    Vec2f normSum = new Vec2f(norm0.X + norm1.X, norm0.Y + norm1.Y);
                    normSum.Normalise();
                    float cos_theta = normSum.Dot(norm0);
                    float dist = 1.0f;
                    if (cos_theta > 1.0f) {
                        cos_theta = 1.0f;
                    }
                    if (cos_theta > 0) {
                        dist = 1.0f / cos_theta;
                    }
                    // The vector is the corner bisector scaled by the miter length, capped at 4.
                    // For example, a right angle gives about 1.414, while a corner with cos_theta
                    // 0.1 would give 10 and is cut to 4.
                    float tempDist = dist;
                    float halfWidth = 4.0f;
                    if (tempDist > halfWidth) {
                        tempDist = halfWidth;
                    }
                    normSum.X *= tempDist;
                    normSum.Y *= tempDist;
                    // Both the end point of this segment and the start point of the next receive
                    // the vector, since they may be separate points with the same coordinates.
                    _AAvectors[contour[j].Y] = new Vec2f(normSum);
                    _AAvectors[contour[(j+1)%contour.Count].X] = new Vec2f(normSum);
                }
                for (int j = 0; j < contour.Count; j++) {
                    _AAlines.Add( new Vec2(contour[j]) );
                }
            }
        }
    }

    // Using points previously calculated for lines, generate vectors to produce
    // anti-aliasing fringe for them also
    public void GenerateAAinfo() {
        // Generate AA vectors for any line-filled closed shapes
        // (Line-Filled closed shapes already have overlapping/joining lines)
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                // Only closed subshapes with more than two points get fill AA data. The contour
                // split drops back-and-forth segments, as in GenerateLines, so hole bridges get no
                // fringe.
                if (subshape.Points.Count > 2 && subshape.IsClosed) {
                    List<List<Vec2>> contours = new List<List<Vec2>>();
                    List<Vec2> contour0 = new List<Vec2>();
                    for (int k = 1; k < subshape.Points.Count; k++) {
                        Vec2 p0 = subshape.Points[k - 1];
                        Vec2 p1 = subshape.Points[k];
                        bool isreversed = false;
                        for (int l = 1; l < subshape.Points.Count; l++) {
                            if (k == l) continue;
                            Vec2 p0b = subshape.Points[l - 1];
                            Vec2 p1b = subshape.Points[l];
                            if (p0.Equals(p1b) && p1.Equals(p0b)) {
                                isreversed = true;
                            }
                        }
                        if (!isreversed) {
                            contour0.Add(new Vec2((int)(k - 1), (int)k));
                        } else {
                            if (contour0.Count > 0) {
                                contours.Add(new List<Vec2>(contour0));
                                contour0 = new List<Vec2>();
                            }
                        }
                    }
                    if (contour0.Count > 0) {
                        contours.Add(new List<Vec2>(contour0));
                    }
                    List<Vec2> AAlines;
                    List<Vec2f> AAvectors;
                    // The results replace AAlines and AAvectors outright, with AAvectors indexed
                    // like the subshape's Points.
                    BuildAAInfoForLineList(contours, subshape.Points, out AAlines, out AAvectors);
                    subshape.AAlines = AAlines;
                    subshape.AAvectors = AAvectors;
                }
            }
        }
        // Merge overlapping verts in LinePoints before building AA vector
        // info for Line-Filled shapes
        WeldDuplicateLineVerts();
        // Generate AA vectors for line-filled parts
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                // Each stroke triangle is broken into its three directed edges. Edges shared by
                // two triangles are interior, so after the cull below only the outline edges of
                // the stroke mesh remain to carry a fringe.
                if (subshape.LinePoints.Count > 2) {
                    List<Vec2> tris = new List<Vec2>();
                    for (int k = 0; k < subshape.LineTriangles.Count; k+=3) {
                        int[] tri = new int[3];
                        tri[0] = subshape.LineTriangles[k + 0];
                        tri[1] = subshape.LineTriangles[k + 1];
                        tri[2] = subshape.LineTriangles[k + 2];
                        for (int l = 0; l < 3; l++) {
                            tris.Add(new Vec2(tri[l], tri[(l + 1) % 3]));                            
                        }
                    }
                    // Cull - not very nice, but nice enough
                    for (int k = 0; k < tris.Count;)
                    {
                        Vec2 lc = tris[k];
                        bool dupcull = false;
                        for (int l = k + 1; l < tris.Count;)
                        {
                            Vec2 lt = tris[l];
                            if ((lc.X == lt.X && lc.Y == lt.Y) ||
                                (lc.X == lt.Y && lc.Y == lt.X))
                            {
                                dupcull = true;
                                tris.RemoveAt(l);
                            }
                            else
                            {
                                l++;
                            }
                        }
                        if (dupcull) {
                            tris.RemoveAt(k);
                        } else {
                            k++;
                        }
                    }
                    // Each surviving edge starts as its own one-edge contour, and
                    // BuildAAInfoForLineList chains them end to start into outline loops before it
                    // computes vectors.
                    List<List<Vec2>> contours = new List<List<Vec2>>();
                    for (int k = 0; k < tris.Count; k++) {
                        List<Vec2> lt = new List<Vec2>();
                        lt.Add(new Vec2(tris[k]));
                        contours.Add(lt);
                    }
                    List<Vec2> AAlines;
                    List<Vec2f> AAvectors;
                    BuildAAInfoForLineList(contours, subshape.LinePoints, out AAlines, out AAvectors);
                    subshape.LineAAlines = AAlines;
                    subshape.LineAAvectors = AAvectors;
                }
            }
        }
    }

    // Check for any 'dual loop' polygons and split them into multiple ones
    public void SplitSelfIntersectingShapes()
    {
        // A closed subshape is scanned segment by segment against every earlier segment, and
        // zero-length segments are ignored. A repeated start vertex or a strict crossing cuts out
        // the loop between the two segments as a new closed subshape, inserted right after the
        // current one so the outer loop over j checks it later.
        for (int i = 0; i < m_StyleGroups.Count; i++)
        {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++)
            {
                SubShape subshape = aGroup.SubShapes[j];
                if (subshape.IsClosed)
                {
                    for (int k = 0; k < subshape.Points.Count - 1; k++)
                    {
                        Vec2 p0 = subshape.Points[k];
                        Vec2 p1 = subshape.Points[k + 1];
                        if (!p0.Equals(p1))
                        {
                            for (int l = 0; l < k; l++)
                            {
                                Vec2 l0 = subshape.Points[l];
                                Vec2 l1 = subshape.Points[l + 1];
                                if (!l0.Equals(l1))
                                {
                                    // For example, with points A,B,C,D,B,E,A, the segment B to E
                                    // (k=4) meets B to C (l=1). The loop B,C,D,B becomes a new
                                    // subshape, and the original keeps A,B,E,A; the shared vertex
                                    // stays once in each.
                                    if (p0.Equals(l0))
                                    {
                                        SubShape newshape = new SubShape();
                                        newshape.FillStyle0 = subshape.FillStyle0;
                                        newshape.FillStyle1 = subshape.FillStyle1;
                                        newshape.LineStyle = subshape.LineStyle;
                                        newshape.IsClosed = true;
                                        newshape.IsHole = false;
                                        for (int n = l; n <= k; n++)
                                        {
                                            newshape.Points.Add(new Vec2(subshape.Points[n]));
                                        }
                                        for (int n = 0; n < newshape.Points.Count - 1; n++)
                                        {
                                            newshape.Lines.Add(new Vec2(n, n + 1));
                                        }
                                        aGroup.SubShapes.Insert(j + 1, newshape);
                                        List<Vec2> newpoints = new List<Vec2>();
                                        List<Vec2> newlines = new List<Vec2>();
                                        for (int n = 0; n < l; n++)
                                        {
                                            newpoints.Add(new Vec2(subshape.Points[n]));
                                        }
                                        for (int n = k; n < subshape.Points.Count; n++)
                                        {
                                            newpoints.Add(new Vec2(subshape.Points[n]));
                                        }
                                        for (int n = 0; n < newpoints.Count - 1; n++)
                                        {
                                            newlines.Add(new Vec2(n, n + 1));
                                        }
                                        subshape.Points = newpoints;
                                        subshape.Lines = newlines;
                                        // Setting k to 0 makes the loop's increment resume at 1,
                                        // so the shortened outline is checked again from near the
                                        // start.
                                        k = 0;
                                    } else {
                                        Vec2 a = new Vec2(p0.X - l0.X, p0.Y - l0.Y);
                                        Vec2 b = new Vec2(l1.X - l0.X, l1.Y - l0.Y);
                                        long mcross = a.X * b.Y - a.Y * b.X;
                                        a = new Vec2(p1.X - l0.X, p1.Y - l0.Y);
                                        long p0cross = a.X * b.Y - a.Y * b.X;
                                        // The two segments must strictly straddle each other: p0
                                        // and p1 lie on opposite sides of the l segment, and l0
                                        // and l1 on opposite sides of the p segment. Touching or
                                        // collinear cases give a zero product and are not split.
                                        if (mcross * p0cross < 0)
                                        {
                                            a = new Vec2(l0.X - p0.X, l0.Y - p0.Y);
                                            b = new Vec2(p1.X - p0.X, p1.Y - p0.Y);
                                            long cross = a.X * b.Y - a.Y * b.X;
                                            a = new Vec2(l1.X - p0.X, l1.Y - p0.Y);
                                            long p1cross = a.X * b.Y - a.Y * b.X;
                                            if (cross * p1cross < 0)
                                            {
                                                // The distances of l0 and l1 from the p line,
                                                // measured along its normal, give ua, the fraction
                                                // along l0 to l1 where they cross. The straddle test
                                                // guarantees the two distances have opposite signs,
                                                // so the denominator is non-zero. For example, with
                                                // p from (0,0) to (10,0) and l from (5,-5) to (5,5),
                                                // the distances are 50 and -50, ua is 0.5 and ip is
                                                // (5,0).
                                                Vec2 up = new Vec2(p1.X - p0.X, p1.Y - p0.Y);
                                                Vec2 normal = new Vec2(up.Y, -up.X);
                                                Vec2 l0p0 = new Vec2(l0.X - p0.X, l0.Y - p0.Y);
                                                Vec2 l1p0 = new Vec2(l1.X - p0.X, l1.Y - p0.Y);
                                                long dotn0 = normal.X * l0p0.X + normal.Y * l0p0.Y;
                                                long dotn1 = normal.X * l1p0.X + normal.Y * l1p0.Y;
                                                float ua = (float)(-dotn0) / (float)(dotn1 - dotn0);
                                                Vec2 ip = new Vec2((int)((l1.X - l0.X) * ua) + l0.X, (int)((l1.Y - l0.Y) * ua) + l0.Y);
                                                SubShape newshape = new SubShape();
                                                newshape.FillStyle0 = subshape.FillStyle0;
                                                newshape.FillStyle1 = subshape.FillStyle1;
                                                newshape.LineStyle = subshape.LineStyle;
                                                newshape.IsClosed = true;
                                                newshape.IsHole = false;
                                                // The split-off loop runs from the crossing point
                                                // through points l+1 to k and back to the crossing
                                                // point, while the remainder runs 0 to l, the
                                                // crossing point, then k+1 onward. ip is truncated
                                                // to int, so it can sit slightly off both segments.
                                                newshape.Points.Add(new Vec2(ip));
                                                for (int n = l; n < k; n++)
                                                {
                                                    newshape.Points.Add(new Vec2(subshape.Points[n + 1]));
                                                }
                                                newshape.Points.Add(new Vec2(ip));
                                                for (int n = 0; n < newshape.Points.Count - 1; n++)
                                                {
                                                    newshape.Lines.Add(new Vec2(n, n + 1));
                                                }
                                                aGroup.SubShapes.Insert(j + 1, newshape);
                                                List<Vec2> newpoints = new List<Vec2>();
                                                List<Vec2> newlines = new List<Vec2>();
                                                for (int n = 0; n <= l; n++)
                                                {
                                                    newpoints.Add(new Vec2(subshape.Points[n]));
                                                }
                                                newpoints.Add(new Vec2(ip));
                                                for (int n = k + 1; n < subshape.Points.Count; n++)
                                                {
                                                    newpoints.Add(new Vec2(subshape.Points[n]));
                                                }
                                                for (int n = 0; n < newpoints.Count - 1; n++)
                                                {
                                                    newlines.Add(new Vec2(n, n + 1));
                                                }
                                                subshape.Points = newpoints;
                                                subshape.Lines = newlines;
                                                // Scanning resumes just after l, because the segment
                                                // before the crossing was shortened and the segments
                                                // after it now have new indices.
                                                k = l;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // Merge subshapes if they share the same style and will fit within
    // a single batch, thereby reducing the overall drawcall count
    public void MergeSimilarSubShapes() {
        // Per group, a later subshape is absorbed into an earlier one when both fill indices and
        // the line style match and the combined sizes stay within the limits: 16384 for triangle
        // indices and line triangle indices, 2730 for AA lines and line AA lines. Passes repeat
        // until nothing merges.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            bool complete = false;
            while (!complete) {
                complete = true;
                for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                    SubShape subshape = aGroup.SubShapes[j];
                    if (subshape.Points.Count >= 2) {
                        for (int k = j + 1; k < aGroup.SubShapes.Count; k++) {
                            SubShape endSubShape = aGroup.SubShapes[k];
                            if (endSubShape.Points.Count >= 2) {
                                // The inner scan stops at the first later subshape with a
                                // different line style, so only runs of adjacent subshapes merge.
                                // A stroked subshape may absorb only its immediate neighbour per
                                // step, because stepping past k = j+1 breaks out.
                                if (subshape.LineStyle != -1 && k > j + 1) break;
                                if (endSubShape.LineStyle != subshape.LineStyle) break;
                                if (endSubShape.FillStyle1 == subshape.FillStyle1 && endSubShape.FillStyle0 == subshape.FillStyle0 && subshape.Triangles.Count + endSubShape.Triangles.Count <= 16384 && subshape.LineTriangles.Count + endSubShape.LineTriangles.Count <= 16384 && subshape.AAlines.Count + endSubShape.AAlines.Count <= 2730 && subshape.LineAAlines.Count + endSubShape.LineAAlines.Count <= 2730) {
                                    // All points are appended without dropping any, so every index
                                    // list from the absorbed subshape shifts by the old point
                                    // count. Stroke data shifts by the old LinePoints count, and
                                    // the AA vectors stay aligned by simple appending.
                                    int insertindex = subshape.Points.Count;
                                    int lineinsertindex = subshape.LinePoints.Count;
                                    for (int l = 0; l < endSubShape.Points.Count; l++) {
                                        subshape.Points.Add(new Vec2(endSubShape.Points[l]));
                                    }
                                    for (int l = 0; l < endSubShape.Lines.Count; l++) {
                                        subshape.Lines.Add(new Vec2(endSubShape.Lines[l].X + insertindex,endSubShape.Lines[l].Y + insertindex));
                                    }
                                    for (int l = 0; l < endSubShape.Triangles.Count; l++) {
                                        subshape.Triangles.Add(endSubShape.Triangles[l] + insertindex);
                                    }
                                    for (int l = 0; l < endSubShape.LinePoints.Count; l++) {
                                        subshape.LinePoints.Add(new Vec2(endSubShape.LinePoints[l]));
                                    }
                                    for (int l = 0; l < endSubShape.LineTriangles.Count; l++) {
                                        subshape.LineTriangles.Add(endSubShape.LineTriangles[l] + lineinsertindex);
                                    }
                                    for (int l = 0; l < endSubShape.AAlines.Count; l++) {
                                        subshape.AAlines.Add(new Vec2(endSubShape.AAlines[l].X + insertindex,endSubShape.AAlines[l].Y + insertindex));
                                    }
                                    for (int l = 0; l < endSubShape.AAvectors.Count; l++) {
                                        subshape.AAvectors.Add(new Vec2f(endSubShape.AAvectors[l].X,endSubShape.AAvectors[l].Y));
                                    }
                                    for (int l = 0; l < endSubShape.LineAAlines.Count; l++) {
                                        subshape.LineAAlines.Add(new Vec2(endSubShape.LineAAlines[l].X + lineinsertindex,endSubShape.LineAAlines[l].Y + lineinsertindex));
                                    }
                                    for (int l = 0; l < endSubShape.LineAAvectors.Count; l++) {
                                        subshape.LineAAvectors.Add(new Vec2f(endSubShape.LineAAvectors[l].X,endSubShape.LineAAvectors[l].Y));
                                    }
                                    for (int l = 0; l < endSubShape.DebugSnapshots.Count; l++) {
                                        TriangulatorSnapshot snapshot = endSubShape.DebugSnapshots[l];
                                        TriangulatorSnapshot newsnapshot = new TriangulatorSnapshot();
                                        for (int o = 0; o < snapshot.contourpoints.Count; o++) {
                                            newsnapshot.contourpoints.Add(snapshot.contourpoints[o] + insertindex);
                                        }
                                        newsnapshot.Triangles[0] = snapshot.Triangles[0] + insertindex;
                                        newsnapshot.Triangles[1] = snapshot.Triangles[1] + insertindex;
                                        newsnapshot.Triangles[2] = snapshot.Triangles[2] + insertindex;
                                        subshape.DebugSnapshots.Add(newsnapshot);
                                    }
                                    // After removal k is stepped back, so the subshape that moved
                                    // into this slot is examined next.
                                    aGroup.SubShapes.RemoveAt(k);
                                    k--;
                                    complete = false;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // Collapse duplicated points
    public void CollapseDuplicatedPoints() {
        // Per subshape, exact duplicate points are merged. Each merged point's AA vector becomes
        // the average of the vectors merged into it, and every index list (Lines, Triangles,
        // AAlines and the debug snapshots) is rewritten through vertmap. The same steps then run
        // on LinePoints with LineAAvectors, LineTriangles and LineAAlines.
        for (int k = 0; k < m_StyleGroups.Count; k++) {
            StyleGroup aGroup = m_StyleGroups[k];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape subshape = aGroup.SubShapes[j];
                List<Vec2> newPoints = new List<Vec2>();
                List<Vec2f> newAAVectors = new List<Vec2f>();
                List<int> counts = new List<int>();
                List<int> vertmap = new List<int>();
                for (int i = 0; i < subshape.Points.Count; i++) {
                    Vec2 pt = subshape.Points[i];
                    bool found = false;
                    int j2 = 0;
                    for (j2 = 0; j2 < newPoints.Count; j2++)
                    {
                        if (newPoints[j2].Equals(pt))
                        {
                            found = true;
                            break;
                        }
                    }
                    // A vector is added to the sum and counted only when AAvectors has an entry at
                    // this index, so points beyond the end of AAvectors change neither sum nor
                    // count. For example, point A with (1,0) and a later A with (0,-1) end up with
                    // (0.5,-0.5).
                    if (found) {
                        if (subshape.AAvectors.Count > i) {
                            newAAVectors[j2].X += subshape.AAvectors[i].X;
                            newAAVectors[j2].Y += subshape.AAvectors[i].Y;
                            counts[j2]++;
                        }
                        found = true;
                    }
                    if (!found) {
                        newPoints.Add(new Vec2(pt));
                        if (subshape.AAvectors.Count > i) {
                            newAAVectors.Add(new Vec2f(subshape.AAvectors[i]));
                            counts.Add(1);
                        }
                    }
                    // As in WeldDuplicateLineVerts, j2 ends up either at the matching point or at
                    // the index just given to the new point, so vertmap always holds the surviving
                    // index.
                    vertmap.Add(j2);
                }
                subshape.Points = newPoints;
                for (int i = 0; i < newAAVectors.Count; i++) {
                    newAAVectors[i].X /= (float)counts[i];
                    newAAVectors[i].Y /= (float)counts[i];
                }
                subshape.AAvectors = newAAVectors;
                List<Vec2> newLines = new List<Vec2>();
                for (int i = 0; i < subshape.Lines.Count; i++) {
                    newLines.Add(new Vec2(vertmap[subshape.Lines[i].X], vertmap[subshape.Lines[i].Y]));
                }
                subshape.Lines = newLines;
                List<int> newTris = new List<int>();
                for (int i = 0; i < subshape.Triangles.Count; i++) {
                    newTris.Add(vertmap[subshape.Triangles[i]]);
                }
                subshape.Triangles = newTris;
                List<Vec2> newAAlines = new List<Vec2>();
                for (int i = 0; i < subshape.AAlines.Count; i++) {
                    newAAlines.Add(new Vec2(vertmap[subshape.AAlines[i].X], vertmap[subshape.AAlines[i].Y]));
                }
                subshape.AAlines = newAAlines;
                List<TriangulatorSnapshot> newsnapshots = new List<TriangulatorSnapshot>();
                for (int i = 0; i < subshape.DebugSnapshots.Count; i++) {
                    TriangulatorSnapshot snapshot = subshape.DebugSnapshots[i];
                    TriangulatorSnapshot newsnapshot = new TriangulatorSnapshot();
                    for (int l = 0; l < snapshot.contourpoints.Count; l++) {
                        newsnapshot.contourpoints.Add(vertmap[snapshot.contourpoints[l]]);
                    }
                    newsnapshot.Triangles[0] = vertmap[snapshot.Triangles[0]];
                    newsnapshot.Triangles[1] = vertmap[snapshot.Triangles[1]];
                    newsnapshot.Triangles[2] = vertmap[snapshot.Triangles[2]];
                    newsnapshots.Add(newsnapshot);
                }
                subshape.DebugSnapshots = newsnapshots;

                List<Vec2> newLinePoints = new List<Vec2>();
                List<Vec2f> newLineAAVectors = new List<Vec2f>();
                List<int> linecounts = new List<int>();
                // vertmap is rebuilt because the line points form their own index space, separate
                // from Points.
                vertmap = new List<int>();
                for (int i = 0; i < subshape.LinePoints.Count; i++) {
                    Vec2 pt = subshape.LinePoints[i];
                    bool found = false;
                    int j2 = 0;
                    for (j2 = 0; j2 < newLinePoints.Count; j2++)
                    {
                        if (newLinePoints[j2].Equals(pt))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found) {
                        if (subshape.LineAAvectors.Count > i) {
                            newLineAAVectors[j2].X += subshape.LineAAvectors[i].X;
                            newLineAAVectors[j2].Y += subshape.LineAAvectors[i].Y;
                            linecounts[j2]++;
                        }
                        found = true;
                    }
                    if (!found) {
                        newLinePoints.Add(new Vec2(pt));
                        if (subshape.LineAAvectors.Count > i) {
                            newLineAAVectors.Add(new Vec2f(subshape.LineAAvectors[i]));
                            linecounts.Add(1);
                        }
                    }
                    vertmap.Add(j2);
                }
                subshape.LinePoints = newLinePoints;
                for (int i = 0; i < newLineAAVectors.Count; i++) {
                    newLineAAVectors[i].X /= (float)linecounts[i];
                    newLineAAVectors[i].Y /= (float)linecounts[i];
                }
                subshape.LineAAvectors = newLineAAVectors;
                List<int> newLineTris = new List<int>();
                for (int i = 0; i < subshape.LineTriangles.Count; i++) {
                    newLineTris.Add(vertmap[subshape.LineTriangles[i]]);
                }
                subshape.LineTriangles = newLineTris;
                List<Vec2> newLineAAlines = new List<Vec2>();
                for (int i = 0; i < subshape.LineAAlines.Count; i++) {
                    newLineAAlines.Add(new Vec2(vertmap[subshape.LineAAlines[i].X], vertmap[subshape.LineAAlines[i].Y]));
                }
                subshape.LineAAlines = newLineAAlines;
            }
        }
    }

    // Calculate triangulation then finalise points to cater for pixel-level anti-aliasing & edge slivers
    public bool FinaliseShape(int _flipVerts, int _postScale, bool _fudgeTriangulation)
    {
        // Remove dummy subshapes that are completely empty and any empty groups
        RemoveDummySubShapes();
        // Standardise fillstyles so that fillstyle0 of an edgepath becomes fillstyle1
        // of a new subshape to create a hole
        StandardiseFillStyles();
        // Attempt to merge any subshapes (belonging to the same group and that share the same style)
        // that are edge paths instead of closed shapes. If the resulting subshape becomes an edge-path
        // instead of a closed shape, we can invert everything to create a filled path.
        MergeSubShapes();
        // Remove any edges with length of 0
        RemoveDegenerateEdges();
        // In certain circumstances we should flip the whole shape to ensure it's wound correctly
        if (_flipVerts > 0) {
            // Winding is checked only after fill sides are standardised, open paths merged and
            // degenerate edges removed, because its tests use IsClosed and AreaX2 on the final
            // outlines; when _flipVerts is 0 or less the pass is skipped entirely.
            FlipVerts(_flipVerts);
        }

        // Split self-intersecting shapes into multiple ones
        SplitSelfIntersectingShapes();
        // Remove any edges with almost zero length
        RemoveDegenerateEdges();
        // Deal with any holes
        HandleHoles();
        // Remove any edges with almost zero length
        RemoveDegenerateEdges();
        // Clean up SubShapes so that empty SubShapes and empty StyleGroups are removed
        CleanupSubShapes();
        // Perform triangulation for any didn't get done after handling holes
        bool success = true;
        // Only closed subshapes with a fill on side 1 and no triangles yet are triangulated, on
        // the still upscaled integer points. A failure only clears success; the remaining
        // subshapes are still processed and the shape is finished anyway.
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                if (aGroup.SubShapes[j].Triangles.Count == 0 && aGroup.SubShapes[j].IsClosed && aGroup.SubShapes[j].FillStyle1 != -1) {
                    if (!m_Triangulator.Process(aGroup.SubShapes[j].Points, aGroup.SubShapes[j].Triangles, aGroup.SubShapes[j].DebugSnapshots, _fudgeTriangulation)) {
                        success = false;
                    }
                }
            }
        }
        // Clean up SubShapes so that empty SubShapes and empty Groups are removed
        CleanupSubShapes();
        // Post-scale any points we've upscaled
        for (int i = 0; i < m_StyleGroups.Count; i++) {
            // Coordinates are divided with integer division, which truncates toward zero. For
            // example, with _postScale 20, 105 becomes 5 and -105 becomes -5. Points that collapse
            // onto each other here are merged later by CollapseDuplicatedPoints. _postScale must
            // not be zero.
            StyleGroup aGroup = m_StyleGroups[i];
            for (int j = 0; j < aGroup.SubShapes.Count; j++) {
                SubShape aSubShape = aGroup.SubShapes[j];
                for (int k = 0; k < aSubShape.Points.Count; k++) {
                    aSubShape.Points[k].X /= _postScale;
                    aSubShape.Points[k].Y /= _postScale;
                }
            }
        }
        // Dividing the bounds the same way keeps them in step with the scaled points before
        // GenerateLines widens them with stroke points.
        MinX /= _postScale;
        MaxX /= _postScale;
        MinY /= _postScale;
        MaxY /= _postScale;
        // The order matters. Strokes are built after scaling, so widths apply at output scale. AA
        // data needs LinePoints and LineTriangles from GenerateLines. Merging checks the AA counts
        // against its limits, and duplicate collapsing comes last so it can remap every index list
        // the earlier steps produced.
        GenerateLines();
        GenerateAAinfo();
        MergeSimilarSubShapes();
        CollapseDuplicatedPoints();

        // The result reports only whether every triangulation succeeded; every other pass runs
        // regardless.
        return success;
    }

    public void Triangulate() {}
}

}
