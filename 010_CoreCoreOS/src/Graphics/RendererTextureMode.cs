/*
 * Texture addressing modes for coordinates outside the texture: wrap, clamp or mirror.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererTextureMode
    {
        Wrap,
        Clamp,
        Mirror
    } /* RendererTextureMode */
}
