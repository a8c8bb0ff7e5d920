/*
 * Depth buffer formats numbered 0 to 3, where None means no depth buffer.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererDepthFormat
    {
        None    = 0,
        D16     = 1,
        D24     = 2,
        D24S8   = 3
    } /* RendererDepthFormat */
}
