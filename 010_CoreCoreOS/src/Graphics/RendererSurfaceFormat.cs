/*
 * Surface formats for a renderer; only a colour format is defined.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererSurfaceFormat
    {
        Colour,
    }
}
