/*
 * Primitive topologies a renderer can draw: triangle, line and point lists and strips.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererPrimType
    {
        TriList,
        TriStrip,
        LineList,
        LineStrip,
        PointList
    } /* RendererPrimType */
}
