using System;

namespace Core.CoreOS.Graphics
{
    /// <summary>
    /// Filtering and kind bits of a texture. Point, Linear and Anisotropic say which filters the
    /// texture allows; RenderTargetReadable and Region mark a render target that is read back and
    /// a texture that is a page of smaller regions.
    /// </summary>
    [Flags]
    public enum RendererTextureFlags
    {
        None                    = 0x00,
        Point                   = 0x01,
        Linear                  = 0x02,
        Anisotropic             = 0x04,
        RenderTargetReadable    = 0x08,
        Region                  = 0x10
    } /* RendererTextureFlags */
}
