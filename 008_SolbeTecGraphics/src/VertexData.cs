/*
 * Owns a growable native block of fixed-size vertices, 20 bytes each unless Reset changes the
 * size. Alloc hands out a pointer to the next free vertices, while Free and Reset move the count
 * back.
 */
using System;

using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics {

    // default vertex format for now
    public sealed class VertexData : IDisposable {

        public IntPtr m_pBuffer { get; private set; }
        public int m_TotalSize { get; private set; }

        public int m_MaxVerts { get; private set; }
        public int m_NumVerts { get; private set; }
        public int m_VertexSize { get; private set; }

        public VertexData(int _maxverts) {
            m_MaxVerts = _maxverts;
            m_NumVerts = 0;
            m_VertexSize = 20;
            m_TotalSize = m_MaxVerts * m_VertexSize;
            m_pBuffer = Memory.Alloc(m_TotalSize, 128, "VertexData");
        }

        public IntPtr Alloc(int _numverts) {
            // Check for a realloc
            if (m_MaxVerts < m_NumVerts + _numverts) {
                int newsize = (m_NumVerts + _numverts) * m_VertexSize;
                IntPtr newbuf = Memory.Alloc(newsize, 128, "VertexData");
                Memory.memcpy(newbuf, m_pBuffer, m_NumVerts * m_VertexSize);
                Memory.Free(m_pBuffer);
                this.m_pBuffer = newbuf;
                this.m_MaxVerts = m_NumVerts + _numverts;
                this.m_TotalSize = newsize;
            }
            // The returned pointer starts at the first newly reserved vertex.
            Int64 handle = this.m_pBuffer.ToInt64() + (m_NumVerts * m_VertexSize);
            m_NumVerts += _numverts;
            return new IntPtr(handle);
        }

        public void Reset(int _vertexSize) {
            m_NumVerts = 0;
            m_VertexSize = _vertexSize;
            // The byte capacity is kept and the vertex count recomputed, e.g. 2200 bytes at 32
            // bytes each gives 68.
            m_MaxVerts = m_TotalSize / m_VertexSize;
        }

        public void Free(int _numverts) {
            m_NumVerts -= _numverts;
        }

        #region IDisposable Members

        ~VertexData() {
            this.Dispose();
        }

        public void Dispose() {
            // Clearing the pointer keeps a second Dispose, or the finalizer after Dispose, from
            // freeing the block again.
            if (m_pBuffer != IntPtr.Zero) {
                Memory.Free(m_pBuffer);
                m_pBuffer = IntPtr.Zero;
            }
        }

        #endregion
    }
}
