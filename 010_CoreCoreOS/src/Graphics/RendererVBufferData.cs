/*
 * How a vertex buffer write treats data already in the buffer.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererVBufferData
    {
        None = 0,
        Discarded = 1,
        NoOverwrite = 2
    } /* RendererVBufferData */
}
