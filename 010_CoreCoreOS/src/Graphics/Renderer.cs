/*
 * Static layer over FNA3D that translates this library's enums and render-target structs into
 * FNA3D forms and forwards each call with the caller's renderer handle. Only the last viewport,
 * scissor rectangle and clear values are kept, in static fields, so GetViewport and Clear depend
 * on the most recent SetViewport. The Set*Defaults methods fill state structs that callers then
 * hand to SetBlendState, SetDepthStencilState or SetRasterizerState. Buffers and textures created
 * here are released through the matching Destroy methods.
 */
using System;
using SDL2;


namespace Core.CoreOS.Graphics
{
    /// <summary>
	/// Primitive rendering component.
	/// </summary>
    public static class Renderer
    {
        /// <summary>
        /// Every target is described as a 2D render target. SetRenderTarget and ResolveRenderTarget
        /// both rebuild the binding from the same RendererRenderTarget, so the caller must pass
        /// equal values to both.
        /// </summary>
        private static FNA3D.FNA3D.FNA3D_RenderTargetBinding ConvertRenderTargetBinding(RendererRenderTarget _target)
		{
			return new FNA3D.FNA3D.FNA3D_RenderTargetBinding
			{
				type = FNA3D.FNA3D.FNA3D_RenderTargetType.FNA3D_RENDERTARGET_TYPE_2D,
				data1 = _target.width,
				data2 = _target.height,
				levelCount = _target.level,
				multiSampleCount = _target.multiSampleCount,
				texture = _target.texture,
				colorBuffer = _target.colourBuffer
			};
		}

		#region Public Static Properties

		/// <summary>
		/// Source factor One and destination factor Zero with Add make each drawn pixel replace
		/// what is below it, alpha included. For example, a source alpha of 0.5 over 1.0 stores
		/// 0.5.
		/// </summary>
		public static void SetBlendStateDefaults(ref FNA3D.FNA3D.FNA3D_BlendState _state)
		{
			_state.alphaBlendFunction = FNA3D.BlendFunction.Add;
			_state.alphaDestinationBlend = FNA3D.Blend.Zero;
			_state.alphaSourceBlend = FNA3D.Blend.One;
			_state.blendFactor = new FNA3D.FNA3D.FNA3D_Color
			{
				r = 255,
				g = 255,
				b = 255,
				a = 255
			};
			_state.colorBlendFunction = FNA3D.BlendFunction.Add;
			_state.colorDestinationBlend = FNA3D.Blend.Zero;
			_state.colorSourceBlend = FNA3D.Blend.One;
			_state.colorWriteEnable = FNA3D.ColorWriteChannels.All;
			_state.colorWriteEnable1 = FNA3D.ColorWriteChannels.All;
			_state.colorWriteEnable2 = FNA3D.ColorWriteChannels.All;
			_state.colorWriteEnable3 = FNA3D.ColorWriteChannels.All;
			// multiSampleMask is a signed int, so -1 is how all bits are set.
			_state.multiSampleMask = -1; // AKA: 0xFFFFFFFF
		}

		/// <summary>
		/// Depth testing and writing are on with LessEqual, so equal depths still pass. Stencil is
		/// off, but its operations are set to Keep so enabling it alone changes nothing.
		/// </summary>
		public static void SetDepthStencilStateDefaults(ref FNA3D.FNA3D.FNA3D_DepthStencilState _state)
		{
			_state.ccwStencilDepthBufferFail = FNA3D.StencilOperation.Keep;
			_state.ccwStencilFail = FNA3D.StencilOperation.Keep;
			_state.ccwStencilFunction = FNA3D.CompareFunction.Always;
			_state.ccwStencilPass = FNA3D.StencilOperation.Keep;
			_state.depthBufferEnable = 1;
			_state.depthBufferFunction = FNA3D.CompareFunction.LessEqual;
			_state.depthBufferWriteEnable = 1;
			_state.referenceStencil = 0;
			_state.stencilDepthBufferFail = FNA3D.StencilOperation.Keep;
			_state.stencilEnable = 0;
			_state.stencilFail = FNA3D.StencilOperation.Keep;
			_state.stencilFunction = FNA3D.CompareFunction.Always;
			_state.stencilMask = Int32.MaxValue;
			_state.stencilPass = FNA3D.StencilOperation.Keep;
			_state.stencilWriteMask = Int32.MaxValue;
			_state.twoSidedStencilMode = 0;
		}

