/*
 * Builds a background or tileset resource from one of several sources: an id reference to a
 * tileset object, a parsed JSON dictionary, a GMX XML file, a sprite, or a versioned binary
 * stream. Each constructor fills in some of the tile geometry, animation frame table, texture
 * group indices and bitmap path. The id-reference and JSON tileset paths also look up a sprite by
 * index in the asset lists and OR their no-export flag into it. Those two paths share the
 * animation rules: the frame length is in microseconds from the animation speed, and the frame
 * table is padded to tile count times frame count. PropagateSpriteNoExport repeats the flag push
 * across every loaded background.
 */
using System;
using Nintendo3DSAndUapTargets;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Globalization;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    public sealed class GMBackground : GMResource
    {
        public bool Transparent { get; private set; }

        public bool Smooth { get; private set; }

        public bool Preload { get; private set; }

        /// <summary>
        /// The id-reference and JSON constructors set this true, and the sprite and binary
        /// constructors set it false. GMX reads it from "istileset". LoadFromJson uses it to choose
        /// its early tileset branch.
        /// </summary>
        public bool Tileset { get; set; }

        /// <summary>
        /// This flag is only ever ORed into the linked sprite, so it can mark a sprite as not
        /// exported but never clear that mark.
        /// </summary>
        public bool SpriteNoExport { get; set; }

        /// <summary>
        /// Either idRef or xml are valid, this is the idref'd file format
        /// </summary>
        public GMBackground(GMAssets _a, SolbeTec.Resources.IdReference _id)
        {
            Sprite = null;
            // Points at tilesets/<name>/<name>.yy beside the project file that owns the reference.
            SourceFileName = Path.Combine(Path.GetDirectoryName(ProjectInfo.GetProjectPath(_id.project)), "tilesets", _id.name, _id.name + ".yy");
            // Must exist before derefFrom, which clears it and then adds one entry.
            TextureGroups = new List<int>();
            SpriteIndex = -1;
            Tileset = true;
            derefFrom(_a, _id);
        }

        public GMBitmap32 Bitmap { get; private set; }

        public GMSprite Sprite { get; private set; }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public bool HTile { get; private set; }
        public bool VTile { get; private set; }

        public int Columns { get; private set; }
        /// <summary>
        /// -1 means no sprite. It indexes SpritesById on the JSON path and SpritesByIdRef on the
        /// id-reference path; code below treats negative values as no sprite.
        /// </summary>
        public int SpriteIndex { get; private set; }
        /// <summary>
        /// Kept at 1 or more on the JSON and id-reference paths, because it is the divisor when the
        /// frame table is padded.
        /// </summary>
        public int Frames { get; private set; }

        /// <summary>
        /// Reads keys in whatever order the dictionary gives them, so values that depend on several
        /// keys (frame length, padded frame table, tile separations, sprite link) are derived after
        /// the loop. Unknown keys are logged and skipped instead of stopping the load.
        /// </summary>
        public void LoadFromJson(GMAssets _a, string _filename, Dictionary<string, object> _back)
        {
            // On the tileset branch these border values replace TileHSep and TileVSep after the
            // loop. A tileset with no out_tilehborder key therefore ends with TileHSep 0 even if
            // tilehsep was given.
            int outTileBorderX = 0;
            int outTileBorderY = 0;
            float FPS = 0f;

            TileCount = 0;

            // Frames starts at 1 so that padding the frame table cannot divide by zero when there
            // is no tile_animation key.
            Frames = 1;
            FrameLength = 1;
            Sprite = null;

            foreach (var kvp in _back)
            {
                string key = kvp.Key;
                switch (key)
                {
                    case "sprite_no_export":    this.SpriteNoExport = GMAssets.ConvertToBool(kvp.Value.ToString()); break;
                    case "tile_count":          this.TileCount = Convert.ToInt32(kvp.Value); break;
                    case "out_columns":         this.Columns = Convert.ToInt32(kvp.Value); break;
                    case "tileheight":          this.TileHeight = Convert.ToInt32(kvp.Value); break;
                    case "tilewidth":           this.TileWidth = Convert.ToInt32(kvp.Value); break;
                    case "tilexoff":            this.TileXOff = Convert.ToInt32(kvp.Value); break;
                    case "tileyoff":            this.TileYOff = Convert.ToInt32(kvp.Value); break;
                    case "tilevsep":            this.TileVSep = Convert.ToInt32(kvp.Value); break;
                    case "tilehsep":            this.TileHSep = Convert.ToInt32(kvp.Value); break;
                    case "name":                this.Name = Convert.ToString(kvp.Value); break;
                    case "id":                  this.GUID = new Guid(Convert.ToString(kvp.Value)); break;
                    case "For3D":               this.For3D = Convert.ToBoolean(kvp.Value); break;
                    case "out_tilehborder":     outTileBorderX = Convert.ToInt32(kvp.Value); break;
                    case "out_tilevborder":     outTileBorderY = Convert.ToInt32(kvp.Value); break;
                    case "resourceType":
                    case "resourcePath":
                    case "ResourceTreeIndex":
                    case "ResourceTreePath":
                    case "modelName":
                    case "mvc":
                    case "tile_animation_frames":
                        break;
                    case "spriteId":
                    {
                        Guid id_g = new Guid(Convert.ToString(kvp.Value));
                        this.SpriteIndex = GMAssets.IDGetIndexFromList(id_g, _a.SpritesById);
                        break;
                    }
                    case "textureGroupId":
                    {
                        // textureGroupId and textureGroup replace any list built so far, while
                        // textureGroups appends to it, so the final list depends on the order of
                        // the keys.
                        TextureGroups.Clear();
                        Guid id_g = new Guid(Convert.ToString(kvp.Value));
                        int idx = GMAssets.IDGetIndexFromList( id_g, _a.TextureGroupsById);
                        // An unresolved group is logged, but its index is still added to the list.
                        if (idx < 0) Program.Out.WriteLine("Tile set - Texture group not found in " + _filename);
                        TextureGroups.Add(idx);
                        break;
                    }
                    case "textureGroup":
                        {
                            TextureGroups.Clear();
                            int texGroupIdx = Convert.ToInt32(Convert.ToInt32(kvp.Value));
                            TextureGroups.Add(texGroupIdx);
                            break;
                        }
                    case "textureGroups":
                        {
                            foreach (var v in kvp.Value as List<object>)
                                TextureGroups.Add(Convert.ToInt32(v));
                            break;
                        }
                    case "tile_animation_speed":
                        {
                            // Uses the invariant number format, so a string such as "7.5" parses
                            // the same under any locale.
                            FPS = Convert.ToSingle(kvp.Value, CultureInfo.InvariantCulture.NumberFormat);
                            break;
                        }
                    case "tile_animation":
                        {
                            var animDict = kvp.Value as Dictionary<string, object>;
                            if (animDict.ContainsKey("FrameData")) this.FrameData = ((List<object>)animDict["FrameData"]).ConvertAll<uint>(o => Convert.ToUInt32(o));
                            else Program.Out.WriteLine("GMBackground - tile_animation missing 'FrameData'");
                            // A serialized count of 0 is raised to 1 so it stays safe to use as a
                            // divisor.
                            if (animDict.ContainsKey("SerialiseFrameCount"))
                                Frames = Math.Max(1, Convert.ToInt32(animDict["SerialiseFrameCount"]));
                            else Program.Out.WriteLine("GMBackground - tile_animation missing 'SerialiseFrameCount'");
                            break;
                        }
                    case "auto_tile_sets":
                    case "autotileData":
                    case "macroPageTiles":
                        break;
                    default:
                        Program.Out.WriteLine("GMBackground - Unable to parse json - {0} - text - {1}", kvp.Key, kvp.Value);
                        break;
                }
            }
            // For example, a speed of 15 gives floor(1000000 / 15) = 66666 microseconds. A speed
            // of zero or less leaves FrameLength at 1.
            if (FPS > 0) this.FrameLength = (int)Math.Floor(1000000f / FPS); // Microseconds per frame
            if (TileCount > 0)
            {
                // Need to build default 0 anim if the serialiser skipped this
                FrameData = FrameData ?? new List<uint>();
                while (FrameData.Count < (TileCount * Frames)) FrameData.Add((uint)Math.Floor( (float)(FrameData.Count / Frames)));
            }

            // background filenames
            if (Tileset)
            {
                TileHSep = outTileBorderX;
                TileVSep = outTileBorderY;

                string dir = Path.GetDirectoryName(_filename);
                // The tileset image is expected as output_tileset.png in the same folder as the
                // JSON file.
                this.BitmapFileName = Path.Combine(dir, "output_tileset.png");

                // link the sprite to the tileset resource
                if (SpriteIndex >= 0 && SpriteIndex < _a.SpritesById.Count)
                {
                    GMSprite spr = _a.SpritesById[SpriteIndex].Value;
                    this.Sprite = spr;
                    spr.SpriteNoExport |= this.SpriteNoExport;
                }
                // Returns early, so a tileset never takes its bitmap from the sprite's image files
                // below.
                return;
            }

            // A plain background uses the sprite's first image file as its bitmap, but only when
            // that file exists. Otherwise BitmapFileName keeps its earlier value.
            if (SpriteIndex >= 0)
            {
                GMSprite spr = _a.SpritesById[SpriteIndex].Value;
                this.Sprite = spr;
                var fn = spr?.ImageFileNames;
                var f = (fn?.Count > 0) ? fn[0] : "";
                if (!string.IsNullOrEmpty(f) && File.Exists(f)) this.BitmapFileName = f;
            }
        }

        /// <summary>
        /// Copies everything from the GMTileSet held by the reference, resolving the sprite and
        /// texture group through the ...ByIdRef lists instead of the GUID lists used by
        /// LoadFromJson.
        /// </summary>
        private void derefFrom(GMAssets _a, SolbeTec.Resources.IdReference _idref)
        {
            IdRef = _idref;

            GMTileSet ts = _idref.resource as GMTileSet;

            int outTileBorderX = 0;
            int outTileBorderY = 0;
            float FPS = 0f;

            TileCount = 0;

            Frames = 1;
            FrameLength = 1;
            Name = ts.name;
            SpriteIndex = GMAssets.IDGetIndexFromList(ts.spriteId, _a.SpritesByIdRef);
            TileHeight = ts.tileHeight;
            TileWidth = ts.tileWidth;
            TileXOff = ts.tilexoff;
            TileYOff = ts.tileyoff;
            TileHSep = ts.tilehsep;
            TileVSep = ts.tilevsep;

            SpriteNoExport = ts.spriteNoExport;

            outTileBorderY = ts.out_tilevborder;
            outTileBorderX = ts.out_tilehborder;

            Columns = ts.out_columns;

            FPS = ts.tileAnimationSpeed;
            TileCount = ts.tile_count;
            // ToList gives this object its own list, so the padding below does not grow the
            // tileset's frame array.
            FrameData = ts.tileAnimation.FrameData.ToList();
            Frames = Math.Max(1, ts.tileAnimation.FrameData_FrameCount);

            TextureGroups.Clear();
            TextureGroups.Add(GMAssets.IDGetIndexFromList(ts.textureGroupId, _a.TextureGroupsByIdRef));

            if (FPS > 0) this.FrameLength = (int)Math.Floor(1000000f / FPS); // Microseconds per frame
            if (TileCount > 0)
            {
                // Need to build default 0 anim if the serialiser skipped this
                FrameData = FrameData ?? new List<uint>();
                while (FrameData.Count < (TileCount * Frames)) FrameData.Add((uint)Math.Floor((float)(FrameData.Count / Frames)));
            }

            // As on the JSON path, the output borders replace the tile separations read above.
            TileHSep = outTileBorderX;
            TileVSep = outTileBorderY;

            // background filenames
            string dir = Path.GetDirectoryName(ProjectInfo.GetProjectPath(ts.project));
            // The bitmap path is built from the project folder and the tileset name, not from
            // SourceFileName.
            BitmapFileName = Path.Combine(dir, "tilesets", Name, "output_tileset.png");

            // link the sprite to the tileset resource
            if (SpriteIndex >= 0 && SpriteIndex < _a.SpritesByIdRef.Count)
            {
                GMSprite spr = _a.SpritesByIdRef[SpriteIndex].Value;
                this.Sprite = spr;
                spr.SpriteNoExport |= this.SpriteNoExport;
            }
        }

        public GMBackground(GMAssets _a, string _gmxName)
        {
            // With a null resolver, external resources referenced by the XML are not fetched while
            // loading.
            XmlDocument document = new XmlDocument() { XmlResolver = null };
            document.Load(_gmxName);

            string dir = Path.GetDirectoryName(_gmxName);

            XmlNodeList nodeList = document.SelectNodes("/background/*");

            TextureGroups = new List<int>();
            // Used to strip "TextureGroup" from child names such as "TextureGroup2" to get the
            // slot index.
            int prefixLen = "TextureGroup".Length;
            SpriteIndex = -1;
            Sprite = null;
            SourceFileName = _gmxName;

            foreach (XmlNode node in nodeList)
            {
                switch (node.Name)
                {
                    case "data":
                        // The data node holds a path relative to the GMX file's folder.
                        string filename = Path.Combine(dir, node.InnerText);
                        this.BitmapFileName = filename;
                        break;

                    case "TextureGroup":
                        TextureGroups.Add(Convert.ToInt32(node.InnerText));
                        break;

                    case "TextureGroups":
                        {
                            // Fills one zero slot per child, then writes each child's value at the
                            // index taken from its name. For example, "TextureGroup1" with text 3
                            // sets slot 1 to 3. An index at or beyond the child count throws.
                            for (int i = 0; i < node.ChildNodes.Count; i++)
                                TextureGroups.Add(0);
                            foreach (XmlNode b in node.ChildNodes)
                            {
                                int id = Convert.ToInt32(b.Name.Substring(prefixLen));
                                TextureGroups[id] = Convert.ToInt32(b.InnerText);
                            }
                            break;
                        }
                    case "width":       Width = Convert.ToInt32(node.InnerText); break;
                    case "height":      Height = Convert.ToInt32(node.InnerText); break;
                    case "istileset":   Tileset = GMAssets.ConvertToBool(node.InnerText); break;
                    case "HTile":       HTile = GMAssets.ConvertToBool(node.InnerText); break;
                    case "VTile":       VTile = GMAssets.ConvertToBool(node.InnerText); break;
                    case "tilewidth":   TileWidth = Convert.ToInt32(node.InnerText); break;
                    case "tileheight":  TileHeight = Convert.ToInt32(node.InnerText); break;
                    case "tilexoff":    TileXOff = Convert.ToInt32(node.InnerText); break;
                    case "tileyoff":    TileYOff = Convert.ToInt32(node.InnerText); break;
                    case "tilehsep":    TileHSep = Convert.ToInt32(node.InnerText); break;
                    case "tilevsep":    TileVSep = Convert.ToInt32(node.InnerText); break;
                    case "For3D":       For3D = GMAssets.ConvertToBool(node.InnerText); break;
                    default:            Program.Out.WriteLine("GMBackground - Unable to parse node - {0} - text - {1}", node.Name, node.InnerText); break;
                }
            }
        }

        public GMBackground(GMAssets _a, string _filename, Dictionary<string,object> _back)
        {
            SourceFileName = _filename;
            TextureGroups = new List<int>();
            SpriteIndex = -1;
            Sprite = null;
            // Setting Tileset true here makes LoadFromJson take its tileset branch.
            Tileset = true;
            LoadFromJson(_a, _filename, _back);
        }

        /// <summary>
        /// Wraps a sprite's first image as a plain background with the sprite's size and 3D flag.
        /// The sprite must have at least one image file name. The texture group list is copied into
        /// a new list, so later changes to one list do not show in the other.
        /// </summary>
        public GMBackground(GMAssets _a, GMSprite _sprite)
        {
            this.Name = _sprite.Name + "_temp_background";
            this.BitmapFileName = _sprite.ImageFileNames[0];
            TextureGroups = new List<int>(_sprite.TextureGroups);
            For3D = _sprite.For3D;
            
            this.Tileset = false;
            this.SpriteIndex = -1;
            this.Sprite = null;
            
            this.Width = _sprite.Width;
            this.Height = _sprite.Height;

            this.Frames = 1;
            this.FrameLength = 1;
            this.TileCount = 0;
            this.FrameData = null;
        }

        public GMBackground(GMAssets _a, Stream _s)
        {
            Sprite = null;
            // The leading version number selects the layout. Any other version leaves every field
            // except Sprite at its default.
            int version = BinaryIO.ReadInt(_s);

            if (version == 543)
            {
                Width = BinaryIO.ReadInt(_s);
                Height = BinaryIO.ReadInt(_s);
                Transparent = BinaryIO.ReadBoolean(_s);
                Smooth = BinaryIO.ReadBoolean(_s);
                Preload = BinaryIO.ReadBoolean(_s);
                Tileset = false;

                // Version 543 stores a flag before the optional bitmap. Without it, Bitmap stays
                // null.
                bool valid_bitmap = BinaryIO.ReadBoolean(_s);
                if (valid_bitmap)
                    Bitmap = new GMBitmap32(_s);
            }
            else if (version == 710)
            {
                Bitmap = new GMBitmap32(_s);

                // The two stored integers are read so that the stream moves past them. The size
                // that is kept comes from the decoded bitmap.
                Width = BinaryIO.ReadInt(_s);
                Height = BinaryIO.ReadInt(_s);
                Width = Bitmap.Width;
                Height = Bitmap.Height;
            }
        }

        /// <summary>
        /// GMX Tile-Sets can define if their sprite should be export-able, if this is the case we'll override
        /// the associated sprite item for the tile-set
        /// </summary>
        public static void PropagateSpriteNoExport(GMAssets _a)
        {
            // Because the flag is ORed, a sprite shared by several tilesets becomes no-export if
            // any one of them asks for it.
            foreach (KeyValuePair<string, GMBackground> k in _a.Backgrounds)
            {
                GMBackground bg = k.Value;
                if (bg.Tileset)
                {
                    GMSprite spr = bg.Sprite;
                    if (spr != null) spr.SpriteNoExport |= bg.SpriteNoExport;
                }
            }
        }

        public int TileCount { get; private set; }

        public long FrameLength { get; private set; }
        /// <summary>
        /// After padding, the table holds TileCount × Frames entries grouped by tile, with Frames
        /// consecutive entries for each tile.
        /// </summary>
        public List<uint> FrameData { get; private set; }

        public int TileWidth { get; private set; }
        public int TileHeight { get; private set; }
        public int TileXOff { get; private set; }
        public int TileYOff { get; private set; }
        public int TileHSep { get; private set; }
        public int TileVSep { get; private set; }
        /// <summary>
        /// Texture group indices. On the JSON and id-reference paths these can include an
        /// unresolved lookup result.
        /// </summary>
        public List<int> TextureGroups { get; private set; }
        public bool For3D { get; private set; }

        public string BitmapFileName { get; private set; }
        public string SourceFileName { get; private set; }
    }
}
