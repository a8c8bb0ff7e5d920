// Stand-in for the native FNA3D renderer (no package serves it, and a renderer is not rebuilt here).
// It keeps what it is given: states, vertex data and texture pixels stay in managed memory and can
// be read back; drawing only counts primitives. Clear, viewport, scissor and back-buffer reads go
// to the SDL window's OpenGL context, and SwapBuffers presents by swapping that window's GL buffer.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SDL2;

namespace FNA3D
{
	/// <summary>
	/// Each device, texture, buffer and renderbuffer is a managed object held by a GCHandle, and
	/// the handle stays valid until the matching destroy or dispose call frees it. Unlike FNA3D, no
	/// GPU object is created for any of them. Most setters only record the state on the Device, and
	/// no shader, texture or target is bound in GL.
	/// </summary>
	public static unsafe class FNA3D
	{
		#region Structs

		public enum FNA3D_RenderTargetType
		{
			FNA3D_RENDERTARGET_TYPE_2D,
			FNA3D_RENDERTARGET_TYPE_CUBE
		}

		public struct FNA3D_Viewport
		{
			public int x, y, w, h;
			public float minDepth, maxDepth;
		}

		public struct FNA3D_Rect
		{
			public int x, y, w, h;
		}

		public struct FNA3D_Vec4
		{
			public float x, y, z, w;
		}

		public struct FNA3D_Color
		{
			public byte r, g, b, a;
		}

		public struct FNA3D_BlendState
		{
			public Blend colorSourceBlend;
			public Blend colorDestinationBlend;
			public BlendFunction colorBlendFunction;
			public Blend alphaSourceBlend;
			public Blend alphaDestinationBlend;
			public BlendFunction alphaBlendFunction;
			public ColorWriteChannels colorWriteEnable;
			public ColorWriteChannels colorWriteEnable1;
			public ColorWriteChannels colorWriteEnable2;
			public ColorWriteChannels colorWriteEnable3;
			public FNA3D_Color blendFactor;
			public int multiSampleMask;
		}

		public struct FNA3D_DepthStencilState
		{
			public byte depthBufferEnable;
			public byte depthBufferWriteEnable;
			public CompareFunction depthBufferFunction;
			public byte stencilEnable;
			public int stencilMask;
			public int stencilWriteMask;
			public byte twoSidedStencilMode;
			public StencilOperation stencilFail;
			public StencilOperation stencilDepthBufferFail;
			public StencilOperation stencilPass;
			public CompareFunction stencilFunction;
			public StencilOperation ccwStencilFail;
			public StencilOperation ccwStencilDepthBufferFail;
			public StencilOperation ccwStencilPass;
			public CompareFunction ccwStencilFunction;
			public int referenceStencil;
		}

		public struct FNA3D_RasterizerState
		{
			public FillMode fillMode;
			public CullMode cullMode;
			public float depthBias;
			public float slopeScaleDepthBias;
			public byte scissorTestEnable;
			public byte multiSampleAntiAlias;
		}

		public struct FNA3D_SamplerState
		{
			public TextureFilter filter;
			public TextureAddressMode addressU;
			public TextureAddressMode addressV;
			public TextureAddressMode addressW;
			public float mipMapLevelOfDetailBias;
			public int maxAnisotropy;
			public int maxMipLevel;
		}

		public struct FNA3D_VertexDeclaration
		{
			public int vertexStride;
			public int elementCount;
			public IntPtr elements;
		}

		public struct FNA3D_VertexBufferBinding
		{
			public IntPtr vertexBuffer;
			public FNA3D_VertexDeclaration vertexDeclaration;
			public int vertexOffset;
			public int instanceFrequency;
		}

		public struct FNA3D_RenderTargetBinding
		{
			public FNA3D_RenderTargetType type;
			public int data1;
			public int data2;
			public int levelCount;
			public int multiSampleCount;
			public IntPtr texture;
			public IntPtr colorBuffer;
		}

		public struct FNA3D_PresentationParameters
		{
			public int backBufferWidth;
			public int backBufferHeight;
			public SurfaceFormat backBufferFormat;
			public int multiSampleCount;
			public IntPtr deviceWindowHandle;
			public byte isFullScreen;
			public DepthFormat depthStencilFormat;
			public PresentInterval presentationInterval;
			public DisplayOrientation displayOrientation;
			public RenderTargetUsage renderTargetUsage;
		}

		#endregion

		#region Kept objects