		public static void SetRasterizerStateDefaults(ref FNA3D.FNA3D.FNA3D_RasterizerState _state)
		{
			// Scissor testing is enabled here, so the rectangle last given to SetScissor clips all
			// drawing.
			_state.cullMode = FNA3D.CullMode.CullCounterClockwiseFace;
			_state.depthBias = 0.0f;
			_state.fillMode = FNA3D.FillMode.Solid;
			_state.multiSampleAntiAlias = 1;
			_state.scissorTestEnable = 1;
			_state.slopeScaleDepthBias = 0.0f;
		}

		#endregion

		#region Public Static Functions

		#region State Functions

		/// <summary>
		/// GetViewport reads this field instead of querying FNA3D. It reports zeros until
		/// SetViewport is first called.
		/// </summary>
		private static FNA3D.FNA3D.FNA3D_Viewport Viewport = new FNA3D.FNA3D.FNA3D_Viewport();
		public static void SetViewport(IntPtr _renderer, int _x, int _y, int _w, int _h)
		{
			Viewport.x = _x;
			Viewport.y = _y;
			Viewport.w = _w;
			Viewport.h = _h;
			// The depth range is fixed at 0 to 1 on every call. Clear also uses maxDepth as its
			// depth value.
			Viewport.minDepth = 0.0f;
			Viewport.maxDepth = 1.0f;
			FNA3D.FNA3D.FNA3D_SetViewport(_renderer, ref Viewport);
		}

		public static void GetViewport(out int _x, out int _y, out int _w, out int _h)
		{
			_x = Viewport.x;
			_y = Viewport.y;
			_w = Viewport.w;
			_h = Viewport.h;
		}

		/// <summary>
		/// This field is reused on each call. The struct is passed by ref, so no new rectangle is
		/// built per call.
		/// </summary>
		private static FNA3D.FNA3D.FNA3D_Rect ScissorRect = new FNA3D.FNA3D.FNA3D_Rect();
		public static void SetScissor(IntPtr _renderer, int _x, int _y, int _w, int _h)
		{
			ScissorRect.x = _x;
			ScissorRect.y = _y;
			ScissorRect.w = _w;
			ScissorRect.h = _h;
			FNA3D.FNA3D.FNA3D_SetScissorRect(_renderer, ref ScissorRect);
		}

		public static void ReadPixels(
			IntPtr _renderer,
			int _x,
			int _y,
			int _w,
			int _h,
			IntPtr _data,
			int _length
		) {
			// _length is the byte size of the _data buffer. For example, a 4-byte-per-pixel 100x50
			// read needs 20000 bytes.
			FNA3D.FNA3D.FNA3D_ReadBackbuffer(_renderer, _x, _y, _w, _h, _data, _length);
		}

		/// <summary>
		/// The clear colour is transparent black and the stencil clear value is 0. Nothing in this
		/// class changes either.
		/// </summary>
		private static FNA3D.FNA3D.FNA3D_Vec4 mClearColour = new FNA3D.FNA3D.FNA3D_Vec4
		{
			x = 0.0f,
			y = 0.0f,
			z = 0.0f,
			w = 0.0f
		};
		private static int mClearStencil = 0;
		public static void Clear(
			IntPtr _renderer,
			RendererClearFlags _flags
		) {
			// The cast needs RendererClearFlags values to match FNA3D.ClearOptions bit for bit.
			// The depth is cleared to Viewport.maxDepth, which is 1.0 after SetViewport but 0
			// before it is first called.
			FNA3D.FNA3D.FNA3D_Clear(
				_renderer,
				(FNA3D.ClearOptions) _flags,
				ref mClearColour,
				Viewport.maxDepth,
				mClearStencil
			);
		}

		public static void SwapBuffers(IntPtr _renderer, IntPtr _window)
		{
			// No source or destination rectangle is given, only the window to present to.
			FNA3D.FNA3D.FNA3D_SwapBuffers(
				_renderer,
				IntPtr.Zero,
				IntPtr.Zero,
				_window
			);
		}

		#endregion

		#region Vertex Buffer Functions

		public static IntPtr GenVertexBuffer(
			IntPtr _renderer,
			bool _isDynamic,
			RendererVBufferUsage _usage,
			int _sizeInBytes
		) {
			// The usage cast needs RendererVBufferUsage values to line up with FNA3D.BufferUsage.
			return FNA3D.FNA3D.FNA3D_GenVertexBuffer(
				_renderer,
				(Byte) (_isDynamic ? 1 : 0),
				(FNA3D.BufferUsage) _usage,
				_sizeInBytes
			);
		}

