/*
 * Blend factors a renderer can apply: colour, alpha, inverse and constant blend-factor terms.
 */
namespace Core.CoreOS.Graphics
{
    public enum RendererBlend
    {
        Zero,
        One,
        SrcColour,
        InvSrcColour,
        SrcAlpha,
        InvSrcAlpha,
        DestAlpha,
        InvDestAlpha,
        DestColour,
        InvDestColour,
        SrcAlphaSat,
        BlendFactor,
        InvBlendFactor,
    } /* RendererBlend */
}
