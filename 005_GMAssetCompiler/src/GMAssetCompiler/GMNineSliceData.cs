/*
 * Holds nine-slice border sizes, an enabled flag and five tile modes, all copied from a
 * SolbeTec.Resources.GMNineSliceData. A lookup maps a part enum to its edge value.
 */
using System;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
	public sealed class GMNineSliceData
	{
		public enum NineSliceTileMode
		{
			Option0 = 0,
			Option1 = 1,
			Option2 = 2,
			Option3 = 3,
			Option4 = 4
		}

		public enum NineSlicePart
		{
			Invalid = -1,
			Left,
			Top,
			Right,
			Bottom,
			Extra4,
			Extra5
		}

		public Int32 left { get; set; }
		public Int32 top { get; set; }
		public Int32 right { get; set; }
		public Int32 bottom { get; set; }
		public bool enabled { get; set; }
		public NineSliceTileMode[] tileMode { get; set; }

		/// <summary>
		/// Only Left, Top, Right and Bottom map to a stored edge. Invalid, Extra4 and Extra5 fall
		/// through and return 0.
		/// </summary>
		public int GetEdge(NineSlicePart mode)
		{
			switch (mode)
			{
				case NineSlicePart.Left:
				{
					return left;
				}
				case NineSlicePart.Top:
				{
					return top;
				}
				case NineSlicePart.Right:
				{
					return right;
				}
				case NineSlicePart.Bottom:
				{
					return bottom;
				}
			}
			return 0;
		}

		public GMNineSliceData()
		{
			// Five slots match the loop in SetFromResource, which writes indices 0 to 4.
			tileMode = new NineSliceTileMode[5];
		}

		public void SetFromResource(GMAssets _a, SolbeTec.Resources.GMNineSliceData _ns)
		{
			left = _ns.left;
			top = _ns.top;
			right = _ns.right;
			bottom = _ns.bottom;
			enabled = _ns.enabled;
			// The source tileMode must hold at least five entries. Each one is cast to
			// NineSliceTileMode, so its integer value carries over unchanged.
			for (Int32 i = 0; i < 5; ++i)
			{
				tileMode[i] = (NineSliceTileMode) _ns.tileMode[i];
			}
		}
	}
}