		public static void SetVertexBufferData(
			IntPtr _renderer,
			IntPtr _buffer,
			int _offset,
			IntPtr _data,
			int _elementCount,
			int _elementSizeInBytes,
			int _vertexStride,
			RendererVBufferData _options
		) {
			// The options cast needs RendererVBufferData values to line up with
			// FNA3D.SetDataOptions.
			FNA3D.FNA3D.FNA3D_SetVertexBufferData(
				_renderer,
				_buffer,
				_offset,
				_data,
				_elementCount,
				_elementSizeInBytes,
				_vertexStride,
				(FNA3D.SetDataOptions) _options
			);
		}
		public static void DestroyVertexBuffer(IntPtr _renderer, IntPtr _buffer)
		{
			// The buffer goes to FNA3D's AddDispose call, so the handle must not be used
			// afterwards.
			FNA3D.FNA3D.FNA3D_AddDisposeVertexBuffer(
				_renderer,
				_buffer
			);
		}

		#endregion

		#region Drawing Functions

		public static void DrawPrimitives(
			IntPtr _renderer,
			RendererPrimType _primType,
			int _vertexStart,
			int _primCount
		) {
			FNA3D.PrimitiveType scType;
			// Point lists map to FNA3D's extension type. Any unlisted value is drawn as a triangle
			// list.
			switch (_primType)
			{
				case RendererPrimType.TriList:
					scType = FNA3D.PrimitiveType.TriangleList;
					break;
				case RendererPrimType.TriStrip:
					scType = FNA3D.PrimitiveType.TriangleStrip;
					break;
				case RendererPrimType.LineList:
					scType = FNA3D.PrimitiveType.LineList;
					break;
				case RendererPrimType.LineStrip:
					scType = FNA3D.PrimitiveType.LineStrip;
					break;
				case RendererPrimType.PointList:
					scType = FNA3D.PrimitiveType.PointListEXT;
					break;
				default:
					scType = FNA3D.PrimitiveType.TriangleList;
					break;
			}
			FNA3D.FNA3D.FNA3D_DrawPrimitives(
				_renderer,
				scType,
				_vertexStart,
				_primCount
			);
		}

		#endregion

		#region Texture Functions

		public static IntPtr CreateTexture(
			IntPtr _renderer,
			RendererSurfaceFormat _format,
			int _width,
			int _height,
			int _levelCount,
			bool _isRenderTarget
		) {
			// Textures are always created in the Color format, whatever _format holds.
			FNA3D.SurfaceFormat scFormat = FNA3D.SurfaceFormat.Color;
			return FNA3D.FNA3D.FNA3D_CreateTexture2D(
				_renderer,
				scFormat,
				_width,
				_height,
				_levelCount,
				(Byte) (_isRenderTarget ? 1 : 0)
			);
		}

		public static void SetTextureData2D(
			IntPtr _renderer,
			IntPtr _texture,
			int _x,
			int _y,
			int _w,
			int _h,
			int _level,
			IntPtr _data,
			int _length
		) {
			FNA3D.FNA3D.FNA3D_SetTextureData2D(
				_renderer,
				_texture,
				_x,
				_y,
				_w,
				_h,
				_level,
				_data,
				_length
			);
		}

		public static void GetTextureData2D(
			IntPtr _renderer,
			IntPtr _texture,
			int _x,
			int _y,
			int _w,
			int _h,
			int _level,
			IntPtr _data,
			int _length
		) {
			FNA3D.FNA3D.FNA3D_GetTextureData2D(
				_renderer,
				_texture,
				_x,
				_y,
				_w,
				_h,
				_level,
				_data,
				_length
			);
		}

		public static void DestroyTexture(IntPtr _renderer, IntPtr _texture)
		{
			FNA3D.FNA3D.FNA3D_AddDisposeTexture(_renderer, _texture);
		}

		#endregion

		#region RenderBuffer Functions

		public static IntPtr CreateColourRenderBuffer(
			IntPtr _renderer,
			int _width,
			int _height,
			RendererSurfaceFormat _format,
			int _sampleCount,
			IntPtr _texture
		) {
			// The colour buffer also always uses the Color format. _texture is passed to FNA3D
			// alongside it.
			FNA3D.SurfaceFormat scFormat = FNA3D.SurfaceFormat.Color;
			return FNA3D.FNA3D.FNA3D_GenColorRenderbuffer(
				_renderer,
				_width,
				_height,
				scFormat,
				_sampleCount,
				_texture
			);
		}

