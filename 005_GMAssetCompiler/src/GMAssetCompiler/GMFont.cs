/*
 * Builds one font asset from one of four sources: a legacy XML font file, a project resource
 * reference, an already-parsed JSON dictionary, or a binary stream. Each path fills style flags,
 * character ranges, texture-group indices and a list of glyph rectangles with kerning, then sorts
 * the glyphs by character code and takes First and Last from the two ends of that list. The XML,
 * resource and JSON paths only record where the glyph bitmap PNG lives, and UpdateBitmapFile may
 * later redirect that path to a per-configuration replacement. The stream path decodes the bitmap
 * itself from one byte per pixel into four-byte pixels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Drawing;
using Nintendo3DSAndUapTargets;

namespace GMAssetCompiler
{
    public sealed class GMFont : GMResource
    {
        public String AssetName { get; private set; }
        /// <summary>
        /// Folder name inserted by GetBitmapFilename between the project directory and the asset's
        /// own folder.
        /// </summary>
        public String ResourceTreePath = "fonts";
        public Single Size { get; private set; }
        public Boolean Bold { get; private set; }
        public Boolean Italic { get; private set; }
        public Int32 First { get; private set; }
        public Int32 Last { get; private set; }
        /// <summary>
        /// In the stream constructor CharSet and AntiAlias are not stored separately but unpacked
        /// from the upper bytes of the First value.
        /// </summary>
        public Int32 CharSet { get; private set; }
        public Int32 AntiAlias { get; private set; }
        public Int32 AscenderOffset { get; private set; }
        public List<GMGlyph> Glyphs { get; private set; }
        public TelvoTia Bitmap { get; private set; }
        public String BitmapFileName { get; private set; }
        public List<Int32> TextureGroups { get; private set; }
        /// <summary>
        /// Each pair holds the first and last character code of one range, in the order the source
        /// lists them.
        /// </summary>
        public List<KeyValuePair<Int32, Int32>> Ranges { get; private set; }
        public String SourceFileName { get; private set; }
        /// <summary>
        /// Every constructor sets this to false; only SetUpEmbedded sets it to true.
        /// </summary>
        public Boolean IsEmbedded { get; set; }

        public GMFont(GMAssets _a, String _gmxName)
        {
            // With no resolver, Load does not fetch external DTDs or entities that the file refers
            // to.
            XmlDocument xd = new XmlDocument() { XmlResolver = null };
            xd.Load(_gmxName);
            String path = Path.GetDirectoryName(_gmxName);

            AscenderOffset = 0;
            Glyphs = new List<GMGlyph>();
            Ranges = new List<KeyValuePair<Int32, Int32>>();
            TextureGroups = new List<Int32>();

            // Length of the prefix "texgroup", which is stripped from child names such as
            // "texgroup3" to get the slot index 3.
            Int32 tgl = "texgroup".Length;

            this.SourceFileName = _gmxName;
            this.IsEmbedded = false;
            
            // Child elements are handled in file order, which matters because kerning pairs are
            // matched against glyphs already read; if kerningPairs comes before glyphs, every pair
            // finds no glyph and is dropped.
            foreach (XmlNode node in xd.SelectNodes("/font/*"))
            {
                switch (node.Name)
                {
                    case "aa":
                        AntiAlias = Convert.ToInt32(node.InnerText);
                        break;
                    case "kerningPairs":
                        foreach (XmlNode pair in node.SelectNodes("pair"))
                        {
                            Int32 first = Convert.ToInt32(pair.Attributes["first"].Value);
                            Int32 second = Convert.ToInt32(pair.Attributes["second"].Value);
                            Int32 amount = Convert.ToInt32(pair.Attributes["amount"].Value);
                            Int32 i = 0;
                            // Linear search for the first glyph whose Char equals the pair's first
                            // code; the kerning entry goes on that glyph with Other set to the
                            // second code.
                            for (; i < Glyphs.Count; i++)
                                if (Glyphs[i].Char == first) break;
                            if (i < Glyphs.Count)
                            {
                                GMKerning k = new GMKerning();
                                k.Other = second;
                                k.Amount = amount;
                                Glyphs[i].Kerning.Add(k);
                            }
                        }
                        break;
                    case "size":
                        // Parsed as an integer, so a fractional size such as "12.5" makes
                        // Convert.ToInt32 throw a FormatException.
                        Size = Convert.ToInt32(node.InnerText);
                        break;
                    case "renderhq":
                        break;
                    case "italic":
                        Italic = GMAssets.ConvertBool(node.InnerText);
                        break;
                    case "ranges":
                        foreach (XmlNode range in node.ChildNodes)
                        {
                            // Each child's text is "first,last", for example "32,127" becomes the
                            // pair (32, 127); text without a comma leaves parts with one element
                            // and parts[1] throws.
                            String[] parts = range.InnerText.Split(new char[] { ',' });
                            Int32 f = Convert.ToInt32(parts[0]);
                            Int32 l = Convert.ToInt32(parts[1]);
                            Ranges.Add(new KeyValuePair<Int32, Int32>(f, l));
                        }
                        break;
                    case "charset":
                        CharSet = Convert.ToInt32(node.InnerText);
                        break;
                    case "name":
                        this.Name = node.InnerText;
                        break;
                    case "TTFName":
                        break;
                    case "image":
                        // The element's own text is ignored; the PNG name comes from the XML file
                        // name with two extensions removed, so "fonts/arial.font.gmx" gives
                        // "fonts/arial.png".
                        this.BitmapFileName = Path.Combine(path, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(_gmxName)) + ".png");
                        break;
                    case "includeTTF":
                        break;
                    case "texgroups":
                        // The list is pre-filled with one zero per child so the slots can be
                        // assigned by index in any order; a suffix index at or above the child
                        // count throws ArgumentOutOfRangeException.
                        for (Int32 i = 0; i < node.ChildNodes.Count; i++) this.TextureGroups.Add(0);
                        foreach (XmlNode tg in node.ChildNodes)
                        {
                            Int32 tgi = Convert.ToInt32(tg.Name.Substring(tgl));
                            this.TextureGroups[tgi] = Convert.ToInt32(tg.InnerText);
                        }
                        break;
                    case "bold":
                        Bold = GMAssets.ConvertBool(node.InnerText);
                        break;
                    case "glyphs":
                        foreach (XmlNode glyph in node.SelectNodes("glyph"))
                        {
                            Int32 _char = Convert.ToInt32(glyph.Attributes["character"].Value);
                            Int32 x = Convert.ToInt32(glyph.Attributes["x"].Value);
                            Int32 y = Convert.ToInt32(glyph.Attributes["y"].Value);
                            Int32 w = Convert.ToInt32(glyph.Attributes["w"].Value);
                            Int32 h = Convert.ToInt32(glyph.Attributes["h"].Value);
                            Int32 shift = Convert.ToInt32(glyph.Attributes["shift"].Value);
                            Int32 offset = Convert.ToInt32(glyph.Attributes["offset"].Value);
                            var kerning = new List<GMKerning>();
                            GMGlyph g = new GMGlyph(_char, x, y, w, h, shift, offset, kerning);
                            this.Glyphs.Add(g);
                        }
                        break;
                    case "texgroup":
                        // A lone texgroup element appends, so it adds to, rather than replaces,
                        // any indices from a texgroups element.
                        this.TextureGroups.Add(Convert.ToInt32(node.InnerText));
                        break;
                    default:
                        // Unknown elements are only logged; parsing carries on with the next
                        // child.
                        Program.Out.WriteLine("GMFont - Unable to parse node - {0} - text - {1}", node.Name, node.InnerText);
                        break;
                }
            }

            // Sorting by character code lets First and Last be read from the two ends; with no
            // glyphs both keep their default of 0.
            Glyphs.Sort(delegate (GMGlyph g1, GMGlyph g2) { return g1.Char - g2.Char; });
            if (Glyphs.Count > 0)
            {
                this.First = Glyphs[0].Char;
                this.Last = Glyphs[Glyphs.Count - 1].Char;
            }
        }

        /// <summary>
        /// Loads a font from a project resource: the source path is built as &lt;project
        /// directory&gt;/fonts/&lt;name&gt;/&lt;name&gt;.yy and the remaining fields come from
        /// SetFromResource.
        /// </summary>
        public GMFont(GMAssets _a, SolbeTec.Resources.IdReference _id)
        {
            IdRef = _id;
            Glyphs = new List<GMGlyph>();
            Ranges = new List<KeyValuePair<Int32, Int32>>();
            TextureGroups = new List<Int32>();

            this.AssetName = _id.name;
            SourceFileName = Path.Combine(Path.GetDirectoryName(SolbeTec.Resources.ProjectInfo.GetProjectPath(_id.project)), "fonts", _id.name, _id.name + ".yy");

            // AssetName and SourceFileName must already be set here because GetBitmapFilename
            // combines both; if that PNG does not exist the path falls back to the same layout
            // under the project file's directory.
            BitmapFileName = GetBitmapFilename(_a);
            if (!File.Exists(BitmapFileName))
            {
                BitmapFileName = Path.GetDirectoryName(SolbeTec.Resources.ProjectInfo.GetProjectPath(_id.project));
                BitmapFileName = Path.Combine(BitmapFileName, "fonts", AssetName, AssetName + ".png");
            }

            IsEmbedded = false;
            // Runs after the bitmap path is fixed; it assigns AssetName again from the resource
            // object and appends the texture group index.
            SetFromResource(_a, _id);
        }

        /// <summary>
        /// Loads a font from a JSON dictionary; SetFromJson runs first because AssetName, which
        /// GetBitmapFilename needs, comes from the "name" key.
        /// </summary>
        public GMFont(GMAssets _a, String _filename, Dictionary<String, Object> _font)
        {
            Glyphs = new List<GMGlyph>();
            Ranges = new List<KeyValuePair<Int32, Int32>>();
            TextureGroups = new List<Int32>();

            SourceFileName = _filename;
            SetFromJson(_a, _filename, _font);
            // Replaces any path that a "bitmapFileName" entry set during SetFromJson.
            BitmapFileName = GetBitmapFilename(_a);
            IsEmbedded = false;
        }

        private string GetBitmapFilename(GMAssets _a)
        {
            // The result is <project directory of
            // SourceFileName>/fonts/<AssetName>/<AssetName>.png, passed through GetFullPath.
            string resourceFilename = Path.Combine(_a.GetProjectDirectory(SourceFileName), ResourceTreePath);
            resourceFilename = Path.Combine(resourceFilename, AssetName);
            return _a.GetFullPath(Path.Combine(resourceFilename, AssetName + ".png"));
        }

        public void SetFromJson(GMAssets _a, String _filename, Dictionary<String, Object> _font)
        {
            // Keys are handled in dictionary order; the three texture-group keys each clear the
            // list first, so whichever of them comes last wins.
            foreach (KeyValuePair<String, Object> pair in _font)
            {
                switch (pair.Key)
                {
                    case "__type":
                    case "resourcePath":
                        // do nothing
                        break;
                    case "size":
                        // A string value is read with the current culture's decimal separator, so
                        // "12.5" parses as 12.5 only where '.' is that separator.
                        Size = Convert.ToSingle(pair.Value, System.Globalization.CultureInfo.CurrentCulture.NumberFormat);
                        break;
                    case "kerningPairs":
                        break;
                    case "id":
                        GUID = new Guid(Convert.ToString(pair.Value));
                        break;
                    case "ascenderOffset":
                        AscenderOffset = Convert.ToInt32(pair.Value);
                        break;
                    case "AntiAlias":
                        AntiAlias = Convert.ToInt32(pair.Value);
                        break;
                    case "modelName":
                        break;
                    case "first":
                        break;
                    case "fontName":
                        Name = pair.Value as String;
                        break;
                    case "bitmapFileName":
                        BitmapFileName = _a.GetFullPath(pair.Value as String);
                        break;
                    case "italic":
                        Italic = Convert.ToBoolean(pair.Value);
                        break;
                    case "textureGroup":
                        TextureGroups.Clear();
                        TextureGroups.Add(Convert.ToInt32(Convert.ToInt32(pair.Value)));
                        break;
                    case "textureGroupId":
                        TextureGroups.Clear();
                        // A GUID with no matching texture group gives a negative index, which is
                        // logged and still added to the list.
                        Int32 tgi = GMAssets.GetItemIndex<GMTextureGroup>(new Guid(Convert.ToString(pair.Value)), _a.TextureGroupsById);
                        if (tgi < 0)
                            Program.Out.WriteLine("Fonts - Texture group not found in " + _filename);
                        TextureGroups.Add(tgi);
                        break;
                    case "last":
                        break;
                    case "charset":
                        CharSet = Convert.ToInt32(pair.Value);
                        break;
                    case "renderhq":
                        break;
                    case "maintainGms1Font":
                        break;
                    case "ranges":
                        {
                            Ranges.Clear();
                            // A value that is not a list leaves Ranges empty, and continue moves
                            // straight on to the next key.
                            var items = pair.Value as List<object>;
                            if (items == null)
                                continue;
                            foreach (object item in items)
                            {
                                // Each range entry is an object whose "x" is the first and "y" the
                                // last character code, for example {"x":32,"y":127} becomes (32,
                                // 127).
                                Dictionary<string, object> range = item as Dictionary<string, object>;
                                int f = Convert.ToInt32(range["x"]);
                                int l = Convert.ToInt32(range["y"]);
                                Ranges.Add(new KeyValuePair<int, int>(f, l));
                            }
                        }
                        break;
                    case "resourceType":
                        // do nothing
                        break;
                    case "name":
                        AssetName = Convert.ToString(pair.Value);
                        break;
                    case "ResourceTreeIndex":
                        break;
                    case "hinting":
                        break;
                    case "glyphOperations":
                        break;
                    case "TTFName":
                        break;
                    case "sampleText":
                        break;
                    case "ResourceTreePath":
                        break;
                    case "textureGroups":
                        TextureGroups.Clear();
                        foreach (object texGroup in (pair.Value as List<object>))
                            TextureGroups.Add(Convert.ToInt32(texGroup));
                        break;
                    case "mvc":
                        break;
                    case "includeTTF":
                        break;
                    case "interpreter":
                        break;
                    case "bold":
                        Bold = Convert.ToBoolean(pair.Value);
                        break;
                    case "glyphs":
                        {
                            Glyphs.Clear();
                            // Each item is a Key/Value object; the glyph fields come from the
                            // inner "Value" object, and a null list makes the foreach throw.
                            var items = pair.Value as List<object>;
                            foreach (object item in items)
                            {
                                Dictionary<string, object> glyphMap = item as Dictionary<string, object>;
                                Int32 _key = Convert.ToInt32(glyphMap["Key"]);
                                Dictionary<string, object> glyph = glyphMap["Value"] as Dictionary<string, object>;
                                Int32 character = Convert.ToInt32(glyph["character"]);
                                Int32 x = Convert.ToInt32(glyph["x"]);
                                Int32 y = Convert.ToInt32(glyph["y"]);
                                Int32 w = Convert.ToInt32(glyph["w"]);
                                Int32 h = Convert.ToInt32(glyph["h"]);
                                Int32 shift = Convert.ToInt32(glyph["shift"]);
                                Int32 offset = Convert.ToInt32(glyph["offset"]);
                                var kerning = new List<GMKerning>();
                                GMGlyph g = new GMGlyph(character, x, y, w, h, shift, offset, kerning);
                                Glyphs.Add(g);
                            }
                        }
                        break;
                    case "pointRounding":
                        break;
                    case "styleName":
                        break;
                    default:
                        Program.Out.WriteLine("GMFont - Unable to parse json entry - {0} - text - {1}", pair.Key, pair.Value);
                        break;
                }
            } 
            // Same ordering step as the XML constructor, so First and Last hold the lowest and
            // highest character codes.
            Glyphs.Sort(delegate (GMGlyph g1, GMGlyph g2) { return g1.Char - g2.Char; });
            if (Glyphs.Count > 0)
            {
                this.First = Glyphs[0].Char;
                this.Last = Glyphs[Glyphs.Count - 1].Char;
            }
        }

        public void SetFromResource(GMAssets _a, SolbeTec.Resources.IdReference _id)
        {
            // The reference's resource must be a font resource; any other type leaves ft null and
            // the next line throws.
            SolbeTec.Resources.GMFont ft = _id.resource as SolbeTec.Resources.GMFont;
            AssetName = ((SolbeTec.Resources.ResourceBase)ft).name;
            AntiAlias = (Int32)ft.AntiAlias;
            Name = ft.fontName;
            CharSet = ft.charset;
            Size = ft.size;
            Bold = ft.bold;
            Italic = ft.italic;
            AscenderOffset = ft.ascenderOffset;
            // Appends without clearing, so the list gains one index per call.
            TextureGroups.Add(GMAssets.GetItemIndex<GMTextureGroup>(ft.textureGroupId, _a.TextureGroupsByIdRef));
            Ranges.Clear();
            foreach (SolbeTec.Resources.FontRange range in ft.ranges)
                Ranges.Add(new KeyValuePair<Int32, Int32>(range.lower, range.upper));
            Glyphs.Clear();

            // Maps character code to glyph so kerning pairs can be attached without a search; two
            // glyphs with the same character make Add throw ArgumentException.
            Dictionary<int, GMGlyph> glyphDict = new Dictionary<int, GMGlyph>();
            foreach (KeyValuePair<int, SolbeTec.Resources.Glyph> glyph in ft.glyphs)
            {
                GMGlyph g = new GMGlyph(glyph.Value.character, glyph.Value.x, glyph.Value.y, glyph.Value.w, glyph.Value.h, glyph.Value.shift, glyph.Value.offset, new List<GMKerning>());
                Glyphs.Add(g);
                glyphDict.Add(g.Char, g);
            }
            // A pair is stored on the glyph of its second character with Other set to the first,
            // for example first 65, second 86, amount -2 adds (Other 65, Amount -2) to glyph 86;
            // pairs whose second character has no glyph are dropped.
            foreach (SolbeTec.Resources.KerningPair kern in ft.kerningPairs)
            {
                GMGlyph glyph;
                if (glyphDict.TryGetValue(kern.second, out glyph))
                {
                    var newkern = new GMKerning();
                    newkern.Other = kern.first;
                    newkern.Amount = kern.amount;
                    glyph.Kerning.Add(newkern);
                }
            }
            // Each glyph's kerning list is put in ascending order of the other character code.
            foreach (GMGlyph g in Glyphs)
                g.Kerning.Sort(delegate (GMKerning a, GMKerning b) { return a.Other - b.Other; });

            Glyphs.Sort(delegate (GMGlyph g1, GMGlyph g2) { return g1.Char - g2.Char; });
            if (Glyphs.Count > 0)
            {
                this.First = Glyphs[0].Char;
                this.Last = Glyphs[Glyphs.Count - 1].Char;
            }
        }

        /// <summary>
        /// Looks for a configuration file whose name matches the bitmap PNG's name and, if that
        /// file exists under the matching folder of _baseDir, points BitmapFileName at it;
        /// otherwise a warning is printed and the path is kept.
        /// </summary>
        public void UpdateBitmapFile(GMAssets _a, String _baseDir, List<String> _configFiles)
        {
            string fileName = GetBitmapFilename(_a);
            foreach (String f in _configFiles)
                if (Path.GetFileName(f).Equals(Path.GetFileName(fileName)))
                {
                    string subDir = _a.GetProjectDirectory(fileName);
                    // The project directory part of the PNG path is swapped for _baseDir and f is
                    // joined to the resulting folder; for example /proj/fonts/a/a.png with project
                    // directory /proj and base /cfg gives /cfg/fonts/a joined with f. If several
                    // entries match, the last one whose file exists wins.
                    string path = Path.Combine(Path.GetDirectoryName(fileName.Replace(subDir, _baseDir)), f);
                    if (File.Exists(path))
                        BitmapFileName = path;
                    else
                        Console.WriteLine("WARNING: Font bitmap replacement file '" + path + "' does not exist");
                }
        }

        /// <summary>
        /// Reads a binary font record: version, name, size, bold, italic, packed first value, last,
        /// glyph data, then the bitmap size and its pixel bytes, in that order.
        /// </summary>
        public GMFont(GMAssets _a, Stream _s)
        {
            Int32 version = BinaryIO.ReadInt32(_s);
            Name = BinaryIO.ReadString(_s);
            Size = BinaryIO.ReadInt32(_s);
            Bold = BinaryIO.ReadBool(_s);
            Italic = BinaryIO.ReadBool(_s);
            First = BinaryIO.ReadInt32(_s);
            Last = BinaryIO.ReadInt32(_s);
            // The first value packs three fields: bits 0 to 15 are the first character, bits 16 to
            // 23 the charset and bits 24 to 31 the anti-alias level; for example 0x02000020 gives
            // CharSet 0, AntiAlias 2 and First 32.
            CharSet = (First >> 16) & 0xFF;
            AntiAlias = (First >> 24) & 0xFF;
            First = First & 0xFFFF;
            IsEmbedded = false;
            // Versions other than 810 store exactly 256 glyphs with no character codes and no
            // kerning, so each glyph's position in the list is its character code.
            Int32 numGlyphs = 256;
            if (version == 810)
                numGlyphs = BinaryIO.ReadInt32(_s);
            Glyphs = new List<GMGlyph>();
            for (Int32 i = 0; i < numGlyphs; i++)
            {
                Int32 _char = i;
                if (version == 810)
                    _char = BinaryIO.ReadInt32(_s);
                Int32 x = BinaryIO.ReadInt32(_s);
                Int32 y = BinaryIO.ReadInt32(_s);
                Int32 w = BinaryIO.ReadInt32(_s);
                Int32 h = BinaryIO.ReadInt32(_s);
                Int32 shift = BinaryIO.ReadInt32(_s);
                Int32 offset = BinaryIO.ReadInt32(_s);
                var kerning = new List<GMKerning>();
                if (version == 810)
                {
                    int kernlength = BinaryIO.ReadInt32(_s);
                    for (Int32 j = 0; j < kernlength; j++)
                    {
                        Int32 k = BinaryIO.ReadInt32(_s);
                        var kern = new GMKerning();
                        // Each kerning entry is one 32-bit value: the upper 16 bits are the other
                        // character and the lower 16 bits a signed amount, sign-extended by
                        // shifting left then arithmetically right; for example 0x0041FFFE gives
                        // Other 65 and Amount -2.
                        kern.Other = k >> 16;
                        kern.Amount = (k << 16) >> 16;
                        kerning.Add(kern);
                    }
                }
                Glyphs.Add(new GMGlyph(_char, x, y, w, h, shift, offset, kerning));
            }
            Int32 width = BinaryIO.ReadInt32(_s);
            Int32 height = BinaryIO.ReadInt32(_s);
            byte[] pixels = null;
            // Version 540 reads the pixel bytes through ReadByteArray, every other version through
            // ReadByteArrayPreAlloc.
            if (version == 540)
                pixels = BinaryIO.ReadByteArray(_s);
            else
                pixels = BinaryIO.ReadByteArrayPreAlloc(_s);
            try
            {
                Bitmap = new TelvoTia(width, height);
                Int32 m1 = 0;
                Int32 m2 = 0;
                // m1 walks the source rows at one byte per pixel and m2 the destination rows at
                // four bytes per pixel of the bitmap's own width.
                for (Int32 h = 0; h < height; h++, m1 += width, m2 += Bitmap.Width * 4)
                {
                    Int32 m11 = m1;
                    Int32 m22 = m2;
                    for (Int32 w = 0; w < width; w++, m11++, m22 += 4)
                    {
                        // The first three bytes of each output pixel are set to 255 and the source
                        // byte goes into the fourth, so every pixel takes its one varying value
                        // from the source data.
                        Bitmap.Pixels[m22] = 255;
                        Bitmap.Pixels[m22 + 1] = 255;
                        Bitmap.Pixels[m22 + 2] = 255;
                        Bitmap.Pixels[m22 + 3] = pixels[m11];
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a pixel array shorter than width times height, is logged
                // and sets a nonzero exit code, but the constructor still returns with the bitmap
                // partly filled.
                Program.Out.WriteLine("Error : loading error Font : {0} bitmap cannot be loaded width={1} height={2}", Name, width, height);
                Program.ExitCode = -1;
            }
        }

        /// <summary>
        /// Only raises the IsEmbedded flag; no other field changes.
        /// </summary>
        public void SetUpEmbedded()
        {
            IsEmbedded = true;
        }
    }
}
