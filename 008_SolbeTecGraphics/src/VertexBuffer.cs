/*
 * Wraps one renderer vertex buffer whose size, Total, and write offset, Current, are both counted
 * in bytes. Create allocates the buffer through the current desktop window's renderer. Update
 * writes a VertexData block at offset Current, and Free lowers Current. Draw sets up samplers for
 * texture slots 0 and 1, binds a VertexFormat to this buffer, and draws from vertex Current
 * divided by the format size. Dispose, Destroy and the finalizer all release the handle and reset
 * it to zero, so Create may run again afterwards.
 */
using System;

using Core.CoreOS.Graphics;

using FNA3D;

namespace SolbeTec.Graphics {
    public sealed class VertexBuffer : IDisposable {
        public int Total { get; set; }
        public int Current { get; set; }

        /// <summary>
        /// IntPtr.Zero means not created or already destroyed; Create requires it, while Update and
        /// BindVertexFormat reject it.
        /// </summary>
        public IntPtr VBO { get; private set; }
        /// <summary>
        /// Frame number recorded by the last Draw; Create resets it to zero.
        /// </summary>
        public int FrameUsed { get; set; }

        public void Create(int _size) {
            if (VBO != IntPtr.Zero) {
                throw new InvalidOperationException("VertexBuffer already created");
            }
            this.Total = _size;
            this.VBO = Renderer.GenVertexBuffer(DesktopManager.Current.WindowDetails.Renderer, true, RendererVBufferUsage.None, this.Total);
            FrameUsed = 0;
        }

        #region IDisposable Members

        ~VertexBuffer() {
            this.Dispose();
        }

        public void Dispose() {
            this.Destroy();
        }

        public void Destroy() {
            this.Current = 0;
            if (VBO != IntPtr.Zero) {
                // Without a live desktop window there is no renderer to call, so the handle is
                // only cleared.
                if (DesktopManager.Current != null && DesktopManager.Current.WindowDetails != null) {
                    IntPtr renderer = DesktopManager.Current.WindowDetails.Renderer;
                    Renderer.DestroyVertexBuffer(DesktopManager.Current.WindowDetails.Renderer, VBO);
                }
                VBO = IntPtr.Zero;
            }
        }

        #endregion

        internal void Update(VertexData _srcdata) {
            if (VBO == IntPtr.Zero) {
                throw new InvalidOperationException("Attempting to update VertexBuffer which is in an incomplete state");
            }
            // Bytes are compared: with Total 4000 and Current 3000, 60 vertices of 20 bytes need
            // 1200 more, and 4200 > 4000 throws.
            if (Current + (_srcdata.m_NumVerts * _srcdata.m_VertexSize) > Total) {
                throw new InvalidOperationException("Attempting to add too much data to VertexBuffer");
            }

            // A write at offset 0 uses Discarded so the renderer may drop old contents, while
            // later writes use NoOverwrite to promise data already in use is untouched.
            Renderer.SetVertexBufferData(DesktopManager.Current.WindowDetails.Renderer, VBO, Current, _srcdata.m_pBuffer, _srcdata.m_NumVerts, _srcdata.m_VertexSize, _srcdata.m_VertexSize,
                                         Current == 0 ? RendererVBufferData.Discarded : RendererVBufferData.NoOverwrite);
        }

        internal unsafe void BindVertexFormat(VertexFormat _format) {
            if (VBO == IntPtr.Zero) {
                throw new InvalidOperationException("Attempting to update VertexBuffer which is in an incomplete state");
            }
            // Taking the address of element 0 throws on an empty bindings array, so a format needs
            // at least one binding.
            fixed (FNA3D.FNA3D.FNA3D_VertexBufferBinding* pBindings = &_format.bindings[0]) {
                for (int p = 0; p < _format.bindings.Length; p++) {
                    _format.bindings[p].vertexBuffer = VBO;
                }
                // Every binding now points at this buffer; the arguments pass the binding count,
                // mark the bindings as updated, and use base vertex 0.
                FNA3D.FNA3D.FNA3D_ApplyVertexBufferBindings(DesktopManager.Current.WindowDetails.Renderer, pBindings, _format.bindings.Length, 1, 0);
            }
        }

