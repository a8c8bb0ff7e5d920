using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using FNA3D;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// Layout of one vertex: the attributes in the order they were added (each written by
    /// PrimitiveBuilder in that order), its size in bytes, the shader it draws with, and the FNA3D
    /// binding that describes it to the renderer once End has been called.
    /// </summary>
    public class VertexFormat
    {
        public static VertexFormat Standard2D;
        public static VertexFormat Standard2D_NoTexture;
        public static VertexFormat Standard2D_2Texture;

        public Shader Shader { get; set; }

        /// <summary>Bytes per vertex.</summary>
        public int Size { get; private set; }

        internal FNA3D.FNA3D.FNA3D_VertexBufferBinding[] bindings;

        private readonly List<FNA3D_VertexElement> m_elements = new List<FNA3D_VertexElement>();
        private int m_texCoords;
        private IntPtr m_elementMemory;

        private void Add(VertexElementFormat _format, VertexElementUsage _usage, int _usageIndex, int _size)
        {
            m_elements.Add(new FNA3D_VertexElement { offset = Size, vertexElementFormat = _format, vertexElementUsage = _usage, usageIndex = _usageIndex });
            Size += _size;
        }

        /// <summary>x, y as two floats.</summary>
        public void Add_Position() { Add(VertexElementFormat.Vector2, VertexElementUsage.Position, 0, 8); }

        /// <summary>One 32-bit colour.</summary>
        public void Add_Colour() { Add(VertexElementFormat.Color, VertexElementUsage.Color, 0, 4); }

        /// <summary>u, v as two floats; each further one takes the next usage index.</summary>
        public void Add_Texture_Coordinate() { Add(VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, m_texCoords++, 8); }

        /// <summary>Builds the renderer binding. The element array stays in unmanaged memory for the format's life.</summary>
        public void End()
        {
            int elementSize = Marshal.SizeOf<FNA3D_VertexElement>();
            m_elementMemory = Marshal.AllocHGlobal(elementSize * m_elements.Count);
            for (int i = 0; i < m_elements.Count; i++)
                Marshal.StructureToPtr(m_elements[i], m_elementMemory + i * elementSize, false);

            bindings = new FNA3D.FNA3D.FNA3D_VertexBufferBinding[1];
            bindings[0].vertexDeclaration.vertexStride = Size;
            bindings[0].vertexDeclaration.elementCount = m_elements.Count;
            bindings[0].vertexDeclaration.elements = m_elementMemory;
        }
    }
}
