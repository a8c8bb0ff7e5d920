/*
 * Wraps images as GPU textures that are created lazily, kept in step with image updates and freed
 * through reference counting. Texture makes its native handle on first use as a plain, empty or
 * render-target texture. It uploads pending dirty areas of its image and drops the handle when the
 * image reports any result other than a manual update with a rectangle, so the next Set rebuilds
 * it. TextureManager caches one Texture per image ID and hands out IDs from a free list. When a
 * texture's count reaches zero, it is removed from the cache and queued until
 * DestroyReleasedTextures frees its native resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using SolbeTec.Core.Utils;

using Core.CoreOS.Graphics;

namespace SolbeTec.Graphics
{
    public class Texture
    {
        /// <summary>
        /// Guards RefCount. DecRefCount also runs the release steps while holding this lock.
        /// </summary>
        private object m_refLock = new object();

        #region Properties
        public int ID { get; private set; }

        public ImageRef ImageRef
        {
            get { return m_imageRef; }
            // Moves the load callback from the old image to the new one, so only the current image
            // drives OnImageLoaded. Setting null only detaches it.
            private set
            {
                if (m_imageRef != null)
                {
                    m_imageRef.OnLoadResult -= this.OnImageLoaded;
                }
                m_imageRef = value;
                if (m_imageRef != null)
                {
                    m_imageRef.OnLoadResult += this.OnImageLoaded;
                }
            }
        }

        public int RefCount { get; private set; }

        public float[] UV
        {
            get { return m_UVs; }
        }

        public int width { get { return ImageRef.width; } }
        public int height { get { return ImageRef.height; } }
        public int TPageWidth { get { return ImageRef.width; } }
        public int TPageHeight { get { return ImageRef.height; } }

        public bool IsLoaded { get { return ImageRef.IsLoaded; } }

        public bool IsRenderTarget { get { return ((m_flags & eTextureFlags.RenderTarget) != 0); } }
        #endregion


        /// <summary>
        /// Returns the count after the increment.
        /// </summary>
        internal int IncRefCount()
        {
            int count;
            lock (m_refLock)
            {
                count = RefCount;
                ++RefCount;
                count = RefCount;
            }

            return count;
        }

        /// <summary>
        /// Returns the count after the decrement. Reaching zero drops this texture's image
        /// reference and passes the texture to TextureManager.Release. Release removes it from the
        /// cache and queues it, rather than freeing the native handle here.
        /// </summary>
        internal int DecRefCount()
        {
            int count;
            lock (m_refLock)
            {
                count = RefCount;
                --RefCount;
                if (RefCount == 0)
                {
                    DecrementImageRefCounts();
                    TextureManager.Release(this);
                }
                count = RefCount;
            }

            return count;
        }

        /// <summary>
        /// m_imgRefCount pairs the image references: Create, CreateEmpty and CreateRenderTarget add
        /// at most one, and this drops it once.
        /// </summary>
        private void DecrementImageRefCounts()
        {
            if (m_imgRefCount)
            {
                ImageRef?.DecRefCount();
                m_imgRefCount = false;
            }
        }

        private void IncrementImageRefCount(int _index)
        {
            if (!m_imgRefCount)
            {
                ImageRef?.IncRefCount(true);

                m_imgRefCount = true;
            }
        }

        /// <summary>
        /// Frees native resources, drops the image reference and detaches the load callback. It is
        /// called for queued textures and from ReleaseAll.
        /// </summary>
        internal void Destroy()
        {
            ReleaseTexture();
            DecrementImageRefCounts();
            ImageRef = null;
        }

        /// <summary>
        /// A zero handle means no native texture exists. Resetting it to zero lets Set create a new
        /// one later.
        /// </summary>
        private void ReleaseTexture()
        {
            if (IntPtr.Zero != m_Id)
            {
                Renderer.DestroyTexture(DesktopManager.Current.WindowDetails.Renderer, m_Id);
                m_Id = IntPtr.Zero;
            }

            DestroyRenderTarget();
        }

        /// <summary>
        /// Only render targets get these buffers. Other textures keep zero handles and skip both
        /// calls.
        /// </summary>
        private void DestroyRenderTarget()
        {
            if (IntPtr.Zero != m_surfaceID)
            {
                Renderer.DestroyRenderBuffer(DesktopManager.Current.WindowDetails.Renderer, m_surfaceID);
                m_surfaceID = IntPtr.Zero;
            }

            if (IntPtr.Zero != m_depthRenderBuffer)
            {
                Renderer.DestroyRenderBuffer(DesktopManager.Current.WindowDetails.Renderer, m_depthRenderBuffer);
                m_depthRenderBuffer = IntPtr.Zero;
            }
        }

        #region Construction. Destruction

        /// <summary>
        /// Only records the settings. The native texture is made on first Set, BindRenderTarget or
        /// pixel read.
        /// </summary>
        public Texture(int _ID, ImageRef _imageref, RendererTextureFlags _filter = RendererTextureFlags.Point | RendererTextureFlags.Linear | RendererTextureFlags.Anisotropic)
        {
            Init(_ID, _imageref, _filter);
        }

        private void Init(int _ID, ImageRef _imageref, RendererTextureFlags _filter)
        {
            ID = _ID;
            Filter = _filter;

            m_Id = IntPtr.Zero;

            m_imgRefCount = false;

            m_UVs = new float[4];

            m_surfaceID = IntPtr.Zero;
            m_depthRenderBuffer = IntPtr.Zero;
            m_flags = eTextureFlags.None;
            ImageRef = _imageref;
        }

        #endregion

        /// <summary>
        /// A manual update with a rectangle only widens the pending dirty area, merged through
        /// irect.MergeRects, for Set to upload later. Any other result drops the native texture so
        /// that the next Set rebuilds it from the image.
        /// </summary>
        private void OnImageLoaded(ImageRef _imgRef, bool _success, bool _manualupdate, irect _dirtyRect)
        {
            if ((_manualupdate) && (_dirtyRect != null))
            {
                if (m_dirtyRect != null)
                {
                    m_dirtyRect = irect.MergeRects(m_dirtyRect, _dirtyRect);
                }
                else
                {
                    m_dirtyRect = _dirtyRect.Clone();
                }
            }
            else
            {
                ReleaseTexture();
            }
        }

        public void SetRenderTarget(bool _useStencil)
        {
            m_flags |= eTextureFlags.RenderTarget;
            if (_useStencil)
                m_flags |= eTextureFlags.StencilBuffer;
        }

        public void SetEmpty()
        {
            m_flags |= eTextureFlags.Empty;
        }

        /// <summary>
        /// A newly created texture takes the whole image, so any pending dirty area is dropped.
        /// Empty takes precedence over RenderTarget, which takes precedence over a plain upload.
        /// </summary>
        private IntPtr CreateTexture()
        {
            SolbeTec.Core.Utils.YYDebug.Assert(IntPtr.Zero == m_Id);

            m_dirtyRect = null;
            IntPtr ret;

            if ((m_flags & eTextureFlags.Empty) != 0)
                ret = CreateEmpty();
            else if ((m_flags & eTextureFlags.RenderTarget) != 0)
                ret = CreateRenderTarget();
            else
                ret = Create();

            return ret;
        }

        /// <summary>
        /// Creates the native texture on first use, then uploads any pending dirty area. With no
        /// image it does nothing.
        /// </summary>
        public void Set(int _stage)
        {
            if (ImageRef != null)
            {
                if (m_Id == IntPtr.Zero)
                {
                    m_Id = CreateTexture();
                }

                if (m_dirtyRect != null)
                {
                    UpdateDirtyRegion();
                }
            }
        }

        public IntPtr Get()
        {
            return m_Id;
        }

        /// <summary>
        /// m_binding and m_depthRenderBuffer are filled only by CreateRenderTarget. This therefore
        /// relies on the RenderTarget flag being set before the texture is first created.
        /// </summary>
        public void BindRenderTarget()
        {
            if (m_Id == IntPtr.Zero)
                m_Id = CreateTexture();

            Renderer.SetRenderTarget(DesktopManager.Current.WindowDetails.Renderer, m_binding, m_depthRenderBuffer);
        }

        /// <summary>
        /// Skips textures that have no native handle or lack the RenderTarget flag.
        /// </summary>
        public void ResolveRenderTarget()
        {
            if (IntPtr.Zero == m_Id || ((m_flags & eTextureFlags.RenderTarget) == 0))
                return;
            Renderer.ResolveRenderTarget(DesktopManager.Current.WindowDetails.Renderer, m_binding);
        }

        /// <summary>
        /// Takes the image reference before creating the texture, and returns without uploading if
        /// the handle comes back zero. Otherwise the UVs span the full 0..1 range and the raw
        /// pixels are uploaded as Raw.Length * 4 bytes. The pixels are pinned by fixed so the
        /// collector cannot move them during the native call.
        /// </summary>
        private IntPtr Create()
        {
            int context = TextureManager.CurrentContext;
            IncrementImageRefCount(context);
            m_Id = Renderer.CreateTexture(DesktopManager.Current.WindowDetails.Renderer, RendererSurfaceFormat.Colour, width, height, 1, false);

            if (IntPtr.Zero == m_Id)
                return m_Id;

            unsafe
            {
                fixed (uint* ptr = ImageRef.Raw)
                {
                    m_UVs[0] = 0.0f;
                    m_UVs[1] = 0.0f;
                    m_UVs[2] = 1.0f;
                    m_UVs[3] = 1.0f;
                    IntPtr image = new IntPtr(ptr);
                    Renderer.SetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, 0, 0, ImageRef.width, ImageRef.height, 0, image, (ImageRef.Raw.Length * 4));
                }
            }
            return m_Id;
        }

        /// <summary>
        /// Normalises a region and clips it to the texture, returning false when nothing is left.
        /// Negative sizes flip: x 90, w -20 becomes x 70, w 20. Negative origins shrink the region:
        /// x -5, w 10 becomes x 0, w 5. Overhangs are cut: on a width of 100, x 95, w 10 becomes w
        /// 5.
        /// </summary>
        private bool VerifyRegion(ref irect _region)
        {
            if (_region.w < 0)
            {
                _region.w *= -1;
                _region.x -= _region.w;
            }

            if (_region.h < 0)
            {
                _region.h *= -1;
                _region.y -= _region.h;
            }

            if (_region.x < 0)
            {
                _region.w += _region.x;
                _region.x = 0;
            }

            if (_region.y < 0)
            {
                _region.h += _region.y;
                _region.y = 0;
            }

            if (_region.x >= width)
            {
                return false;
            }

            if (_region.y >= height)
            {
                return false;
            }

            if ((_region.x + _region.w) >= width)
            {
                _region.w = width - _region.x;
            }

            if ((_region.y + _region.h) >= height)
            {
                _region.h = height - _region.y;
            }

            if ((_region.w <= 0) || (_region.h <= 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one byte quad per pixel in r, g, b, a order, so a 2x3 region needs 24 bytes. The
        /// data is uploaded to stage 0 through UpdateRegion.
        /// </summary>
        public void ClearRegion(irect _region, Colour _col)
        {
            if (!VerifyRegion(ref _region))
            {
                return;
            }

            byte b = (byte)_col.blue;
            byte g = (byte)_col.green;
            byte r = (byte)_col.red;
            byte a = (byte)_col.alpha;

            int imglen = _region.w * _region.h * 4;
            byte[] image = new byte[imglen];
            for (int i = 0; i < imglen; i += 4)
            {
                image[i + 0] = r;
                image[i + 1] = g;
                image[i + 2] = b;
                image[i + 3] = a;
            }

            UpdateRegion(0, _region, image);
        }

        /// <summary>
        /// Uploads only the dirty rectangle when it covers under half the image and lies fully
        /// inside it; otherwise it uploads the whole image. For example, 64x64 on a 256x256 image
        /// is 4096 of 65536 pixels, so only that area goes up. The pending rectangle is cleared in
        /// every case, including an empty one.
        /// </summary>
        private void UpdateDirtyRegion()
        {
            int w = width;
            int h = height;
            int imglen = width * height;
            int dirtylen = (m_dirtyRect.w * m_dirtyRect.h);
            if (dirtylen > 0)
            {
                if (( dirtylen< (imglen * 0.50f) ) && (m_dirtyRect.x >= 0) && (m_dirtyRect.y >= 0) && ((m_dirtyRect.right <= w) && (m_dirtyRect.bottom <= h)))
                {
                    var region = new uint[(m_dirtyRect.w * m_dirtyRect.h)];
                    // start and dest count pixels, while BlockCopy takes bytes, hence the * 4.
                    // Each row moves the source on by the image width and the destination by the
                    // dirty width, which packs the rows tightly.
                    int start = (m_dirtyRect.y * w) + m_dirtyRect.x;
                    int dest = 0;
                    for (int y = 0; y < m_dirtyRect.h; ++y)
                    {
                        Buffer.BlockCopy(ImageRef.Raw, start * 4, region, dest * 4, m_dirtyRect.w * 4);
                        start += w;
                        dest += m_dirtyRect.w;
                    }
                    unsafe
                    {
                        fixed (uint* ptr = region)
                        {
                            IntPtr image = new IntPtr(ptr);
                            Renderer.SetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, m_dirtyRect.x, m_dirtyRect.y, m_dirtyRect.w, m_dirtyRect.h, 0, image, (region.Length * 4));
                        }
                    }
                }
                else
                {
                    unsafe
                    {
                        fixed (uint* ptr = ImageRef.Raw)
                        {
                            IntPtr image = new IntPtr(ptr);
                            Renderer.SetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, 0, 0, ImageRef.width, ImageRef.height, 0, image, (ImageRef.Raw.Length * 4));
                        }
                    }
                }
            }

            m_dirtyRect = null;
        }

        /// <summary>
        /// Vertices are flushed first. Set then creates the texture and uploads any pending dirty
        /// area, so that older upload cannot land after this one and overwrite it. Returns without
        /// uploading when no native handle exists. The length passed is already in bytes.
        /// </summary>
        public void UpdateRegion(int _stage, irect _region, byte[] _data)
        {
            VertexManager.Flush();
            Set(_stage);
            if (_data.Length > 0)
            {
                if (IntPtr.Zero == m_Id)
                    return;

                unsafe
                {
                    fixed (byte* ptr = _data)
                    {
                        IntPtr image = new IntPtr(ptr);

                        Renderer.SetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, _region.x, _region.y, _region.w, _region.h, 0, image, _data.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same order as the byte overload, but does nothing on empty data and passes
        /// the length as count * 4 bytes.
        /// </summary>
        public void UpdateRegion(int _stage, irect _region, uint[] _data)
        {
            if (_data.Length > 0)
            {
                VertexManager.Flush();
                Set(_stage);

                unsafe
                {
                    fixed (uint* ptr = _data)
                    {
                        IntPtr image = new IntPtr(ptr);

                        Renderer.SetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, _region.x, _region.y, _region.w, _region.h, 0, image, (_data.Length * 4));
                    }
                }
            }
        }

        /// <summary>
        /// Uploads a full image of width by height pixels from _data, whose byte length is Length *
        /// 4.
        /// </summary>
        public void UpdateTextureData(int _stage, uint[] _data)
        {
            if (_data.Length > 0)
            {
                VertexManager.Flush();
                Set(_stage);

                unsafe
                {
                    fixed (uint* ptr = _data)
                    {
                        IntPtr image = new IntPtr(ptr);

                        Renderer.SetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, 0, 0, width, height, 0, image, (_data.Length * 4));
                    }
                }
            }
        }

        /// <summary>
        /// Allocates storage at the image's size without uploading any pixels. Set stores the
        /// returned handle.
        /// </summary>
        private IntPtr CreateEmpty()
        {
            int context = TextureManager.CurrentContext;
            IncrementImageRefCount(context);
            return Renderer.CreateTexture(DesktopManager.Current.WindowDetails.Renderer, RendererSurfaceFormat.Colour, width, height, 1, false);
        }

        /// <summary>
        /// m_Id is assigned before ClearRegion, so its call into Set finds a handle and does not
        /// re-enter CreateTexture. The texture is cleared to NOALPHA_Black and gets a depth-stencil
        /// buffer only when StencilBuffer is flagged. It also gets a colour buffer tied to the
        /// texture. m_binding bundles these for BindRenderTarget and ResolveRenderTarget.
        /// </summary>
        private IntPtr CreateRenderTarget()
        {
            int context = TextureManager.CurrentContext;
            IncrementImageRefCount(context);
            m_Id = Renderer.CreateTexture(DesktopManager.Current.WindowDetails.Renderer, RendererSurfaceFormat.Colour, width, height, 1, true);

            ClearRegion(new irect(0, 0, width, height, true), Colour.NOALPHA_Black);

            if ((m_flags & eTextureFlags.StencilBuffer) != 0)
            {
                m_depthRenderBuffer = Renderer.CreateDepthStencilRenderBuffer(DesktopManager.Current.WindowDetails.Renderer, width, height, RendererDepthFormat.D24S8, 1);
            }

            m_surfaceID = Renderer.CreateColourRenderBuffer(DesktopManager.Current.WindowDetails.Renderer, width, height, RendererSurfaceFormat.Colour, 1, m_Id);

            m_binding = new RendererRenderTarget()
            {
                colourBuffer = m_surfaceID,
                height = height,
                width = width,
                multiSampleCount = 1,
                texture = m_Id,
                level = 0,
                Window = DesktopManager.Current.WindowDetails.Window,
                Renderer = DesktopManager.Current.WindowDetails.Renderer
            };

            Mode = RendererTextureMode.Mirror;

            return m_Id;
        }

        /// <summary>
        /// Set first makes sure the native texture exists. The texture is pushed as the render
        /// target while its width * height pixels are read into the pinned array, then the previous
        /// framebuffer state is restored.
        /// </summary>
        public uint[] GetPixelsToArray()
        {
            VertexManager.Flush();
            Set(0);

            uint[] array = new uint[width * height];
            unsafe
            {
                fixed (uint* _ptrArray = array)
                {
                    Scene.PushRenderTarget(new TextureRef(this), true);

                    Renderer.GetTextureData2D(DesktopManager.Current.WindowDetails.Renderer, m_Id, 0, 0, width, height, 0, new IntPtr(_ptrArray), (array.Length * 4));

                    Scene.RestoreFrameBufferState();
                }
            }
            return array;
        }

        public RendererTextureFlags Filter;
        public RendererTextureMode Mode;

        ImageRef m_imageRef;

        /// <summary>
        /// Native texture handle, where zero means not yet created or already released.
        /// </summary>
        private IntPtr m_Id;
        /// <summary>
        /// True while this texture holds one reference on its image.
        /// </summary>
        private bool m_imgRefCount;

        private float[] m_UVs;

        private IntPtr m_surfaceID;
        private IntPtr m_depthRenderBuffer;
        private RendererRenderTarget m_binding;
        private eTextureFlags m_flags;
        /// <summary>
        /// Pending area to upload on the next Set, or null when there is none.
        /// </summary>
        private irect m_dirtyRect;
    }

    public static class TextureManager
    {
        private const int BASE_LIST_SIZE = 4096;
        

        /// <summary>
        /// Holds one texture per image ID. Textures from CreateUncached are not stored here.
        /// </summary>
        private static ConcurrentDictionary<long, Texture> m_TextureCache;

        /// <summary>
        /// Slots indexed by texture ID. A freed ID returns to ms_FreeList.
        /// </summary>
        private static System.Collections.Generic.List<Texture> ms_Textures;
        private static System.Collections.Generic.Stack<int> ms_FreeList;
        /// <summary>
        /// Textures whose count reached zero, waiting for DestroyReleasedTextures to free their
        /// native resources.
        /// </summary>
        private static System.Collections.Generic.List<Texture> ms_ReleaseList;

        private static Texture FlatTexture;

        #region Properties
        internal static int CurrentContext { get; private set; }

        public static TextureRef Flat { get; private set; }

        #endregion
        /// <summary>
        /// Pre-fills 4096 empty slots and pushes their IDs, so the first Alloc pops 4095. Flat is
        /// created last, as a cached texture over a 1x1 image, because Create needs the cache and
        /// slots ready.
        /// </summary>
        internal static void Initialise()
        {
            m_TextureCache = new ConcurrentDictionary<long, Texture>();

            ms_Textures = new System.Collections.Generic.List<Texture>(BASE_LIST_SIZE);
            ms_FreeList = new System.Collections.Generic.Stack<int>();

            for (int i = 0; i < BASE_LIST_SIZE; ++i)
            {
                ms_FreeList.Push(i);
                ms_Textures.Add(null);
            }

            ms_ReleaseList = new System.Collections.Generic.List<Texture>();

            uint[] data = { 0xffffffff };
            WhiteImage = new ImageRef(1, 1, data, true);

            Flat = Create(WhiteImage);
        }

        /// <summary>
        /// Pops a freed ID, or appends a new slot when none is free. The same lock covers the
        /// pushes in Release.
        /// </summary>
        private static int Alloc()
        {
            lock (ms_FreeList)
            {
                if (ms_FreeList.Count == 0)
                {
                    int index = ms_Textures.Count;
                    ms_Textures.Add(null);
                    return index;
                }

                return ms_FreeList.Pop();
            }
        }

        static ImageRef WhiteImage;

        #region Texture Creation and Loading functions

        /// <summary>
        /// The first lookup avoids building a texture for an image that is already cached. If
        /// another thread adds the same image in the meantime, GetOrAdd keeps one texture per ID
        /// and returns the stored one. Each call returns a new TextureRef.
        /// </summary>
        public static TextureRef Create(ImageRef _image)
        {
            Texture _texture;
            if (!m_TextureCache.TryGetValue(_image.ID, out _texture))
            {
                var newTexture = new Texture(Alloc(), _image);
                _texture = m_TextureCache.GetOrAdd(_image.ID, newTexture);
            }
            return new TextureRef(_texture);
        }

        public static TextureRef Create(ImageRef _image, RendererTextureFlags _filter)
        {
            Texture _texture;
            if (!m_TextureCache.TryGetValue(_image.ID, out _texture))
            {
                var newTexture = new Texture(Alloc(), _image, _filter);
                _texture = m_TextureCache.GetOrAdd(_image.ID, newTexture);
            }
            else
            {
                // A cached texture keeps its state but takes the new filter.
                _texture.Filter = _filter;
            }
            return new TextureRef(_texture);
        }

        /// <summary>
        /// Bypasses the cache, so one image can back several textures. Release leaves the cache
        /// entry alone for these because it checks identity.
        /// </summary>
        public static TextureRef CreateUncached(ImageRef _image, RendererTextureFlags _filter)
        {
            return new TextureRef(new Texture(Alloc(), _image, _filter));
        }

        /// <summary>
        /// The RenderTarget and stencil flags apply only to a newly created texture. A texture
        /// already cached for the same image is returned unchanged.
        /// </summary>
        public static TextureRef CreateRenderTarget(ImageRef _image, RendererTextureFlags _filter = default(RendererTextureFlags), bool _useStencil = false)
        {
            Texture _texture;
            if (!m_TextureCache.TryGetValue(_image.ID, out _texture))
            {
                var newTexture = new Texture(Alloc(), _image, _filter);
                _texture = m_TextureCache.GetOrAdd(_image.ID, newTexture);
                _texture.SetRenderTarget(_useStencil);
            }
            return new TextureRef(_texture);
        }

        /// <summary>
        /// As with render targets, the Empty flag applies only when a new texture is created.
        /// </summary>
        public static TextureRef CreateEmpty(ImageRef _image, RendererTextureFlags _filter = RendererTextureFlags.Point | RendererTextureFlags.Linear | RendererTextureFlags.Anisotropic)
        {
            Texture _texture;
            if (!m_TextureCache.TryGetValue(_image.ID, out _texture))
            {
                var newTexture = new Texture(Alloc(), _image, _filter);
                _texture = m_TextureCache.GetOrAdd(_image.ID, newTexture);
                _texture.SetEmpty();
            }
            return new TextureRef(_texture);
        }

        public static TextureRef Load(string _filename)
        {
            ImageRef imref = ImageManager.Load(_filename);
            return Create(imref);
        }

        public static TextureRef Load(string _filename, RendererTextureFlags _filter)
        {
            ImageRef imref = ImageManager.Load(_filename);
            return Create(imref, _filter);
        }
        #endregion

        /// <summary>
        /// Removes the cache entry only if it is this very texture, so releasing an uncached copy
        /// does not evict the cached one. The ID returns to the free list and the texture joins the
        /// release queue. Its native handle stays until Destroy runs.
        /// </summary>
        internal static void Release(Texture _texture)
        {
            Texture tex;
            if (_texture.ImageRef != null)
            {
                if (m_TextureCache.TryGetValue(_texture.ImageRef.ID, out tex))
                {
                    if (tex == _texture)
                    {
                        m_TextureCache.TryRemove(_texture.ImageRef.ID, out tex);
                    }
                }
            }

            lock (ms_FreeList)
            {
                ms_Textures[_texture.ID] = null;
                ms_FreeList.Push(_texture.ID);
            }

            lock (ms_ReleaseList)
            {
                ms_ReleaseList.Add(_texture);
            }
        }

        /// <summary>
        /// Destroys every cached texture at once and empties the cache. Uncached textures and the
        /// release queue are left as they are.
        /// </summary>
        internal static void ReleaseAll()
        {
            foreach (KeyValuePair<long, Texture> pair in m_TextureCache)
            {
                pair.Value.Destroy();
            }
            m_TextureCache.Clear();
        }

        /// <summary>
        /// Frees the native resources of every queued texture and empties the queue while holding
        /// its lock.
        /// </summary>
        public static void DestroyReleasedTextures()
        {
            lock (ms_ReleaseList)
            {
                foreach (var _t in ms_ReleaseList)
                    _t.Destroy();
                ms_ReleaseList.Clear();
            }
        }
    }
}
