// Stand-in for the native FNA3D renderer: the vertex element description (FNA3D_VertexElement and
// its enums, as in FNA3D's API) that 008_SolbeTecGraphics's vertex formats point
// FNA3D_VertexDeclaration.elements at. The stand-in keeps the bindings and does not read them.
namespace FNA3D
{
	public enum VertexElementFormat
	{
		Single,
		Vector2,
		Vector3,
		Vector4,
		Color,
		Byte4,
		Short2,
		Short4,
		NormalizedShort2,
		NormalizedShort4,
		HalfVector2,
		HalfVector4
	}

	public enum VertexElementUsage
	{
		Position,
		Color,
		TextureCoordinate,
		Normal,
		Binormal,
		Tangent,
		BlendIndices,
		BlendWeight,
		Depth,
		Fog,
		PointSize,
		Sample,
		TessellateFactor
	}

	public struct FNA3D_VertexElement
	{
		public int offset;
		public VertexElementFormat vertexElementFormat;
		public VertexElementUsage vertexElementUsage;
		public int usageIndex;
	}
}
