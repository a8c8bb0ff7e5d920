/*
 * Stores a triangle's three point indices and a copy of the first numpoints contour indices. The
 * copy constructor duplicates both into new storage.
 */
using System.Collections.Generic;

namespace SWFReader
{
	public class TriangulatorSnapshot
	{
		public int[] tri { get; set; }
		public List<int> contourpoints { get; set; }

		public TriangulatorSnapshot()
		{
			tri = new int[3];
			contourpoints = new List<int>();
		}

		public TriangulatorSnapshot(int[] _points, int _numpoints, int[] _tri)
		{
			tri = new int[3];
			tri[0] = _tri[0];
			tri[1] = _tri[1];
			tri[2] = _tri[2];
			contourpoints = new List<int>();
			// Only the first _numpoints entries are copied, so _points may be longer than the
			// contour.
			for (int i = 0; i < _numpoints; i++)
			{
				contourpoints.Add(_points[i]);
			}
		}

		public TriangulatorSnapshot(TriangulatorSnapshot _snap)
		{
			tri = new int[3];
			tri[0] = _snap.tri[0];
			tri[1] = _snap.tri[1];
			tri[2] = _snap.tri[2];
			contourpoints = new List<int>(_snap.contourpoints);
		}
	}
}
