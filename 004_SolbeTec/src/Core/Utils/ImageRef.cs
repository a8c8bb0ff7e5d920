using System;
using System.Collections.Generic;
using System.Threading;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// One image in memory: its size, its pixels (Raw, one uint per texel) and a unique ID that
    /// texture caches key on. Held images are counted (IncRefCount/DecRefCount); a loaded image
    /// is dropped from ImageManager's cache when its count falls back to zero.
    /// </summary>
    public class ImageRef
    {
        private static long ms_nextID;
        private int m_refCount;

        public long ID { get; private set; }
        public string filename { get; private set; }
        public int width { get; private set; }
        public int height { get; private set; }
        public uint[] Raw { get; private set; }
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Raised once the pixels are in (after a load, or at once for an image made in memory).
        /// </summary>
        public WeakEvent<ImageLoadedHandler> OnLoad { get; set; }
        public WeakEvent<ImageLoadResult> OnLoadResult;

        /// <summary>
        /// A blank image of the given size; _allocate gives it zeroed pixels, otherwise Raw stays
        /// null (an image whose pixels live only in a texture, such as a render target).
        /// </summary>
        public ImageRef(int _width, int _height, bool _allocate)
            : this(_width, _height, _allocate ? new uint[_width * _height] : null, true)
        {
        }

        /// <summary>
        /// An image over the given pixels; _loaded false leaves it waiting for SetPixels.
        /// </summary>
        public ImageRef(int _width, int _height, uint[] _pixels, bool _loaded)
        {
            ImageManager.VerifyTextureSizeSupported(_width, _height, null);
            ID = Interlocked.Increment(ref ms_nextID);
            width = _width;
            height = _height;
            Raw = _pixels;
            IsLoaded = _loaded;
        }

        internal ImageRef(string _filename)
        {
            ID = Interlocked.Increment(ref ms_nextID);
            filename = _filename;
        }

        /// <summary>
        /// Replaces the pixels (and size) and tells the listeners.
        /// </summary>
        public void SetPixels(int _width, int _height, uint[] _pixels)
        {
            width = _width;
            height = _height;
            Raw = _pixels;
            LoadDone(true);
        }

        /// <summary>
        /// Reads the pixels from the (macro-expanded) file again; a missing or unreadable file
        /// leaves the image with IsLoaded false.
        /// </summary>
        public void Load(string _filename)
        {
            TelvoTia tia = null;
            try { tia = TelvoTia.FromFilename(MacroExpansion.Expand(_filename)); }
            catch (Exception e) { Log.WriteLine(eLog.Developer, "ImageRef: could not load '{0}': {1}", _filename, e.Message); }
            if (tia != null)
                SetPixels(tia.Width, tia.Height, tia.GetPixelsUint());
            else
                LoadDone(false);
        }

        internal void LoadDone(bool _success)
        {
            IsLoaded = _success;
            OnLoadResult?.Throw(this, _success, false, null);
            if (_success)
                OnLoad?.Throw(this);
        }

        public int IncRefCount(bool _hold = true)
        {
            return Interlocked.Increment(ref m_refCount);
        }

        public int DecRefCount()
        {
            int count = Interlocked.Decrement(ref m_refCount);
            if (count <= 0 && filename != null)
                ImageManager.Forget(this);
            return count;
        }
    }

    /// <summary>
    /// Loads images from files (any format TelvoTia reads) and caches them by path, and knows the
    /// largest texture the renderer takes.
    /// </summary>
    public static class ImageManager
    {
        /// <summary>
        /// Largest width or height of one texture; the graphics layer may lower it.
        /// </summary>
        public static int MaxTextureSize = 16384;

        private static readonly Dictionary<string, ImageRef> ms_cache = new Dictionary<string, ImageRef>();

        public static void Initialise()
        {
            lock (ms_cache)
            {
                ms_cache.Clear();
            }
        }

        public static bool IsTextureSizeSupported(int _width, int _height)
        {
            return _width <= MaxTextureSize && _height <= MaxTextureSize;
        }

        /// <summary>
        /// Throws ArgumentException when the size is too large; _name names the image in the
        /// message.
        /// </summary>
        public static void VerifyTextureSizeSupported(int _width, int _height, string _name)
        {
            if (!IsTextureSizeSupported(_width, _height))
                throw new ArgumentException(string.Format("Image {0}size {1}x{2} is larger than the largest texture ({3})", _name == null ? "" : "'" + _name + "' ", _width, _height, MaxTextureSize));
        }

        /// <summary>
        /// The cached image for the (macro-expanded) path, or a new one read now. A file that is
        /// missing or unreadable gives an image with IsLoaded false and no pixels.
        /// </summary>
        public static ImageRef Load(string _filename)
        {
            string path = MacroExpansion.Expand(_filename);
            ImageRef image;
            lock (ms_cache)
            {
                if (ms_cache.TryGetValue(path, out image))
                    return image;
                image = new ImageRef(path);
                ms_cache[path] = image;
            }

            TelvoTia tia = null;
            try
            {
                tia = TelvoTia.FromFilename(path);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, "ImageManager: could not load '{0}': {1}", path, e.Message);
            }
            if (tia != null)
                image.SetPixels(tia.Width, tia.Height, tia.GetPixelsUint());
            else
                image.LoadDone(false);
            return image;
        }

        internal static void Forget(ImageRef _image)
        {
            lock (ms_cache)
            {
                ImageRef cached;
                if (ms_cache.TryGetValue(_image.filename, out cached) && cached == _image)
                    ms_cache.Remove(_image.filename);
            }
        }
    }
}
