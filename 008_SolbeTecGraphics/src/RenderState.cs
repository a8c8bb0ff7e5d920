/*
 * Keeps the engine's current blend, depth-stencil and rasterizer settings as FNA3D state structs
 * and turns single engine render-state changes into FNA3D calls. Each Set converts one engine
 * value to its FNA3D form, writes it into the matching struct and resends that whole struct to the
 * renderer of the current desktop window, so every change builds on the defaults loaded in the
 * constructor plus all earlier Set calls. The converters differ on bad input: blend, cull and
 * depth comparison fall back to a default, while stencil operations and the stencil comparison
 * throw.
 */
using System;
using SolbeTec.Core.Graphics;
using FNA3D;
using Core.CoreOS.Graphics;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// stores the current state of the graphics API
    /// </summary>
    public sealed class RenderState
    {
        #region Constants

        public const int MAX_TEXTURES = 8;

        #endregion

        /// <summary>
        /// Public copies on the CPU side; a field changed directly reaches the renderer only when
        /// the next Set for the same group resends the whole struct.
        /// </summary>
        public FNA3D.FNA3D.FNA3D_BlendState BlendState;

        public FNA3D.FNA3D.FNA3D_DepthStencilState DepthStencilState;
        public FNA3D.FNA3D.FNA3D_RasterizerState RasterizerState;

        #region Properties
        public bool RenderTargetActive { get; set; }
        #endregion

        public RenderState()
        {
            InitStates();
        }

        /// <summary>
        /// Fills the three structs with the renderer's defaults without sending them, so nothing
        /// reaches the renderer until the first Set.
        /// </summary>
        private void InitStates()
        {
            Renderer.SetBlendStateDefaults(ref BlendState);
            Renderer.SetDepthStencilStateDefaults(ref DepthStencilState);
            Renderer.SetRasterizerStateDefaults(ref RasterizerState);
        }

        /// <summary>
        /// Maps engine blend factors to FNA3D ones; a value outside the listed cases falls back to
        /// Blend.Zero rather than failing, so a bad cast in Set quietly zeroes that factor.
        /// </summary>
        private static Blend ConvertBlend(RendererBlend _value)
        {
            switch (_value)
            {
            default:
                return Blend.Zero;
            case RendererBlend.SrcColour:
                return Blend.SourceColor;
            case RendererBlend.InvBlendFactor:
                return Blend.InverseBlendFactor;
            case RendererBlend.BlendFactor:
                return Blend.BlendFactor;
            case RendererBlend.DestAlpha:
                return Blend.DestinationAlpha;
            case RendererBlend.DestColour:
                return Blend.DestinationColor;
            case RendererBlend.InvDestAlpha:
                return Blend.InverseDestinationAlpha;
            case RendererBlend.InvDestColour:
                return Blend.InverseDestinationColor;
            case RendererBlend.InvSrcAlpha:
                return Blend.InverseSourceAlpha;
            case RendererBlend.InvSrcColour:
                return Blend.InverseSourceColor;
            case RendererBlend.One:
                return Blend.One;
            case RendererBlend.SrcAlpha:
                return Blend.SourceAlpha;
            case RendererBlend.SrcAlphaSat:
                return Blend.SourceAlphaSaturation;
            case RendererBlend.Zero:
                return Blend.Zero;
            }
        }

        /// <summary>
        /// Unknown values disable culling, the same as NoCulling.
        /// </summary>
        private static CullMode ConvertCull(eCull _value)
        {
            switch (_value)
            {
            default:
                return CullMode.None;
            case eCull.Clockwise:
                return CullMode.CullClockwiseFace;
            case eCull.CounterClockwise:
                return CullMode.CullCounterClockwiseFace;
            case eCull.NoCulling:
                return CullMode.None;
            }
        }

        /// <summary>
        /// Depth comparison mapping; unknown values fall back to Always, so the depth test passes,
        /// unlike ConvertStencilFunction which throws for the same input.
        /// </summary>
        private static CompareFunction ConvertComparison(eCmpFunc _value)
        {
            switch (_value)
            {
            default:
                return CompareFunction.Always;
            case eCmpFunc.Always:
                return CompareFunction.Always;
            case eCmpFunc.Equal:
                return CompareFunction.Equal;
            case eCmpFunc.Greater:
                return CompareFunction.Greater;
            case eCmpFunc.GreaterEqual:
                return CompareFunction.GreaterEqual;
            case eCmpFunc.Less:
                return CompareFunction.Less;
            case eCmpFunc.LessEqual:
                return CompareFunction.LessEqual;
            case eCmpFunc.Never:
                return CompareFunction.Never;
            case eCmpFunc.NotEqual:
                return CompareFunction.NotEqual;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any value outside the eight cases; because this
        /// runs before the assignment in Set, the stored struct is left unchanged and nothing is
        /// sent.
        /// </summary>
        private static StencilOperation ConvertStencilOperation(eStencilOp value)
        {
            switch (value)
            {
            case eStencilOp.Decr:
                return StencilOperation.Decrement;
            case eStencilOp.Decrsat:
                return StencilOperation.DecrementSaturation;
            case eStencilOp.Incr:
                return StencilOperation.Increment;
            case eStencilOp.Incrsat:
                return StencilOperation.IncrementSaturation;
            case eStencilOp.Invert:
                return StencilOperation.Invert;
            case eStencilOp.Keep:
                return StencilOperation.Keep;
            case eStencilOp.Replace:
                return StencilOperation.Replace;
            case eStencilOp.Zero:
                return StencilOperation.Zero;
            default:
                throw new ArgumentOutOfRangeException("value", value, null);
            }
        }

        /// <summary>
        /// Same table as ConvertComparison but strict: unknown values throw instead of defaulting
        /// to Always.
        /// </summary>
        private static CompareFunction ConvertStencilFunction(eCmpFunc value)
        {
            switch (value)
            {
            case eCmpFunc.Always:
                return CompareFunction.Always;
            case eCmpFunc.Equal:
                return CompareFunction.Equal;
            case eCmpFunc.Greater:
                return CompareFunction.Greater;
            case eCmpFunc.GreaterEqual:
                return CompareFunction.GreaterEqual;
            case eCmpFunc.Less:
                return CompareFunction.Less;
            case eCmpFunc.LessEqual:
                return CompareFunction.LessEqual;
            case eCmpFunc.Never:
                return CompareFunction.Never;
            case eCmpFunc.NotEqual:
                return CompareFunction.NotEqual;
            default:
                throw new ArgumentOutOfRangeException("value", value, null);
            }
        }

        /// <summary>
        /// Set a render state option
        /// </summary>
        /// <param name="_state"> State type to set </param>
        /// <param name="_value"> Value the state is being set to </param>
        public void Set(eRenderState _state, uint _value)
        {
            // Each case edits one field of the matching struct, then resends the whole struct to
            // the current window's renderer. How _value is read depends on _state: as a flag (zero
            // off, anything else on), as an engine enum cast from the integer, as a bit mask, or
            // as a raw integer. A _state with no case does nothing.
            switch (_state)
            {
                case eRenderState.ZEnable:
                    // Any non-zero value enables; 2 gives the same result as 1.
                    DepthStencilState.depthBufferEnable = _value == 0 ? (byte) 0 : (byte) 1;
                    // Sending on every call means several changes in a row each produce their own
                    // renderer call.
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.ZWriteEnable:
                    DepthStencilState.depthBufferWriteEnable = _value == 0 ? (byte)0 : (byte)1;
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.SrcColourBlend:
                    // The four blend cases share one conversion; colour and alpha factors live in
                    // separate fields, so setting one leaves the other as it was.
                    BlendState.colorSourceBlend = ConvertBlend((RendererBlend)_value);
                    Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
                    break;
                case eRenderState.DestColourBlend:
                    BlendState.colorDestinationBlend = ConvertBlend((RendererBlend)_value);
                    Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
                    break;
                case eRenderState.SrcAlphaBlend:
                    BlendState.alphaSourceBlend = ConvertBlend((RendererBlend)_value);
                    Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
                    break;
                case eRenderState.DestAlphaBlend:
                    BlendState.alphaDestinationBlend = ConvertBlend((RendererBlend)_value);
                    Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
                    break;
                case eRenderState.CullMode:
                    RasterizerState.cullMode = ConvertCull((eCull)_value);
                    Renderer.SetRasterizerState(DesktopManager.Current.WindowDetails.Renderer, ref RasterizerState);
                    break;
                case eRenderState.ZFunc:
                    DepthStencilState.depthBufferFunction = ConvertComparison((eCmpFunc)_value);
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.ColourWriteEnable:
                    // Each engine channel bit is tested on its own and mapped to the FNA3D bit:
                    // Red|Alpha gives Red|Alpha, and 0 gives None, which stops all colour writes.
                    eColourWriteEnableFlags value = (eColourWriteEnableFlags)_value;
                    ColorWriteChannels colourWriteChannels = ColorWriteChannels.None;
                    if ((value & eColourWriteEnableFlags.Red) != 0)
                    {
                        colourWriteChannels |= ColorWriteChannels.Red;
                    }
                    if ((value & eColourWriteEnableFlags.Green) != 0)
                    {
                        colourWriteChannels |= ColorWriteChannels.Green;
                    }
                    if ((value & eColourWriteEnableFlags.Blue) != 0)
                    {
                        colourWriteChannels |= ColorWriteChannels.Blue;
                    }
                    if ((value & eColourWriteEnableFlags.Alpha) != 0)
                    {
                        colourWriteChannels |= ColorWriteChannels.Alpha;
                    }
                    BlendState.colorWriteEnable = colourWriteChannels;
                    Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
                    break;
                case eRenderState.StencilEnable:
                    DepthStencilState.stencilEnable = _value == 0 ? (byte)0 : (byte)1;
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilFail:
                    // Fail, depth-fail and pass each have their own field; each case changes only
                    // its own outcome and the others keep their earlier or default values.
                    DepthStencilState.stencilFail = ConvertStencilOperation((eStencilOp) _value);
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilZFail:
                    DepthStencilState.stencilDepthBufferFail = ConvertStencilOperation((eStencilOp) _value);
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilPass:
                    DepthStencilState.stencilPass = ConvertStencilOperation((eStencilOp) _value);
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilFunc:
                    // Goes through the strict converter, so unlike ZFunc an unknown comparison
                    // throws here.
                    DepthStencilState.stencilFunction = ConvertStencilFunction((eCmpFunc) _value);
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilRef:
                    // The uint is cast to int without a check, so values above int.MaxValue wrap:
                    // 0xFFFFFFFF becomes -1, which keeps all 32 bits set and so still acts as a
                    // full mask in the two cases below.
                    DepthStencilState.referenceStencil = (int)_value;
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilMask:
                    DepthStencilState.stencilMask = (int)_value;
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.StencilWriteMask:
                    DepthStencilState.stencilWriteMask = (int)_value;
                    Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
                    break;
                case eRenderState.FillMode:
                    break;
            }

        }

        public void Reset()
        {

        }

        /// <summary>
        /// Set the sampler state
        /// </summary>
        public void SetSampler(int _index, eSamplerState _state, uint _value)
        {
            if (_index < 0)
            {
                return;
            }
        }
    }
}
