/*
 * Plain enumerations for blend operations, buffer usage, clear targets, colour write masks, cube
 * faces, culling, depth formats and display orientation. The [Flags] enums give each member its
 * own bit, so their values can be OR-ed together.
 */
using System;

namespace FNA3D
{
	public enum BlendFunction
	{
		Add,
		Subtract,
		ReverseSubtract,
		Max,
		Min
	}

	public enum BufferUsage
	{
		None,
		WriteOnly
	}

	[Flags]
	public enum ClearOptions
	{
		Target = 1,
		DepthBuffer = 2,
		Stencil = 4
	}

	[Flags]
	public enum ColorWriteChannels
	{
		None = 0,
		Red = 1,
		Green = 2,
		Blue = 4,
		Alpha = 8,
		/// <summary>
		/// All is 15, the OR of Red, Green, Blue and Alpha (1 | 2 | 4 | 8).
		/// </summary>
		All = 15
	}

	public enum CubeMapFace
	{
		PositiveX = 0,
		NegativeX = 1,
		PositiveY = 2,
		NegativeY = 3,
		PositiveZ = 4,
		NegativeZ = 5
	}

	public enum CullMode
	{
		None,
		CullClockwiseFace,
		CullCounterClockwiseFace
	}

	public enum DepthFormat
	{
		None,
		Depth16,
		Depth24,
		Depth24Stencil8
	}

	[Flags]
	public enum DisplayOrientation
	{
		Default = 0,
		LandscapeLeft = 1,
		LandscapeRight = 2,
		Portrait = 4
	}
}
