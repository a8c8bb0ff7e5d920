/*
 * Gathers fixed-layout records made only of uint words and a list of uint bit constants, with no
 * methods that use them. DeviceCaps embeds SurfaceDesc and SurfaceRect by value, so all three are
 * flat runs of 32-bit fields in declaration order.
 */
namespace App.CopyGroups
{
	internal sealed class NativeFlags
	{
		public struct SurfaceDesc
		{
			public uint Word0;

			public uint Word1;

			public uint Word2;

			public uint Word3;

			public uint Word4;

			public uint Word5;

			public uint Word6;

			public uint Word7;
		}

		public struct SurfaceRect
		{
			public uint Left;

			public uint Top;

			public uint Right;

			public uint Bottom;
		}

		public struct DeviceCaps
		{
			public uint Value0;

			public uint Value1;

			public uint Value2;

			public uint Value3;

			public uint Value4;

			public uint Value5;

			public uint Value6;

			public uint Value7;

			public uint Value8;

			public uint Value9;

			public uint Value10;

			public uint Value11;

			public uint Value12;

			public uint Value13;

			public uint Value14;

			public uint Value15;

			public uint Value16;

			public uint Value17;

			public uint Value18;

			/// <summary>
			/// Desc and Rect sit inline between Value18 and Value19, so DeviceCaps is 19 + 8 + 4 +
			/// 1 = 32 words (128 bytes), and reordering fields shifts every later word.
			/// </summary>
			public NativeFlags.SurfaceDesc Desc;

			public NativeFlags.SurfaceRect Rect;

			public uint Value19;
		}

		/// <summary>
		/// Each constant is a single power of two, so they combine with | and are tested with
		/// &amp;. Values repeat across the list: 4096 is FlagValue4, FlagValue12 and FlagValue17.
		/// </summary>
		public const uint FlagValue0 = 1u;

		public const uint FlagValue1 = 2u;

		public const uint FlagValue2 = 4u;

		public const uint FlagValue3 = 8u;

		public const uint FlagValue4 = 4096u;

		public const uint FlagValue5 = 131072u;

		public const uint FlagValue6 = 524288u;

		public const uint FlagValue7 = 8388608u;

		public const uint FlagValue8 = 1u;

		public const uint FlagValue9 = 4u;

		public const uint FlagValue10 = 64u;

		public const uint FlagValue11 = 8u;

		public const uint FlagValue12 = 4096u;

		public const uint FlagValue13 = 4194304u;

		public const uint FlagValue14 = 512u;

		public const uint FlagValue15 = 1024u;

		public const uint FlagValue16 = 2048u;

		public const uint FlagValue17 = 4096u;

		public const uint FlagValue18 = 8192u;

		public const uint FlagValue19 = 16384u;

		public const uint FlagValue20 = 32768u;

		public const uint FlagValue21 = 2097152u;
	}
}
