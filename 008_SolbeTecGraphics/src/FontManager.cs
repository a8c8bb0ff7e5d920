using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System;
using System.IO;

using Core.CoreOS;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;

using SharpFont;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// Contains all cached fonts and manages font creation and destruction
    /// </summary>
	public static class FontManager
	{
        /// <summary>
        /// This starts true so that the first read of AvailableFonts builds the list.
        /// </summary>
        public static bool RebuildFontList { get; set; } = true;
        private static IList<ISystemFontFamily> SystemFontsList = null;
        public static IEnumerable<ISystemFontFamily> AvailableFonts
        {
            get
            {
                // The system list is rebuilt lazily, and only on the first read after a reload
                // sets the flag.
                if (SystemFontsList == null || RebuildFontList)
                {
                    SystemFontsList = SystemFonts.GetSystemFonts();
                    RebuildFontList = false;
                }
                return SystemFontsList;
            }
        }

        /// <summary>
        /// The FreeType library instance used to open every face
        /// </summary>
        private static Library m_library;
        /// <summary>
        /// All of the directories within which the manager has explored and loaded valid fonts
        /// </summary>
        private static IList<string> m_fontDirectories = null;
        /// <summary>
        /// Alloc array lookup of font based on family name. One font family can contain different font faces.
        /// Should get called once and can get cleared when application is exited.
        /// </summary>
		private static Dictionary<String, List<Face>> m_fontfamilies;
        /// <summary>
        /// Alloc dict of faces and their associated typefaces, useful for querying
        /// </summary>
        private static Dictionary<Face, List<FontTTF>> m_fontinstances;
        /// <summary>
        /// Alloc dictionary lookup of font family based on font file path - used when a loaded font family can't
        /// be found in the requested font load directory. Allows for caching of loaded fonts to save
        /// loading 
        /// </summary>
        private static Dictionary<String, Face> m_loadedFontFiles;
        /// <summary>
        /// Alloc dictionary lookup of replacement faces to use for a typeface - this allows
        /// quick access to (a potentially) large list of replacement faces. It also allows
        /// later invalidation of replacement faces if a face gets unloaded
        /// </summary>
        private static Dictionary<Face, IList<Face>> m_replacementsByFace;
        /// <summary>
        /// Fallback font family based on unicode value. 
        /// 
        /// The key is the integer of the unicode value, rather than a string representation
        /// of said unicode character.
        /// </summary>
        private static Dictionary<uint, Face> m_replacementFaces;

        /// <summary>
        /// Lookups for the file path directly, based on font family name,
        /// can grab any number of most recent loaded fonts to save having to
        /// make the queries several times, same goes as above
        /// </summary>
        private static Dictionary<String, List<String>> m_fontFiles;
        /// <summary>
        /// Currently applied interpreter version for the font library
        /// Used as reference in order to ensure that only the right values are applied
        /// </summary>
        private static eSupportedInterpreters m_currentInterpreter = DefaultInterpreter;
        /// <summary>
        /// Currently applied warp hinting state
        /// Used as reference in order to ensure that only the right values are applied
        /// </summary>
        private static bool m_currentWarpHinting = DefaultWarpHinting;
        /// <summary>
        /// Default interpreter is set to <see cref="eSupportedInterpreters.TrueType40"/>, which represents
        /// the typical modern TrueType interpreter that we ought to adhere to
        /// </summary>
        public const eSupportedInterpreters DefaultInterpreter = eSupportedInterpreters.TrueType40;
        /// <summary>
        /// Default warp hinting is set to false, representing the typical value of the warping property
        /// </summary>
        public const bool DefaultWarpHinting = false;
        /// <summary>
        /// The default font family to use so that we have at least one guaranteed font that is useful (unless 
        /// you delete it, in which case you will be very stupid and will not be able to do much useful).
        /// </summary>
        private static string m_defaultFontFamily = "Open Sans";

        /// <summary>
        /// The default font family to use when a requested font can't be loaded
        /// </summary>
        public static string DefaultFontFamily
        {
            get
            {
                return m_defaultFontFamily;
            }
        }

        /// <summary>
        /// Should we say what the f is going on in the font lib? Not any more
        /// </summary>
        public static bool DebugLogging = false;

        private static void DebugLogFace(Face _face)
        {
            // Argument 2, the face index, is printed first so that faces from the same collection
            // file line up.
            Log.WriteLine(eLog.Information, string.Format("{2} = {0}, {1}, Tricky: {3}, Flags: \"{4}\", Glyphs: {5}", _face.FamilyName ?? "null", _face.StyleName ?? "null", _face.FaceIndex, _face.IsTricky, _face.FaceFlags, _face.GlyphCount));
        }
        /// <summary>
        /// Grabs a listing of all of the names of the loaded fonts 
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> GetLoadedFontNames()
        {
            var fi = m_fontinstances;
            if (fi == null)
            {
                return null;
            }
            // This returns null before Initialise. It yields one name per face with instances, so
            // a family can repeat.
            return fi.Keys.Select(f => f.FamilyName);
        }
        /// <summary>
        /// Grabs a listing of all of the currently loaded fonts for the given family
        /// </summary>
        /// <param name="family"></param>
        /// <returns></returns>
        public static IEnumerable<FontTTF> GetFontsForFamily(string family)
        {
            var fi = m_fontinstances;
            if (fi == null)
            {
                return null;
            }
            // The first face of the family that has instances is used. When none matches, the
            // default pair has a null Value, so the result is null.
            return fi.FirstOrDefault(f => f.Key.FamilyName == family).Value;
        }
        /// <summary>
        /// The default directory that will be scanned by the font loading system for any TTF/TTC/... files
        /// </summary>
        public static string DefaultFontDirectory = "Fonts";
        /// <summary>
        /// Initialises the font manager lib loading the typical types of fonts
        /// </summary>
        internal static void Initialise()
        {
            if (DebugLogging)
            {
                Log.WriteLine(eLog.Information, "FT Library Init");
            }
            m_library = new Library();
            if (DebugLogging)
            {
                Log.WriteLine(eLog.Information, "FT Version " + m_library.Version);
            }
            SystemFontCollection.Initialise();
            // Load typicals
            m_fontfamilies = new Dictionary<string, List<Face>>();
            m_fontinstances = new Dictionary<Face, List<FontTTF>>();
            m_loadedFontFiles = new Dictionary<string, Face>();
            m_replacementFaces = new Dictionary<uint, SharpFont.Face>();
			m_fontFiles = new Dictionary<string, List<string>> ();
			Language.OnChange += (_language) => {
                switch (global::Core.CoreOS.System.Platform.OSType) {
                    case ePlatformOSType.Windows:
                        if (Language.HasString("_DEFAULT_FONT_WINDOWS"))
                        {
                            string _defaultfont = Language.GetString("_DEFAULT_FONT_WINDOWS");
                        }
                        break;
                    case ePlatformOSType.MacOS:
                        if (Language.HasString("_DEFAULT_FONT_MACOS"))
                        {
                            string _defaultfont = Language.GetString("_DEFAULT_FONT_MACOS");
                        }
                        break;
                    case ePlatformOSType.Linux:
                        if (Language.HasString("_DEFAULT_FONT_LINUX"))
                        {
                            string _defaultfont = Language.GetString("_DEFAULT_FONT_LINUX");
                        }
                        break;
                }
            };
            // The fields start at the defaults, so these calls only take effect if the settings
            // were changed before Initialise.
            if (m_currentInterpreter != DefaultInterpreter)
            {
                SetInterpreter(DefaultInterpreter);
            }
            if (m_currentWarpHinting != DefaultWarpHinting)
            {
                SetWarpHinting(DefaultWarpHinting);
            }
        }
        /// <summary>
        /// Grab all used fonts and replace it with the latest versions 
        /// </summary>
        public static void ReloadAllUsedFonts()
        {
            // refresh list
            RebuildFontList = true;

            SystemFontCollection.UnregisterAll();
            SystemFontCollection.RegisterAll();

            // m_fontDirectories is null when no ValidateFontFolder call has succeeded yet, and
            // then there is no folder to rescan.
            var old_dirs = m_fontDirectories?.ToArray() ?? new string[0];
            // gather the old replacements
            var old_repls = m_replacementFaces.ToList();

            // reset the loaded font file dictionary
            m_loadedFontFiles = new Dictionary<string, Face>();

            // release the faces and other cached information
            m_fontDirectories = null;
			m_fontFiles = new Dictionary<string, List<string> > ();

            // Rescanning refills both m_fontFiles and m_fontDirectories, which were cleared just
            // above. This must run before IsFontAvailable is used in the second pass.
            foreach (var dir in old_dirs)
            {
                ValidateFontFolder(dir);
            }

            // Returns a disposable face that's has been replaced
            Func<Face, Face> ReplaceFace = (_old) => {
                Face _new = null;
                if (_old.FilePath != null)
                {
                    _new = new Face(m_library, _old.FilePath, _old.FaceIndex);
                    // The path entry is overwritten with the new face, so later lookups by path
                    // never return a disposed face.
                    m_loadedFontFiles[_old.FilePath] = _new;
                }
                else if (_old.SystemFontFaceName != null)
                {
                    _new = SystemFontCollection.LoadFace(m_library, _old.FamilyName, _old.SystemFontFaceName, _old.SystemFontStyleName);
                }
                return _new;
            };

            // fill in the new typefaces for the family
            foreach (var pair in m_fontfamilies.ToList())
            {
                foreach (var _old in pair.Value.ToList())
                {
                    // Faces that back live FontTTF instances are left for the second pass, which
                    // also moves their instances across. This pass only swaps faces that no
                    // FontTTF uses.
                    if (!m_fontinstances.ContainsKey(_old))
                    {
                        try
                        {
                            var _new = ReplaceFace(_old);
                            if (_new != null)
                            {
                                // The new face is inserted at the old face's index so the family
                                // order is unchanged. GetTypeFace falls back to the first face of
                                // that order.
                                int _index = pair.Value.IndexOf(_old);
                                pair.Value.Insert(_index, _new);
                                pair.Value.Remove(_old);
                                _old.Dispose();
                            }
                        }
                        catch (Exception)
                        {
                            Log.WriteLine(eLog.Warning, "Font '" + pair + "' face '" + _old.StyleName + "' failed to update; we are keeping it for this session");
                        }
                    }
                }
            }

            var facestoremove = new List<Face>(16);
            // fill out the instance-based list
            foreach (var pair in m_fontinstances.ToList())
            {
                try
                {
                    var family = pair.Key.FamilyName;
                    // If a family has disappeared after the rescan, its old face stays in use so
                    // that existing text keeps rendering.
                    if (!IsFontAvailable(family))
                    {
                        Log.WriteLine(eLog.Warning, "Font '" + family + "' has been uninstalled; we are keeping it for this session");
                        continue;
                    }
                    var _old = pair.Key;
                    var _new = ReplaceFace(_old);
                    if (_new != null)
                    {
                        // The new face takes over the same FontTTF list, and each font is then
                        // rebound to it.
                        m_fontinstances.Add(_new, pair.Value);
                        // Every code point that pointed at the old face is repointed at the new
                        // one. m_replacementsByFace is not updated here.
                        foreach(var repl in old_repls)
                        {
                            if (repl.Value == _old)
                            {
                                m_replacementFaces[repl.Key] = _new;
                            }
                        }
                        foreach (var afont in pair.Value)
                        {
                            afont.ResetFont(_new);
                        }
                        List<Face> fams;
                        if (!m_fontfamilies.TryGetValue(family, out fams))
                        {
                            m_fontfamilies[family] = new List<Face>(4) { _new };
                        }
                        else
                        {
                            // remove and then add since new has just been added in the above loop
                            if (fams.Contains(_old))
                            {
                                // needs to be removed after loop
                                facestoremove.Add(_old);
                                fams.Remove(_old);
                            }
                            fams.Add(_new);
                        }
                    }
                    else
                    {
                        Log.WriteLine(eLog.Warning, "Failed to update font '" + family + "'");
                    }
                }
                catch (Exception _e)
                {
                    YYDebug.PrintException("Failed reloading used font " + pair.Key.FamilyName, _e);
                }
            }
            // Old keys are removed and disposed only after every FontTTF has been rebound to its
            // new face.
            foreach (var f in facestoremove)
            {
                // remove after loop because font instances are based on the families
                m_fontinstances.Remove(f);
                f.Dispose();
            }

            // Resetting fonts can release glyph textures, and these are destroyed once after the
            // whole reload.
            TextureManager.DestroyReleasedTextures();
        }

        internal static void ResetFontDPI()
        {
            // Every cached FontTTF is re-rendered in place. Callers keep their references, and
            // only the DPI-dependent state changes.
            foreach (var pair in m_fontinstances)
            {
                foreach (var font in pair.Value)
                {
                    font.ResetFont();
                }
            }
        }

        // ValidateFont
        //
        // Does what it says on the tin. Tells us if we don't wont it
        //
        public static bool ValidateFont(Face _fontFace, string _file)
        {
            // A face with no family name cannot be keyed in any of the family dictionaries.
            if (string.IsNullOrEmpty(_fontFace.FamilyName))
            {
                Log.WriteLine(eLog.Error, "Face with NULL family name is invalid: " + _file);
                return false;
            }
            // Only scalable outlines are accepted, because fonts are requested at arbitrary sizes.
            if ((_fontFace.FaceFlags & FaceFlags.Scalable) == 0)
            {
                Log.WriteLine(eLog.Error, "Font that isn't scalable is invalid: " + _file);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ensure that the given string refers to a valid directory before it is searched - if it exists, the 
        /// directory can be searched for. Invalid directories will be ignored. The searched directory and its
        /// sub-directories will be opened and any font files will be opened and added; non-font files will be ignored.
        /// </summary>
        /// <param name="_folderpath">Directory to search in</param>
        public static void ValidateFontFolder(string _folderpath)
        {
            if (!Directory.Exists(_folderpath))
            {
                return;
            }
            if (m_fontDirectories == null)
            {
                m_fontDirectories = new System.Collections.Generic.List<string>(2);
            }
            try
            {
                if (DebugLogging)
                {
                    Log.WriteLine(eLog.Information, "FT Folder: " + _folderpath);
                }
                List<string> files = new List<string>();

                // first of all, get files directly inside _folderpath
                try
                {
                    // "*.tt*" covers .ttf and .ttc. The pattern search is repeated recursively
                    // below, which also returns top-level files, so duplicates are filtered with
                    // Contains.
                    files.AddRange(Directory.GetFiles(_folderpath, "*.tt*", SearchOption.TopDirectoryOnly));
                    files.AddRange(Directory.GetFiles(_folderpath, "*.otf", SearchOption.TopDirectoryOnly));
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Error, "ValidateFont : Top Level Directory : Exception details - {0}", _ex);
                }
                // now recursively search _folderpath and append all types
                try
                {
                    var subdirfiles = Directory.GetFiles(_folderpath, "*.tt*", SearchOption.AllDirectories);
                    foreach (var newfile in subdirfiles)
                    {
                        if (!files.Contains(newfile))
                        {
                            files.Add(newfile);
                        }
                    }
                    // The recursive pass uses "*.ot*" where the top-level pass uses "*.otf", so
                    // the two passes can pick up different files.
                    subdirfiles = Directory.GetFiles(_folderpath, "*.ot*", SearchOption.AllDirectories);
                    foreach (var newfile in subdirfiles)
                    {
                        if (!files.Contains(newfile))
                        {
                            files.Add(newfile);
                        }
                    }
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Error, "ValidateFont : Sub Directory : Exception details - {0}", _ex);
                }
                // positively insert that newly inserted filefolder
                m_fontDirectories.Add(_folderpath);
                // go through each,
                foreach (var path in files)
                {
                    try
                    {
                        if (DebugLogging)
                        {
                            Log.WriteLine(eLog.Information, "Font: " + (path ?? "null") + ", Face 0");
                        }
                        // when we load it, check if the folder is valid, not whether the contained Family matches that of the directory....
                        using (var testFile = new Face(m_library, path, 0))
                        {
                            if (DebugLogging)
                            {
                                DebugLogFace(testFile);
                            }
                            if (ValidateFont(testFile, path))
                            {
                                AddValidFontPath(testFile.FamilyName, path);
                                // Each further face of a collection is registered under its own
                                // family name. As a result, one path can appear under several
                                // families, or several times under one family.
                                for (int _faceIndex = 1; _faceIndex < testFile.FaceCount; ++_faceIndex)
                                {
                                    if (DebugLogging)
                                    {
                                        Log.WriteLine(eLog.Information, "Face " + _faceIndex);
                                    }
                                    using (var faceMore = new Face(m_library, path, _faceIndex))
                                    {
                                        if (DebugLogging)
                                        {
                                            DebugLogFace(faceMore);
                                        }
                                        if (ValidateFont(faceMore, path))
                                        {
                                            AddValidFontPath(faceMore.FamilyName, path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception _ex)
                    {
                        Log.WriteLine(eLog.Error, "Failed to load font folder, file: " + path + " -> " + _ex);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                Log.WriteLine(eLog.Error, "Path is not available '{0}'", _folderpath);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Error, "Unable to enumerate font path '{0}'", _folderpath);
                Log.WriteLine(eLog.Error, "Exception details - {0}", e);
            }
        }
        /// <summary>
        /// Records the path of a valid font file under the given family name
        /// </summary>
        /// <param name="_familyName"></param>
        /// <param name="_filepath"></param>
        private static void AddValidFontPath(string _familyName, string _filepath)
        {
            List<string> _paths;
            if (!m_fontFiles.TryGetValue(_familyName, out _paths))
            {
                _paths = new List<string>();
                m_fontFiles.Add(_familyName, _paths);
            }
            _paths.Add(_filepath);
        }
        /// <summary>
        /// Family name can equal: System font, custom font, loaded directories font folders
        /// </summary>
        /// <param name="_fontFamily"></param>
        /// <returns></returns>
        public static bool IsFontAvailable(string _fontFamily)
        {
            // This check ignores case using the current culture. The family caches use the
            // default, case-sensitive string comparison, so a name can pass here and still miss in
            // those caches.
            return m_fontFiles.Keys.Concat(SystemFontCollection.GetFontFamilyNames()).Any(_f => string.Equals(_f, _fontFamily, System.StringComparison.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// Ensure that the given string refers to a valid file and load font if it is a valid font.
        /// Invalid fonts will be silently ignored. If the font is valid, it will be "injected" into _directorycache
        /// which serves as a cache for future lookups.
        /// </summary>
        /// <param name="_file"></param>
        private static void LoadFont(string _filepath)
        {
            // Paths already opened are skipped. This guard is what keeps AddFace from adding a
            // duplicate path key.
            if (!m_loadedFontFiles.ContainsKey(_filepath))
            {
                // LOAD THIS FONT PATH
                try
                {
                    // Load errors are ignored, so an unreadable file just leaves its family
                    // unresolved.
                    AddFace(new Face(m_library, _filepath, 0), _filepath);
                }
                catch
                {
                    // SILENTLY IGNORE INVALID FILES
                }
            }	// IF FILE NOT ALREADY CACHED
        }

        /// <summary>
        /// Load an existing font family from the library or load it and, if successful, return the result.
        /// If the font can't be loaded, the default font (<see cref="DefaultFontFamily"/>) will be used.
        /// The typeface indicates which version of font to use - those included in the standard family are 
        /// <see cref="Font.StyleRegular"/>, <see cref="Font.StyleBold"/>, {@link Font#StyleItalic}, and
        /// <see cref="Font.StyleBoldItalic"/>. Values passed in to this argument that are out of bounds will be
        /// clamped
        /// </summary>
        /// <param name="_font">Font family to use</param>
        /// <param name="_styleName">Optional name of the style within the font, e.g. "Bold" or "Italic". Defaults to "Regular"</param>
        /// <param name="_size">Requested size. The resulting font will have (approx.) this _size</param>
        /// <param name="_style">Flags to indicate the requested style (default is None)</param>
        /// <param name="_aa">Manipulate the output from the result of rendering a <see cref="Glyph"/> - the rendering engine</param>
        /// <param name="_descriptor">Used to generate the face, deterministic, should just generate and cache a face </param>
        /// <param name="_dpioverride">A value > 0 indicating a manual DPI override, 0 (default) indicating the use of the live DPI setting</param>
        /// <returns>The most appropriate <see cref="FontTTF"/> for the requested inputs</returns>
        public static FontTTF GetFont(string _font, string _styleName, float _size, eFontStyleFlags _style, eRenderMode _aa, FaceOpDescriptor _descriptor, uint _dpioverride = 0)
        {
            return (GetFont(GetTypeFace(_font, _style, _styleName), _aa, _size, _descriptor, true, _dpioverride));
        }
        /// <summary>
        /// Load an existing font family from the library or load it and, if successful, return the result.
        /// If the font can't be loaded, the default font (<see cref="DefaultFontFamily"/>) will be used.
        /// The typeface indicates which version of font to use - those included in the standard family are 
        /// <see cref="Font.StyleRegular"/>, <see cref="Font.StyleBold"/>, {@link Font#StyleItalic}, and
        /// <see cref="Font.StyleBoldItalic"/>. Values passed in to this argument that are out of bounds will be
        /// clamped
        /// </summary>
        /// <param name="_font">Font family to use</param>
        /// <param name="_size">Requested size. The resulting font will have (approx.) this _size</param>
        /// <param name="_style">Flags to indicate the requested style (default is None)</param>
        /// <param name="_rendermode">Manipulate the output from the result of rendering a <see cref="Glyph"/> - the rendering engine</param>
        /// <param name="_styleName">Optional name of the style within the font, e.g. "Bold" or "Italic". Defaults to "Regular"</param>
        /// <param name="_dpioverride">A value > 0 indicating a manual DPI override, 0 (default) indicating the use of the live DPI setting</param>
        /// <param name="_allocateStandardCharacters">Should we force caching of all standard characters?   Default is YES.
        /// Should generally only be disabled for creating temporary fonts, such as unknown text</param>
        public static FontTTF GetFont(string _font, float _size, eFontStyleFlags _style = eFontStyleFlags.None, eRenderMode _rendermode = eRenderMode.Normal, string _styleName = null, uint _dpioverride = 0, bool _allocateStandardCharacters = true)
        {
            return (GetFont(GetTypeFace(_font, _style, _styleName), _rendermode, _size, null, _allocateStandardCharacters, _dpioverride));
        }

        /// <summary>
        /// The replacement font keeps the original's size, render mode, descriptor and DPI
        /// override, so it shares the instance cache with ordinary requests.
        /// </summary>
        public static FontTTF GetReplacementFont(FontTTF _font, uint _unicode)
        {
            var _face = GetReplacementTypeFace(_font.TypeFace, _unicode);
            try
            {
                // The first attempt also asks the font to cache the missing character. If that
                // throws, the font is fetched again without the character request.
                return GetFont(_face, _font.RenderMode, _font.RequestedSize, _font.FaceDescriptor, false, _font.DPIOverride, _unicode);
            }
            catch
            {
                return GetFont(_face, _font.RenderMode, _font.RequestedSize, _font.FaceDescriptor, false, _font.DPIOverride);
            }
        }

        public static IEnumerable<string> GetFontFamilyNames()
        {
            var fontnames = m_fontFiles.Keys.Concat(SystemFontCollection.GetFontFamilyNames()).Distinct();
            // Distinct compares names case-sensitively, so a folder font and a system font whose
            // names differ only in case both appear.
            return fontnames.OrderBy(_s => _s);
        }

        /// <summary>
        /// Create a new TTF font based on the passed parameters
        /// </summary>
        /// <param name="_typeface">Provides the Font flag requested - this may change in the supplied from if the passed flag is unsupported</param>
        /// <param name="_size">Provides the requested Font size - this may change if the size is invalid, (0 or too many digits)</param>
        /// <param name="_aa">Positively provides the selected or available AntiAliasing type</param>
        /// <param name="_descriptor">The specific descriptor, will also be used to generate the face type face very possibly</param>
        /// <param name="_allocateStandardArray">Should std array be generated?</param>
        /// <param name="_dpioverride">A value > 0 to override the current DPI, 0 otherwise</param>
        /// <param name="_requestedChars">Any properties you personally wish to optionally ask for</param>
        /// <returns>A new TTF based on the params passed and stored in an internal library - do not forget to clean him up later</returns>
        private static FontTTF GetFont(Face _typeface, eRenderMode _aa, float _size, FaceOpDescriptor _descriptor = null, bool _allocateStandardArray = true, uint _dpioverride = 0, params uint[] _requestedChars)
        {
            // retrieve from cache (created from same URI file)
            if (_typeface != null)
            {
                // This is faster than using Get Key, since we're using compound keys(for difference styles etc)
                // This allows a quick search over our in place library,
                // Returning quick for existing textures, and creating only when needed.
                // Going to be SOOO much faster
                List<FontTTF> _existing;
                if (m_fontinstances.TryGetValue(_typeface, out _existing))
                {
                    foreach (var font in _existing)
                    {
                        if (font.RequestedSize == _size)
                        {
                            if (font.RenderMode == _aa)
                            {
                                // A cached font is reused only when its descriptor equals the
                                // requested one. When both descriptors are null the inner check is
                                // skipped. When only one is null, the Equals test fails and the
                                // font is skipped.
                                if (_descriptor != null && font.FaceDescriptor != null || font.FaceDescriptor != _descriptor)
                                {
                                    if (!(font.FaceDescriptor?.Equals(_descriptor) ?? false))
                                    {
                                        continue;
                                    }
                                }
                                // The DPI matches either exactly, or when the cached font follows
                                // the live DPI (override 0) and the live X DPI equals the
                                // requested override. For example, a cached font with override 0
                                // serves a request for 96 while the desktop runs at 96.
                                if (font.DPIOverride == _dpioverride || (font.DPIOverride == 0 && DesktopManager.CurrentDpiX == _dpioverride))
                                {
                                    if (_requestedChars != null && _requestedChars.Any())
                                    {
                                        // this will only add the characters required (since this method is mostly called with every character in the font)
                                        font.RequestCharacters(_requestedChars);
                                    }
                                    return font;
                                }
                            }
                        }
                    }
                }
                // CREATE NEW FONT FACE
                if (_typeface.CharMap == null)
                {
                    if (_typeface.CharMaps != null && _typeface.CharMaps.Any())
                    {
                        try
                        {
                            _typeface.SetCharmap(_typeface.CharMaps[0]);
                        }
                        catch
                        {
                            string _msg = Language.GetString("InvalidTTFCharMap", _typeface.FamilyName + " " + _typeface.StyleName);
                            StudioConsole.WriteLine(_msg);
                            Log.WriteLine(eLog.Information, _msg);
                            // Falling back to the default family at 9.0 means a face without a
                            // usable charmap still yields a font instead of null.
                            return GetFont(DefaultFontFamily, 9.0f);
                        }
                    }
                    else
                    {
                        string _msg2 = Language.GetString("InvalidTTFCharMap", _typeface.FamilyName + " " + _typeface.StyleName);
                        StudioConsole.WriteLine(_msg2);
                        Log.WriteLine(eLog.Information, _msg2);
                        return GetFont(DefaultFontFamily, 9.0f);
                    }
                }
                // Each distinct combination of size, render mode, descriptor and DPI gets its own
                // FontTTF, and it stays cached under the face until the face is reloaded.
                FontTTF _font = new FontTTF(_typeface, _size, _descriptor, _aa, _allocateStandardArray, _dpioverride);
                if (_requestedChars != null && _requestedChars.Any())
                {
                    _font.RequestCharacters(_requestedChars);
                }
                // _existing is still null when the TryGetValue above missed, so this is the first
                // instance for this face.
                if (_existing == null)
                {
                    _existing = new List<FontTTF>();
                    m_fontinstances.Add(_typeface, _existing);
                }
                _existing.Add(_font);
                return _font;
            }
            return null;
        }
        /// <summary>
        /// Takes the the given _typeface (Face) and family and stores it in an internal library..
        /// Also appends any additional faces provided by the typeface, which could be *obliqued* faces or 
        /// variant families within the same _file.
        /// </summary>
        /// <param name="_typeface"></param>
        /// <param name="_filepath"></param>
        private static void AddFace(Face _typeface, string _filepath)
        {
            List<Face> _family;
            // get the typeface based on the parameters passed
            if (!m_fontfamilies.TryGetValue(_typeface.FamilyName, out _family))
            {
                _family = new List<Face>();
                m_fontfamilies.Add(_typeface.FamilyName, _family);
            }
            // Faces beyond index 0 are filed under the family of face 0, whatever family names
            // they report themselves.
            _family.Add(_typeface);
            // add addition font faces augmented through out the same filepath
            if (_typeface.FaceCount > 1)
            {
                for (int i = 1; i < _typeface.FaceCount; ++i)
                {
                    var _face = new Face(m_library, _filepath, i);
                    _family.Add(_face);
                }
            }
            // Add throws on a path that is already present. Callers must check m_loadedFontFiles
            // first.
            m_loadedFontFiles.Add(_filepath, _typeface);
        }


        /// <summary>
        /// Acquire a font family, by _font string, from the system. If not found in the system
        /// it will engage in a filesearch within a CWD and general directories to attempt to
        /// find the font and create it then.
        /// </summary>
        /// <param name="font"></param>
        /// <returns></returns>
        private static bool EnsureFontLoaded(string _font, out List<Face> _fontfamily)
        {
            // Engages our cached lookup first, this is a 50/50 chance really
            if (!m_fontfamilies.TryGetValue(_font, out _fontfamily))
            {
                // Now we find existing font based on any system loaded fonts initially? 
                // Since these are definietly going to be similarly named to each other...
                // no errors
                // Also looks through our m_fontFiles - which are any font files which we know come from a specific font process or subproc for .hypr files
                // errors
                List<string> _filelist;

                // A family that is absent from the scanned folders is loaded from the system
                // collection. Only a non-null result is cached.
                if (!m_fontFiles.TryGetValue(_font, out _filelist))
                {
                    // Grab from SystemFonts - lets be honest here
	                try {
                        _fontfamily = SystemFontCollection.LoadFont(m_library, _font);
                        if (_fontfamily != null)
		                {
			                m_fontfamilies[_font] = _fontfamily;
			                return true;
		                }
	                }
		                catch(Exception _e)
	                {
                        YYDebug.PrintException("Failed to load system font " + _font, _e);
	                }
                    // A system load that returns null or throws counts as not found.
                    return false;
                }
                // Every file recorded for the family is opened, and AddFace files each one under
                // the family name of its first face.
                foreach (var _fontfile in _filelist)
                {
                    // SKIP NON FONT FILES OR EMPTY FILES
                    // SKIP NULL PATHS, DIRECTORIES AND UNKNOWN FORMAT FILES
                    LoadFont(_fontfile);
                }

                // Query font families, if not present, query our directory cache
                if (!m_fontfamilies.TryGetValue(_font, out _fontfamily))
                {
                    // When no cached family carries the requested name, the first loaded file on
                    // the family's path list serves as a starting point.
                    Face _protoFamily = null;
                    string firstpath = string.Empty;
                    foreach (var path in _filelist)
                    {
                        if (m_loadedFontFiles.TryGetValue(path, out _protoFamily))
                        {
                            firstpath = path;
                            break;
                        }
                    }
                    if (_protoFamily == null)
                    {
                        return false;
                    }
                    _fontfamily = new List<Face>();// seed with the face we found
                    // A match on face 0 yields a family of one face, and that result is not cached
                    // in m_fontfamilies.
                    if (_protoFamily.FamilyName == _font)
                    {
                        _fontfamily.Add(_protoFamily);
                        return true;
                    }
                    else
                    {
                        // Matching faces opened here are cached under the requested name, and the
                        // others are disposed straight away.
                        for (int i = 1; i < _protoFamily.FaceCount; ++i)
                        {
                            var _face = new Face(m_library, firstpath, i);
                            if (_face.FamilyName == _font)
                            {
                                _fontfamily.Add(_face);
                            }
                            else
                            {
                                _face.Dispose();
                            }
                        }
                    }
                    if (0 < _fontfamily.Count)
                    {
                        m_fontfamilies[_font] = _fontfamily;
                    }
                    return (0 < _fontfamily.Count);
                }
            }
            return true;	// lets not try querying again
        }
        /// <summary>
        /// Returns a <see cref="TypeFace"/> based on wanted/requested _font. Will have success if it is loaded
        /// in [Custom and System Fonts] - else loads
        /// </summary>
        /// <param name="_font">Specific Font family to look for or load</param>
        /// <param name="_style">Returns a TypeFace if available, or a Typeface which is the closest available</param>
        /// <returns>A Union of Colletions: System Fonts, and Custom fonts found in _familyNamesOnly. Returns null if
        /// it cannot find the specific system font System Font Cache; and 
        /// </returns>
		private static Face GetTypeFace(String _font, eFontStyleFlags _style, string _styleName = null)
        {
			List<Face> _fontfamily;
            // Ensure _font is loaded in cache                        

			if(EnsureFontLoaded(_font, out _fontfamily))
			{
				// A request with no name and no flags is treated as a request for the face named
				// exactly "Regular".
				if (_styleName == null && _style == eFontStyleFlags.None)
				{
					_styleName = "Regular";
				}							
				// The request flags are reinterpreted bit-for-bit as FreeType StyleFlags, so the
				// bold and italic bits of eFontStyleFlags are compared directly with the face's
				// bits.
				var _style_flag = (StyleFlags)_style;
				Face _boldItalic = null, _italic = null, _regular = null;
                foreach (var _face in _fontfamily)
                {
                    // Search for per name style - names need to be unprocessed and to match exactly, case sensisitive
                    if (_styleName != null && _face.StyleName == _styleName)
                    {
                        return _face;
                    }
                    else
                    {
                        bool _isStyleBold = ((_style_flag & StyleFlags.Bold) != 0) == ((_face.StyleFlags & StyleFlags.Bold) != 0);
                        bool _isStyleItalic = ((_style_flag & StyleFlags.Italic) != 0) == ((_face.StyleFlags & StyleFlags.Italic) != 0);
                        // StyleFlags.None is zero, so both sides of this comparison are always
                        // false and the term is always true.
                        bool _isStyleKerning = ((_style_flag & StyleFlags.None) != 0) == ((_face.StyleFlags & StyleFlags.None) != 0);

                        bool _nameMatchIfAvailable = _styleName != null ? _face.StyleName == _styleName : true;
                        // Search for a face completely matching up with the StyleFlags     
                        if (_nameMatchIfAvailable && _isStyleBold && _isStyleItalic && _isStyleKerning)
                        {
                            return _face;
                        }
                        else if (_isStyleBold && _face.StyleFlags == StyleFlags.Bold)
                        {
                            _boldItalic = _face;
                        }
                        else if (_isStyleItalic && _face.StyleFlags == StyleFlags.Italic)
                        {
                            _italic = _face;
                        }
                        else if (_nameMatchIfAvailable && _face.StyleFlags == StyleFlags.None)
                        {
                            _regular = _face;
                        }
                    }
                }

                // try to match the weakened possibilities in sequence
                if (_boldItalic != null)
                {
                    return _boldItalic;
                }
                else if (_italic != null)
                {
                    return _italic;
                }
                return _regular ?? _fontfamily[0];
            }
			// Error catch: Default typeface should be constantly loaded in	If you messed up and removed it - oh well
            return (_font == DefaultFontFamily) ? throw new System.Exception("Font Manager: Default font '" + DefaultFontFamily + "' has not been loaded, text rendering will fail") : GetTypeFace(DefaultFontFamily, _style);
        }

        /// <summary>
        /// Grabs a listing of all the styles available to the given font
        /// </summary>
        /// <param name="_font">The font to query</param>
        /// <returns>A listing of the styles based on the available <see cref="Face"/> s, or an empty listing if the
        /// font isn't loadable</returns>
        public static IEnumerable<string> GetFontStyles(string _font)
        {
            IList<string> _list = new List<string>(3);
            List<Face> _fontfamily;
            if (EnsureFontLoaded(_font, out _fontfamily))
            {
                foreach (var facey in _fontfamily)
                {
                    _list.Add(facey.StyleName);
                }
                // Collections can repeat a style name, so the names are de-duplicated. An
                // unloadable family yields an empty list, never null.
                return _list.Distinct();
            }
            return _list;
        }

        /// <summary>
        /// Attempts to grab the style name based on the desired range of attributes
        /// </summary>
        /// <param name="_fontFamily">The family to query the availability of the style of</param>
        /// <param name="_bold">Should the font be boldened</param>
        /// <param name="_italic">Should the font be italicised</param>
        /// <param name="_styleName">The style name to use - Can be <see cref="string.Empty"/></param>
        /// <returns>False in the case where the style doesn't exist or the family cant be found, true if a 
        /// the passed _styleName doesn't need to be used</returns>
        public static bool TryGetFontStyleName(string _fontFamily, bool _bold, bool _italic, out string _styleName)
        {
            // On failure the out value stays empty, as it must be assigned before returning.
            _styleName = string.Empty;
            List<Face> _fontFaces;
            if (EnsureFontLoaded(_fontFamily, out _fontFaces))
            {
                var _faceFlags = (StyleFlags)0;
                if (_bold)
                {
                    _faceFlags |= StyleFlags.Bold;
                }
                if (_italic)
                {
                    _faceFlags |= StyleFlags.Italic;
                }

                // The first face whose bold and italic bits both match wins, so the family order
                // decides between faces with the same flags.
                foreach (var face in _fontFaces)
                {
                    bool _isStyleBold = ((_faceFlags & StyleFlags.Bold) != 0) == ((face.StyleFlags & StyleFlags.Bold) != 0);
                    bool _isStyleItalic = ((_faceFlags & StyleFlags.Italic) != 0) == ((face.StyleFlags & StyleFlags.Italic) != 0);

                    if (_isStyleBold && _isStyleItalic)
                    {
                        _styleName = face.StyleName;
                        return true;
                    }
                }
            }
            return false;
        }

        private static Face GetReplacementTypeFace(Face _replacing, uint _unicode)
        {
            Face _fallback;
            if (m_replacementFaces.TryGetValue(_unicode, out _fallback))
            {
                return _fallback;
            }
            IList<Face> _replfaces = null;
            if (m_replacementsByFace != null && m_replacementsByFace.TryGetValue(_replacing, out _replfaces))
            {
                // Grab from the list of known replacement faces for the given typeface
                foreach (var _replacement in _replfaces)
                {
                    // A glyph index of 0 is FreeType's missing-glyph result, so any non-zero index
                    // means this face can draw the character.
                    if (_replacement.GetCharIndex(_unicode) != 0)
                    {
                        m_replacementFaces[_unicode] = _replacement;
                        return _replacement;
                    }
                }
            }
            // set when the checker had to open a new face, which then belongs to us
            bool disposeOnFailure = true;
            // This closure writes the captured disposeOnFailure on every call. The flag therefore
            // describes only the face from the most recent call, and it must be read before the
            // next call. Faces already cached by path are shared and must never be disposed here.
            // Faces opened here belong to this method until they are handed to AddFace.
            Func<string, int, Face> ValidReplacementChecker = (_path, _index) =>
            {
                Face _result;
                if (m_loadedFontFiles.TryGetValue(_path, out _result))
                {
                    disposeOnFailure = false;
                    if (_index != 0)
                    {
                        _result = m_fontfamilies.Values.SelectMany(_f => _f).FirstOrDefault(_f => _f.FilePath == _path && _f.FaceIndex == _index);
                    }
                }
                else
                {
                    disposeOnFailure = true;
                    try
                    {
                        _result = new Face(m_library, _path, _index);
                    }
                    catch (FreeTypeException _ex)
                    {
                        YYDebug.PrintException("Unable t initialise type face", _ex);
                    }
                }
                return _result;
            };
            // The search visits every recorded font path in dictionary order, and the first face
            // that has the glyph wins. If nothing matches, the result is null and nothing is
            // cached, so the same miss repeats the full scan.
            foreach (var _filepaths in m_fontFiles.Values)
            {
                foreach (var _path in _filepaths)
                {
                    Face _replacement = ValidReplacementChecker(_path, 0);

                    if (_replacement != null)
                    {
                        if (_replacement.GetCharIndex(_unicode) == 0)
                        {
                            // FaceCount is read before a possible Dispose, because the loop below
                            // needs it once the face is gone.
                            int _maxfaces = _replacement.FaceCount;
                            if (disposeOnFailure)
                            {
                                _replacement.Dispose();
                            }
                            _replacement = null;
                            // attempt to find a valid font using this _path, iterate through all available faces until 
                            // a match is found - null if not
                            for (int index = 1; index < _maxfaces; ++index)
                            {
                                _replacement = ValidReplacementChecker(_path, index);
                                if (_replacement != null)
                                {
                                    if (_replacement.GetCharIndex(_unicode) != 0)
                                    {
                                        break;
                                    }
                                    if (disposeOnFailure)
                                    {
                                        _replacement.Dispose();
                                    }
                                    _replacement = null;
                                }
                            }
                        }
                        if (_replacement != null)
                        {
                            if (disposeOnFailure)
                            {
                                // Only a freshly opened face is registered. A cached face is
                                // already in m_loadedFontFiles, and AddFace would throw on the
                                // duplicate path key. Registering here also hands ownership of the
                                // face to the family cache.
                                AddFace(_replacement, _path);
                            }
                            // Add cannot collide, because the lookup at the top of the method
                            // returned early for any cached code point.
                            m_replacementFaces.Add(_unicode, _replacement);
                            if (m_replacementsByFace == null)
                            {
                                m_replacementsByFace = new Dictionary<Face, IList<Face>>();
                            }
                            if (_replfaces == null)
                            {
                                // typical three element faces
                                _replfaces = new List<Face>();
                            }
                            _replfaces.Add(_replacement);
                            // The list is stored per requesting face, so later misses for the same
                            // face scan known replacements before touching any file on disk.
                            m_replacementsByFace[_replacing] = _replfaces;
                            return _replacement;
                        }
                    }
                }
            }
            return null;
        }

        internal unsafe static void SetInterpreter(eSupportedInterpreters _interpreter)
        {
            if (m_currentInterpreter == _interpreter)
            {
                return;
            }
            m_currentInterpreter = _interpreter;
            var _version = (_interpreter == eSupportedInterpreters.TrueType40) ? (uint)40 : (uint)35;
            // FreeType reads the property through a pointer, so the address of the local uint is
            // passed. That value is 40 for TrueType40 and 35 for any other choice. The state is
            // recorded before the call, so after a failure the recursive call below is not skipped
            // by the early return whenever the default differs from the rejected value.
            var _error = FT.FT_Property_Set(m_library.Reference, "truetype", "interpreter-version", (IntPtr)(&_version));
            if (_error != Error.Ok)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to set interpreter version " + _version);
                if (_interpreter != DefaultInterpreter)
                {
                    Log.WriteLine(eLog.Critical, "Attempting to fall back to default interpreter " + DefaultInterpreter);
                    SetInterpreter(DefaultInterpreter);
                }
            }
        }

        internal unsafe static void SetWarpHinting(bool _enable)
        {
            if (m_currentWarpHinting == _enable)
            {
                return;
            }
            m_currentWarpHinting = _enable;
            // The autofitter "warping" property is also read through a pointer, here the address
            // of the bool parameter itself. The field is updated first so that the fallback call
            // to false can get past the early-return check.
            var _error = FT.FT_Property_Set(m_library.Reference, "autofitter", "warping", (IntPtr)(&_enable));
            if (_error != Error.Ok)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to set warp hinting " + _enable);
                if (_enable)
                {
                    Log.WriteLine(eLog.Critical, "Attempting to fall back to default warp hinting " + false);
                    SetWarpHinting(false);
                }
            }
        }
    }
}
