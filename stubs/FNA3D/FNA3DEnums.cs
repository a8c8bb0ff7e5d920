// Stand-in for the native FNA3D renderer: the enums of its API that 010's FNA3DNative.cs does not
// hold. Values follow FNA3D's own order.
using System;

namespace FNA3D
{
	public enum Blend
	{
		One,
		Zero,
		SourceColor,
		InverseSourceColor,
		SourceAlpha,
		InverseSourceAlpha,
		DestinationColor,
		InverseDestinationColor,
		DestinationAlpha,
		InverseDestinationAlpha,
		BlendFactor,
		InverseBlendFactor,
		SourceAlphaSaturation
	}

	public enum CompareFunction
	{
		Always,
		Never,
		Less,
		LessEqual,
		Equal,
		GreaterEqual,
		Greater,
		NotEqual
	}

	public enum StencilOperation
	{
		Keep,
		Zero,
		Replace,
		Increment,
		Decrement,
		IncrementSaturation,
		DecrementSaturation,
		Invert
	}

	public enum FillMode
	{
		Solid,
		WireFrame
	}

	public enum PrimitiveType
	{
		TriangleList,
		TriangleStrip,
		LineList,
		LineStrip,
		PointListEXT
	}

	/// <summary>
	/// Only Color (32-bit RGBA) is used; the stand-in stores every texture as 4 bytes a pixel.
	/// </summary>
	public enum SurfaceFormat
	{
		Color
	}

	public enum SetDataOptions
	{
		None,
		Discard,
		NoOverwrite
	}

	public enum TextureFilter
	{
		Linear,
		Point,
		Anisotropic
	}

	public enum TextureAddressMode
	{
		Wrap,
		Clamp,
		Mirror
	}

	public enum PresentInterval
	{
		Default,
		One,
		Two,
		Immediate
	}

	public enum RenderTargetUsage
	{
		DiscardContents,
		PreserveContents,
		PlatformContents
	}
}
