/*
 * Vertex buffer usage hints, with values 0 and 1 in the same order as BufferUsage.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererVBufferUsage
    {
        None = 0,
        WriteOnly = 1
    } /* RendererVBufferUsage */
}
