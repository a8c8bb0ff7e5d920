using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    /// <summary>Reference counted reference to a texture object.</summary>
    public sealed class TextureRef : IDisposable
    {
        /// <summary>
        /// This is null after Dispose, so every property below throws NullReferenceException on a
        /// disposed reference.
        /// </summary>
        internal Texture ActualTexture;

        /// <summary>Unique ID of this texture.</summary>
        public int ID { get { return ActualTexture.ID; } }

        /// <summary>UV coords of this image in its texture page.</summary>
        public float[] UV { get { return ActualTexture.UV; } }

        /// <summary>width of the image.</summary>
        public int width { get { return ActualTexture.width; } }

        /// <summary>height of the image.</summary>
        public int height { get { return ActualTexture.height; } }

        /// <summary>Width of the whole image/texture page.</summary>
        public int TPageWidth { get { return ActualTexture.width; } }

        /// <summary>Height of the whole image/texture page.</summary>
        public int TPageHeight { get { return ActualTexture.height; } }

        /// <summary>Method indicates whether an image has been loaded e.g. from file or as RenderTarget.</summary>
        /// <returns>true if the Texture is loaded</returns>
        public bool IsLoaded { get { return ActualTexture.IsLoaded; } }

        /// <summary>
        /// Event that is raised when the texture has been loaded and is available
        /// </summary>
        public WeakEvent<ImageLoadedHandler> OnLoad
        {
            get
            {
                return ActualTexture.ImageRef.OnLoad;
            }
            // The event lives on the shared image, so setting it here replaces the handlers for
            // every TextureRef of the same texture.
            set
            {
                ActualTexture.ImageRef.OnLoad = value;
            }
        }

        public Texture GetActualTexture()
        {
            return ActualTexture;
        }

        public TextureRef(Texture _texture)
        {
            ActualTexture = _texture;
            // Each TextureRef holds exactly one count on the texture, and Dispose gives it back.
            ActualTexture.IncRefCount();
        }

        ~TextureRef()
        {
            Dispose();
        }

        /// <summary>Method releases reference to the Texture which may cause it to be deleted.</summary>
        public void Dispose()
        {
            if (ActualTexture != null)
            {
                ActualTexture.DecRefCount();
                // Clearing the field makes Dispose idempotent, so the finalizer, or a second
                // Dispose, never decrements the count twice.
                ActualTexture = null;
            }
        }

        /// <summary>Convenience function for disposing of a texturref and setting it to null.
        /// Frees a texture reference so that it can be deleted if no longer in use. 
        /// Call this to release your application's interest in this texture.</summary>
        /// <param name="_texRef">TextureRef to free</param>
        /// <retval>None</retval>
        public static void DisposeTexture(ref TextureRef _texRef)
        {
            if (_texRef != null)
            {                
                _texRef.Dispose();
                // The ref parameter clears the caller's own variable.
                _texRef = null;
            }
        }

        /// <summary>
        /// Returns true if anything changed in the texture
        /// </summary>
        public static bool UpdateTextureRef(string _newtexturefile, ref TextureRef _textureRef, ImageLoadedHandler _loadHandler)
        {
            // Expand macros before comparing, so the stored filename is matched against the real
            // path.
            _newtexturefile = MacroExpansion.Expand(_newtexturefile);
            if (_textureRef == null || _textureRef.GetActualTexture().ImageRef == null
                || _newtexturefile != _textureRef.GetActualTexture().ImageRef.filename)
            {
                if (_textureRef != null)
                {
                    // Detach the handler from the old image so its later load no longer calls it.
                    if (_textureRef.GetActualTexture().ImageRef != null)
                        _textureRef.GetActualTexture().ImageRef.OnLoad -= _loadHandler;
                    _textureRef.Dispose();
                    _textureRef = null;
                }

                // A null or empty name leaves no texture, yet the method still reports a change.
                _textureRef = !string.IsNullOrEmpty(_newtexturefile) ? TextureManager.Load(_newtexturefile) : null;

                if ( _textureRef != null )
                    _textureRef.GetActualTexture().ImageRef.OnLoad += _loadHandler;

                return true;
            }

            // The same file keeps the handler attached from the earlier call, so it is not added
            // twice.
            return false;
        }
    }
}