		/// <summary>
		/// One per window: its GL context and the last state it was given.
		/// </summary>
		public sealed class Device
		{
			public IntPtr Window;
			public IntPtr Context;
			public FNA3D_PresentationParameters PresentationParameters;
			public FNA3D_Viewport Viewport;
			public FNA3D_Rect Scissor;
			public FNA3D_BlendState BlendState;
			public FNA3D_DepthStencilState DepthStencilState;
			public FNA3D_RasterizerState RasterizerState;
			public readonly FNA3D_SamplerState[] Samplers = new FNA3D_SamplerState[16];
			public readonly IntPtr[] SamplerTextures = new IntPtr[16];
			public FNA3D_VertexBufferBinding[] VertexBindings = new FNA3D_VertexBufferBinding[0];
			public FNA3D_RenderTargetBinding[] RenderTargets = new FNA3D_RenderTargetBinding[0];
			public IntPtr DepthStencilBuffer;
			public int PrimitivesDrawn;
			public int Presents;
		}

		public sealed class Texture
		{
			public SurfaceFormat Format;
			public int Width, Height;
			public bool IsRenderTarget;
			/// <summary>Level i is max(1, Width >> i) x max(1, Height >> i) pixels of 4 bytes.</summary>
			public byte[][] Levels;
		}

		public sealed class Buffer
		{
			public bool Dynamic;
			public BufferUsage Usage;
			public byte[] Data;
		}

		public sealed class Renderbuffer
		{
			public int Width, Height, MultiSampleCount;
			public SurfaceFormat ColorFormat;
			public DepthFormat DepthFormat;
			public IntPtr Texture;
		}

		/// <summary>
		/// The object a handle stands for, or null for a zero or freed handle.
		/// </summary>
		public static T FromHandle<T>(IntPtr _handle) where T : class
		{
			return (_handle == IntPtr.Zero) ? null : GCHandle.FromIntPtr(_handle).Target as T;
		}

