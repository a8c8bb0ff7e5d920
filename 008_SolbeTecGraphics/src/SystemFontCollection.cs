/*
 * Keeps a static map from family name to the system font families FontManager reports, and opens
 * SharpFont faces for them. Initialise or RegisterAll must run before any lookup, since LoadFont
 * and LoadFace only search that map. LoadFont opens every face of a family, selects a named
 * instance for variable fonts through a lazily built style-index cache, and removes the family
 * when none of its faces is usable; LoadFace returns one face chosen by face and style name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpFont;
using SharpFont.MultipleMasters;
using SharpFont.TrueType;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;

namespace SolbeTec.Graphics
{
internal static class SystemFontCollection
{
    #region Member Vars

    /// <summary>
    /// Keyed by family name with the default, case-sensitive string comparison; 128 is only the
    /// initial capacity.
    /// </summary>
    private static IDictionary<string, ISystemFontFamily> m_fontFamilyMap = new Dictionary<string, ISystemFontFamily>(128);

    #endregion

    public static void Initialise()
    {
        RegisterAll();
    }

    public static void UnregisterAll()
    {
        m_fontFamilyMap.Clear();
    }

    /// <summary>
    /// Adds or replaces entries without clearing first, so a family no longer listed by FontManager
    /// stays registered until UnregisterAll.
    /// </summary>
    public static void RegisterAll()
    {
        if (FontManager.DebugLogging)
        {
            Log.WriteLine(Core.Utils.eLog.MISC, "Getting system fonts");
        }
        foreach (ISystemFontFamily family in FontManager.AvailableFonts)
        {
            // Same font may be installed as Type1 vs. TrueType -> will be overriden here.
            m_fontFamilyMap[family.Family] = family;
        }
        if (FontManager.DebugLogging)
        {
            Log.WriteLine(Core.Utils.eLog.MISC, "Done getting system fonts");
        }
    }

    /// <summary>
    /// Returns the live key collection, not a copy; enumerating it while LoadFont removes a family
    /// throws InvalidOperationException.
    /// </summary>
    public static IEnumerable<string> GetFontFamilyNames()
    {
        return m_fontFamilyMap.Keys;
    }

    /// <summary>
    /// Loads custom font face(s).
    /// </summary>
    /// <param name="_library">SharpFont library.</param>
    /// <param name="_font">Font family name.</param>
    /// <returns>The loaded face(s).</returns>
    public static List<Face> LoadFont(Library _library, string _font)
    {
        // Returns null both for an unknown family and for a family none of whose faces loaded.
        ISystemFontFamily family;
        bool exists = m_fontFamilyMap.TryGetValue(_font, out family);
        if (exists)
        {
            var faces = new List<Face>(family.Faces.Count);
            foreach (ISystemFontFace face in family.Faces)
            {
                try
                {
                    Face init;
                    // A face is opened from its file when it has a file name, otherwise from the
                    // bytes LoadTypeFace returns; an empty buffer skips only that face.
                    if (!String.IsNullOrEmpty(face.FileName))
                    {
                        init = new Face(_library, face.FileName);
                    }
                    else
                    {
                        byte[] typeFace = face.LoadTypeFace();
                        if (typeFace == null || typeFace.Length == 0)
                        {
                            if (FontManager.DebugLogging)
                            {
                                Log.WriteLine(Core.Utils.eLog.MISC, "LoadFont(): Failed to load system font face " + face.FaceName + " in family " + family.Family + " (empty buffer)");
                            }
                            continue;
                        }
                        init = new Face(_library, typeFace, face.FaceName, face.StyleName, 0);
                    }
                    // For variable fonts MM_GetStyleIndex returns a named-instance number counted
                    // from 1, or -1; the instance is switched only on a match, and the style name
                    // is saved before the switch.
                    if (init.HasMultipleMasters)
                    {
                        int namedStyleIndex = MM_GetStyleIndex(init);
                        if (namedStyleIndex != -1)
                        {
                            init.CachedStyleName = init.StyleName; // Cache FreeType style name for scripts.
                            init.SetNamedInstance((uint)namedStyleIndex);
                            init.NamedStyleIndex = namedStyleIndex;
                        }
                    }
                    // The ?? binds looser than +, so the label is the file name when present,
                    // otherwise face name plus style name.
                    if (FontManager.ValidateFont(init, face.FileName ?? face.FaceName + " " + face.StyleName))
                    {
                        // A face that validates but has no character map is left out.
                        if (init.CharMaps != null && init.CharMaps.Length != 0)
                        {
                            faces.Add(init);
                        }
                    }
                }
                catch (Exception _ex)
                {
                    YYDebug.PrintException("Failed to load system font face " + face.FaceName + " in family " + family.Family + " (file " + (face.FileName ?? "NULL") + ")", _ex);
                }
            }
            if (faces.Count > 0)
            {
                return faces;
            }
            // With no usable face the family is dropped, so later LoadFont and LoadFace calls
            // return null at once and GetFontFamilyNames no longer lists it.
            m_fontFamilyMap.Remove(_font);
            Log.WriteLine(Core.Utils.eLog.MISC, "Removed font " + _font + " as we were unable to retrieve useful information from it");
        }
        return null;
    }

    /// <summary>
    /// Loads the specified face.
    /// </summary>
    /// <param name="_library">SharpFont library.</param>
    /// <param name="_font">Font family name.</param>
    /// <param name="_face">Font face name.</param>
    /// <param name="_style">Font face style.</param>
    /// <returns>The loaded face or null.</returns>
    public static Face LoadFace(Library _library, string _font, string _face, string _style)
    {
        // Returns the first face whose face and style names both match exactly and that loads,
        // validates and has a character map; a match that fails falls through to later matches.
        // Unlike LoadFont, it selects no variable-font instance and never removes the family.
        ISystemFontFamily family;
        bool exists = m_fontFamilyMap.TryGetValue(_font, out family);
        if (exists)
        {
            foreach (ISystemFontFace face in family.Faces)
            {
                if (face.FaceName == _face && face.StyleName == _style)
                {
                    try
                    {
                        Face init;
                        if (!String.IsNullOrEmpty(face.FileName))
                        {
                            init = new Face(_library, face.FileName);
                        }
                        else
                        {
                            byte[] typeFace = face.LoadTypeFace();
                            if (typeFace == null || typeFace.Length == 0)
                            {
                                if (FontManager.DebugLogging)
                                {
                                    Log.WriteLine(Core.Utils.eLog.MISC, "LoadFace(): Failed to load system font face " + face.FaceName + " in family " + family.Family + " (empty buffer)");
                                }
                                continue;
                            }
                            init = new Face(_library, typeFace, face.FaceName, face.StyleName, 0);
                        }
                        if (FontManager.ValidateFont(init, face.FaceName + " " + face.StyleName))
                        {
                            if (init.CharMaps != null && init.CharMaps.Length != 0)
                            {
                                return init;
                            }
                        }
                    }
                    catch (Exception _ex)
                    {
                        YYDebug.PrintException("Failed to load system font face " + face.FaceName + " in family " + family.Family + " (file " + (face.FileName ?? "NULL") + ")",
                            _ex);
                    }
                }
            }
        }
        return null;
    }

    // Extra from ttf basically. For variable fonts.
    private static Dictionary<string, Dictionary<string, int>> m_MMStyleMap;

    private static int MM_GetStyleIndex(Face _face)
    {
        try
        {
            string familyId = _face.FamilyName;

            if (m_MMStyleMap == null)
            {
                m_MMStyleMap = new Dictionary<string, Dictionary<string, int>>();
            }
            Dictionary<string, int> styles;
            if (!m_MMStyleMap.TryGetValue(familyId, out styles))
            {
                styles = new Dictionary<string, int>();
                m_MMStyleMap[familyId] = styles;

                Dictionary<uint, string> names = new Dictionary<uint, string>();

                // Builds NameId to string from the sfnt name records: Microsoft-platform records
                // with encoding 1 are read as big-endian UTF-16, others as ANSI. A later record
                // with the same NameId overwrites an earlier one.
                uint sfntCnt = _face.GetSfntNameCount();
                for (uint i = 0; i < sfntCnt; ++i)
                {
                    SfntName name = _face.GetSfntName(i);
                    string strId = name.EncodingId == 1 && name.PlatformId == PlatformId.Microsoft ? name.StringUniBE : name.StringAnsi;
                    if (!String.IsNullOrEmpty(strId))
                    {
                        names[name.NameId] = strId;
                    }
                }

                VarNamedStyle[] namedStyles = _face.GetMMVar().NamedStyles;
                uint[] nameInds = namedStyles.Select(_vs => _vs.StrId).ToArray();

                // Each named style's StrId is looked up in that table and its name mapped to the
                // style's position; if two styles share a name the later index wins.
                for (int i = 0; i < nameInds.Length; i++)
                {
                    uint strIndex = namedStyles[i].StrId;
                    string id;
                    if (names.TryGetValue(strIndex, out id))
                    {
                        styles[id] = i;
                    }
                }

            }
            int ns;
            // Matched against the face's SystemFontStyleName; the result is shifted by one because
            // FreeType numbers named instances from 1, with 0 meaning the default instance.
            // Example: the third named style, i = 2, returns 3.
            if (styles.TryGetValue(_face.SystemFontStyleName, out ns))
            {
                return ns + 1;
            }
        }
        catch (Exception _ex)
        {
            // Any exception is logged and the method returns -1, as it does when no style matches.
            Log.WriteLine(eLog.ERROR, "MM_GetStyleIndex for face: {0} exception:{1}", _face.FamilyName, _ex.Message);
        }
        return -1;
    }
}
}
