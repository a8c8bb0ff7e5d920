/*
 * Holds one triangulated piece of a vector shape: vertex positions and colours, index lists for
 * lines and triangles, anti-aliasing data, and fill and line style numbers. It supports deep
 * copying and versioned serialisation. Once points and tris are set, CalculateBounds fills the
 * bounding-box fields, and ConstructQuadTree uses them to build a loose quadtree. The tree stores
 * each triangle's vertex coordinates at the deepest node that fits it. GetTriPointsInRect walks
 * that tree to gather candidate triangles for a region, TranslateQuadTree shifts the tree in
 * place, and the static methods add or remove the fields each serialisation version introduced.
 */
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace SolbeTec.Resources
{
	[DataContract]

	public class GMSubShape : ResourceBase
	{
		/// <summary>
		/// Current serialisation version. It equals the highest target of the upgrade methods at
		/// the end of the class (v1_to_v2).
		/// </summary>
		public const int GMSCVersion = 2;

	/// <summary>
	/// Vertex positions. tris, and ConstructQuadTree after it, index into this list.
	/// </summary>
	[DataMember] public List<Point> points
		{
			get { return GetValue(mPoints, "points"); }
			set { SetValueAndThrowChange(value, ref mPoints, "points"); }
		}

	[DataMember] public List<uint> pointColours
		{
			get { return GetValue(mPointColours, "pointColours"); }
			set { SetValueAndThrowChange(value, ref mPointColours, "pointColours"); }
		}

	[DataMember] public List<int> lines
		{
			get { return GetValue(mLines, "lines"); }
			set { SetValueAndThrowChange(value, ref mLines, "lines"); }
		}

	/// <summary>
	/// Flat index list with three entries per triangle, each an index into points.
	/// ConstructQuadTree throws if the count is not a multiple of three or an index is out of
	/// range.
	/// </summary>
	[DataMember] public List<int> tris
		{
			get { return GetValue(mTris, "tris"); }
			set {
				SetValueAndThrowChange(value, ref mTris, "tris");
			}
		}

	[DataMember] public List<int> lineTris
		{
			get { return GetValue(mLineTris, "lineTris"); }
			set { SetValueAndThrowChange(value, ref mLineTris, "lineTris"); }
		}

	[DataMember] public List<Point> linePoints
		{
			get { return GetValue(mLinePoints, "linePoints"); }
			set { SetValueAndThrowChange(value, ref mLinePoints, "linePoints"); }
		}

	[DataMember] public List<int> AALines
		{
			get { return GetValue(mAALines, "AALines"); }
			set { SetValueAndThrowChange(value, ref mAALines, "AALines"); }
		}

	[DataMember] public List<Point> AAVectors
		{
			get { return GetValue(mAAVectors, "AAVectors"); }
			set { SetValueAndThrowChange(value, ref mAAVectors, "AAVectors"); }
		}

	[DataMember] public bool closed
		{
			get { return GetValue(mClosed, "closed"); }
			set { SetValueAndThrowChange(value, ref mClosed, "closed"); }
		}

	[DataMember] public int fillStyle0
		{
			get { return GetValue(mFillStyle0, "fillStyle0"); }
			set { SetValueAndThrowChange(value, ref mFillStyle0, "fillStyle0"); }
		}

	[DataMember] public int fillStyle1
		{
			get { return GetValue(mFillStyle1, "fillStyle1"); }
			set { SetValueAndThrowChange(value, ref mFillStyle1, "fillStyle1"); }
		}

	[DataMember] public int lineStyle
		{
			get { return GetValue(mLineStyle, "lineStyle"); }
			set { SetValueAndThrowChange(value, ref mLineStyle, "lineStyle"); }
		}

	/// <summary>
	/// Unlike the members above, it has no DataMember attribute. Its backing field starts as null,
	/// and the copy constructor allows for that.
	/// </summary>
	public List<float> fillMatrix
		{
			get { return GetValue(mFillMatrix, "fillMatrix"); }
			set { SetValueAndThrowChange(value, ref mFillMatrix, "fillMatrix"); }
		}

	public List<Point> holepointpairs = new List<Point>();

	public bool preTriangulated;

	public QuadNode quadTree;

	/// <summary>
	/// Bounding box of points, filled by CalculateBounds. The starting values are inverted so the
	/// first point replaces them. They stay inverted when points is empty.
	/// </summary>
	public float minX = Single.MaxValue;
	public float minY = Single.MaxValue;
	public float maxX = Single.MinValue;
	public float maxY = Single.MinValue;

	public GMSubShape()
		{
		}

	/// <summary>
	/// Makes a deep copy. Every list and the quadtree are rebuilt, and each Point is recreated, so
	/// changing the copy leaves the source alone. Every list in the source except fillMatrix must
	/// be non-null.
	/// </summary>
	public GMSubShape(GMSubShape _other)
		{
			points = new List<Point>(_other.points.Count);
			pointColours = new List<uint>(_other.pointColours.Count);
			lines = new List<int>(_other.lines.Count);
			tris = new List<int>(_other.tris.Count);
			lineTris = new List<int>(_other.lineTris.Count);
			linePoints = new List<Point>(_other.linePoints.Count);
			AALines = new List<int>(_other.AALines.Count);
			AAVectors = new List<Point>(_other.AAVectors.Count);
			closed = _other.closed;
			fillStyle0 = _other.fillStyle0;
			fillStyle1 = _other.fillStyle1;
			lineStyle = _other.lineStyle;
			// fillMatrix stays null in the copy when the source has none.
			if (_other.fillMatrix != null)
			{
				fillMatrix = new List<float>(_other.fillMatrix.Count);
			}
			holepointpairs = new List<Point>(_other.holepointpairs.Count);
			preTriangulated = _other.preTriangulated;
			minX = _other.minX;
			minY = _other.minY;
			maxX = _other.maxX;
			maxY = _other.maxY;
			if (_other.quadTree != null)
			{
				quadTree = new QuadNode(_other.quadTree);
			}

			foreach (Point point in _other.points)
			{
				points.Add(new Point(point.x, point.y));
			}
			foreach (uint colour in _other.pointColours)
			{
				pointColours.Add(colour);
			}
			foreach (int line in _other.lines)
			{
				lines.Add(line);
			}
			foreach (int tri in _other.tris)
			{
				tris.Add(tri);
			}
			foreach (int lineTri in _other.lineTris)
			{
				lineTris.Add(lineTri);
			}
			foreach (Point linePoint in _other.linePoints)
			{
				linePoints.Add(new Point(linePoint.x, linePoint.y));
			}
			foreach (int aaLine in _other.AALines)
			{
				AALines.Add(aaLine);
			}
			foreach (Point aaVector in _other.AAVectors)
			{
				AAVectors.Add(new Point(aaVector.x, aaVector.y));
			}
			if (_other.fillMatrix != null)
			{
				foreach (float value in _other.fillMatrix)
				{
					fillMatrix.Add(value);
				}
			}
			foreach (Point holePoint in _other.holepointpairs)
			{
				holepointpairs.Add(new Point(holePoint.x, holePoint.y));
			}
		}

	/// <summary>
	/// One node of a loose quadtree. The assignment_ rectangle is the region whose triangle centres
	/// are routed to this node. min/max is the looser box that queries test. triPoints holds the
	/// triangles stored at this node, six floats each: x and y of three vertices.
	/// </summary>
	public class QuadNode
        {
            public float width;
            public float height;
            public float minX;
            public float minY;
            public float maxX;
            public float maxY;
            public float assignment_minX;
            public float assignment_minY;
            public float assignment_maxX;
            public float assignment_maxY;
            public List<float> triPoints;
            public QuadNode[] children;

            public QuadNode()
            {
                width = 0;
                height = 0;
                minX = Single.MaxValue;
                minY = Single.MaxValue;
                maxX = Single.MinValue;
                maxY = Single.MinValue;
                assignment_minX = Single.MaxValue;
                assignment_minY = Single.MaxValue;
                assignment_maxX = Single.MinValue;
                assignment_maxY = Single.MinValue;
                triPoints = new List<float>();
                children = null;
            }

            /// <summary>
            /// Copies the node and all its children recursively, and keeps null child slots as
            /// null. A null triPoints in the source becomes an empty list.
            /// </summary>
            public QuadNode(QuadNode _other)
            {
                width = _other.width;
                height = _other.height;
                minX = _other.minX;
                minY = _other.minY;
                maxX = _other.maxX;
                maxY = _other.maxY;
                assignment_minX = _other.assignment_minX;
                assignment_minY = _other.assignment_minY;
                assignment_maxX = _other.assignment_maxX;
                assignment_maxY = _other.assignment_maxY;

                triPoints = new List<float>();
                if (_other.triPoints != null)
                {
                    for (int i = 0; i < _other.triPoints.Count; i++)
                    {
                        triPoints.Add(_other.triPoints[i]);
                    }
                }
                if (_other.children != null)
                {
                    children = new QuadNode[_other.children.Length];
                    for (int i = 0; i < _other.children.Length; i++)
                    {
                        QuadNode node = null;
                        if (_other.children[i] != null)
                        {
                            node = new QuadNode(_other.children[i]);
                        }
                        children[i] = node;
                    }
                }
                else
                {
                    children = null;
                }
            }

            /// <summary>
            /// Splits into four children, each half as wide and high. Bit 0 of the index picks the
            /// half with larger x, and indices 2 and 3 take the half with larger y. Example: a
            /// parent with assignment 0..100 on both axes and width 200 gives children of width
            /// 100. Child 3 gets assignment 50..100 and loose bounds 0..150. Child 0 gets
            /// assignment 0..50 and loose bounds -50..100.
            /// </summary>
            public void CreateChildNodes()
            {
                children = new QuadNode[4];
                for (int i = 0; i < 4; i++)
                {
                    children[i] = new QuadNode();
                    children[i].width = width * 0.5f;
                    children[i].height = height * 0.5f;
                    if ((i & 0x1) == 1)
                    {
                        // If this is one of the rightmost quad nodes
                        children[i].assignment_minX = (assignment_minX + assignment_maxX) * 0.5f;
                        children[i].assignment_maxX = assignment_maxX;
                    }
                    else
                    {
                        children[i].assignment_minX = assignment_minX;
                        children[i].assignment_maxX = (assignment_minX + assignment_maxX) * 0.5f;
                    }
                    // If this is one of the lower child nodes
                    if (i / 2 == 1)
                    {
                        children[i].assignment_minY = (assignment_minY + assignment_maxY) * 0.5f;
                        children[i].assignment_maxY = assignment_maxY;
                    }
                    else
                    {
                        children[i].assignment_minY = assignment_minY;
                        children[i].assignment_maxY = (assignment_minY + assignment_maxY) * 0.5f;
                    }
                    // Widening by half the child's width means a triangle that is no wider than
                    // the child and is routed here by its centre lies inside min/max. It also
                    // keeps each child's loose box inside its parent's.
                    children[i].minX = children[i].assignment_minX - children[i].width * 0.5f;
                    children[i].minY = children[i].assignment_minY - children[i].height * 0.5f;
                    children[i].maxX = children[i].assignment_maxX + children[i].width * 0.5f;
                    children[i].maxY = children[i].assignment_maxY + children[i].height * 0.5f;
                }
            }
        }

        /// <summary>
        /// Resets to the sentinels first, so old bounds never survive. This must run before
        /// ConstructQuadTree, which reads these fields.
        /// </summary>
        public void CalculateBounds()
        {
            minX = Single.MaxValue;
            minY = Single.MaxValue;
            maxX = Single.MinValue;
            maxY = Single.MinValue;
            for (int i = 0; i < mPoints.Count; i++)
            {
                if (mPoints[i].x < minX)
                {
                    minX = mPoints[i].x;
                }
                if (mPoints[i].y < minY)
                {
                    minY = mPoints[i].y;
                }
                if (mPoints[i].x > maxX)
                {
                    maxX = mPoints[i].x;
                }
                if (mPoints[i].y > maxY)
                {
                    maxY = mPoints[i].y;
                }
            }
        }
        public void ConstructQuadTree()
        {
            // With no triangle list it returns without building, and any existing quadTree stays
            // as it is.
            if (mTris==null)
            {
                return;
            }
            // Calculate Bounds
            float triMinX;
            float triMinY;
            float triMaxX;
            float triMaxY;
            // These two locals hold the shape's extent in x and y. The root's width and height are
            // twice the extent, and its loose bounds reach half the extent past the shape on each
            // side. Example: points spanning 0..100 give width 200, loose bounds -50..150 and
            // assignment 0..100.
            float assignment_minX = maxX - minX;
            float assignment_minY = maxY - minY;
            quadTree = new QuadNode();
            quadTree.width = assignment_minX * 2.0f;
            quadTree.height = assignment_minY * 2.0f;
            quadTree.minX = minX - assignment_minX * 0.5f;
            quadTree.minY = minY - assignment_minY * 0.5f;
            quadTree.maxX = maxX + assignment_minX * 0.5f;
            quadTree.maxY = maxY + assignment_minY * 0.5f;
            quadTree.assignment_minX = minX;
            quadTree.assignment_minY = minY;
            quadTree.assignment_maxX = maxX;
            quadTree.assignment_maxY = maxY;
            Point[] triPoints = new Point[3];
            for (int i = 0; i < mTris.Count; i += 3)
            {
                
                // Copies the vertex coordinates out of points, so the tree keeps positions rather
                // than indices. Later changes to points do not show in the tree until it is
                // rebuilt.
                triPoints[0] = mPoints[mTris[i]];
                triPoints[1] = mPoints[mTris[i + 1]];
                triPoints[2] = mPoints[mTris[i + 2]];

                // Calculate tri extents
                triMinX = triMaxX = triPoints[0].x;
                triMinY = triMaxY = triPoints[0].y;

                for (int j = 1; j < 3; j++)
                {
                    if (triMinX > triPoints[j].x)
                    {
                        triMinX = triPoints[j].x;
                    }
                    if (triMinY > triPoints[j].y)
                    {
                        triMinY = triPoints[j].y;
                    }
                    if (triMaxX < triPoints[j].x)
                    {
                        triMaxX = triPoints[j].x;
                    }
                    if (triMaxY < triPoints[j].y)
                    {
                        triMaxY = triPoints[j].y;
                    }
                }

                float triWidth = triMaxX - triMinX;
                float triHeight = triMaxY - triMinY;
                float triCenterX = (triMinX + triMaxX) * 0.5f;
                float triCenterY = (triMinY + triMaxY) * 0.5f;

                // Traverse the tree until we find a quad node that contains the tri
                int depth = 0;
                QuadNode quadNode = quadTree;
                bool triUnassigned = false;
                // The loop ends once the triangle is stored. Each pass descends one level, so a
                // triangle is stored at depth 8 at the deepest.
                while (!triUnassigned)
                {
                    float halfQuadWidth = quadNode.width * 0.5f;
                    float halfQuadHeight = quadNode.height * 0.5f;
                    float quadCenterX = (quadNode.assignment_minX + quadNode.assignment_maxX) * 0.5f;
                    float quadCenterY = (quadNode.assignment_minY + quadNode.assignment_maxY) * 0.5f;

                    // A triangle descends only while its box fits in half the node's width and
                    // height, which is the child's size. Example: with root width 200, a triangle
                    // 30 wide passes half widths 100 and 50 at depths 0 and 1. At depth 2 the half
                    // width is 25, so the triangle is stored there.
                    if (depth >= 8 ||
                        triWidth > halfQuadWidth ||
                        triHeight > halfQuadHeight)
                    {
                        // The tri does not fit, assign it here
                        quadNode.triPoints.Add(triPoints[0].x);
                        quadNode.triPoints.Add(triPoints[0].y);
                        quadNode.triPoints.Add(triPoints[1].x);
                        quadNode.triPoints.Add(triPoints[1].y);
                        quadNode.triPoints.Add(triPoints[2].x);
                        quadNode.triPoints.Add(triPoints[2].y);
                        triUnassigned = true;
                    }
                    else
                    {
                        // Children are created only when a triangle first descends past this node.
                        if (quadNode.children==null)
                        {
                            quadNode.CreateChildNodes();
                        }

                        // Determine which child node to use for traversal
                        int xAddress = (triCenterX < quadCenterX) ? 0 : 1;
                        int yAddress = (triCenterY < quadCenterY) ? 0 : 1;

                        quadNode = quadNode.children[(yAddress * 2) + xAddress];

                        depth++;
                    }
                }

            }
        }

        /// <summary>
        /// Shifts every node's bounds and stored triangle coordinates by the offset, using an
        /// explicit stack. points and the shape's min/max fields are left as they are.
        /// </summary>
        public void TranslateQuadTree(float _offsetX,float _offsetY)
        {
            Stack<QuadNode> nodeStack = new Stack<QuadNode>();
            if (quadTree!=null)
            {
                nodeStack.Push(quadTree);
                while(nodeStack.Count>0)
                {
                    QuadNode node = nodeStack.Pop();
                    node.minX += _offsetX;
                    node.minY += _offsetY;
                    node.maxX += _offsetX;
                    node.maxY += _offsetY;
                    node.assignment_minX += _offsetX;
                    node.assignment_minY += _offsetY;
                    node.assignment_maxX += _offsetX;
                    node.assignment_maxY += _offsetY;
                    for (int i = 0; i < node.triPoints.Count; i += 2)
                    {
                        node.triPoints[i] += _offsetX;
                        node.triPoints[i + 1] += _offsetY;
                    }

                    if (node.children!=null)
                    {
                        for (int i = 0; i < node.children.Length; i++)
                        {
                            if (node.children[i]!=null)
                            {
                                nodeStack.Push(node.children[i]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects candidate triangles as a flat list, six floats per triangle, from each node
        /// whose loose bounds overlap the rectangle. Skipping a non-overlapping node's subtree is
        /// sound because each child's loose box lies inside its parent's. Results can include
        /// triangles outside the rectangle, and boxes that only touch an edge are skipped by the
        /// strict comparisons. With no tree the list is empty.
        /// </summary>
        public List<float> GetTriPointsInRect(float _minX,float _minY,float _maxX,float _maxY)
        {
            List<float> points = new List<float>();
            Stack<QuadNode> nodeStack = new Stack<QuadNode>();
            if (quadTree!=null)
            {
                nodeStack.Push(quadTree);
                while (nodeStack.Count > 0)
                {
                    QuadNode node = nodeStack.Pop();

                    if (node.minX < _maxX &&
                        node.minY < _maxY &&
                        node.maxX > _minX &&
                        node.maxY > _minY)
                    {

                        for (int i = 0; i < node.triPoints.Count; i++)
                        {
                            points.Add(node.triPoints[i]);
                        }

                        if (node.children != null)
                        {
                            for (int i = 0; i < node.children.Length; i++)
                            {
                                if (node.children[i] != null)
                                {
                                    nodeStack.Push(node.children[i]);
                                }
                            }
                        }
                    }
                }
            }
            return points;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            
        }

        protected override void SetIChangeableOwners()
        {
            
        }

        public override string GetPath(string _name = null)
        {
            return string.Empty;
        }

        private List<Point> mPoints = new List<Point>();
        private List<uint> mPointColours = new List<uint>();
        private List<int> mLines = new List<int>();
        private List<int> mTris = new List<int>();
        private List<int> mLineTris = new List<int>();
        private List<Point> mLinePoints = new List<Point>();
        private List<int> mAALines = new List<int>();
        private List<Point> mAAVectors = new List<Point>();

        private bool mClosed;

        /// <summary>
        /// Fill and line styles start at -1 until set.
        /// </summary>
        private int mFillStyle0 = -1;
        private int mFillStyle1 = -1;
        private int mLineStyle = -1;

        private List<float> mFillMatrix;

        #region Versioning

        #region GMSxx

        /// <summary>
        /// A record saved at version 0 gains empty AALines and AAVectors arrays, so it reads like
        /// version 1 data. The matching downgrade removes them again.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            rootRecord.Add("AALines", new GMArray());
            rootRecord.Add("AAVectors", new GMArray());
            return rootRecord;
        }

        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            rootRecord.Remove("AALines");
            rootRecord.Remove("AAVectors");
            return rootRecord;
        }

        /// <summary>
        /// Upgraded records get an empty pointColours array, so they carry no per-point colours.
        /// The downgrade below drops the array and any colours in it.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
        {
            rootRecord.Add("pointColours", new GMArray());
            return rootRecord;
        }

        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
        {
            rootRecord.Remove("pointColours");
            return rootRecord;
        }

        #endregion

        #endregion
    }

}
