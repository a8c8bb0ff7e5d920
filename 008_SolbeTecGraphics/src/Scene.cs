/*
 * Holds the global 2D rendering state and the immediate-mode drawing helpers for the graphics
 * layer. Initialise must run first: it brings up the managers, builds the shared vertex formats
 * and the grid builder, and creates the matrix, clip and render-target stacks that the other
 * members read. Transforms flow from the matrix stack into five matrix slots, and their combined
 * product is what SetShaderMatrix hands to the current shader. Clip rects live on their own stack
 * and are sent to the renderer as a scissor. Pushing a render target saves both stacks and
 * redirects drawing into a texture until the matching pop restores them, while the Draw methods
 * emit triangles or lines into a PrimitiveBuilder that is either created and ended by the method
 * or supplied and ended by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// All state here is static and shared by every caller, so matrix, clip and render-target
    /// pushes made by different callers interleave on the same stacks.
    /// </summary>
    public static class Scene
    {
        /// <summary>
        /// These are the default near and far values for Ortho, which places the camera halfway
        /// between them: 1 + (32000 - 1) / 2 = 16000.5.
        /// </summary>
        public const float DefaultNearPlane = 1.0f;
        public const float DefaultFarPlane = 32000f;

        #region Fields

        internal static  bool     MatrixDirty;
        /// <summary>
        /// Stack of world transforms. Its top is what PushMatrix, PushTranslationF and PopMatrix
        /// load into the world slot, and what PushClipRect and CalculateRelativeView use to map
        /// between local and clip coordinates.
        /// </summary>
        private static   MatrixStack ms_MatrixStack;
        /// <summary>
        /// Five matrix slots indexed by the integer value of eMatrix. SetMatrix keeps slot 3 as the
        /// product of slots 2 and 0, and slot 4 as the product of slot 3 and slot 1. Slot 4 is the
        /// transform that SetShaderMatrix sends to the shader.
        /// </summary>
        private static Matrix4[] CurrentMatrix;
        /// <summary>
        /// Clip rects in the coordinates handed to the scissor, with the top entry as the active
        /// clip. Peek on an empty Stack throws, so a clip must be set before CurrentView,
        /// PushClipRect or CalculateRelativeView; SetClipRect copes with an empty stack.
        /// </summary>
        private static  Stack<irect> ms_ClipRects;

        /// <summary>
        /// One saved state per pushed render target: the matrix and clip stacks plus the target
        /// that was active before the push. The bottom entry is saved while drawing to the window
        /// and has a null RenderTarget.
        /// </summary>
        private static Stack<FrameBufferState> ms_RenderTargetStack;
        /// <summary>
        /// The target currently bound for drawing, or null while drawing to the window.
        /// RestoreFrameBufferState resolves it before replacing it.
        /// </summary>
        private static TextureRef m_CurrentRenderTarget;

        #endregion Fields 

        #region Methods

        /// <summary>
        /// Returns the number of matricies currently on the stack
        /// </summary>
        public static int StackDepth { get { return ms_MatrixStack.Count; } }

        /// <summary>
        /// Returns the current view in virtual coordinates
        /// </summary>
        public static irect CurrentView { get { return ms_ClipRects.Peek().Clone(); } }


        /// <summary>
        /// Brings up the subsystems first and then the Scene's own state. The vertex formats are
        /// built before the grid builder because that builder is created with Standard2D_NoTexture
        /// and would otherwise receive a null format. The stacks and matrix slots are only
        /// allocated here, so any matrix, clip or render-target call made before Initialise
        /// dereferences null.
        /// </summary>
        public static void Initialise()
        {
            DesktopManager.Initialise();
            VertexManager.Initialise();
            ImageManager.Initialise();
            TextureManager.Initialise();
            FontManager.Initialise();

            States.Initialise();
            States.NewContext(0);
            States.SetContext(0);

            // Three shared vertex layouts, each closed by End: position, colour and one UV for
            // textured draws; position and colour for flat primitives and the grid; and position,
            // colour and two UVs for DrawTexturedQuadRegion2. The Add order matches the order in
            // which the Draw methods feed Position, Colour and TextureCoordinate.
            VertexFormat.Standard2D = new VertexFormat();
            VertexFormat.Standard2D.Add_Position();
            VertexFormat.Standard2D.Add_Colour();
            VertexFormat.Standard2D.Add_Texture_Coordinate();
            VertexFormat.Standard2D.End();

            VertexFormat.Standard2D_NoTexture = new VertexFormat();
            VertexFormat.Standard2D_NoTexture.Add_Position();
            VertexFormat.Standard2D_NoTexture.Add_Colour();
            VertexFormat.Standard2D_NoTexture.End();

            VertexFormat.Standard2D_2Texture = new VertexFormat();
            VertexFormat.Standard2D_2Texture.Add_Position();
            VertexFormat.Standard2D_2Texture.Add_Colour();
            VertexFormat.Standard2D_2Texture.Add_Texture_Coordinate();
            VertexFormat.Standard2D_2Texture.Add_Texture_Coordinate();
            VertexFormat.Standard2D_2Texture.End();
            ShaderManager.Initialise();
            

            // One reusable line-list builder for DrawGrid, sized to MAX_GRID_VERTS, so grids are
            // drawn in batches without creating a builder per call. Destroy frees it.
            m_GridBuilder = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, MAX_GRID_VERTS, "Scene::DrawGrid");

            MatrixDirty = true; 
            // Each of the five slots gets a fresh matrix. No product is computed until the first
            // SetMatrix call.
            CurrentMatrix = new Matrix4[5];
            for (int i=0;i<5;i++)
            {
                CurrentMatrix[i] = new Matrix4();
            }
            // The clip stack starts empty, so the first clip must come from SetClipRect or from a
            // render-target push, which calls SetClipRect.
            ms_ClipRects = new Stack<irect>();
            RenderTargetActive = false;
            ms_RenderTargetStack = new Stack<FrameBufferState>();

            ms_MatrixStack = new MatrixStack();
        }

        /// <summary>
        /// Frees the grid builder, then shuts down shaders and releases all textures. The stacks
        /// and matrix slots are not reset here, so a later Initialise call replaces them.
        /// </summary>
        internal static void Destroy()
        {
            m_GridBuilder.Free();
            ShaderManager.Quit();
            TextureManager.ReleaseAll();
        }

        /// <summary>
        /// Get the current, already loaded, matrix of eMatrix type.
        /// </summary>
        /// <param name="_type">Type of matrix. World, View or Projection</param>
        /// <returns>Copy of the current matrix</returns>
        public static Matrix4 GetMatrix(eMatrix _type)
        {
            // Indexes the slot by the enum's integer value and returns Clone() of it rather than
            // the stored instance. Slots 3 and 4 hold the derived products computed by SetMatrix.
            return CurrentMatrix[(int)_type].Clone();
        }

        /// <summary>
        /// Add a full Translation matrix to the matrix stack. This rounds the x and y supplied down to the nearest integer sufficient to ensure proper pixel rendering
        /// 
        /// Effectively this is a shortcut for Scene.PushMatrix(Matrix4.CreateTranslation(_x, _y, _z)), featuring an integer operation
        /// </summary>
        /// <param name="_x">X displacement, rounded down in this call</param>
        /// <param name="_y">Y displacement, rounded down in this call</param>
        /// <param name="_z">Z displacement</param>
        public static void PushTranslationF(float _x, float _y, float _z)
        {
            // Math.Floor rounds toward negative infinity, not toward zero: 3.7 becomes 3 and -0.5
            // becomes -1. Z is left unrounded.
            _x = (float)Math.Floor(_x);
            _y = (float)Math.Floor(_y);

            Matrix4 trans = Matrix4.CreateTranslation(_x, _y, _z);
            // The pushed matrix becomes the top that is loaded as world. The relative-view cache
            // is flagged stale because the visible local area has moved.
            ms_MatrixStack.Push( trans );

            SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
            ms_refreshCurrentRelativeView = true;
        }

        public static void ClearMatrixStack()
        {
            // Only the stack is emptied. The world slot keeps its last matrix and the
            // relative-view cache is not flagged.
            ms_MatrixStack.Clear();
        }

        /// <summary>
        /// Add a matrix to the matrix stack
        /// </summary>
        /// <param name="_matrix">Matrix to add to the matrix stack. This is copied via push</param>
        public static void PushMatrix(Matrix4 _matrix)
        {
            // Unlike PushTranslationF, the matrix is pushed as given with no rounding. The new top
            // is then applied as world and the relative-view cache is flagged stale.
            ms_MatrixStack.Push( _matrix );
            SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
            ms_refreshCurrentRelativeView = true;
        }

        /// <summary>
        /// Pop the current matrix off the matrix stack and apply it to the system
        /// </summary>
        public static void PopMatrix()
        {
            // After the pop, the new top (not the popped matrix) is loaded as world, which
            // restores the transform that was active before the matching push.
            ms_MatrixStack.Pop();
            Matrix4 current = ms_MatrixStack.GetTop();

            SetMatrix(eMatrix.world, current);
            ms_refreshCurrentRelativeView = true;
        }


        /// <summary>
        /// Set a matrix to the system.
        /// </summary>
        /// <param name="_type">Type of matrix to set: World, View or Projection</param>
        /// <param name="_Matrix">Matrix to set</param>
        public static void SetMatrix(eMatrix _type, Matrix4 _Matrix)
        {
            // Flush runs before any slot changes, so whatever it submits is still drawn under the
            // previous matrices.
            VertexManager.Flush();

            Matrix4 _Matrixcopy = _Matrix.Clone();     // safeguard - in case _Matrix is on the matrix stack
            CurrentMatrix[(int)_type] = _Matrixcopy;            
            if ((_type == eMatrix.world) || (_type == eMatrix.model)) _type = eMatrix.worldview;

            // Both products are recomputed on every call, whichever slot changed, so slots 3 and 4
            // stay in step with slots 0, 1 and 2. The order of the two Mult calls matters because
            // the second one reads slot 3, which the first one writes.
            Matrix4.Mult(ref CurrentMatrix[2], 
                         ref CurrentMatrix[0], 
                         out CurrentMatrix[3]);

            Matrix4.Mult(ref CurrentMatrix[3], 
                         ref CurrentMatrix[1], 
                         out CurrentMatrix[4]);
        }

        public static void SetShaderMatrix()
        {
            // Sends slot 4, the full product built by SetMatrix, as MVPTransform, and does nothing
            // when no shader is current. SetMatrix never updates the shader itself, so call this
            // after the last SetMatrix and before drawing.
            ShaderManager.CurrentShader?.SetTransform("MVPTransform", CurrentMatrix[4]);

        }

        /// <summary> 
        /// Generates a left-handed orthographic projection matrix.
        /// </summary>
        /// 
        /// <param name="width">Width of the view volume.</param>
        /// <param name="height">Height of the view volume.</param>
        /// <param name="znearPlane">Minimum z-value of the view volume.</param>
        /// <param name="zfarPlane">Maximum z-value of the view volume.</param>
        /// <returns>The generated projection matrix.</returns>
        public static Matrix4 OrthoLH(float _w, float _h, float _zn, float _zf)
        {
            Matrix4 M;

            // Starts from identity, scales x and y into the -1..1 range and maps z into a unit
            // range. For w=640, h=480, zn=0, zf=4 this gives M11=0.003125, M22≈0.004167, M33=0.25
            // and M43=0. A negative h, as Ortho passes, makes M22 negative and flips the Y axis.
            M = Matrix4.Identity;
            M.M11 = 2.0f/_w;
            M.M22 = 2.0f/_h;
            M.M33 = 1.0f / (_zf - _zn);
            M.M43 = _zn / (_zn - _zf);

            return M;
        }

         
        /// <summary>
        /// Generates a orthographic projection matrix with flipped Y-Axis - to become the world/screen matrix
        /// </summary>
        public static void Ortho(float _x, float _y, float w, float h, float _angle, float _near = DefaultNearPlane, float _far = DefaultFarPlane)
        {
            // Define a camera
            Vector3 eye = new Vector3(_x + w / 2.0f, _y + h / 2.0f, _near + ((_far - _near) / 2));
            // The eye sits over the centre of the requested rectangle, halfway between near and
            // far, and looks along Z at the same centre. With the defaults of 1 and 32000, the eye
            // is at z=16000.5.
            Vector3 look = new Vector3(_x + w / 2.0f, _y + h / 2.0f, 0);
            // The up vector turns the view by _angle degrees: 0 gives (0,1,0) and 90 gives
            // (-1,0,0).
            Vector3 up = new Vector3(
                (float)Math.Sin(-_angle * Math.PI / 180),
                (float)Math.Cos(-_angle * Math.PI / 180),
                0);

            // Override World transform
            Matrix4 world = Matrix4.LookAt(eye, look, up);
            // LookAt goes into the view slot, and the world slot is left as it was.
            SetMatrix( eMatrix.view, world );

            // Ortho for the view transform - Y-Axis is flipped
            Matrix4 proj = OrthoLH(w, -h, _near, -_far);
            // Height and far are passed to OrthoLH negated. -h makes M22 negative, and with near 0
            // and far 4, as PushRenderTargetRegion uses, M33 becomes 1/(-4-0) = -0.25.
            SetMatrix( eMatrix.projection, proj );
        }
        
        ///<summary>
        /// Calculates the current view (rectangle) for this frame, adjusted by World transforms (translations, rotations and scaling)
        ///</summary>
        public static rect CalculateRelativeView()
        {
            // The result is cached and recomputed only when ms_refreshCurrentRelativeView is set.
            // That flag is set by matrix-stack pushes and pops and by every SetCurrentClip call;
            // SetMatrix and Ortho on their own do not set it.
            if (ms_refreshCurrentRelativeView)
            {
                irect untransformed_rect = ms_ClipRects.Peek();
                // Maps the active clip's corners back through the inverse of the top transform to
                // find which local coordinates are visible. With only a translation of (100,50) on
                // top and a clip from 0,0 to 800,600, the result runs from -100,-50 to 700,550.
                Matrix4 inverted_transform = ms_MatrixStack.Peek().Inverted();

                Vector3 top_left = new Vector3(untransformed_rect.left, untransformed_rect.top, 0);
                Vector3 bottom_right = new Vector3(untransformed_rect.right, untransformed_rect.bottom, 0);

                top_left = Vector3.Transform(top_left, inverted_transform);
                bottom_right = Vector3.Transform(bottom_right, inverted_transform);

                ms_currentRelativeView.left = top_left.X;
                ms_currentRelativeView.top = top_left.Y;
                ms_currentRelativeView.right = bottom_right.X;
                ms_currentRelativeView.bottom = bottom_right.Y;

                ms_refreshCurrentRelativeView = false;
            }
            return ms_currentRelativeView;
        }

        /// <summary>
        /// Sends the top clip rect to the renderer as a scissor of x, y, width and height: a clip
        /// from (10,20) to (110,70) becomes (10,20,100,50). Every clip change ends by flagging the
        /// relative-view cache stale.
        /// </summary>
        private static void SetCurrentClip()
        {
            irect curClip = ms_ClipRects.Peek();

            int x = curClip.left;
            int y = curClip.top;
            int r = curClip.right;
            int b = curClip.bottom;

            if ( !RenderTargetActive )
            {
                var width = DesktopManager.Width;
                var height = DesktopManager.Height;

                // While drawing to the window, only a clip lying entirely outside 0..Width or
                // 0..Height is replaced with zeros. A clip that is partly off screen is passed
                // through unchanged, and for render targets no bounds test is made at all.
                if ((x>width) || (r<0) || (y>height) || (b<0))
                {
                    //all 0 is treated by GL3 has NO scissoring
                    Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, 0,0,0,0);
                }
                else
                {
                    Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, x, y, r - x, b - y);


                }
            }
            else
            {
                Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, x, y, r - x, b - y);

            }

            ms_refreshCurrentRelativeView = true;


        }

        /// <summary>
        /// Set the current clip rect, in world coordinates.
        /// </summary>
        /// <param name="_x">Top-left x in world coordinates</param>
        /// <param name="_y">Top-left y in world coordinates</param>
        /// <param name="_w">Width of clip rect</param>
        /// <param name="_h">Height of clip rect</param>
        public static void SetClipRect(int _x, int _y, int _w, int _h)
        {
            // Flush runs before the clip changes, as it does in SetMatrix. The top entry is
            // replaced rather than stacked on, so the nesting depth does not change; on an empty
            // stack the new rect becomes the first entry.
            VertexManager.Flush();

            //This only works if the stack contains one item already, otherwise nothing is visible
            if (ms_ClipRects.Count > 0)
            {
                ms_ClipRects.Pop();
            }
            
            irect newClip = new irect();
            // Width and height become the right and bottom edges, so _x=5 and _w=10 give left 5
            // and right 15. These values go to the scissor without any transform, unlike
            // PushClipRect.
            newClip.left = _x; newClip.right = _x + _w;
            newClip.top = _y; newClip.bottom = _y + _h;
            ms_ClipRects.Push(newClip);

            SetCurrentClip();

        }

        /// <summary>
        /// Takes a rect in local coordinates, maps its corners through the top transform, floors
        /// them to whole pixels and pushes the result intersected with the current clip, so a
        /// nested clip never grows beyond the one below it.
        /// </summary>
        public static void PushClipRect(rect _clip)
        {
            VertexManager.Flush();
            Matrix4 mat = ms_MatrixStack.Peek();
            Vector3 topleft = new Vector3(_clip.left, _clip.top, 0);
            Vector3 bottomright = new Vector3(_clip.right, _clip.bottom, 0);

            topleft = Vector3.Transform(topleft, mat);
            bottomright = Vector3.Transform(bottomright, mat);

            int l = (int)Math.Floor(topleft.X);
            int t = (int)Math.Floor(topleft.Y);
            int r = (int)Math.Floor(bottomright.X);
            int b = (int)Math.Floor(bottomright.Y);

            int cl, cr, ct, cb;
            irect cur_clip = ms_ClipRects.Peek();
            
            // Clamping each edge into the current clip gives the intersection. With a current clip
            // of 0..100 in x, a new rect spanning -20..150 becomes 0..100, and one at 200..300
            // collapses to 100..100, a zero-width clip.
            cl = MathHelper.Clamp(l, cur_clip.left, cur_clip.right);
            cr = MathHelper.Clamp(r, cur_clip.left, cur_clip.right);
            ct = MathHelper.Clamp(t, cur_clip.top, cur_clip.bottom);
            cb = MathHelper.Clamp(b, cur_clip.top, cur_clip.bottom);

            irect clip = new irect();
            clip.left = cl; clip.right = cr; clip.top = ct; clip.bottom = cb;

            ms_ClipRects.Push(clip);
            SetCurrentClip();
        }

        public static void PopClipRect(int _count = 1)
        {
            VertexManager.Flush();

            // Pops up to _count entries but never the last one: with three entries and _count 5,
            // only two are removed. A _count of 0 or less removes nothing, but the top clip is
            // still re-sent to the renderer.
            if (_count > (ms_ClipRects.Count - 1)) _count = (ms_ClipRects.Count - 1);    //always stop at least 1 item on the stack
            while (_count > 0)
            {
                ms_ClipRects.Pop();
                _count--;
            }

            SetCurrentClip();
        }

        #region Gets, Stores and Restores the current framebuffer state

        ///<summary>
        /// Gets and stores the current framebuffer state for rendertargets in that order
        ///</summary>
        internal static void StoreFrameBufferState()
        {
            // Records m_CurrentRenderTarget and the live matrix and clip stacks as they are at the
            // moment of the call, so it must run before a push changes any of them.
            FrameBufferState framebuffer = new FrameBufferState();
            framebuffer.StoreCurrentState(ms_MatrixStack, ms_ClipRects);
            framebuffer.RenderTarget = m_CurrentRenderTarget;

            ms_RenderTargetStack.Push(framebuffer);
        }

        ///<summary>
        /// Restores and sets the current framebuffer state for rendertargets in that order
        ///</summary>
        internal static void RestoreFrameBufferState()
        {
            // Pops the state saved by the matching StoreFrameBufferState. A saved non-null target
            // is rebound. A null one means drawing returns to the window, which the assert
            // requires to be the bottom entry, and only then is RenderTargetActive cleared.
            FrameBufferState framebuffer = ms_RenderTargetStack.Pop();
            if (framebuffer.RenderTarget != null)
            {
                framebuffer.RenderTarget.ActualTexture.BindRenderTarget();
            }
            else
            {
                Renderer.ClearRenderTarget(DesktopManager.Current.WindowDetails.Renderer);

                YYDebug.Assert(ms_RenderTargetStack.Count == 0, null);
                RenderTargetActive = false;
            }

            // At this point m_CurrentRenderTarget still names the target being left, so it is
            // resolved here. Moving this after the assignment below would resolve the restored
            // target instead.
            m_CurrentRenderTarget.ActualTexture.ResolveRenderTarget();

            // The stack fields are passed by ref so RestoreState can put back the stacks saved at
            // push time. The restored clip is then re-sent as the scissor.
            framebuffer.RestoreState(ref ms_MatrixStack, ref ms_ClipRects);
            m_CurrentRenderTarget = framebuffer.RenderTarget;

            SetCurrentClip();
        }
        #endregion

        ///<summary>
        /// Pushs a rendertarget, making it the current one for rendering to. Also remembers the previous rendertarget
        ///<param name="_clear">Clear the rendertarget</param>
        ///</summary>
        public static void PushRenderTarget(TextureRef _texture, bool _clear = true)
        {
            // The region covers the whole texture, from 0,0 to its width and height.
            PushRenderTargetRegion(_texture, new irect(0, 0, _texture.width, _texture.height, true), _clear);
        }

        ///<summary>
        /// Pushes a rendertarget with a specific region on the target to display the contents. Will keep the new buffers viewport and clip rect until its popped
        ///</summary>
        public static void PushRenderTargetRegion(TextureRef _texture, irect _region, bool _clear = true)
        {
            // Both checks run before any state changes, so a rejected texture leaves the stacks
            // and current target untouched.
            if (!_texture.ActualTexture.IsRenderTarget) throw new ArgumentException("PushRenderTarget :: texture must be a render target");

            Texture texture = _texture.ActualTexture;
            if (texture == null) throw new ArgumentException("PushRenderTarget :: texture ref must have an actual underlying texture");


            // back up the current render state
            VertexManager.Flush();
            // The previous state is stored before RenderTargetActive and m_CurrentRenderTarget
            // change, so the saved entry holds the previous target, which is null for the window.
            StoreFrameBufferState();
            RenderTargetActive = true;
            m_CurrentRenderTarget = _texture;

            // The clip and matrix stacks start fresh for the target, and the saved ones come back
            // on pop. With the clip stack empty, SetClipRect below simply pushes the region, and
            // because RenderTargetActive is already true the desktop bounds test is skipped.
            ms_ClipRects.Clear();
            ms_MatrixStack.LoadIdentity();

            texture.BindRenderTarget();

            // Set the viewport and clip to the surface dimensions
            Renderer.SetViewport(DesktopManager.Current.WindowDetails.Renderer, _region.x, _region.y, _region.w, _region.h);
            SetClipRect(_region.x, _region.y, _region.w, _region.h);

            //Set the matricies 
            SetMatrix(eMatrix.world, Matrix4.Identity);
            // The projection spans the whole texture even when the region is smaller, so drawing
            // coordinates stay in texture pixels. For a 256x128 texture with near 0 and far 4, the
            // eye sits at (128,64,2).
            Ortho(0, 0, _texture.width, _texture.height, 0, 0, 4f);

           //NB: Set virtual screen size even in HW rendering mode for texture surface rendering

           ScreenWidth.Push(_texture.width);
           // ScreenWidth, ScreenHeight and RenderTargets each grow by one per push and are popped
           // together in PopRenderTarget, so their tops describe the active target.
           ScreenHeight.Push(_texture.height);

           RenderTargets.Push(_texture);

            // Clear the surface, if required
            if (_clear)
            {
                // The clear runs after the bind, viewport and clip have been set, so it applies to
                // the newly bound target.
                Renderer.Clear(DesktopManager.Current.WindowDetails.Renderer, (RendererClearFlags)(RendererClearFlags.RendererClearColour |RendererClearFlags.RendererClearDepth |RendererClearFlags.RendererClearStencil));

            }
        }

        ///<summary>
        /// Removes the current rendertarget, and restores the previous one, along with all previous states
        ///</summary>
        public static void PopRenderTarget()
        {
            // Flushes while the target is still bound, then unwinds the push: the texture entry,
            // the saved state, then the screen size entries. Targetnumber rises by one per pop and
            // is not reset in this class.
            VertexManager.Flush();
            RenderTargets.Pop();
            RestoreFrameBufferState();
            ScreenWidth.Pop();
            ScreenHeight.Pop();

            Targetnumber++;
        }

        /// <summary>
        /// Draws the whole texture at its pixel size with its top-left corner at _location, as two
        /// triangles sharing the top-left to bottom-right diagonal. With _dpi_scale, the size is
        /// multiplied by the horizontal DPI over 96, so at 144 DPI a 64-pixel texture is drawn 96
        /// pixels wide.
        /// </summary>
        public static void DrawTexturedQuad(TextureRef _texture, point _location, Colour _col = null, bool _dpi_scale = false)
        {
            if (_texture == null)
            {
                throw new ArgumentException("Texture reference must not be null, for w/h");
            }

            // A null colour defaults to Colour.White.
            if (_col == null) _col = Colour.White;
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, _texture, VertexFormat.Standard2D, 6, "Scene::TexturedQuad");
            float ratio=1.0f;
            if (_dpi_scale)
            {
                ratio = DesktopManager.CurrentDpiX / 96.0f;
            }

            float x = _location.x;
            float y = _location.y;
            float w = _texture.width*ratio;
            float h = _texture.height*ratio;

            builder.Position(x    , y    );  builder.Colour(_col);     builder.TextureCoordinate(0, 	0);
            builder.Position(x + w, y    );  builder.Colour(_col);     builder.TextureCoordinate(1, 	0);
            builder.Position(x + w, y + h);  builder.Colour(_col);     builder.TextureCoordinate(1, 	1);
            builder.Position(x + w, y + h);  builder.Colour(_col);     builder.TextureCoordinate(1, 	1);
            builder.Position(x    , y + h);  builder.Colour(_col);     builder.TextureCoordinate(0, 	1);
            builder.Position(x    , y    );  builder.Colour(_col);     builder.TextureCoordinate(0, 	0);

            builder.End(true);
        }

        /// <summary>
        /// Draws the same quad without DPI scaling, and the flags swap texture coordinates instead
        /// of moving vertices. FlipHorizontal runs u from 1 at the left edge to 0 at the right,
        /// mirroring the image, and FlipVertical does the same for v; both together turn the image
        /// through 180 degrees.
        /// </summary>
        public static void DrawTexturedQuad(TextureRef _texture, point _location, eTextureRenderFlags _renderFlags, Colour _col = null)
        {
            if (_texture == null)
            {
                throw new ArgumentException("Texture reference must not be null, for w/h");
            }

            if (_col == null) _col = Colour.White;
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, _texture, VertexFormat.Standard2D, 6, "Scene::TexturedQuad");

            float x = _location.x;
            float y = _location.y;
            int w = _texture.width;
            int h = _texture.height;

            float textureLeft   = 0.0f;
            float textureRight  = 1.0f;
            float textureTop    = 0.0f;
            float textureBottom = 1.0f;
            if (_renderFlags != eTextureRenderFlags.NoFlags)
            {
                if ((_renderFlags & eTextureRenderFlags.FlipHorizontal) == eTextureRenderFlags.FlipHorizontal) { textureLeft = 1.0f; textureRight = 0.0f; }
                if ((_renderFlags & eTextureRenderFlags.FlipVertical) == eTextureRenderFlags.FlipVertical) { textureTop = 1.0f; textureBottom = 0.0f; }
            }

            builder.Position(x    , y    );  builder.Colour(_col);    builder.TextureCoordinate(textureLeft, 	textureTop);
            builder.Position(x + w, y    );  builder.Colour(_col);    builder.TextureCoordinate(textureRight, textureTop);
            builder.Position(x + w, y + h);  builder.Colour(_col);     builder.TextureCoordinate(textureRight, textureBottom);
            builder.Position(x + w, y + h);  builder.Colour(_col);     builder.TextureCoordinate(textureRight, textureBottom);
            builder.Position(x    , y + h);  builder.Colour(_col);     builder.TextureCoordinate(textureLeft, 	textureBottom);
            builder.Position(x    , y    );  builder.Colour(_col);    builder.TextureCoordinate(textureLeft, 	textureTop);

            builder.End(true);
        }

        #region Render with a single texture
        
        /// <summary>
        /// Stretches a pixel region of the texture over _area, converting the region to 0..1
        /// coordinates by dividing by the texture size. On a 256-wide texture, x=64 and w=32 give u
        /// from 0.25 to 0.375. With a caller's builder the six vertices are only appended, and the
        /// caller ends it.
        /// </summary>
        public static void DrawTexturedQuadRegion(TextureRef _texture, rect _area, rect _textureRegion, Colour _col = null, PrimitiveBuilder _builder = null)
        {
            if (_texture == null)
            {
                throw new ArgumentException("Texture reference must not be null, for w/h");
            }

            if (_col == null) _col = Colour.White;

            // own_builder records whether this call created the builder, so only a builder made
            // here is ended here.
            bool own_builder = (_builder == null) ;
            if (_builder == null) _builder = new PrimitiveBuilder(ePrimType.TriList, _texture, VertexFormat.Standard2D, 6, "Scene::DrawTexturedQuadRegion");
            float x = _area.x;
            float y = _area.y;
            float w = _area.w;
            float h = _area.h;

            float left_u  = (_textureRegion.x                      ) / _texture.width;
            float right_u = (_textureRegion.x + _textureRegion.w) / _texture.width;
            float top_v    = (_textureRegion.y                     ) / _texture.height;
            float bottom_v = (_textureRegion.y + _textureRegion.h   ) / _texture.height;

            _builder.Position(x    , y    ); _builder.Colour(_col);   _builder.TextureCoordinate(left_u, 	top_v);
            _builder.Position(x + w, y    ); _builder.Colour(_col);   _builder.TextureCoordinate(right_u, top_v);
            _builder.Position(x + w, y + h); _builder.Colour(_col);   _builder.TextureCoordinate(right_u, bottom_v);
            _builder.Position(x + w, y + h); _builder.Colour(_col);   _builder.TextureCoordinate(right_u, bottom_v);
            _builder.Position(x    , y + h); _builder.Colour(_col);   _builder.TextureCoordinate(left_u, 	bottom_v);
            _builder.Position(x    , y    ); _builder.Colour(_col);   _builder.TextureCoordinate(left_u, 	top_v);

            if (own_builder) _builder.End(true);
        }
        #endregion

        /// <summary>
        /// Two-texture variant: each vertex carries one UV pair per texture, each normalised by its
        /// own texture's size, in the Standard2D_2Texture layout. The parameter order differs from
        /// the single-texture method, since both regions come before the destination area.
        /// </summary>
        public static void DrawTexturedQuadRegion2(TextureRef _texture1, TextureRef _texture2, rect _textureRegion1, rect _textureRegion2, rect _area, Colour _col = null, PrimitiveBuilder _builder = null)
        {
            if (_texture1 == null)
            {
                throw new ArgumentException("Texture reference 1 must not be null, for w/h");
            }
            if (_texture2 == null)
            {
                throw new ArgumentException("Texture reference 2 must not be null, for w/h");
            }

            if (_col == null) _col = Colour.White;

            bool own_builder = (_builder == null) ;
            if (_builder == null) _builder = new PrimitiveBuilder(ePrimType.TriList, _texture1, _texture2, VertexFormat.Standard2D_2Texture, 6, "Scene::DrawTexturedQuadRegion2");
            float x = _area.x;
            float y = _area.y;
            float w = _area.w;
            float h = _area.h;

            float left_u1  = (_textureRegion1.x                         ) / _texture1.width;
            float right_u1 = (_textureRegion1.x + _textureRegion1.w     ) / _texture1.width;
            float top_v1   = (_textureRegion1.y                         ) / _texture1.height;
            float bottom_v1= (_textureRegion1.y + _textureRegion1.h     ) / _texture1.height;

            float left_u2  = (_textureRegion2.x                         ) / _texture2.width;
            float right_u2 = (_textureRegion2.x + _textureRegion2.w     ) / _texture2.width;
            float top_v2   = (_textureRegion2.y                         ) / _texture2.height;
            float bottom_v2= (_textureRegion2.y + _textureRegion2.h     ) / _texture2.height;


            _builder.Position(x    , y    ); _builder.Colour(_col);   _builder.TextureCoordinate(left_u1,  top_v1);   _builder.TextureCoordinate(left_u2,  top_v2);
            _builder.Position(x + w, y    ); _builder.Colour(_col);   _builder.TextureCoordinate(right_u1, top_v1);   _builder.TextureCoordinate(right_u2, top_v2);
            _builder.Position(x + w, y + h); _builder.Colour(_col);   _builder.TextureCoordinate(right_u1, bottom_v1); _builder.TextureCoordinate(right_u2, bottom_v2);
            _builder.Position(x + w, y + h); _builder.Colour(_col);   _builder.TextureCoordinate(right_u1, bottom_v1); _builder.TextureCoordinate(right_u2, bottom_v2);
            _builder.Position(x    , y + h); _builder.Colour(_col);   _builder.TextureCoordinate(left_u1,  bottom_v1); _builder.TextureCoordinate(left_u2,  bottom_v2);
            _builder.Position(x    , y    ); _builder.Colour(_col);   _builder.TextureCoordinate(left_u1,  top_v1);    _builder.TextureCoordinate(left_u2,  top_v2);

            if (own_builder) _builder.End(true);
        }

        #region Primitives

        /// <summary>
        /// Draws a rectangle of the specified colour
        /// </summary>
        /// <param name="_x">Top-left x in world coordinates</param>
        /// <param name="_y">Top-left y in world coordinates</param>
        /// <param name="_w">Width of rectangle</param>
        /// <param name="_h">Height of rectangle</param>
        /// <param name="_colour">Colour to draw the rectangle with</param>
        public static void DrawQuad(float _x, float _y, float _w, float _h, Colour _colour, PrimitiveBuilder _builder = null)
        {
            // A fully transparent colour returns before anything is appended, even to a caller's
            // builder.
            if (_colour.alpha == 0) return;

            // own_builder is true when the caller supplied a builder. End runs only when it is
            // false, that is, when the builder was created here.
            bool own_builder = (_builder != null);
            if (_builder == null) _builder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, 6, "Scene::DrawQuad");

            // Two triangles: top-left, top-right, bottom-right, then bottom-right, bottom-left,
            // top-left.
            _builder.Position(_x    , _y   ); _builder.Colour(_colour);
            _builder.Position(_x + _w, _y   ); _builder.Colour(_colour);
            _builder.Position(_x + _w, _y + _h ); _builder.Colour(_colour);
            _builder.Position(_x + _w, _y + _h ); _builder.Colour(_colour);
            _builder.Position(_x    , _y + _h ); _builder.Colour(_colour);
            _builder.Position(_x    , _y  ); _builder.Colour(_colour);

            if (!own_builder) _builder.End(true);
        }
         

        /// <summary>
        /// Corner colours are read by index: 0 top-left, 1 top-right, 2 bottom-right, 3
        /// bottom-left, so the array needs at least four entries. Unlike the single-colour
        /// overload, there is no transparency shortcut.
        /// </summary>
        public static void DrawQuad(float _x, float _y, float _w, float _h, Colour[] _cornerColours, PrimitiveBuilder _builder = null)
        {
            bool own_builder = (_builder != null);
            if (_builder == null) _builder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, 6, "Scene::DrawQuad");

            _builder.Position(_x, _y);      _builder.Colour(_cornerColours[0]);
            _builder.Position(_x + _w, _y);      _builder.Colour(_cornerColours[1]);
            _builder.Position(_x + _w, _y + _h); _builder.Colour(_cornerColours[2]);
            _builder.Position(_x + _w, _y + _h); _builder.Colour(_cornerColours[2]);
            _builder.Position(_x, _y + _h); _builder.Colour(_cornerColours[3]);
            _builder.Position(_x, _y); _builder.Colour(_cornerColours[0]);

            if (!own_builder) _builder.End(true);
        }


        /// <summary>
        /// Draws an outline made of four bands, each two triangles of width _thickness lying inside
        /// the box edges: top, right, bottom, left. For a box at 0,0 of size 10 with thickness 1,
        /// the top band covers y 0..1 across x 0..10 and the right band covers x 9..10 across y
        /// 0..10, so each corner is covered twice.
        /// </summary>
        public static void DrawBox(float _x0, float _y0, float _w, float _h, Colour _colour, PrimitiveBuilder _builder = null, float _thickness = 1f)
        {
            bool own_builder = (_builder != null);

            float _x1 = _x0 + _w;
            float _y1 = _y0 + _h;
            
            if (!own_builder) _builder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, 8, "Scene::DrawBox");
            _builder.Position(_x0, _y0 ); _builder.Colour(_colour);
            _builder.Position(_x1, _y0 ); _builder.Colour(_colour);
            _builder.Position(_x1, _y0 + _thickness); _builder.Colour(_colour);
            _builder.Position(_x1, _y0 + _thickness); _builder.Colour(_colour);
            _builder.Position(_x0, _y0 + _thickness); _builder.Colour(_colour);
            _builder.Position(_x0, _y0); _builder.Colour(_colour);

            _builder.Position(_x1, _y0); _builder.Colour(_colour);
            _builder.Position(_x1, _y1);   _builder.Colour(_colour);
            _builder.Position(_x1 - _thickness, _y1); _builder.Colour(_colour);
            _builder.Position(_x1 - _thickness, _y1); _builder.Colour(_colour);
            _builder.Position(_x1 - _thickness, _y0);   _builder.Colour(_colour);
            _builder.Position(_x1, _y0); _builder.Colour(_colour);

            _builder.Position(_x1, _y1);   _builder.Colour(_colour);
            _builder.Position(_x0, _y1); _builder.Colour(_colour);
            _builder.Position(_x0, _y1 - _thickness); _builder.Colour(_colour);
            _builder.Position(_x0, _y1 - _thickness); _builder.Colour(_colour);
            _builder.Position(_x1, _y1 - _thickness); _builder.Colour(_colour);
            _builder.Position(_x1, _y1); _builder.Colour(_colour);

            _builder.Position(_x0, _y1); _builder.Colour(_colour);
            _builder.Position(_x0, _y0);   _builder.Colour(_colour);
            _builder.Position(_x0 + _thickness, _y0); _builder.Colour(_colour);
            _builder.Position(_x0 + _thickness, _y0); _builder.Colour(_colour);
            _builder.Position(_x0 + _thickness, _y1);   _builder.Colour(_colour);
            _builder.Position(_x0, _y1); _builder.Colour(_colour);

            if (!own_builder) _builder.End(true);
        }
        /// <summary>
        /// Draw a coloured line in world space
        /// </summary>
        /// <param name="_x1">Start of line x</param>
        /// <param name="_y1">Start of line y</param>
        /// <param name="_x2">End of line x</param>
        /// <param name="_y2">End of line y</param>
        /// <param name="_width">Width of line in pixels</param>
        /// <param name="_colour">Colour</param>
        public static void DrawLine(float _x1, float _y1, float _x2, float _y2, float _width, Colour _colour)
        {
            // Both endpoints are raised by half the width so that the quad, which extends downward
            // from start by _width, is centred on the original line.
            point start = new point(_x1, _y1 - (_width * 0.5f) );
            point finish = new point(_x2, _y2 - (_width * 0.5f) );

            //calculate the angle of rotation
            float direction = (float)start.Direction(finish);
            //convert to radians
            float rotation = MathHelper.DegreesToRadians(-direction);
            double cosine = Math.Cos(direction);
            double sine = Math.Sin(direction);

            //rotate the final point by the direction to get the height and width of the rectangle
            finish.x -= start.x; finish.y -= start.y;
            float nx = (float)((finish.x * cosine) + (finish.y * sine));
            float ny = (float)((finish.y * cosine) - (finish.x * sine));
            finish.x = nx + start.x; finish.y = ny + start.y;

            // finish is rotated about start before measuring, and a rotation keeps distances, so
            // length equals the distance between the two input points.
            double length = finish.Distance(start);

             
            // Translate to the origin, rotate about Z, then translate back, so the axis-aligned
            // quad drawn from start is turned about start. PopMatrix then restores the previous
            // world transform, keeping the push and pop paired even when DrawQuad skips a
            // transparent colour.
            PushMatrix(Matrix4.CreateTranslation(-start.x, -start.y, 0) * Matrix4.CreateRotationZ(rotation) * Matrix4.CreateTranslation(start.x, start.y, 0) );

            DrawQuad(start.x, start.y, (float)(length), _width, _colour);
            PopMatrix();
        }


        /// <summary>
        /// Draws a filled ellipse of the specified colour
        /// </summary>
        /// <param name="_x">Centre x in world coordinates</param>
        /// <param name="_y">Centre y in world coordinates</param>
        /// <param name="_width">Horizontal radius of the ellipse</param>
        /// <param name="_height">Vertical radius of the ellipse</param>
        /// <param name="_smoothness">Number of triangles to break the ellipse into, up to 360 for perfect curvature</param>
        /// <param name="_colour">Colour to use for ellipse</param>
        public static void DrawEllipse(float _x, float _y, float _width, float _height, float _smoothness, Colour _colour)
        {
            // Builds a triangle fan around the centre, with _width and _height as the horizontal
            // and vertical radii. _smoothness 4 gives a step of π/2 and rim points at 0, π/2, π
            // and 3π/2, plus a closing copy of the first point: five points and four triangles.
            // num_edges is 5 and the builder holds 15 vertices.
            double step_size = 2 * Math.PI / _smoothness;

            int num_edges = (int) Math.Ceiling(_smoothness) + 1;
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, num_edges * 3, "Scene:ColouredEllipse");
            List<point> points = new List<point>(num_edges);

            double angle = 0;
            while (angle < 2 * Math.PI)
            {
                points.Add(new point(_x + (_width * (float) Math.Cos(angle)), _y + (_height * (float) Math.Sin(angle))));
                angle += step_size;
            }
            // The point at angle 0 is appended again so the last triangle closes the ring.
            points.Add(new point(_x + (_width * (float) Math.Cos(0)), _y + (_height * (float) Math.Sin(0))));

            for (int i = 1; i < points.Count; i++)
            {
                point left = points[i - 1];
                point right = points[i];

                builder.Position(_x, _y); builder.Colour(_colour);
                builder.Position(left.x, left.y); builder.Colour(_colour);
                builder.Position(right.x, right.y); builder.Colour(_colour);
            }

            builder.End(true);
        }

        /// <summary>
        /// Draws a diamond.
        /// </summary>
        /// <param name="_x">Top-left x in world coordinates</param>
        /// <param name="_y">Top-left y in world coordinates</param>
        /// <param name="_width">Width of diamond</param>
        /// <param name="_height">Height of diamond</param>
        /// <param name="_colour">Colour to draw diamond with</param>
        public static void DrawDiamond(float _x, float _y, float _width, float _height, Colour _colour, PrimitiveBuilder _builder = null)
        {
            // Two triangles meet along the horizontal middle. For x=0, y=0, width 10 and height
            // 20, the upper one is (0,10),(5,0),(10,10) and the lower one is
            // (0,10),(5,20),(10,10). A caller's builder is appended to and not ended.
            PrimitiveBuilder builder = _builder != null
                ? _builder
                : new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, 6, "Scene:DrawDiamond");

            float centreX = _x + (_width / 2f), centreY = _y + (_height / 2f);

            builder.Position(_x, centreY); builder.Colour(_colour);
            builder.Position(centreX, _y); builder.Colour(_colour);
            builder.Position(_x + _width, centreY); builder.Colour(_colour);

            builder.Position(_x, centreY); builder.Colour(_colour);
            builder.Position(centreX, _y + _height); builder.Colour(_colour);
            builder.Position(_x + _width, centreY); builder.Colour(_colour);

            if (_builder == null) builder.End(true);
        }


        /// <summary>
        /// Draw the curves/grid om a timeline or animation curve
        /// </summary>
        public static void DrawGrid(rect _gridArea, float _spacingV, float _spacingH, bool _drawV, bool _drawH, Colour _colour)
        {
            // Lines go into the shared grid builder as a line list, and only positions inside both
            // _gridArea and the visible relative view are used. Each line still spans the full
            // grid area along its length.
            if (!(_drawV || _drawH)) return;

            rect cv  = CalculateRelativeView();

            // A spacing of zero or less disables that direction, because the loops below advance
            // by the spacing and would otherwise never end.
            _drawV = (_drawV && (_spacingV > 0.0f));
            _drawH = (_drawH && (_spacingH > 0.0f));
            PrimitiveBuilder builder = m_GridBuilder;

            // Reset discards whatever the shared builder held from a previous call.
            builder.Reset();
            float c_left   = Math.Max(_gridArea.left,   cv.left);
            float c_top    = Math.Max(_gridArea.top,    cv.top);
            float c_right  = Math.Min(_gridArea.right,  cv.right);
            float c_bottom = Math.Min(_gridArea.bottom, cv.bottom);

            float pos;
            int num_verts = 0;
            if (_drawV)     //vertical lines
            {
                pos = _gridArea.x;      // start at the left-most grid
                if (pos < c_left)       // if the start is less than the start of the clipping region, move it up to just within the region, maintaining the alignment
                {
                    // Snaps the start to the last grid line at or before the visible edge. With
                    // the grid at x=0, spacing 10 and c_left 25, pos becomes 20, and the next
                    // check moves it to 30, the first line inside the view. If c_left is exactly
                    // 30, the remainder is 0 and 30 is kept.
                    pos = c_left - ((c_left - _gridArea.x) % _spacingV);
                }

                if (pos < c_left) pos += _spacingV;
                for (; pos <= c_right; pos += _spacingV)
                {
                    builder.Position(pos, _gridArea.top);       builder.Colour(_colour);     
                    builder.Position(pos, _gridArea.bottom);    builder.Colour(_colour);         

                    num_verts += 2;
                    // Once more than MAX_GRID_VERTS vertices are queued, the batch is ended and
                    // the builder reset, so long grids are drawn in several batches. num_verts
                    // carries over from the vertical pass into the horizontal one.
                    if (num_verts > MAX_GRID_VERTS)
                    {
                        builder.End(false);
                        builder.Reset();
                        num_verts = 0;
                    }
                }
            }


            if (_drawH)     //horizontal lines
            {
                pos = _gridArea.y;      // start at the top-most grid
                if (pos < c_top)       // if the start is less than the start of the clipping region, move it up to just within the region, maintaining the alignment)
                {
                    // Applies the same alignment as the vertical pass, this time on y.
                    pos = c_top - ((c_top - _gridArea.y) % _spacingH);
                }

                if (pos < c_top) pos += _spacingH;
                for (; pos <= c_bottom; pos += _spacingH)
                {
                    builder.Position(_gridArea.left, pos);      builder.Colour(_colour);          
                    builder.Position(_gridArea.right, pos);     builder.Colour(_colour);         

                    num_verts += 2;
                    if (num_verts > MAX_GRID_VERTS)
                    {
                        builder.End(false);
                        builder.Reset();
                        num_verts = 0;
                    }
                }
            }


            // Only a partly filled final batch still needs ending, and an empty one is skipped.
            if (num_verts != 0)
            {
                builder.End(false);
            }
        }

        /// <summary>
        /// Draws a single textured polyline path with the given width
        /// </summary>
        /// <param name="_points">Points to construct the line with</param>
        /// <param name="_thickness">Width of the line</param>
        /// <param name="_colour">Colour of line</param>
        public static void DrawPolyLineTextured(IList<Vector2> _points, float _thickness, Colour _colour, rect _textureRegion, TextureRef _texture, PrimitiveBuilder _builder = null, int _step = 1)
        {
            // Each segment becomes its own quad: both points are pushed out by half the thickness
            // along the segment's perpendicular, and the whole texture region is mapped onto it,
            // with u running along the segment and v across it. Fewer than two points draws
            // nothing.
            if (_points.Count < 2) return;
            float half_thickness = _thickness * 0.5f;

            PrimitiveBuilder builder = _builder ?? new PrimitiveBuilder(ePrimType.TriList, _texture, VertexFormat.Standard2D, (_points.Count * 3) + 3, "DrawPolyLine");

            // _texture is read for its size even when a builder is passed, so it cannot be null.
            float left_u   = (_textureRegion.x                      ) / _texture.width;
            float top_v    = (_textureRegion.y                      ) / _texture.height;
            float right_u  = (_textureRegion.x + _textureRegion.w   ) / _texture.width;
            float bottom_v = (_textureRegion.y + _textureRegion.h   ) / _texture.height;

            // _step skips segments rather than points. With step 2, the quads drawn are 0→1, 2→3
            // and so on, and 1→2 is left out.
            for (int i = 0; i < _points.Count - 1; i += _step)
            {
                Vector2 curPt = _points[i];
                Vector2 nextPt = _points[i + 1];

                Vector2 lhVec = (nextPt - curPt).NormalizedFast();
                Vector2 rhPerp = lhVec.PerpendicularLeft;
                Vector2 curptEdge0 = curPt + (rhPerp * half_thickness);
                Vector2 curptEdge1 = curPt - (rhPerp * half_thickness);
                Vector2 nextptEdge0 = nextPt + (rhPerp * half_thickness);
                Vector2 nextptEdge1 = nextPt - (rhPerp * half_thickness);

                //TRI1
                /* #1 */    builder.Position(curptEdge0.X, curptEdge0.Y); builder.Colour(_colour);    builder.TextureCoordinate(left_u, top_v);
                /* #2 */    builder.Position(nextptEdge0.X, nextptEdge0.Y); builder.Colour(_colour);      builder.TextureCoordinate(right_u, top_v);
                /* #3 */    builder.Position(nextptEdge1.X, nextptEdge1.Y); builder.Colour(_colour);      builder.TextureCoordinate(right_u, bottom_v);

                //TRI2
                /* #1 */    builder.Position(nextptEdge1.X, nextptEdge1.Y); builder.Colour(_colour);      builder.TextureCoordinate(right_u, bottom_v);
                /* #2 */    builder.Position(curptEdge1.X, curptEdge1.Y); builder.Colour(_colour);        builder.TextureCoordinate(left_u, bottom_v);
                /* #3 */    builder.Position(curptEdge0.X, curptEdge0.Y); builder.Colour(_colour);        builder.TextureCoordinate(left_u, top_v);
            }

            if (_builder == null)
            {
                builder.End(true);
            }
        }

        /// <summary>
        /// Draws a thick cubic curve whose edges fade out. Every section is split along the centre
        /// line into two strips, with centre vertices in colourA and edge vertices in colourB,
        /// which has zero alpha.
        /// </summary>
        public static void DrawBezierCurve(Vector2 _startPos, Vector2 _endPos, float _alpha, float _thickness, int _segments, bool _vertical, Colour _colour, PrimitiveBuilder _builder = null)
        {
            PrimitiveBuilder builder = _builder ?? new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, (_segments * 9) + 3, "DrawBezierCurve");

            // Math.Max keeps the step finite when _segments is zero or negative.
            float stepsize = 1.0f / Math.Max(1, _segments);
            float halfThickness = _thickness * 0.5f;

            // setup the base line that the curve is going to hug
            Vector2 curvePt0 = new Vector2();
            Vector2 curvePt1 = new Vector2();
            Vector2 curvePt3 = new Vector2();
            Vector2 curvePt4 = new Vector2();
            Vector2 segEntry, segExit;

            Vector2 A, B;
            if (_vertical)
            {
                float midY = (_endPos.Y + _startPos.Y) * 0.5f;
                A = new Vector2(_startPos.X, midY);
                B = new Vector2(_endPos.X, midY);
                // curvePt1 is the centre at the start, and curvePt0 and curvePt3 are its two
                // edges, offset by half the thickness across the axis. curvePt4, segExit and
                // segEntry are the matching edges and centre at the end.
                curvePt0 = new Vector2(_startPos.X + halfThickness, _startPos.Y);
                curvePt1 = new Vector2(_startPos.X, _startPos.Y);
                curvePt3 = new Vector2(_startPos.X - halfThickness, _startPos.Y);
                curvePt4 = new Vector2(_endPos.X + halfThickness, _endPos.Y);
                segEntry = _endPos;
                segExit = new Vector2(_endPos.X - halfThickness, _endPos.Y);
            }
            else
            {
                float midX = (_endPos.X + _startPos.X) * 0.5f;
                A = new Vector2(midX, _startPos.Y);
                B = new Vector2(midX, _endPos.Y);
                curvePt0 = new Vector2(_startPos.X, _startPos.Y - halfThickness);
                curvePt1 = new Vector2(_startPos.X, _startPos.Y);
                curvePt3 = new Vector2(_startPos.X, _startPos.Y + halfThickness);
                curvePt4 = new Vector2(_endPos.X, _endPos.Y - halfThickness);
                segEntry = _endPos;
                segExit = new Vector2(_endPos.X, _endPos.Y + halfThickness);
            }

            BezierCurveCubic curve = new BezierCurveCubic(_startPos, _endPos, A, B);

            // colourA is the centre colour, with its alphaf capped by _alpha; colourB copies it
            // and then has its alpha set to zero for the edges.
            Colour colourA = new Colour(_colour);
            colourA.alphaf = Math.Min(colourA.alphaf, _alpha);  // keyframe curve colour is taken into account
            Colour colourB = new Colour(colourA);
            colourB.alpha = 0;  // IGNORE ALPHA IN '_colour' - we will always transition from 'transparent' to '_colour.alpha'

            float curPos = 0f;
            // The loop covers the first _segments-1 sections, and the last one is closed by the
            // four triangles after the loop, which join to the end edges. With _segments 4 the
            // loop samples t=0.25, 0.5 and 0.75; with _segments 1 or less, only the closing
            // triangles are drawn.
            for (int i = 0; i < _segments-1; ++i)
            {
                curPos += stepsize;
                Vector2 curvePt5 = curve.CalculatePoint(Math.Min(1.0f, curPos));
                Vector2 curvePt6 = curve.CalculatePoint(Math.Min(1.0f, curPos + stepsize));

                // find perpendiculars to the curved line (rather than the linear one from before)
                Vector2 curvePt5Perp = (curvePt5 - curvePt0).PerpendicularLeft;
                curvePt5Perp = Vector2.Multiply(curvePt5Perp, halfThickness / curvePt5Perp.Length);
                Vector2 curvePt6Perp = (curvePt6 - curvePt5).PerpendicularLeft;
                curvePt6Perp = Vector2.Multiply(curvePt6Perp, halfThickness / curvePt6Perp.Length);

                // curvePt7 and curvePt8 are the two edge points at curvePt5. Each averages the
                // perpendicular offsets of the incoming and outgoing directions, so consecutive
                // sections share edges.
                Vector2 curvePt7 = (curvePt5 - curvePt5Perp + (curvePt5 - curvePt6Perp)) * 0.5f;
                Vector2 curvePt8 = (curvePt5 + curvePt5Perp + (curvePt5 + curvePt6Perp)) * 0.5f;

                // Triangles 1 and 2 fill the strip between the centre line and one edge, and
                // triangles 3 and 4 fill the strip to the other edge. The end points of this
                // section then become the start points of the next.
                DrawTri(builder, curvePt1, curvePt0, curvePt7, colourA, colourB, colourB);
                DrawTri(builder, curvePt7, curvePt5, curvePt1, colourB, colourA, colourA);
                DrawTri(builder, curvePt1, curvePt5, curvePt3, colourA, colourA, colourB);
                DrawTri(builder, curvePt5, curvePt8, curvePt3, colourA, colourB, colourB);

                curvePt0 = curvePt7;
                curvePt1 = curvePt5;
                curvePt3 = curvePt8;

            }

            DrawTri(builder, curvePt1, curvePt0, curvePt4, colourA, colourB, colourB);
            DrawTri(builder, curvePt4, segEntry, curvePt1, colourB, colourA, colourA);
            DrawTri(builder, curvePt1, segEntry, curvePt3, colourA, colourA, colourB);
            DrawTri(builder, segEntry, segExit, curvePt3, colourA, colourB, colourB);

            if (_builder == null)
            {
                builder.End(true);
            }
        }

        /// <summary>
        /// Appends one triangle with a colour per vertex. The inlining attribute only affects how
        /// these frequent calls are compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void DrawTri(PrimitiveBuilder _builder, Vector2 _A, Vector2 _B, Vector2 _C, Colour _colourA, Colour _colourB, Colour _colourC)
        {
            _builder.Position(_A.X, _A.Y); _builder.Colour(_colourA);
            _builder.Position(_B.X, _B.Y); _builder.Colour(_colourB);
            _builder.Position(_C.X, _C.Y); _builder.Colour(_colourC);
        }

        #endregion

        #endregion Methods 

        #region Properties

        /// <summary>
        /// Screen size for each render-target nesting level. The stacks start empty, and in this
        /// class only the render-target push and pop change them.
        /// </summary>
        public static Stack<int> ScreenWidth = new Stack<int>();
        public static Stack<int> ScreenHeight = new Stack<int>();

        /// <summary>
        /// Textures of the nested render targets, with the innermost on top.
        /// </summary>
        public static Stack<TextureRef> RenderTargets = new Stack<TextureRef>();

        /// <summary>
        /// Cached result of CalculateRelativeView. The refresh flag starts true so that the first
        /// call computes it.
        /// </summary>
        private static rect ms_currentRelativeView = new rect();
        private static bool ms_refreshCurrentRelativeView = true;

        /// <summary>
        /// True from the first render-target push until the pop that returns to the window. While
        /// it is true, SetCurrentClip skips the desktop bounds test.
        /// </summary>
        public static bool RenderTargetActive
        {
            get;
            private set;
        }  = false;

        /// <summary>
        /// Counts PopRenderTarget calls.
        /// </summary>
        public static int Targetnumber = 0;

        #endregion Properties

        /// <summary>
        /// Capacity of the shared grid builder, and the vertex count beyond which DrawGrid ends a
        /// batch.
        /// </summary>
        private const int MAX_GRID_VERTS = 10000;
        private static PrimitiveBuilder m_GridBuilder;
    }
}
