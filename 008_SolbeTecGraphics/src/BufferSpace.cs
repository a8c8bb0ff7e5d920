/*
 * Reserves vertex space for a given vertex count through the shared vertex store and keeps its
 * address, then returns some of that space to the store.
 */
using System;

using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    public sealed class BufferSpace
    {
        #region Properties
        public IntPtr Address { get; private set; }
        #endregion

        public int m_NumVerts;

        public BufferSpace(int _numverts)
        {
            m_NumVerts = _numverts;
            Address = VertexManager.GetVertexData().Alloc(_numverts);
        }

        ~BufferSpace()
        {
            Address = IntPtr.Zero;
        }

        public void End(int _unused = 0)
        {
            Free(_unused);
        }

        /// <summary>
        /// Clamps the count to the reserved size, so Free(10) on 6 vertices frees 6. End's default
        /// of 0 frees nothing, but the address is cleared in every case.
        /// </summary>
        public void Free(int _unused)
        {
            if (_unused > m_NumVerts)
                _unused = m_NumVerts;
            if (_unused > 0)
            {
                VertexManager.GetVertexData().Free(_unused);
            }
            Address = IntPtr.Zero;
        }
    }
}
