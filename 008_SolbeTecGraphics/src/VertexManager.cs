using System;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// Batches vertices written by PrimitiveBuilders into the shared vertex data while they share
    /// format, primitive type and textures, and draws the batch through one renderer vertex buffer
    /// on Flush. Batches are written one after another into the buffer; when it is full, writing
    /// starts again at its beginning (a new buffer frame).
    /// </summary>
    public static class VertexManager
    {
        private const int INITIAL_VERTS = 16384;
        private const int BUFFER_BYTES = 4 * 1024 * 1024;

        private static VertexData ms_Data;
        private static VertexBuffer ms_Buffer;
        private static int ms_Frame;

        private static VertexFormat ms_Format;
        private static ePrimType ms_Prim;
        private static Texture ms_Texture1;
        private static Texture ms_Texture2;

        internal static void Initialise()
        {
            ms_Data = new VertexData(INITIAL_VERTS);
            ms_Format = null;
            ms_Frame = 0;
        }

        public static VertexData GetVertexData()
        {
            return ms_Data;
        }

        public static int GetCurrentFrame()
        {
            return ms_Frame;
        }

        /// <summary>
        /// Room for _numVerts vertices in the batch. A different format, primitive type or texture
        /// draws the pending batch first; strips and fans never join a pending batch.
        /// </summary>
        public static BufferSpace AllocVerts(TextureRef _texture1, TextureRef _texture2, VertexFormat _format, ePrimType _prim, int _numVerts)
        {
            Texture tex1 = _texture1?.ActualTexture;
            Texture tex2 = _texture2?.ActualTexture;
            if (ms_Data.m_NumVerts > 0)
            {
                bool isList = _prim == ePrimType.TriList || _prim == ePrimType.LineList || _prim == ePrimType.PointList;
                if (!isList || _format != ms_Format || _prim != ms_Prim || tex1 != ms_Texture1 || tex2 != ms_Texture2)
                    Flush();
            }
            if (ms_Data.m_NumVerts == 0)
            {
                ms_Data.Reset(_format.Size);
                ms_Format = _format;
                ms_Prim = _prim;
                ms_Texture1 = tex1;
                ms_Texture2 = tex2;
            }
            return new BufferSpace(_numVerts);
        }

        /// <summary>
        /// Draws the pending batch with the current render states and the format's shader. Without
        /// a desktop to draw on, the batch is dropped.
        /// </summary>
        public static void Flush()
        {
            if (ms_Data == null || ms_Data.m_NumVerts == 0)
                return;

            if (DesktopManager.Current == null || DesktopManager.Current.WindowDetails == null)
            {
                ms_Data.Reset(ms_Data.m_VertexSize);
                return;
            }

            int size = ms_Data.m_VertexSize;
            int bytes = ms_Data.m_NumVerts * size;
            if (ms_Buffer == null || ms_Buffer.VBO == IntPtr.Zero || ms_Buffer.Total < bytes)
            {
                if (ms_Buffer != null)
                    ms_Buffer.Destroy();
                ms_Buffer = new VertexBuffer();
                ms_Buffer.Create(Math.Max(BUFFER_BYTES, bytes));
            }

            // The draw starts at Current / size, so Current is moved up to a whole vertex of this format.
            ms_Buffer.Current = (ms_Buffer.Current + size - 1) / size * size;
            if (ms_Buffer.Current + bytes > ms_Buffer.Total)
            {
                ms_Buffer.Current = 0;
                ms_Frame++;
            }

            States.Flush();
            ShaderManager.ActualSetCurrentShader(ms_Format.Shader);
            ms_Buffer.Update(ms_Data);
            ms_Buffer.Draw(ms_Format, ms_Data.m_NumVerts, ms_Prim, ms_Texture1, ms_Texture2);
            ms_Buffer.Current += bytes;

            ms_Data.Reset(size);
        }
    }
}