		static IntPtr ToHandle(object _o)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc(_o));
		}

		static void FreeHandle(IntPtr _handle)
		{
			if (_handle != IntPtr.Zero)
				GCHandle.FromIntPtr(_handle).Free();
		}

		#endregion

		#region OpenGL

		const uint GL_DEPTH_BUFFER_BIT = 0x0100;
		const uint GL_STENCIL_BUFFER_BIT = 0x0400;
		const uint GL_COLOR_BUFFER_BIT = 0x4000;
		const uint GL_SCISSOR_TEST = 0x0C11;
		const uint GL_RGBA = 0x1908;
		const uint GL_UNSIGNED_BYTE = 0x1401;

		static delegate* unmanaged<float, float, float, float, void> glClearColor;
		static delegate* unmanaged<double, void> glClearDepth;
		static delegate* unmanaged<int, void> glClearStencil;
		static delegate* unmanaged<uint, void> glClear;
		static delegate* unmanaged<int, int, int, int, void> glViewport;
		static delegate* unmanaged<int, int, int, int, void> glScissor;
		static delegate* unmanaged<uint, void> glEnable;
		static delegate* unmanaged<uint, void> glDisable;
		static delegate* unmanaged<int, int, int, int, uint, uint, IntPtr, void> glReadPixels;
		static delegate* unmanaged<void> glFinish;

		static void LoadGL()
		{
			if (glClear != null)
				return;
			glClearColor = (delegate* unmanaged<float, float, float, float, void>) SDL.SDL_GL_GetProcAddress("glClearColor");
			glClearDepth = (delegate* unmanaged<double, void>) SDL.SDL_GL_GetProcAddress("glClearDepth");
			glClearStencil = (delegate* unmanaged<int, void>) SDL.SDL_GL_GetProcAddress("glClearStencil");
			glViewport = (delegate* unmanaged<int, int, int, int, void>) SDL.SDL_GL_GetProcAddress("glViewport");
			glScissor = (delegate* unmanaged<int, int, int, int, void>) SDL.SDL_GL_GetProcAddress("glScissor");
			glEnable = (delegate* unmanaged<uint, void>) SDL.SDL_GL_GetProcAddress("glEnable");
			glDisable = (delegate* unmanaged<uint, void>) SDL.SDL_GL_GetProcAddress("glDisable");
			glReadPixels = (delegate* unmanaged<int, int, int, int, uint, uint, IntPtr, void>) SDL.SDL_GL_GetProcAddress("glReadPixels");
			glFinish = (delegate* unmanaged<void>) SDL.SDL_GL_GetProcAddress("glFinish");
			glClear = (delegate* unmanaged<uint, void>) SDL.SDL_GL_GetProcAddress("glClear");
		}

		#endregion

		#region Device

		/// <summary>
		/// The SDL window flags a window needs for this renderer.
		/// </summary>
		public static uint FNA3D_PrepareWindowAttributes()
		{
			// Always asks for an OpenGL window and sets no GL attributes, whereas FNA3D picks a
			// driver and returns the flags that driver needs.
			return (uint) SDL.SDL_WindowFlags.SDL_WINDOW_OPENGL;
		}

		public static void FNA3D_GetDrawableSize(IntPtr window, out int w, out int h)
		{
			SDL.SDL_GL_GetDrawableSize(window, out w, out h);
		}

		/// <summary>
		/// Makes a GL context on presentationParameters.deviceWindowHandle; throws when SDL cannot.
		/// </summary>
		public static IntPtr FNA3D_CreateDevice(ref FNA3D_PresentationParameters presentationParameters, byte debugMode)
		{
			// debugMode is not used here, while FNA3D turns on driver debug output when it is
			// nonzero.
			IntPtr context = SDL.SDL_GL_CreateContext(presentationParameters.deviceWindowHandle);
			if (context == IntPtr.Zero)
			{
				throw new InvalidOperationException("FNA3D: no GL context: " + SDL.SDL_GetError());
			}
			LoadGL();
			Device device = new Device
			{
				Window = presentationParameters.deviceWindowHandle,
				Context = context,
				PresentationParameters = presentationParameters
			};
			return ToHandle(device);
		}

		public static void FNA3D_DestroyDevice(IntPtr device)
		{
			Device d = FromHandle<Device>(device);
			if (d == null)
				return;
			SDL.SDL_GL_DeleteContext(d.Context);
			FreeHandle(device);
		}

		public static void FNA3D_SetCurrentContext(IntPtr device, IntPtr window)
		{
			Device d = FromHandle<Device>(device);
			SDL.SDL_GL_MakeCurrent(window, d.Context);
		}

		public static void FNA3D_ResetBackbuffer(IntPtr device, ref FNA3D_PresentationParameters presentationParameters)
		{
			FromHandle<Device>(device).PresentationParameters = presentationParameters;
		}

		/// <summary>
		/// Presents the whole back buffer; the rectangles are not used.
		/// </summary>
		public static void FNA3D_SwapBuffers(IntPtr device, IntPtr sourceRectangle, IntPtr destinationRectangle, IntPtr overrideWindowHandle)
		{
			Device d = FromHandle<Device>(device);
			SDL.SDL_GL_SwapWindow(overrideWindowHandle != IntPtr.Zero ? overrideWindowHandle : d.Window);
			d.Presents++;
		}

		#endregion

		#region Drawing and state

		public static void FNA3D_Clear(IntPtr device, ClearOptions options, ref FNA3D_Vec4 color, float depth, int stencil)
		{
			uint mask = 0;
			if ((options & ClearOptions.Target) != 0) mask |= GL_COLOR_BUFFER_BIT;
			if ((options & ClearOptions.DepthBuffer) != 0) mask |= GL_DEPTH_BUFFER_BIT;
			if ((options & ClearOptions.Stencil) != 0) mask |= GL_STENCIL_BUFFER_BIT;
			glClearColor(color.x, color.y, color.z, color.w);
			glClearDepth(depth);
			glClearStencil(stencil);
			glClear(mask);
		}

		public static void FNA3D_DrawPrimitives(IntPtr device, PrimitiveType primitiveType, int vertexStart, int primitiveCount)
		{
			// The bound vertex buffers, samplers and states play no part, where FNA3D would draw
			// with them.
			FromHandle<Device>(device).PrimitivesDrawn += primitiveCount;
		}

		public static void FNA3D_SetViewport(IntPtr device, ref FNA3D_Viewport viewport)
		{
			FromHandle<Device>(device).Viewport = viewport;
			// y is passed unchanged, while FNA3D's OpenGL driver flips it against the back-buffer
			// height when no render target is bound.
			glViewport(viewport.x, viewport.y, viewport.w, viewport.h);
		}

		public static void FNA3D_SetScissorRect(IntPtr device, ref FNA3D_Rect scissor)
		{
			FromHandle<Device>(device).Scissor = scissor;
			// As with the viewport, y is not flipped for the back buffer as FNA3D's OpenGL driver
			// does.
			glScissor(scissor.x, scissor.y, scissor.w, scissor.h);
		}

		public static void FNA3D_SetBlendState(IntPtr device, ref FNA3D_BlendState blendState)
		{
			// Recorded only: blending is not set in GL, unlike FNA3D, which applies it to the
			// driver.
			FromHandle<Device>(device).BlendState = blendState;
		}

		public static void FNA3D_SetDepthStencilState(IntPtr device, ref FNA3D_DepthStencilState depthStencilState)
		{
			// Recorded only: depth and stencil tests are not set in GL.
			FromHandle<Device>(device).DepthStencilState = depthStencilState;
		}

		public static void FNA3D_ApplyRasterizerState(IntPtr device, ref FNA3D_RasterizerState rasterizerState)
		{
			// Only the scissor test reaches GL; fill mode, culling and depth bias are recorded but
			// not applied, where FNA3D applies them.
			FromHandle<Device>(device).RasterizerState = rasterizerState;
			if (rasterizerState.scissorTestEnable != 0)
				glEnable(GL_SCISSOR_TEST);
			else
				glDisable(GL_SCISSOR_TEST);
		}

		public static void FNA3D_VerifySampler(IntPtr device, int index, IntPtr texture, ref FNA3D_SamplerState sampler)
		{
			Device d = FromHandle<Device>(device);
			// Recorded only: no texture is bound and no filtering or addressing is set in GL, as
			// FNA3D would do.
			d.Samplers[index] = sampler;
			d.SamplerTextures[index] = texture;
		}

		public static void FNA3D_ApplyVertexBufferBindings(IntPtr device, FNA3D_VertexBufferBinding* bindings, int numBindings, byte bindingsUpdated, int baseVertex)
		{
			Device d = FromHandle<Device>(device);
			// bindingsUpdated and baseVertex are ignored, whereas FNA3D uses them to skip
			// unchanged bindings and to offset the vertex attributes.
			d.VertexBindings = new FNA3D_VertexBufferBinding[numBindings];
			for (int i = 0; i < numBindings; i++)
				d.VertexBindings[i] = bindings[i];
		}

		/// <summary>
		/// Reads the current GL back buffer as RGBA rows from the top, as FNA3D does.
		/// </summary>
		public static void FNA3D_ReadBackbuffer(IntPtr device, int x, int y, int w, int h, IntPtr data, int dataLength)
		{
			if (dataLength < w * h * 4)
				throw new ArgumentException("FNA3D_ReadBackbuffer: buffer too small");
			int height;
			int width;
			SDL.SDL_GL_GetDrawableSize(FromHandle<Device>(device).Window, out width, out height);
			glFinish();
			glReadPixels(x, height - y - h, w, h, GL_RGBA, GL_UNSIGNED_BYTE, data);
			// GL rows start at the bottom: swap them end for end.
			byte[] row = new byte[w * 4];
			byte[] other = new byte[w * 4];
			for (int r = 0; r < h / 2; r++)
			{
				IntPtr a = data + r * w * 4;
				IntPtr b = data + (h - 1 - r) * w * 4;
				Marshal.Copy(a, row, 0, row.Length);
				Marshal.Copy(b, other, 0, other.Length);
				Marshal.Copy(other, 0, a, other.Length);
				Marshal.Copy(row, 0, b, row.Length);
			}
		}

		#endregion

		#region Render targets

		public static void FNA3D_SetRenderTargets(IntPtr device, FNA3D_RenderTargetBinding* renderTargets, int numRenderTargets, IntPtr depthStencilBuffer, DepthFormat depthFormat, byte preserveTargetContents)
		{
			Device d = FromHandle<Device>(device);
			// Bindings are only recorded and no framebuffer is bound, so GL clear, viewport and
			// read calls still act on the window, whereas FNA3D redirects them to the targets.
			d.RenderTargets = new FNA3D_RenderTargetBinding[numRenderTargets];
			for (int i = 0; i < numRenderTargets; i++)
				d.RenderTargets[i] = renderTargets[i];
			d.DepthStencilBuffer = depthStencilBuffer;
		}

		public static void FNA3D_SetRenderTargets(IntPtr device, IntPtr renderTargets, int numRenderTargets, IntPtr depthStencilBuffer, DepthFormat depthFormat, byte preserveTargetContents)
		{
			FNA3D_SetRenderTargets(device, (FNA3D_RenderTargetBinding*) renderTargets, numRenderTargets, depthStencilBuffer, depthFormat, preserveTargetContents);
		}

		/// <summary>
		/// Nothing is multisampled here, so the target's texture already holds the result.
		/// </summary>
		public static void FNA3D_ResolveTarget(IntPtr device, ref FNA3D_RenderTargetBinding target)
		{
		}

		public static IntPtr FNA3D_GenColorRenderbuffer(IntPtr device, int width, int height, SurfaceFormat format, int multiSampleCount, IntPtr texture)
		{
			// No GL storage is made, whereas FNA3D allocates a renderbuffer, multisampled when the
			// count is above zero.
			return ToHandle(new Renderbuffer { Width = width, Height = height, ColorFormat = format, MultiSampleCount = multiSampleCount, Texture = texture });
		}

		public static IntPtr FNA3D_GenDepthStencilRenderbuffer(IntPtr device, int width, int height, DepthFormat format, int multiSampleCount)
		{
			return ToHandle(new Renderbuffer { Width = width, Height = height, DepthFormat = format, MultiSampleCount = multiSampleCount });
		}

		public static void FNA3D_AddDisposeRenderbuffer(IntPtr device, IntPtr renderbuffer)
		{
			FreeHandle(renderbuffer);
		}

		#endregion

		#region Vertex buffers

		public static IntPtr FNA3D_GenVertexBuffer(IntPtr device, byte dynamic, BufferUsage usage, int sizeInBytes)
		{
			return ToHandle(new Buffer { Dynamic = dynamic != 0, Usage = usage, Data = new byte[sizeInBytes] });
		}

		/// <summary>
		/// Copies elementCount elements of elementSizeInBytes, vertexStride apart in the buffer
		/// (a stride of 0 packs them), from data into the buffer at offsetInBytes.
		/// </summary>
		public static void FNA3D_SetVertexBufferData(IntPtr device, IntPtr buffer, int offsetInBytes, IntPtr data, int elementCount, int elementSizeInBytes, int vertexStride, SetDataOptions options)
		{
			Buffer b = FromHandle<Buffer>(buffer);
			if (options == SetDataOptions.Discard)
				Array.Clear(b.Data, 0, b.Data.Length);
			int stride = (vertexStride == 0) ? elementSizeInBytes : vertexStride;
			for (int i = 0; i < elementCount; i++)
				Marshal.Copy(data + i * elementSizeInBytes, b.Data, offsetInBytes + i * stride, elementSizeInBytes);
		}

		public static void FNA3D_AddDisposeVertexBuffer(IntPtr device, IntPtr buffer)
		{
			FreeHandle(buffer);
		}

		#endregion

		#region Textures

		public static IntPtr FNA3D_CreateTexture2D(IntPtr device, SurfaceFormat format, int width, int height, int levelCount, byte isRenderTarget)
		{
			Texture t = new Texture { Format = format, Width = width, Height = height, IsRenderTarget = isRenderTarget != 0, Levels = new byte[Math.Max(1, levelCount)][] };
			for (int i = 0; i < t.Levels.Length; i++)
				t.Levels[i] = new byte[Math.Max(1, width >> i) * Math.Max(1, height >> i) * 4];
			return ToHandle(t);
		}

		public static void FNA3D_SetTextureData2D(IntPtr device, IntPtr texture, int x, int y, int w, int h, int level, IntPtr data, int dataLength)
		{
			Texture t = FromHandle<Texture>(texture);
			// Rows are copied as 4-byte pixels and dataLength is ignored, where FNA3D uses the
			// format's size and the given length.
			int pitch = Math.Max(1, t.Width >> level) * 4;
			for (int row = 0; row < h; row++)
				Marshal.Copy(data + row * w * 4, t.Levels[level], (y + row) * pitch + x * 4, w * 4);
		}

		public static void FNA3D_GetTextureData2D(IntPtr device, IntPtr texture, int x, int y, int w, int h, int level, IntPtr data, int dataLength)
		{
			Texture t = FromHandle<Texture>(texture);
			int pitch = Math.Max(1, t.Width >> level) * 4;
			for (int row = 0; row < h; row++)
				Marshal.Copy(t.Levels[level], (y + row) * pitch + x * 4, data + row * w * 4, w * 4);
		}

		public static void FNA3D_AddDisposeTexture(IntPtr device, IntPtr texture)
		{
			FreeHandle(texture);
		}

		#endregion
	}
}
