namespace Core.CoreOS.Graphics
{
    /// <summary>
    /// Each value is a separate bit, e.g. 3 clears colour and depth. These match FNA3D
    /// ClearOptions.
    /// </summary>
    public enum RendererClearFlags
    {
        RendererClearColour     = 0x0000001,	/* Clear colour buffer		*/
        RendererClearDepth      = 0x0000002,	/* Clear depth buffer		*/
        RendererClearStencil    = 0x0000004		/* Clear stencil buffer		*/
    } /* RendererClearFlags */
}
