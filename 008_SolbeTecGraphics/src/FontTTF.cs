/*
 * Rasterises glyphs of a FreeType face (through SharpFont) into square texture pages and draws
 * text from them as textured triangles. Construction sizes the face, measures the largest glyph in
 * a standard alphabet to get one uniform slot size, and carves slots into pages. UpdateGlyphs then
 * loads metrics and kerning into GlyphCache, and GetGlyph copies bitmaps into slots taken from
 * TextureSlotCache, which it keeps in most-recently-used order. If a new glyph is larger than the
 * current slot size, every glyph loses its slot and all are re-rendered. Width measurement sums
 * kerning-adjusted advances, and DrawOrderedText splits, aligns and emits each line; FreeType work
 * is wrapped in a counted push/pop of interpreter and warp-hinting settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Core.CoreOS.Graphics;
using SharpFont;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    public class FontTTF
    {
        /// <summary>
        /// Used to clear whole texture pages when they are created and when glyphs are refreshed;
        /// single slots are cleared with Colour(0u) in CacheGlyphImage instead.
        /// </summary>
        private const string CLEAR_COLOR = "#FF000000";

        private static readonly Colour DefaultColour = Colour.White;

        /// <summary>
        /// Every code point requested so far, including ones the face has no glyph for;
        /// UpdateGlyphs uses it to skip codes already handled, and its count sizes storage in
        /// ResetFont and during a refresh.
        /// </summary>
        private readonly HashSet<uint> m_characters = new HashSet<uint>();

        private eRenderMode m_renderMode = eRenderMode.Mono;

        /// <summary>
        /// Bounds applied by ClampFontSize to the requested size.
        /// </summary>
        private const int MIN_SIZE = 1;
        private const int MAX_SIZE = 200;

        /// <summary>
        ///     The list of standard glyphs to preload.
        /// </summary>
        private static uint[] m_standardGlyphs;

        /// <summary>
        /// One-pixel gap kept between slots and from the top and left page edges; GetGlyphsPerPage
        /// subtracts it twice per axis.
        /// </summary>
        private readonly ipoint m_borderSize;

        /// <summary>
        /// All pages share the size m_texturePageSize; each GlyphTextureSlot points back at the
        /// page it lives on.
        /// </summary>
        private readonly List<TextureRef> m_texturePages;

        internal Face TypeFace;

        public float RequestedSize { get; private set; }

        public bool UsesReplacementGlyphs { get; private set; }

        /// <summary>
        /// Larger of the face's line height and the tallest glyph bitmap seen, e.g. a face height
        /// of 18 with a 20-row glyph gives 20.
        /// </summary>
        public int FontHeight { get { return Math.Max( m_cachedHeight, MaxGlyphHeight ); } }

        internal int MaxGlyphWidth { get; private set; }

        internal int MaxGlyphHeight { get; private set; }

        /// <summary>
        /// Front holds the most recently used slot; GetGlyph takes the last node for a glyph
        /// without a slot and moves it to the front.
        /// </summary>
        private LinkedList<GlyphTextureSlot> TextureSlotCache { get; set; }

        /// <summary>
        /// Keyed by requested code point; entries can also be glyphs owned by a replacement font,
        /// which GetGlyph stores here under the requested code.
        /// </summary>
        private Dictionary<uint, CachedGlyph> GlyphCache { get; set; }

        /// <summary>
        /// Face metrics in pixels after fixedToInt; a height of 0 means "not measured", which
        /// forces SetTypeFaceSize to set the character size again.
        /// </summary>
        private int m_cachedHeight;
        internal int m_cachedDescender;
        private int m_cachedAscender;

        public string FamilyName { get { return TypeFace == null ? "" : TypeFace.FamilyName; } }

        /// <summary>
        /// Number of slots created so far across all pages.
        /// </summary>
        private int m_glyphSlotCount;

        /// <summary>
        /// Position where the next slot would go on the last page, so ExtendStorage continues from
        /// where PreloadStorage or a previous ExtendStorage stopped.
        /// </summary>
        private int m_nextSlotX;
        private int m_nextSlotY;

        private int m_texturePageSize;

        /// <summary>
        /// Only set from a descriptor; when both are false, PushFreetypeConfiguration and
        /// PopFreetypeConfiguration do nothing.
        /// </summary>
        private bool m_shouldChangeInterpreter;
        private bool m_shouldChangeWarpHinting;

        /// <summary>
        /// Only true when a descriptor asks for it; without a descriptor no kerning tables are
        /// built and advances are used unadjusted.
        /// </summary>
        private bool m_applyKerning;

        /// <summary>
        /// Zero means the desktop's horizontal DPI is used for both axes in SetTypeFaceSize.
        /// </summary>
        public readonly uint DPIOverride;
        /// <summary>
        ///     This will be null if no descriptor was supplied.
        /// </summary>
        public readonly FaceOpDescriptor FaceDescriptor;

        /// <summary>
        ///     Pushing and popping config is an expensive stack operation on the font manager, so we
        ///     hang onto the config counter here.
        /// </summary>
        private int m_configCount;

        /// <summary>
        /// Changing the mode drops every cached glyph's slot so the next GetGlyph with slot
        /// updating re-renders it in the new mode; metrics and kerning stay cached.
        /// </summary>
        public eRenderMode RenderMode  {
            get { return m_renderMode; }
            set {
                if( m_renderMode != value ) {
                    m_renderMode = value;
                    foreach( var pair in GlyphCache ) {
                        pair.Value.slot = null;
                    }
                }
            }
        }

        public LoadFlags LoadFlags { get; private set; }

        public LoadTarget LoadTarget { get; private set; }

        /// <summary>
        /// Builds the default preload alphabet and re-reads it from the localised strings each time
        /// the language changes.
        /// </summary>
        static FontTTF()
        {
            // Distinct removes repeated characters so the array length is a true count of
            // different glyphs for page sizing.
            m_standardGlyphs      = "!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{}|~▯�™©"
                .ToCharArray().Distinct().Select( _ch => (uint)_ch ).ToArray();

            // A change only replaces the shared array; fonts already built keep their slots, and
            // only later PreloadStorage and SetMaxGlyphSize calls see the new alphabet.
            Language.OnChange += _ => UpdateLanguage();
        }

        /// <summary>
        /// Takes the alphabet from the "Font_TTF_BaseAlphabet" string, falling back to plain ASCII
        /// punctuation, digits and letters when it is missing or empty.
        /// </summary>
        private static void UpdateLanguage() {
            var alphabet = Language.GetString( "Font_TTF_BaseAlphabet" );
            if( string.IsNullOrEmpty( alphabet ) ) {
                alphabet = "!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{}|~";
            }

            m_standardGlyphs = alphabet.ToCharArray().Distinct().Select( _ch => (uint)_ch ).ToArray();
        }

        /// <summary>
        /// The order of steps matters: the cache must exist before RenderMode is set, the size and
        /// flags must be known before PreloadStorage measures glyphs, and storage must exist before
        /// glyphs are rendered into it.
        /// </summary>
        internal FontTTF( Face _typeface, float _fontSize, FaceOpDescriptor _descriptor, eRenderMode _renderMode, bool _allocateStandards = true, uint _dpioverride = 0 )
        {
            try {
                DPIOverride = _dpioverride;

                GlyphCache = new Dictionary<uint, CachedGlyph>();
                m_texturePages = new List<TextureRef>( 1 );

                // The setter walks GlyphCache when the value differs from the Mono default, which
                // is why the dictionary is created just above.
                RenderMode = _renderMode;

                if( _descriptor != null ) {
                    // Copied so later changes to the caller's descriptor do not affect this font.
                    FaceDescriptor = new FaceOpDescriptor( _descriptor );
                    LoadFlags = FaceDescriptor.GlyphOps;
                    LoadTarget = FaceDescriptor.Hinting;

                    // An Interpreter value of 0 means no override; any other value is applied in
                    // PushFreetypeConfiguration.
                    m_shouldChangeInterpreter = _descriptor.Interpreter != 0;
                    m_shouldChangeWarpHinting = _descriptor.WarpHinting;

                    m_applyKerning = _descriptor.ApplyKerning;

                }
                else {
                    LoadFlags = 0;
                    // Without a descriptor the load target follows the render mode: RegularDarkBg
                    // loads for Normal, every other mode loads for Mono.
                    LoadTarget = _renderMode == eRenderMode.RegularDarkBg ? LoadTarget.Normal : LoadTarget.Mono;
                }

                TypeFace = _typeface;
                // e.g. 0.5 becomes 1 and 250 becomes 200.
                RequestedSize = ClampFontSize(_fontSize);

                m_borderSize = new ipoint( 1, 1 );

                if( _allocateStandards ) {
                    var standGlyphs = m_standardGlyphs;
                    // PreloadStorage also measures MaxGlyphWidth and MaxGlyphHeight and creates
                    // TextureSlotCache, which UpdateGlyphs and GetGlyph need before any glyph is
                    // placed.
                    PreloadStorage( standGlyphs.Length );

                    UpdateGlyphs( standGlyphs );
                }
                else {
                    //Preload enough to handle the extra character we're going to give it.
                    PreloadStorage( 1 );
                }
            }
            catch( FreeTypeException ex ) {
                // Logs with "<NULL>" as the family when no face was given, then rethrows so
                // construction still fails.
                Log.WriteLine( eLog.Error, "Error in font \"{0}\": {1}", _typeface == null ? "<NULL>" : _typeface.FamilyName, ex.Message );
                YYDebug.BreakDebugger();
                throw;
            }
        }

        /// <summary>
        /// Worked examples: 0.5 returns 1, 250 returns 200, 12.5 is returned unchanged; fractional
        /// sizes within range are kept.
        /// </summary>
        private static float ClampFontSize( float _fontSize ) {
            // state machines allow weird font sizes. ensure the sizes are valid!
            if( _fontSize < MIN_SIZE ) {
                return MIN_SIZE;
            }

            if( _fontSize > MAX_SIZE ) {
                return MAX_SIZE;
            }

            return _fontSize;
        }

        /// <summary>
        /// Null or empty arrays are ignored; otherwise only codes not yet in m_characters are
        /// processed by UpdateGlyphs.
        /// </summary>
        internal void RequestCharacters( uint[] _requestedChars, bool _allowReplacements = true )
        {
            if( _requestedChars == null || _requestedChars.Length == 0 ) {
                return;
            }

            UpdateGlyphs( _requestedChars, _allowReplacements );
        }

        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        private int fixedToInt( Fixed26Dot6 _value )
        {
            if( FaceDescriptor == null ) {
                return _value.ToInt32();
            }

            switch( FaceDescriptor.PointConversion ) {
                case ePointToIntRounding.Floor:
                    return _value.Floor();

                case ePointToIntRounding.Round:
                    return _value.Round();

                case ePointToIntRounding.Ceil:
                    return _value.Ceiling();

                default:
                    return _value.ToInt32();
            }
        }

        /// <summary>
        /// Drops all pages and glyphs and rebuilds empty storage, optionally for a new face;
        /// previously requested codes are forgotten, so they are rendered again on their next
        /// request.
        /// </summary>
        public void ResetFont( Face _typeface = null )
        {
            if( _typeface != null ) {
                TypeFace = _typeface;
            }

            // Zero forces SetTypeFaceSize to set the character size again on what may be a
            // different face.
            m_cachedHeight = 0;

            for( int i = 0, len = m_texturePages.Count; i < len; i++ ) {
                var texturePage = m_texturePages[i];
                TextureRef.DisposeTexture( ref texturePage );
            }
            GlyphCache = new Dictionary<uint, CachedGlyph>();
            m_texturePages.Clear();
            GlyphCache.Clear();

            // The old request count is read before m_characters is cleared so the new storage has
            // room for the same number of glyphs.
            PreloadStorage( m_characters.Count );
            m_characters.Clear();
        }

        /// <summary>
        /// Sets the face's character size only when the height is unknown or the face's current
        /// height no longer matches the cached one, then refreshes height, descender and ascender.
        /// </summary>
        private void SetTypeFaceSize() {
            PushFreetypeConfiguration();

            var ftSize = TypeFace.Size;

            if( m_cachedHeight == 0 || fixedToInt( ftSize.Metrics.Height ) != m_cachedHeight ) {
                // The same resolution is used for both axes; a nonzero DPIOverride wins over the
                // desktop value.
                uint res = (uint)DesktopManager.CurrentDpiX;
                if( DPIOverride != 0 ) res = DPIOverride;

                // A width of 0 lets FreeType use the height value for the width as well.
                TypeFace.SetCharSize( (Fixed26Dot6)0, new Fixed26Dot6( RequestedSize ), res, res );

                // The Size object read before the change is disposed before a fresh one is fetched
                // for the new metrics.
                ftSize.Dispose();
                ftSize = TypeFace.Size;
                m_cachedHeight   = fixedToInt( ftSize.Metrics.Height );
                m_cachedDescender= fixedToInt( ftSize.Metrics.Descender );
                m_cachedAscender = fixedToInt( ftSize.Metrics.Ascender );
            }
            ftSize.Dispose();

            PopFreetypeConfiguration();
        }

        /// <summary>
        /// Creates the first page, doubling its size from 256 until one page holds the whole
        /// standard alphabet, then lays out _preloadGlyphCount slots row by row, starting new pages
        /// when one fills.
        /// </summary>
        private void PreloadStorage( int _preloadGlyphCount )
        {
            var texturePageSize = 256;
            SetTypeFaceSize();
            SetMaxGlyphSize();
            // e.g. a 20x24 maximum glyph on 256 gives (254/21)*(254/25) = 12*10 = 120 slots; an
            // alphabet of 150 would push the size to 512, giving 24*20 = 480.
            var glyphsPerPage = GetGlyphsPerPage( texturePageSize );
            while( glyphsPerPage < m_standardGlyphs.Length ) {
                texturePageSize = texturePageSize * 2;
                glyphsPerPage = GetGlyphsPerPage( texturePageSize );
            }

            // The slot count follows the caller's request, not the alphabet size used to pick the
            // page size.
            m_glyphSlotCount = _preloadGlyphCount;

            // Starts at -1 because the loop condition pre-increments, so the first slot gets index
            // 0.
            var ch = -1;
            var numPages = 1;
            var x = 0;
            var y = 0;

            TextureSlotCache = new LinkedList<GlyphTextureSlot>();
            // numPages is raised inside the loop when a page fills, which keeps this loop going to
            // create the next page.
            for( var p = 0; p < numPages; ++p )
            {
                var newTexture = TextureManager.CreateEmpty( new ImageRef( texturePageSize, texturePageSize, false ), RendererTextureFlags.RenderTargetReadable | RendererTextureFlags.Region );
                m_texturePages.Add( newTexture );

                newTexture.ActualTexture.ClearRegion( new irect( 0, 0, newTexture.width, newTexture.height, true ), new Colour( CLEAR_COLOR ) );

                x = m_borderSize.x;
                y = m_borderSize.y;

                while( ( ch = ch + 1 ) < m_glyphSlotCount ) {
                    var newGlyphSlot = new GlyphTextureSlot {
                        TexturePage = m_texturePages[p],
                        regionWidth = MaxGlyphWidth,
                        regionHeight = MaxGlyphHeight,
                        loc = new ipoint( x, y )
                    };

                    TextureSlotCache.AddLast( newGlyphSlot );

                    // Steps one slot plus border to the right; once x passes the page size minus a
                    // slot width, the row wraps, e.g. with 20-wide slots on 256, x goes 1, 22, 43
                    // and wraps after passing 236.
                    x += MaxGlyphWidth + m_borderSize.x;
                    if( x > ( texturePageSize - MaxGlyphWidth ) ) {
                        x = m_borderSize.x;
                        y += MaxGlyphHeight + m_borderSize.y;
                    }
                    // A page ends when the next row would overflow the bottom, or after each
                    // glyphsPerPage slots; index 0 is excluded so the first slot never triggers
                    // it.
                    if( y + MaxGlyphHeight > texturePageSize || ( ch != 0 && ( ch % glyphsPerPage ) == 0 ) ) {
                        numPages++;
                        break;
                    }
                }

                // All requested slots are placed, so no further page is needed.
                if( ch >= m_glyphSlotCount ) {
                    break;
                }
            }

            // Saved so ExtendStorage continues on the same page at the same position.
            m_nextSlotX = x;
            m_nextSlotY = y;

            // Kept so ExtendStorage creates pages of the same size.
            m_texturePageSize = texturePageSize;
        }

        /// <summary>
        /// Appends _size more slots after the existing ones, continuing on the last page from the
        /// saved position and adding pages of the same size when a page fills.
        /// </summary>
        private void ExtendStorage( int _size )
        {
            var glyphsPerPage = GetGlyphsPerPage( m_texturePageSize );

            // Zero happens when a glyph is larger than a page on either axis; no slots are added
            // in that case.
            if( glyphsPerPage == 0 ) {
                YYDebug.BreakDebugger( "Font glyphs per page is 0" );
                return;
            }

            // Continues slot numbering from the last existing slot so the per-page count check
            // lines up with PreloadStorage's numbering.
            var ch = m_glyphSlotCount - 1;
            m_glyphSlotCount += _size;

            // Iteration starts at the last existing page; numPages is raised inside the loop each
            // time a page fills.
            var firstNewPageIdx = m_texturePages.Count - 1;
            var numPages = firstNewPageIdx;

            var x = m_nextSlotX;
            var y = m_nextSlotY;

            // Applies the same end-of-page tests to the first new slot, so a fresh page is created
            // up front when the last page is already full.
            var nextTextureRequired = ( y + MaxGlyphHeight > m_texturePageSize ) || ( ch != 0 && ( ch % glyphsPerPage == 0 ) );
            for( var p = firstNewPageIdx; p <= numPages; ++p )
            {
                if( nextTextureRequired )
                {
                    var newTexture = TextureManager.CreateEmpty( new ImageRef( m_texturePageSize, m_texturePageSize, false ), RendererTextureFlags.RenderTargetReadable | RendererTextureFlags.Region );
                    m_texturePages.Add( newTexture );

                    newTexture.ActualTexture.ClearRegion( new irect( 0, 0, newTexture.width, newTexture.height, true ), new Colour( CLEAR_COLOR ) );

                    x = m_borderSize.x;
                    y = m_borderSize.y;
                }

                while( ( ch = ch + 1 ) < m_glyphSlotCount )
                {
                    var newGlyphSlot = new GlyphTextureSlot
                    {
                        TexturePage = m_texturePages[m_texturePages.Count - 1],
                        regionWidth = MaxGlyphWidth,
                        regionHeight = MaxGlyphHeight,
                        loc = new ipoint( x, y )
                    };

                    TextureSlotCache.AddLast( newGlyphSlot );

                    x += MaxGlyphWidth + m_borderSize.x;
                    // The row wraps when x passes the page size minus a slot width plus border, so
                    // the next slot and its gap still fit on the row.
                    if( x > ( m_texturePageSize - ( MaxGlyphWidth + m_borderSize.x ) ) ) {
                        x = m_borderSize.x;
                        y += MaxGlyphHeight + m_borderSize.y;
                    }
                    // Marks that the next pass must create a page before placing more slots.
                    if( y + MaxGlyphHeight > m_texturePageSize || ( ch != 0 && ( ch % glyphsPerPage ) == 0 ) ) {
                        numPages++;
                        nextTextureRequired = true;
                        break;
                    }
                }

                if( ch >= m_glyphSlotCount ) {
                    break;
                }
            }

            // Saved for the next extension.
            m_nextSlotX = x;
            m_nextSlotY = y;
        }

        /// <summary>
        /// Renders each standard alphabet glyph in order and keeps the widest bitmap width and
        /// tallest row count as the uniform slot size; the loop condition ends the walk at the
        /// first character the face has no glyph for.
        /// </summary>
        private void SetMaxGlyphSize() {
            PushFreetypeConfiguration();

            // Set for the duration of the walk and cleared again before returning.
            TypeFace.DontThrowExecutionTooLong = true;

            SetTypeFaceSize();

            var currChar = 0;
            var ch = m_standardGlyphs[currChar];

            MaxGlyphWidth = 0;
            MaxGlyphHeight = 0;

            var glyphIndex = TypeFace.GetCharIndex( ch );
            var poisoned = false;
            while( glyphIndex != 0 )
            {
                var loadGlyph = false;
                try {
                    // Any exception is logged below and leaves loadGlyph false, which sends the
                    // glyph down the replacement path.
                    loadGlyph = TypeFace.LoadGlyph( glyphIndex, LoadFlags, LoadTarget );
                    TypeFace.Glyph.RenderGlyph( TranslateRenderMode() );
                }
                catch( Exception ) {
                    Log.WriteLine( eLog.Warning, "FontFreeType failed to load glyph='" + glyphIndex + "', for face='" + TypeFace.FamilyName + "'" );
                }

                Face typeFaceToUse = TypeFace;
                // The first failure marks the font as using replacement glyphs; the character is
                // then measured from the replacement font when one exists.
                if( !loadGlyph ) {
                    if( !poisoned ) {
                        OnLoadGlyphFailed( "UpdateGlyps(): Execution context too long, potential poison font", this );
                        poisoned = true;
                    }

                    var replacementFont = FontManager.GetReplacementFont( this, ch );
                    if( replacementFont != null ) {
                        typeFaceToUse = replacementFont.TypeFace;
                        typeFaceToUse.LoadChar( ch, LoadFlags, LoadTarget );
                    }
                }

                var bitmap = typeFaceToUse.Glyph.Bitmap;
                // Bitmap size is preferred; the outline metrics are used only when there is no
                // bitmap.
                var width = bitmap?.Width ?? fixedToInt( typeFaceToUse.Glyph.Metrics.Width );
                var height = bitmap?.Rows ?? fixedToInt( typeFaceToUse.Glyph.Metrics.Height );

                MaxGlyphWidth = width > MaxGlyphWidth ? width : MaxGlyphWidth;
                MaxGlyphHeight = height > MaxGlyphHeight ? height : MaxGlyphHeight;

                // Stops after the last alphabet entry even if every character was found.
                currChar++;
                if( currChar == m_standardGlyphs.Length ) {
                    break;
                }
                ch = m_standardGlyphs[currChar];
                glyphIndex = TypeFace.GetCharIndex( ch );
            }

            TypeFace.DontThrowExecutionTooLong = false;
            PopFreetypeConfiguration();
        }

        /// <summary>
        /// Slots that fit along each axis after the outer borders, multiplied, e.g. a 256 page with
        /// 1-pixel borders and 20x24 glyphs gives 254/21 = 12 by 254/25 = 10, so 120.
        /// </summary>
        private int GetGlyphsPerPage( int _texturePageSize ) {
            var x = ( _texturePageSize - 2 * m_borderSize.x ) / ( MaxGlyphWidth + m_borderSize.x );
            var y = ( _texturePageSize - 2 * m_borderSize.y ) / ( MaxGlyphHeight + m_borderSize.y );

            return x * y;
        }

        /// <summary>
        /// Records new codes, loads each glyph's metrics and kerning into GlyphCache, then places
        /// them in texture slots; if any new glyph exceeds the current slot size, all slots are
        /// rebuilt and every requested code is rendered again.
        /// </summary>
        private void UpdateGlyphs( uint[] _requestedChars, bool _allowReplacements = true )
        {
            SetTypeFaceSize();

            // non-allocated characters only unless we need to clear and redraw from scratch!
            uint[] chars;
            if( _requestedChars.Any() ) {
                // Codes already requested are skipped, and if nothing is new the method returns
                // before touching FreeType.
                var chrsToUpdate = _requestedChars.Where( _ch => !m_characters.Contains( _ch ) ).ToList();
                var numChars = chrsToUpdate.Count;
                if( numChars == 0 ) {
                    return;
                }
                // Distinct removes duplicates within the same request, e.g. "aab" adds 'a' and 'b'
                // once each.
                chars = numChars > 1 ? chrsToUpdate.Distinct().ToArray() : chrsToUpdate.ToArray();
                foreach( var ch in chars ) {
                    m_characters.Add( ch );
                }
            }
            else {
                return;
            }

            var needRefresh = false;
            var charCount = chars.Length;

            PushFreetypeConfiguration();
            TypeFace.DontThrowExecutionTooLong = true;

            var poisoned = false;
            for ( var i = 0; i < charCount; ++i )
            {
                var key = chars[i];

                var glyphIndex = TypeFace.GetCharIndex( key );

                // Index 0 means the face lacks the character; no cache entry is made, but the code
                // stays in m_characters, so GetGlyph later takes the replacement path.
                if( glyphIndex == 0 ) {
                    continue;
                }

                // A load failure flags the font once and skips the glyph, leaving it without a
                // cache entry.
                if( !TypeFace.LoadGlyph( glyphIndex, LoadFlags, LoadTarget ) ) {
                    if( !poisoned ) {
                        OnLoadGlyphFailed( "UpdateGlyps(): Execution context too long, potential poison font", this );
                        poisoned = true;
                    }
                    continue;
                }

                TypeFace.Glyph.RenderGlyph( TranslateRenderMode() );

                var metrics = TypeFace.Glyph.Metrics;
                var bitmap = TypeFace.Glyph.Bitmap;
                var width = bitmap?.Width ?? fixedToInt( metrics.Width );
                var height = bitmap?.Rows ?? fixedToInt( metrics.Height );

                // A larger glyph grows the slot size, which makes every existing slot too small
                // and triggers the full refresh below.
                if( width > MaxGlyphWidth || height > MaxGlyphHeight ) {
                    needRefresh = true;

                    MaxGlyphWidth = Math.Max( MaxGlyphWidth, width );
                    MaxGlyphHeight = Math.Max( MaxGlyphHeight, height );
                }

                var newGlyph = new CachedGlyph( this )
                {
                    character = key,
                    index = glyphIndex,
                    width = width,
                    advance = fixedToInt( metrics.HorizontalAdvance ),
                    bearing = new ipoint( fixedToInt( metrics.HorizontalBearingX ), fixedToInt( metrics.HorizontalBearingY ) ),
                    height = height,
                    uv = new point[2],
                };

                // For each face character, the horizontal kerning of this glyph followed by that
                // character is stored when nonzero, keyed by the following character's code; the
                // cost grows with the size of the face's character map.
                if( TypeFace.HasKerning && m_applyKerning ) {

                    newGlyph.Kerning = new Dictionary<uint, int>();
                    uint otherGlyphIndex;
                    var prevChar = TypeFace.GetFirstChar( out otherGlyphIndex );
                    while( otherGlyphIndex != 0 ) {
                        // The new glyph is the left member of each pair.
                        var kerningDistance = fixedToInt( TypeFace.GetKerning( newGlyph.index, otherGlyphIndex, KerningMode.Default ).X );

                        if( kerningDistance != 0 ) {
                            newGlyph.Kerning.Add( prevChar, kerningDistance );
                        }

                        prevChar = TypeFace.GetNextChar( prevChar, out otherGlyphIndex );
                    }
                }

                GlyphCache.Add( key, newGlyph );
            }

            TypeFace.DontThrowExecutionTooLong = false;

            // Refresh: slot layout starts over at the top-left of the existing pages, which are
            // wiped, and every glyph is given a new slot at the new size.
            if( needRefresh ) {
                m_glyphSlotCount = 0;

                TextureSlotCache.Clear();
                m_nextSlotX = m_borderSize.x;
                m_nextSlotY = m_borderSize.y;
                foreach( var glyph in GlyphCache.Values ) {
                    MaxGlyphHeight = Math.Max( MaxGlyphHeight, glyph.height );
                    MaxGlyphWidth = Math.Max( MaxGlyphWidth, glyph.width );
                    // Clearing the slot makes GetGlyph take and render a fresh slot for the glyph.
                    glyph.slot = null;
                }

                //Clear the bitmaps.
                foreach( var texturePage in m_texturePages ) {
                    texturePage.ActualTexture.ClearRegion( new irect( 0, 0, texturePage.width, texturePage.height, true ), new Colour( CLEAR_COLOR ) );
                }

                //Extend texture(s) to cope with the additional characters.
                //Each character needs caching.
                ExtendStorage( m_characters.Count );
                // Includes codes the face has no glyph for, so their replacement glyphs are looked
                // up again.
                foreach( var chr in m_characters ) {
                    GetGlyph( chr, _updateTextureSlotCache: true, _allowReplacements: _allowReplacements );
                }
            }
            else {
                // We need to extend the storage capacity, if we need to, to cope with the additional characters.
                if( m_characters.Count > m_glyphSlotCount ) {
                    // Extends by the number of newly added codes once the requests outgrow the
                    // slots made so far.
                    ExtendStorage( chars.Length );
                }

                //Each character needs caching
                foreach( var chr in _requestedChars ) {
                    // The whole request is walked, so codes that were already cached just have
                    // their slots moved to the front of TextureSlotCache.
                    GetGlyph( chr, _updateTextureSlotCache: true, _allowReplacements: _allowReplacements );
                }
            }

            PopFreetypeConfiguration();
        }

        //This converts our enum into the freetype one
        private RenderMode TranslateRenderMode() {
            // RegularDarkBg and any other unlisted mode render as Normal.
            switch( m_renderMode ) {
                case eRenderMode.Mono: return SharpFont.RenderMode.Mono;
                case eRenderMode.Lcd: return SharpFont.RenderMode.Lcd;
                case eRenderMode.VerticalLcd: return SharpFont.RenderMode.VerticalLcd;
                default: return SharpFont.RenderMode.Normal;
            }

        }

        /// <summary>
        /// Renders one glyph into a slot: clears the slot, reloads the glyph, rasterises it,
        /// uploads it as RGBA and sets its texture coordinates. Returns false only when the glyph
        /// cannot be loaded.
        /// </summary>
        private bool CacheGlyphImage( GlyphTextureSlot _slot, CachedGlyph _glyph )
        {
            SetTypeFaceSize();

            var texturePage = _slot.TexturePage;

            // Clears to transparent so nothing from the slot's previous glyph remains around a
            // smaller new one.
            texturePage.ActualTexture.ClearRegion( new irect( _slot.loc.x, _slot.loc.y, _slot.regionWidth, _slot.regionHeight, true ), new Colour( 0u ) );

            var face = TypeFace;
            // Glyphs borrowed from a replacement font carry that font's glyph index, so they must
            // be loaded from that font's face.
            if( _glyph.font != this ) {
                face = _glyph.font.TypeFace;
            }

            if( !face.LoadGlyph( _glyph.index, LoadFlags, LoadTarget ) ) {
                OnLoadGlyphFailed( "CacheGlyphImage(): Execution context too long, potential poison font", this );
                // The texture should already be blank for this character.
                return false;
            }

            // Control characters and empty glyphs stay invisible.
            if( !IsAControlCharacter( _glyph.character ) && _glyph.width != 0 && _glyph.height != 0 ) {
                try {
                    face.Glyph.RenderGlyph( TranslateRenderMode() );
                    var bitmap = face.Glyph.Bitmap;

                    // After rendering, the bearing becomes the bitmap's left and top offsets,
                    // which DrawTextLtoR uses to place the quad.
                    _glyph.bearing.x = face.Glyph.BitmapLeft;
                    _glyph.bearing.y = face.Glyph.BitmapTop;

                    var width = bitmap.Width;
                    var height = bitmap.Rows;
                    // Four bytes per pixel for the full slot, e.g. a 20x24 slot needs 1920 bytes.
                    var rgba = new byte[_slot.regionWidth * 4 * _slot.regionHeight];

                    bitmap.ToARGBByteArray( 255, 255, 255, 255, width, height, _slot.regionWidth, _slot.regionHeight, rgba );

                    // The whole slot region is uploaded, including the padding beyond the glyph's
                    // bitmap.
                    texturePage.ActualTexture.UpdateRegion( 0, new irect( _slot.loc.x, _slot.loc.y, _slot.regionWidth, _slot.regionHeight, true ), rgba );
                }
                catch( Exception e ) {
                    // A rendering error is only logged; texture coordinates are still set and the
                    // method still reports success.
                    YYDebug.PrintException( "Failed to render glyph '" + ((char)_glyph.character) + "' of face " + TypeFace.FamilyName + "(" + TypeFace.StyleName + ", " + TypeFace.StyleFlags + ", " + RequestedSize + ")", e );
                }
            }

            // The coordinates cover the glyph's own width and height, not the whole slot, e.g. a
            // 10x14 glyph at (22,1) on a 256 page gives (22/256, 1/256) to (32/256, 15/256).
            _glyph.uv[0] = new point( (float)_slot.loc.x / (float)texturePage.width, (float)_slot.loc.y / (float)texturePage.height );
            _glyph.uv[1] = new point( (float)( _slot.loc.x + _glyph.width ) / (float)texturePage.width, (float)( _slot.loc.y + _glyph.height ) / (float)texturePage.height );
            return true;
        }

        /// <summary>
        /// Returns the cached glyph for a code, requesting it first if it is new. With
        /// _updateTextureSlotCache, a glyph without a slot is rendered into a recycled slot, and
        /// one with a slot is moved to the front. A missing glyph falls back to a replacement font,
        /// or to this font's '?', and the result is cached under the requested code.
        /// </summary>
        public CachedGlyph GetGlyph( uint _chr, bool _updateTextureSlotCache = false, bool _allowReplacements = true )
        {
            if( !m_characters.Contains( _chr ) ) {
                // This can re-enter through UpdateGlyphs, which calls GetGlyph again for the same
                // code; that inner call finds the code already in m_characters.
                RequestCharacters( new[] { _chr }, _allowReplacements );
            }
            PushFreetypeConfiguration();

            TypeFace.DontThrowExecutionTooLong = true;
            CachedGlyph res;
            var shouldUseReplacementGlyph = false;
            if( GlyphCache.TryGetValue(_chr, out res)) {
                if( _updateTextureSlotCache ) {
                    if( res.slot == null ) {
                        // Takes the least recently used slot; Enumerable.Last needs at least one
                        // slot in the list and throws when it is empty.
                        var recycledTextureSlot = TextureSlotCache.Last();
                        TextureSlotCache.Remove( recycledTextureSlot );
                        TextureSlotCache.AddFirst( recycledTextureSlot );
                        // The slot is only kept on success; on failure a replacement glyph is used
                        // instead.
                        if( CacheGlyphImage( recycledTextureSlot, res ) ) {
                            res.slot = recycledTextureSlot;
                        }
                        else {
                            shouldUseReplacementGlyph = true;
                        }
                    }
                    else {
                        // A glyph that already has a slot just moves to the front so it is the
                        // last to be recycled.
                        TextureSlotCache.Remove( res.slot );
                        TextureSlotCache.AddFirst( res.slot );
                    }
                }
            }
            else {
                // Control characters are never replaced, so for them the result stays null.
                shouldUseReplacementGlyph = _allowReplacements && !IsAControlCharacter( _chr );
            }
            TypeFace.DontThrowExecutionTooLong = false;

            if( shouldUseReplacementGlyph ) {
                var replacementFont = FontManager.GetReplacementFont( this, _chr );
                // If the replacement was null we're probably building the default replacement font, which will be missing "?".
                if( replacementFont == null ) {
                    // '?' is requested with replacements off, so this fallback cannot recurse into
                    // another replacement lookup.
                    res = GetGlyph( '?', false, false );
                }
                else {
                    res = replacementFont.GetGlyph( _chr, _updateTextureSlotCache, _allowReplacements );
                }
                
                if( res != null ) {
                    // Caching under the requested code makes later lookups return the replacement
                    // directly.
                    GlyphCache[_chr] = res;
                }
            }

            PopFreetypeConfiguration();
            return res;
        }
        
        /// <summary>
        /// Flags the font so callers can see that replacement glyphs are in use, and writes the
        /// reason to the console.
        /// </summary>
        private static void OnLoadGlyphFailed( string _error, FontTTF _font )
        {
            // Set this flag so we can check it at the FontManager level.
            _font.UsesReplacementGlyphs = true;

            Console.WriteLine( "Failed to load font glyph in \"{0}\": {1}", _font.TypeFace.FamilyName, _error );
        }

        /// <summary>
        /// Codes above 0xFFFF do not fit in a char and are treated as non-control; e.g. 0x0A
        /// returns true, 0x41 returns false.
        /// </summary>
        private static bool IsAControlCharacter(uint _chr)
        {
            if (_chr > 0xFFFF) {
                return false; // With surrogate pairs we can only have partial data, so we can't actually return anything usefull.
            }

            if( char.GetUnicodeCategory( (char)_chr ) == UnicodeCategory.Control ) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits text into text elements: a single UTF-16 unit gives its code, a surrogate pair
        /// gives the combined code point, and any other multi-unit element, such as a letter plus
        /// combining mark, gives one code per unit.
        /// </summary>
        private static List<uint> GetFinalGlyphList(string _text) {
            var glyphIndexed = new List<uint>( _text.Length );

            if( string.IsNullOrEmpty( _text ) ) {
                return glyphIndexed;
            }

            var textElementEnumerator = StringInfo.GetTextElementEnumerator( _text );
            while( textElementEnumerator.MoveNext() ) {
                var textElement = textElementEnumerator.GetTextElement();
                if( textElement.Length == 1 ) {
                    glyphIndexed.Add( textElement[0] );
                }
                else if( char.IsLowSurrogate( textElement[0] ) ) {
                    // Handles a pair stored low-first by swapping the order passed to
                    // ConvertToUtf32.
                    glyphIndexed.Add( (uint)char.ConvertToUtf32( textElement[1], textElement[0] ) );
                }
                else if( char.IsHighSurrogate( textElement[0] ) ) {
                    glyphIndexed.Add( (uint)char.ConvertToUtf32( textElement[0], textElement[1] ) );
                }
                else {
                    glyphIndexed.AddRange( textElement.Select( t => (uint)t ) );
                }
            }
            return glyphIndexed;
        }

        /// <summary>
        /// A code point plus the number of UTF-16 units it came from.
        /// </summary>
        struct SGlyphIndex {
            public uint glyphIndex;
            public uint charCount;

            public SGlyphIndex( uint _glyphIndex, uint _charCount ) {
                glyphIndex = _glyphIndex;
                charCount = _charCount;
            }
        }
        /// <summary>
        /// An advance in pixels plus the number of UTF-16 units it covers, so callers can map
        /// widths back to string positions.
        /// </summary>
        public struct SGlyphWidth {
            public float glyphWidth;
            public uint charCount;

            public SGlyphWidth( float _width, uint _charCount ) {
                glyphWidth = _width;
                charCount = _charCount;
            }
        }

        /// <summary>
        /// Same split as GetFinalGlyphList, but records 1 or 2 units per entry; the units of a
        /// combining sequence each get their own entry with a count of 1.
        /// </summary>
        private static List<SGlyphIndex> GetFinalGlyphList_CharCount( string _text ) {
            var glyphIndexed = new List<SGlyphIndex>( _text.Length );

            if( string.IsNullOrEmpty( _text ) ) {
                return glyphIndexed;
            }

            var textElementEnumerator = StringInfo.GetTextElementEnumerator( _text );
            while( textElementEnumerator.MoveNext() ) {
                var textElement = textElementEnumerator.GetTextElement();
                if( textElement.Length == 1 ) {
                    glyphIndexed.Add( new SGlyphIndex( textElement[0], 1 ) );
                }
                else if( char.IsLowSurrogate( textElement[0] ) ) {
                    glyphIndexed.Add( new SGlyphIndex( (uint)char.ConvertToUtf32( textElement[1], textElement[0] ), 2 ) );
                }
                else if( char.IsHighSurrogate( textElement[0] ) ) {
                    glyphIndexed.Add( new SGlyphIndex( (uint)char.ConvertToUtf32( textElement[0], textElement[1] ), 2 ) );
                }
                else {
                    foreach( var t in textElement ) {
                        glyphIndexed.Add( new SGlyphIndex( t, 1 ) );
                    }
                }
            }
            return glyphIndexed;
        }

        /// <summary>
        /// One entry per nonzero code, holding its kerning-adjusted advance and unit count, e.g.
        /// "A" followed by a surrogate-pair emoji gives two entries with counts 1 and 2.
        /// </summary>
        public List<SGlyphWidth> GetGlyphWidths( string _text ) {
            var glyphIndices = GetFinalGlyphList_CharCount( _text );
            
            var numGlyphs = glyphIndices.Count;
            var glyphWidths = new List<SGlyphWidth>();

            for( var glyphNum = 0; glyphNum < numGlyphs; ++glyphNum ) {
                var currGlyph = glyphIndices[glyphNum].glyphIndex;

                if( currGlyph != 0 ) {
                    // The last entry has no following code, so 0 is passed and no kerning is
                    // applied.
                    var nextGlyph = (uint)( glyphNum < numGlyphs - 1 ? glyphIndices[glyphNum + 1].glyphIndex : 0 );

                    var glyphAdvance = GetKerningAdjustedAdvance( currGlyph, nextGlyph );

                    glyphWidths.Add( new SGlyphWidth( glyphAdvance, glyphIndices[glyphNum].charCount ) );
                }
            }

            return glyphWidths;
        }

        /// <summary>
        /// Sums unscaled kerning-adjusted advances over the whole string, e.g. 'A' and 'V' with
        /// advances of 10 and a kerning of -2 give 18.
        /// </summary>
        public float GetWidth( string _text ) {
            var width = 0f;

            // if we're a text object, we should probably run this through our formatting!
            var glyphIndices = GetFinalGlyphList( _text );
            var numGlyphs = glyphIndices.Count;

            for( int glyphNum = 0, len = numGlyphs; glyphNum < len; ++glyphNum ) {
                var currGlyph = glyphIndices[glyphNum];

                if( currGlyph != 0 ) {
                    var nextGlyph = (uint)( glyphNum < len - 1 ? glyphIndices[glyphNum + 1] : 0 );

                    width += GetKerningAdjustedAdvance( currGlyph, nextGlyph );
                }
            }

            return width;
        }

        /// <summary>
        /// Returns the glyph's bitmap width, not its advance, or 0 when no glyph is found.
        /// </summary>
        public float GetGlyphWidth( uint _chr ) {
            var chrGlyph = GetGlyph( _chr );
            return chrGlyph != null ? chrGlyph.width : 0;
        }

        /// <summary>
        /// Same value as FontHeight, as a float.
        /// </summary>
        public float GetHeight() {
            return Math.Max( m_cachedHeight, MaxGlyphHeight );
        }

        /// <summary>
        /// The face's own line height, without the tallest-glyph adjustment.
        /// </summary>
        public float GetFontDefinedHeight() {
            return m_cachedHeight;
        }

        /// <summary>
        /// Height is one line; embedded newlines are not split.
        /// </summary>
        public void MeasureString( string _text, out float _width, out float _height ) {
            _width = GetWidth( _text );
            _height = FontHeight;
        }

        /// <summary>
        /// Advance of a code plus the kerning stored for the following code; 0 when no glyph
        /// exists, and no kerning is applied when the next code is 0.
        /// </summary>
        private float GetKerningAdjustedAdvance( uint _thisChar, uint _nextChar ) {
            var thischrGlyph = GetGlyph( _thisChar );
            if( thischrGlyph == null ) {
                return 0;
            }

            var advance = thischrGlyph.advance;

            if( thischrGlyph.Kerning != null && _nextChar != 0 ) {
                int kerningadvance;
                if( thischrGlyph.Kerning.TryGetValue( _nextChar, out kerningadvance ) ) {
                    advance += kerningadvance;
                }
            }

            return advance;
        }

        /// <summary>
        /// Right alignment moves x left by the full scaled width and centre alignment by half of
        /// it; right is checked first if both bits are set, and with neither bit x stays put.
        /// </summary>
        private void HorizontalAlignment( string _line, eFontAlign _fontalign, float _scaleX, ref float _x ) {
            if( ( _fontalign & eFontAlign.hAlignRight ) != 0 ) {
                _x -= GetWidth( _line ) * _scaleX;
            }
            else if( ( _fontalign & eFontAlign.hAlignCentre ) != 0 ) {
                _x -= GetWidth( _line ) * _scaleX * 0.5f;
            }
        }

        /// <summary>
        /// Centre moves y up by half the block height and bottom by all of it; centre wins if both
        /// bits are set.
        /// </summary>
        private void VerticalAlignment( eFontAlign _fontalign, ref float _y, float _totalHeight ) {
            if( ( _fontalign & eFontAlign.vAlignCentre ) != 0 ) {
                _y -= _totalHeight * 0.5f;
            }
            else if( ( _fontalign & eFontAlign.vAlignBottom ) != 0 ) {
                _y -= _totalHeight;
            }
        }

        /// <summary>
        /// Emits six vertices for two triangles, top-left, top-right and bottom-right, then
        /// bottom-right, bottom-left and top-left, using uv[0] as the top-left and uv[1] as the
        /// bottom-right corner; only the size is scaled, not the position.
        /// </summary>
        internal static void DrawGlyph( PrimitiveBuilder _builder, CachedGlyph _glyph, int _x, int _y, Colour _col, float _scaleX = 1.0f, float _scaleY = 1.0f ) {
            // Draw the quad as two triangles.

            // Top Left
            _builder.Position( _x, _y );
            _builder.Colour( _col );
            _builder.TextureCoordinate( _glyph.uv[0].x, _glyph.uv[0].y );

            var dimX = _glyph.width * _scaleX;
            var dimY = _glyph.height * _scaleY;

            // Top Right
            _builder.Position( _x + dimX, _y );
            _builder.Colour( _col );
            _builder.TextureCoordinate( _glyph.uv[1].x, _glyph.uv[0].y );

            // Bottom Right
            _builder.Position( _x + dimX, _y + dimY );
            _builder.Colour( _col );
            _builder.TextureCoordinate( _glyph.uv[1].x, _glyph.uv[1].y );

            // "Bottom Right"
            _builder.Position( _x + dimX, _y + dimY );
            _builder.Colour( _col );
            _builder.TextureCoordinate( _glyph.uv[1].x, _glyph.uv[1].y );

            // Bottom Left
            _builder.Position( _x, _y + dimY );
            _builder.Colour( _col );
            _builder.TextureCoordinate( _glyph.uv[0].x, _glyph.uv[1].y );

            // "Top Left"
            _builder.Position( _x, _y );
            _builder.Colour( _col );
            _builder.TextureCoordinate( _glyph.uv[0].x, _glyph.uv[0].y );
        }

        /// <summary>
        /// Draws one line left to right, keeping one builder while consecutive glyphs share a
        /// texture page and starting a new one when the page changes; _currX ends after the last
        /// advance.
        /// </summary>
        private void DrawTextLtoR( string _text, ref float _currX, float _currY, float _sx, float _sy, float _lineHeight, Colour _col ) {
            if( string.IsNullOrEmpty( _text ) ) {
                return;
            }

            var glyphIndices = GetFinalGlyphList( _text );
            var len = glyphIndices.Count;
            PrimitiveBuilder builder = null;
            TextureRef lastTexture = null;
            for( int i = 0; i < len; ++i ) {
                var chr = glyphIndices[i];
                if( chr == 0 ) {
                    continue;
                }

                // Slot updating is requested so the glyph has a rendered slot before its page is
                // read.
                var glyph = GetGlyph( chr, true );

                if( glyph == null ) {
                    continue;
                }

                if( builder == null || lastTexture != glyph.slot.TexturePage ) {
                    if( builder != null ) {
                        builder.End();
                    }
                    // Six vertices per code is enough for the whole line even when every glyph is
                    // on this page.
                    builder = new PrimitiveBuilder( ePrimType.TriList, glyph.slot.TexturePage, VertexFormat.Standard2D, len * 6, "fontDrawing" );
                    lastTexture = glyph.slot.TexturePage;
                }

                float newLineAdjust = ( (float)glyph.bearing.x );
                // Bearing is added unscaled, then floored to whole pixels.
                int x = (int)Math.Floor( _currX + newLineAdjust );

                // Spaces are not drawn but still advance the pen.
                if( chr != ' ' ) {
                    // The baseline sits lineHeight below _currY, e.g. a line top of 100, a height
                    // of 20 and a bearing top of 15 put the quad top at 105.
                    int y = (int)Math.Floor( _currY + ( _lineHeight - glyph.bearing.y ) );
                    DrawGlyph( builder, glyph, x, y, _col, _sx, _sy );
                }
                
                // Add kerning if we're not the last character.
                var advance = glyph.advance;
                
                // Kerning uses the next code in the line; the last code gets none.
                if( glyph.Kerning != null && i < len - 1 ) {
                    var nextGlyph = glyphIndices[i + 1];
                    int kerningadvance;
                    if( glyph.Kerning.TryGetValue( nextGlyph, out kerningadvance ) ) {
                        advance += kerningadvance;
                    }
                }
                // The adjusted advance is scaled horizontally before moving the pen.
                _currX += advance * _sx;
            }

            if( builder != null ) {
                builder.End();
            }
        }

        /// <summary>
        /// Draws the specified string at (x,y), where (x,y) is given from the left top of the string when formatted for multiple lines.
        /// </summary>
        /// <returns>
        /// Returns the x position after the last line drawn.
        /// </returns>
        public float DrawOrderedText( string _text, float _x, float _y, float _scalex, float _scaley, eFontAlign _halign, eFontAlign _valign, Colour _col = null ) {
            // Without a face nothing is drawn and the start x is returned.
            if( TypeFace == null ) {
                return _x;
            }

            // Omitted colours default to white.
            if( _col == null ) {
                _col = DefaultColour;
            }

            // Only '\n' separates lines, so a '\r' stays in the line text.
            var lines = _text.Split( new[] { '\n' } );
            var lineCount = lines.Length;

            // The cached descender is added to y before alignment.
            var textY = _y + m_cachedDescender; // start with top of the bounding box
            // The line height is not scaled by _scaley.
            var lineHeight = GetHeight();

            var textX = _x;

            // The block height is lines times line height, e.g. 3 lines of 20 give 60, so centring
            // moves y up by 30.
            VerticalAlignment( _valign, ref textY, lineHeight * lineCount ); // align bounding box to _y

            for( int i = 0; i < lineCount; ++i ) {
                textX = _x;

                string line = lines[i];

                // Each line is aligned by its own width.
                HorizontalAlignment( line, _halign, _scalex, ref textX ); // align to _x

                // Floored so glyphs start on whole pixels.
                textX = (float)Math.Floor( textX );
                textY = (float)Math.Floor( textY );

                DrawTextLtoR( line, ref textX, textY, _scalex, _scaley, lineHeight, _col );

                textY += lineHeight;
            }

            // The pen x after the last line, not after the widest one.
            return textX;
        }

        /// <summary>
        /// Applies the descriptor's interpreter and warp hinting only on the outermost push; nested
        /// calls only raise the counter, so every push must be matched by a pop.
        /// </summary>
        private void PushFreetypeConfiguration() {
            if( m_shouldChangeInterpreter || m_shouldChangeWarpHinting ) {
                if( m_configCount++ == 0 ) {
                    if( m_shouldChangeInterpreter ) {
                        FontManager.SetInterpreter( FaceDescriptor.Interpreter );
                    }

                    if( m_shouldChangeWarpHinting ) {
                        FontManager.SetWarpHinting( FaceDescriptor.WarpHinting );
                    }
                }
            }
        }

        /// <summary>
        /// When the counter returns to zero, the interpreter goes back to TrueType40 and warp
        /// hinting is switched off.
        /// </summary>
        private void PopFreetypeConfiguration() {
            if( m_shouldChangeInterpreter || m_shouldChangeWarpHinting ) {
                if( --m_configCount == 0 ) {
                    if( m_shouldChangeInterpreter ) {
                        FontManager.SetInterpreter( eSupportedInterpreters.TrueType40 );
                    }

                    if( m_shouldChangeWarpHinting ) {
                        FontManager.SetWarpHinting( false );
                    }
                }
            }
        }

        /// <summary>
        /// Draws every texture page at full size with full texture coordinates, placed side by side
        /// to the right, and returns the sum of their heights.
        /// </summary>
        public int DrawDebug( int x, int y )
        {
            if( TypeFace == null ) {
                return 0;
            }

            var height = 0;
            for( var i = 0; i < m_texturePages.Count; ++i ) {
                var texturePage = m_texturePages[i];
                var builder = new PrimitiveBuilder( ePrimType.TriList, texturePage, VertexFormat.Standard2D, 6, "Debug" + i );

                var w = texturePage.width;
                var h = texturePage.height;

                builder.Position( x, y );
                builder.Colour( Colour.White );
                builder.TextureCoordinate( 0, 0 );

                builder.Position( x + w, y );
                builder.Colour( Colour.White );
                builder.TextureCoordinate( 1, 0 );

                builder.Position( x + w, y + h );
                builder.Colour( Colour.White );
                builder.TextureCoordinate( 1, 1 );

                builder.Position( x + w, y + h );
                builder.Colour( Colour.White );
                builder.TextureCoordinate( 1, 1 );

                builder.Position( x, y + h );
                builder.Colour( Colour.White );
                builder.TextureCoordinate( 0, 1 );

                builder.Position( x, y );
                builder.Colour( Colour.White );
                builder.TextureCoordinate( 0, 0 );

                builder.End();

                x += w;
                height += h;
            }

            return height;
        }

        /// <summary>
        /// Disposes each page texture; glyphs and slots are not cleared and still refer to those
        /// pages.
        /// </summary>
        internal void Dispose(  )
        {
            if( m_texturePages == null ) {
                return;
            }

            //Destroy the texture itself.
            foreach( var texture in m_texturePages ) {
                texture.Dispose();
            }
        }
    }
}
