/*
 * Fixed limits and step tables for sequence timing: length caps, key length and snapping bounds,
 * default track height, and candidate timeline increments.
 */
namespace SolbeTec.Resources
{
	public static class SequenceConsts
	{
		//Sequence
		public const float SEQUENCE_LENGTH_MAX = 5400;

		//Key
		public const float KEY_MIN_LENGTH = 1;
		public const float KEY_LENGTH_EPSILON = -0.0001f;
		public const float KEY_LENGTH_MIN_DRAG = 0.1f;

		/// <summary>
		/// Default threshold for SequenceUtils.SnapToKey: 2.3 snaps to 2, 2.7 snaps to 3, and 2.5
		/// stays unchanged.
		/// </summary>
		public const float KEY_SNAP_THRESHOLD = 0.5f;

		public const float TRACK_OFFSET_IN_KEYS = 1;

		public const float TRACK_HEIGHT_DEFAULT = 21;

		public static readonly float[] TIMELINE_INCREMENTS_FRAMES = { 1, 2.5f, 5 };
		public static readonly float[] TIMELINE_INCREMENTS_TIME = { 1, 2, 5, 15, 30 };
		public static readonly float[] TIMELINE_INCREMENTS_SUBDIVS = { 2, 3, 4, 5, 6 };
	}
}
