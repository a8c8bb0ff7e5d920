/*
 * A render target: its width, height, level and multisample count, plus native handles for its
 * texture, colour buffer, window and renderer.
 */
using System;

namespace Core.CoreOS.Graphics
{
    public struct RendererRenderTarget
    {
        public Int32 width;
        public Int32 height;
        public Int32 level;
        public Int32 multiSampleCount;

        public IntPtr texture;
        public IntPtr colourBuffer;
        public IntPtr Window;
        public IntPtr Renderer;
    } /* RendererRenderTarget */
}