		public static IntPtr CreateDepthStencilRenderBuffer(
			IntPtr _renderer,
			int _width,
			int _height,
			RendererDepthFormat _format,
			int _sampleCount
		) {
			FNA3D.DepthFormat scFormat;
			// Any unlisted depth format falls back to None.
			switch (_format)
			{
				case RendererDepthFormat.None:
					scFormat = FNA3D.DepthFormat.None;
					break;
				case RendererDepthFormat.D16:
					scFormat = FNA3D.DepthFormat.Depth16;
					break;
				case RendererDepthFormat.D24:
					scFormat = FNA3D.DepthFormat.Depth24;
					break;
				case RendererDepthFormat.D24S8:
					scFormat = FNA3D.DepthFormat.Depth24Stencil8;
					break;
				default:
					scFormat = FNA3D.DepthFormat.None;
					break;
			}
			return FNA3D.FNA3D.FNA3D_GenDepthStencilRenderbuffer(
				_renderer,
				_width,
				_height,
				scFormat,
				_sampleCount
			);
		}

		public static void DestroyRenderBuffer(IntPtr _renderer, IntPtr _renderBuffer)
		{
			FNA3D.FNA3D.FNA3D_AddDisposeRenderbuffer(_renderer, _renderBuffer);
		}

		#endregion

		#region RenderTarget Functions

		public static unsafe void SetRenderTarget(
			IntPtr _renderer,
			RendererRenderTarget _target,
			IntPtr _depthStencilBuffer
		) {
			// &binding points at a local struct, which is valid only for the duration of the call
			// below. The depth format passed is always Depth24Stencil8, whatever buffer is given.
			FNA3D.FNA3D.FNA3D_RenderTargetBinding binding = ConvertRenderTargetBinding(_target);
			FNA3D.FNA3D.FNA3D_SetRenderTargets(
				_renderer,
				&binding,
				1,
				_depthStencilBuffer,
				FNA3D.DepthFormat.Depth24Stencil8,
				1
			);
		}

		public static void ResolveRenderTarget(IntPtr _renderer, RendererRenderTarget _target)
		{
			FNA3D.FNA3D.FNA3D_RenderTargetBinding binding = ConvertRenderTargetBinding(_target);
			FNA3D.FNA3D.FNA3D_ResolveTarget(_renderer, ref binding);
		}

		public static void ClearRenderTarget(IntPtr _renderer)
		{
			// Passing zero targets and no depth buffer unbinds every render target.
			FNA3D.FNA3D.FNA3D_SetRenderTargets(
				_renderer,
				IntPtr.Zero,
				0,
				IntPtr.Zero,
				FNA3D.DepthFormat.None,
				0
			);
		}

		#endregion

		#region State Functions

		public static void SetBlendState(IntPtr _renderer, ref FNA3D.FNA3D.FNA3D_BlendState _state)
		{
			FNA3D.FNA3D.FNA3D_SetBlendState(_renderer, ref _state);
		}

		public static void SetDepthStencilState(IntPtr _renderer, ref FNA3D.FNA3D.FNA3D_DepthStencilState _state)
		{
			FNA3D.FNA3D.FNA3D_SetDepthStencilState(_renderer, ref _state);
		}

		public static void SetRasterizerState(IntPtr _renderer, ref FNA3D.FNA3D.FNA3D_RasterizerState _state)
		{
			FNA3D.FNA3D.FNA3D_ApplyRasterizerState(_renderer, ref _state);
		}

		#endregion

		#region Backbuffer Functions

		public static void ResizeBackBuffer(WindowDetails _details, int _width, int _height)
		{
			// The width and height passed in are replaced by the window's drawable size. For
			// example, a drawable of 1600x1200 is stored even if 800x600 was passed.
			FNA3D.FNA3D.FNA3D_GetDrawableSize(_details.Window, out _width, out _height);
			_details.Details.PresentationParameters.backBufferWidth = _width;
			_details.Details.PresentationParameters.backBufferHeight = _height;

			// The parameters are passed by ref from Details, so FNA3D resets the backbuffer from
			// the sizes just written into the stored parameters.
			FNA3D.FNA3D.FNA3D_ResetBackbuffer(
				_details.Renderer,
				ref _details.Details.PresentationParameters
			);
		}

		#endregion

		#endregion
	}
}