        /// <summary>
        /// Anisotropic takes priority over Linear; with neither flag the filter is Point.
        /// </summary>
        private static TextureFilter ToFilter(RendererTextureFlags _flags) { return (_flags & RendererTextureFlags.Anisotropic) != 0 ? TextureFilter.Anisotropic : (_flags & RendererTextureFlags.Linear) != 0 ? TextureFilter.Linear : TextureFilter.Point; }

        public void Free(int _count) {
            Current -= _count;
        }

        internal void Draw(VertexFormat __format, int _numVerts, ePrimType _type, Texture _texture1, Texture _texture2 = null) {
            Scene.SetShaderMatrix();

            FNA3D.FNA3D.FNA3D_SamplerState sampler = new FNA3D.FNA3D.FNA3D_SamplerState() {
                maxAnisotropy = 4,
                maxMipLevel = 0,
                mipMapLevelOfDetailBias = 0f
            };
            // Both slots are always verified, and a null texture binds IntPtr.Zero to its slot.
            if (_texture1 != null) {
                sampler.addressU = (TextureAddressMode)_texture1.Mode;
                sampler.addressV = (TextureAddressMode)_texture1.Mode;
                sampler.addressW = (TextureAddressMode)_texture1.Mode;
                sampler.filter = ToFilter(_texture1.Filter);
                _texture1.Set(0);
                IntPtr texture = _texture1.Get();
                FNA3D.FNA3D.FNA3D_VerifySampler(DesktopManager.Current.WindowDetails.Renderer, 0, texture, ref sampler);
            }
            else {
                FNA3D.FNA3D.FNA3D_VerifySampler(DesktopManager.Current.WindowDetails.Renderer, 0, IntPtr.Zero, ref sampler);
            }

            if (_texture2 != null) {
                _texture2.Set(0);
                IntPtr texture = _texture2.Get();
                sampler.addressU = (TextureAddressMode)_texture2.Mode;
                sampler.addressV = (TextureAddressMode)_texture2.Mode;
                sampler.addressW = (TextureAddressMode)_texture2.Mode;
                sampler.filter = ToFilter(_texture2.Filter);
                FNA3D.FNA3D.FNA3D_VerifySampler(DesktopManager.Current.WindowDetails.Renderer, 1, texture, ref sampler);
            }
            else {
                FNA3D.FNA3D.FNA3D_VerifySampler(DesktopManager.Current.WindowDetails.Renderer, 1, IntPtr.Zero, ref sampler);
            }

            // The primitive count comes from the vertex count, e.g. 5 strip vertices make 3
            // triangles, 7 list vertices make 2, and 5 strip vertices make 4 lines.
            int numprims = _numVerts;
            RendererPrimType pt;
            switch (_type) {
                case ePrimType.TriStrip:
                    pt = RendererPrimType.TriStrip;
                    numprims = _numVerts - 2;
                    break;
                case ePrimType.TriList:
                    pt = RendererPrimType.TriList;
                    numprims = _numVerts / 3;
                    break;
                case ePrimType.LineList:
                    pt = RendererPrimType.LineList;
                    numprims = _numVerts / 2;
                    break;
                case ePrimType.LineStrip:
                    pt = RendererPrimType.LineStrip;
                    numprims = _numVerts - 1;
                    break;
                case ePrimType.PointList:
                    pt = RendererPrimType.PointList;
                    numprims = _numVerts / 1;
                    break;
                default:
                    pt = RendererPrimType.TriList;
                    break;
            }
            BindVertexFormat(__format);
            // The start vertex is Current divided by the format size, e.g. 400 bytes / 20 gives
            // vertex 20.
            Renderer.DrawPrimitives(DesktopManager.Current.WindowDetails.Renderer, pt, Current / __format.Size, numprims);
            FrameUsed = VertexManager.GetCurrentFrame();
        }
    }
}
