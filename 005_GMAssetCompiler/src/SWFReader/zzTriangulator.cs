using System;
using System.Collections.Generic;

namespace SWFReader
{
#if !SWFREADER_OWN_TRIANGULATOR // 014_SWFReader builds its own (fuller) TriangulatorSnapshot and Triangulator, and only Vec2 from here
	/// <summary>
	/// Records one emitted triangle together with the contour indices that remained at that moment.
	/// </summary>
	public sealed class TriangulatorSnapshot
	{
		private int[] triangles;
		private List<int> contourPoints;
		public int[] Triangles
		{
			get
			{
				return this.triangles;
			}
			set
			{
				this.triangles = value;
			}
		}
		public List<int> contourpoints
		{
			get
			{
				return this.contourPoints;
			}
			set
			{
				this.contourPoints = value;
			}
		}
		public TriangulatorSnapshot()
		{
			this.Triangles = new int[3];
			this.contourpoints = new List<int>();
		}
		public TriangulatorSnapshot(int[] _points, int _numpoints, int[] _tri)
		{
			this.Triangles = new int[3];
			this.Triangles[0] = _tri[0];
			this.Triangles[1] = _tri[1];
			this.Triangles[2] = _tri[2];
			this.contourpoints = new List<int>();
			for (int i = 0; i < _numpoints; i++)
			{
				this.contourpoints.Add(_points[i]);
			}
		}
		public TriangulatorSnapshot(TriangulatorSnapshot _snap)
		{
			this.Triangles = new int[3];
			this.Triangles[0] = _snap.Triangles[0];
			this.Triangles[1] = _snap.Triangles[1];
			this.Triangles[2] = _snap.Triangles[2];
			this.contourpoints = new List<int>(_snap.contourpoints);
		}
	}
	/// <summary>
	/// Ear-clipping triangulation of a single closed contour given in integer coordinates.
	/// </summary>
	public sealed class Triangulator
	{
		public const float EPSILON = 1E-10f;
		public Triangulator()
		{
		}
		public float Area(List<Vec2> contour)
		{
			return (float)this.AreaX2(contour) * 0.5f;
		}
		/// <summary>
		/// Returns twice the signed area using the shoelace sum. For the square (0,0), (2,0),
		/// (2,2), (0,2) it returns 8. The sign gives the winding.
		/// </summary>
		public long AreaX2(List<Vec2> contour)
		{
			int count = contour.Count;
			long area = 0L;
			int i = count - 1;
			int j = 0;
			while (j < count)
			{
				area += (long)contour[i].X * contour[j].Y - (long)contour[j].X * contour[i].Y;
				i = j++;
			}
			return area;
		}
		/// <summary>
		/// Returns true when P is inside or on the edge of triangle ABC, assuming ABC is
		/// counter-clockwise. Each edge cross product must be non-negative.
		/// </summary>
		public bool InsideTriangle(float Ax, float Ay, float Bx, float By, float Cx, float Cy, float Px, float Py)
		{
			float ax = Cx - Bx;
			float ay = Cy - By;
			float bx = Ax - Cx;
			float by = Ay - Cy;
			float cx = Bx - Ax;
			float cy = By - Ay;
			float apx = Px - Ax;
			float apy = Py - Ay;
			float bpx = Px - Bx;
			float bpy = Py - By;
			float cpx = Px - Cx;
			float cpy = Py - Cy;
			float aCrossBp = ax * bpy - ay * bpx;
			float cCrossAp = cx * apy - cy * apx;
			float bCrossCp = bx * cpy - by * cpx;
			return aCrossBp >= 0f && bCrossCp >= 0f && cCrossAp >= 0f;
		}
		/// <summary>
		/// Returns true only for a proper crossing, where each segment strictly separates the
		/// other's endpoints. Segments that touch or are collinear do not count.
		/// </summary>
		private bool LinesIntersect(Vec2 _start1, Vec2 _end1, Vec2 _start2, Vec2 _end2)
		{
			Vec2 start = _start1;
			Vec2 end = _end1;
			long dx = _start2.X - start.X;
			long dy = _start2.Y - start.Y;
			long ex = end.X - start.X;
			long ey = end.Y - start.Y;
			long side1 = (long)(dx * ey - dy * ex);
			dx = _end2.X - start.X;
			dy = _end2.Y - start.Y;
			long side2 = (long)(dx * ey - dy * ex);
			if (Math.Sign(side1) * Math.Sign(side2) >= 0)
			{
				return false;
			}
			dx = start.X - _start2.X;
			dy = start.Y - _start2.Y;
			ex = _end2.X - _start2.X;
			ey = _end2.Y - _start2.Y;
			long side3 = (long)(dx * ey - dy * ex);
			dx = end.X - _start2.X;
			dy = end.Y - _start2.Y;
			side2 = (long)(dx * ey - dy * ex);
			return Math.Sign(side3) * Math.Sign(side2) < 0;
		}
		/// <summary>
		/// Tests whether the corner u, v, w is a clippable ear. It fails if the corner is reflex or
		/// degenerate, if another vertex lies inside it (vertices equal to a corner are ignored),
		/// or if any contour edge properly crosses one of its sides.
		/// </summary>
		private bool Snip(List<Vec2> contour, int u, int v, int w, int n, int[] V)
		{
			float x = contour[V[u]].X;
			float y = contour[V[u]].Y;
			float x2 = contour[V[v]].X;
			float y2 = contour[V[v]].Y;
			float x3 = contour[V[w]].X;
			float y3 = contour[V[w]].Y;
			if (1E-10f > (x2 - x) * (y3 - y) - (y2 - y) * (x3 - x))
			{
				return false;
			}
			for (int p = 0; p < n; p++)
			{
				if (p != u && p != v && p != w)
				{
					float x4 = contour[V[p]].X;
					float y4 = contour[V[p]].Y;
					if ((x4 != x || y4 != y) && (x4 != x2 || y4 != y2) && (x4 != x3 || y4 != y3) && this.InsideTriangle(x, y, x2, y2, x3, y3, x4, y4))
					{
						return false;
					}
				}
			}
			int prev = n - 1;
			int cur = 0;
			for (int p = 0; p < n; p++)
			{
				if (this.LinesIntersect(contour[V[prev]], contour[V[cur]], contour[V[u]], contour[V[v]]))
				{
					return false;
				}
				if (this.LinesIntersect(contour[V[prev]], contour[V[cur]], contour[V[v]], contour[V[w]]))
				{
					return false;
				}
				if (this.LinesIntersect(contour[V[prev]], contour[V[cur]], contour[V[w]], contour[V[u]]))
				{
					return false;
				}
				prev = cur;
				cur++;
			}
			return true;
		}
		/// <summary>
		/// Repeatedly removes spikes: when vertex j equals vertex j+2, the pair j and j+1 is
		/// dropped. For the points A, B, A, C, the spike A, B is removed and A, C remains.
		/// </summary>
		public int[] PruneZeroAreaSegments(List<Vec2> contour, int[] V, int nv)
		{
			bool done = false;
			int[] indices = new int[nv];
			for (int i = 0; i < nv; i++)
			{
				indices[i] = V[i];
			}
			while (!done)
			{
				done = true;
				if (nv > 2)
				{
					for (int j = 0; j < nv; j++)
					{
						if (nv <= 2)
						{
							continue;
						}
						int opposite = (j + 2) % nv;
						if (contour[indices[j]].X == contour[indices[opposite]].X && contour[indices[j]].Y == contour[indices[opposite]].Y)
						{
							int[] pruned = new int[nv - 2];
							int dest = 0;
							int src = opposite;
							for (int k = 0; k < nv - 2; k++)
							{
								pruned[dest] = indices[src];
								if (dest > 0 && pruned[dest] == pruned[dest - 1])
								{
									Console.WriteLine("hello");
								}
								dest++;
								src = (src + 1) % nv;
							}
							indices = pruned;
							nv -= 2;
							done = false;
							break;
						}
					}
				}
			}
			return indices;
		}
		/// <summary>
		/// The contour's last point is expected to repeat its first, so it is left out of the
		/// count. Indices are listed counter-clockwise. If a pass of clipping stalls, the method
		/// gives up and reports success only when exactly one triangle remains.
		/// </summary>
		public bool Process(List<Vec2> contour, List<int> result, List<TriangulatorSnapshot> snaps, bool _fudgeTriangulation)
		{
			int count = contour.Count - 1;
			if (count < 3)
			{
				return false;
			}
			int[] indices = new int[count];
			if (0f < this.Area(contour))
			{
				for (int i = 0; i < count; i++)
				{
					indices[i] = i;
				}
			}
			else
			{
				for (int i = 0; i < count; i++)
				{
					indices[i] = count - 1 - i;
				}
			}
			int remaining = count;
			// This guard stops the loop once twice the remaining vertex count has been tried
			// without finding an ear. It is reset after every successful clip.
			int guard = 2 * remaining;
			int mid = remaining - 1;
			while (remaining > 2)
			{
				if (0 >= guard--)
				{
					return remaining == 3;
				}
				int prev = mid;
				if (remaining <= prev)
				{
					prev = 0;
				}
				mid = prev + 1;
				if (remaining <= mid)
				{
					mid = 0;
				}
				int next = mid + 1;
				if (remaining <= next)
				{
					next = 0;
				}
				if (this.Snip(contour, prev, mid, next, remaining, indices))
				{
					int idxA = indices[prev];
					int idxB = indices[mid];
					int idxC = indices[next];
					result.Add(idxA);
					result.Add(idxB);
					result.Add(idxC);
					int dst = mid;
					int src = mid + 1;
					while (src < remaining)
					{
						indices[dst] = indices[src];
						dst++;
						src++;
					}
					remaining--;
					if (remaining > 1)
					{
						// After removing an ear tip, the cursor steps back so the next search
						// starts at the ear's neighbours.
						mid = (mid + (remaining - 2)) % remaining;
					}
					int[] pruned = this.PruneZeroAreaSegments(contour, indices, remaining);
					if (pruned.Length != remaining)
					{
						remaining = pruned.Length;
						indices = pruned;
						mid = 0;
					}
					guard = 2 * remaining;
				}
			}
			return true;
		}
	}
#endif
	public sealed class Vec2
	{
		private int x;
		private int y;
		public int X
		{
			get
			{
				return this.x;
			}
			set
			{
				this.x = value;
			}
		}
		public int Y
		{
			get
			{
				return this.y;
			}
			set
			{
				this.y = value;
			}
		}
		public Vec2(int _x, int _y)
		{
			this.X = _x;
			this.Y = _y;
		}
		/// <summary>
		/// The fractions are truncated toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
		/// </summary>
		public Vec2(float _x, float _y)
		{
			this.X = (int)_x;
			this.Y = (int)_y;
		}
		public Vec2(Vec2 _src)
		{
			this.X = _src.X;
			this.Y = _src.Y;
		}
		public bool Equals(Vec2 _othervec)
		{
			return this.X == _othervec.X && this.Y == _othervec.Y;
		}
		public long SqDist(Vec2 _othervec)
		{
			long dx = (long)(_othervec.X - this.X);
			long dy = (long)(_othervec.Y - this.Y);
			return dx * dx + dy * dy;
		}
	}
}
