/*
 * Stages the vertices for one draw in an unmanaged buffer and then copies them into space obtained
 * from VertexManager. Callers write each vertex field by field with Position, Colour and
 * TextureCoordinate, in the byte order the VertexFormat lays out. Every write advances a pointer,
 * and CheckNextVertex counts a vertex each time a full vertex size has been written, doubling the
 * buffer when it fills. End requests space for the completed vertices with the builder's textures,
 * format and primitive type, copies them in and by default frees the buffer; the finaliser logs if
 * End was never called.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{

    public class PrimitiveBuilderException : Exception
    {
        public PrimitiveBuilderException(string _text) : base(string.Format("Error: {0}", _text)) {}
    }

    // this is a helper to make filling buffer spaces easier
    // it will automatically recognise end of each vertex out only user needs to do is call the apropriate method to push data into the vertex
    // vertex position, vertex colour .... etc
    // at the end of the vertex the pointer will automatically progress to the next vertex and skip any buffer period in eg texture or vertex
    public class PrimitiveBuilder
    {
        /// <summary>
        /// Base of the unmanaged staging buffer; CheckNextVertex may move it with Realloc, so no
        /// pointer into it stays valid across a write call.
        /// </summary>
        public IntPtr m_Space;

        private ePrimType m_prim;

        /// <summary>
        /// m_pAddress is the next byte to write; m_pLastVertex marks where the vertex being filled
        /// began.
        /// </summary>
        unsafe private byte* m_pAddress;
        unsafe private byte* m_pLastVertex;

        /// <summary>
        /// m_VertexTotal is the capacity in vertices, m_CurrentVertexCount the number of completed
        /// vertices.
        /// </summary>
        private int m_VertexTotal;
        private int m_CurrentVertexCount;
        private int m_VertexSize;

        private string m_Description;

        private bool m_Began;

        private TextureRef m_Texture1;
        private TextureRef m_Texture2;
        private VertexFormat m_Format;

        /// <summary>
        /// Rewinds to the start of the buffer and reopens the builder, discarding any written
        /// vertices but keeping the buffer and textures.
        /// </summary>
        unsafe public void Reset()
        {
            m_Began = true;
            m_pAddress = (byte*)m_Space;
            m_pLastVertex = m_pAddress;
            m_CurrentVertexCount = 0;
        }

        /// <summary>
        /// A null first texture becomes TextureManager.Flat; the second may stay null.
        /// </summary>
        public void Reset(TextureRef _pTexture1, TextureRef _pTexture2 = null)
        {
            m_Texture1 = _pTexture1;
            m_Texture2 = _pTexture2;
            if (_pTexture1 == null)
            {
                m_Texture1 = TextureManager.Flat;
            }
            Reset();
        }

        public PrimitiveBuilder(ePrimType _prim, TextureRef _pTexture, VertexFormat _Format, int _NumVerts, string _description)
        {
            m_Format = _Format;
            m_VertexSize = _Format.Size;
            m_Description = _description;
            // Reserves three vertices beyond the request: with _NumVerts 6 and a 20-byte format, 9
            // × 20 = 180 bytes are allocated.
            m_VertexTotal = _NumVerts + 3;
            m_Space = Memory.Alloc(m_VertexSize * m_VertexTotal, _description);
            m_prim = _prim;
            Reset(_pTexture);
        }

        public PrimitiveBuilder(ePrimType _prim, TextureRef _pTexture1, TextureRef _pTexture2, VertexFormat _Format, int _NumVerts, string _description)
        {
            m_Format = _Format;
            m_VertexSize = _Format.Size;
            m_Description = _description;
            m_VertexTotal = _NumVerts + 3;
            m_Space = Memory.Alloc(m_VertexSize * m_VertexTotal, _description);
            m_prim = _prim;
            Reset(_pTexture1, _pTexture2);
        }

        /// <summary>
        /// A second call frees nothing more, since m_Space is zeroed; clearing m_Began stops the
        /// finaliser from logging.
        /// </summary>
        unsafe public void Free()
        {
            m_Began = false;

            if (m_Space != IntPtr.Zero)
            {
                Memory.Free(m_Space);
                m_Space = IntPtr.Zero;
            }

            m_pAddress = null;
            m_pLastVertex = null;
            m_Texture1 = null;
            m_Texture2 = null;

        }

        /// <summary>
        /// Logs when End was never called, and frees the buffer if Free has not already done so.
        /// </summary>
        ~PrimitiveBuilder()
        {
            if (m_Began)
            {
                Log.WriteLine(eLog.ERROR, "PrimitiveBuilder was not called finished correctly, you MUST call End() src: " + m_Description);
            }
            if (m_Space != IntPtr.Zero)
            {
                Memory.Free(m_Space);
                m_Space = IntPtr.Zero;
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void End(bool _FreeBuffer = true)
        {
            m_Began = false;

            // Only completed vertices are copied; a partly written vertex is dropped, and with
            // none nothing is requested from VertexManager.
            if (m_CurrentVertexCount != 0)
            {
                BufferSpace buffer_space = VertexManager.AllocVerts(m_Texture1, m_Texture2, m_Format, m_prim, m_CurrentVertexCount);
                IntPtr pdest = buffer_space.Address;

                if (m_CurrentVertexCount != buffer_space.m_NumVerts)
                {
                    throw new PrimitiveBuilderException(string.Format("PrimitiveBuilder '{0}' trying to write wrong amount to BufferSpace", m_Description));
                }

                Memory.memcpy(pdest, m_Space, m_CurrentVertexCount * m_VertexSize);
                buffer_space.End(0);
            }

            // Passing false keeps the buffer so Reset can start another batch without allocating
            // again.
            if (_FreeBuffer)
            {
                Free();
            }
        }

        /// <summary>
        /// Advances the write pointer by the field just written and counts a vertex once a full
        /// vertex size has been written since m_pLastVertex. Example with a 20-byte vertex:
        /// Position (8), Colour (12), TextureCoordinate (20) completes one vertex. When the count
        /// reaches capacity, capacity doubles (4 to 8 when 1 vertex was requested), the buffer is
        /// reallocated and the write pointer is rebuilt from the new base.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe public void CheckNextVertex(int _SizeInBytes)
        {
            m_pAddress += _SizeInBytes;

            if ((m_pAddress - m_pLastVertex) >= m_VertexSize)
            {

                m_CurrentVertexCount++;
                if (m_CurrentVertexCount >= m_VertexTotal)
                {
                    m_VertexTotal *= 2;
                    m_Space = Memory.Realloc(m_Space, m_VertexSize * m_VertexTotal, m_Description);
                    m_pAddress = (byte*)m_Space + (m_CurrentVertexCount * m_VertexSize);
                }
                m_pLastVertex = m_pAddress;
            }
        }

        private void ThrowException()
        {
            throw new PrimitiveBuilderException(string.Format("PrimitiveBuilder out of vertex space in {0}", m_Description));
        }

        [Conditional("DEBUG")]
        private void DebugCheck()
        {
            if (!m_Began)
            {
                throw new PrimitiveBuilderException(string.Format("Can not add more vertices to finished PrimitiveBuilder '{0}'", m_Description));
            }

            if (m_CurrentVertexCount >= m_VertexTotal)
            {
                ThrowException();
            }
        }

        /// <summary>
        /// Writes x and y as two floats, 8 bytes, at the current position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe public void Position(float _x, float _y)
        {
            *((float*)m_pAddress) = _x;
            *((float*)m_pAddress + 1) = _y;

            CheckNextVertex(8);
        }

        /// <summary>
        /// Writes the colour's Value as one 32-bit int, 4 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe public void Colour(Colour _colour)
        {
            *((int*)m_pAddress) = (int)_colour.Value;

            CheckNextVertex(4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe public void TextureCoordinate(float _u, float _v)
        {
            *((float*)m_pAddress) = _u;
            *((float*)m_pAddress + 1) = _v;

            CheckNextVertex(8);
        }
    }
}
