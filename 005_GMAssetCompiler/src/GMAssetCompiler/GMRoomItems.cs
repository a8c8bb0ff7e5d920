/*
 * Turns a room layer's tiles, placed sprites and background image into plain values, either from a
 * parsed JSON dictionary or from SolbeTec project objects. The two paths resolve sprites
 * differently: JSON parses a GUID string and looks it up in SpritesById, while the resource path
 * passes spriteId through RefOf into SpritesByIdRef. JSON readers only set fields whose keys are
 * present, so anything missing keeps its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>A tile placed on an asset layer: which sprite part goes where, at the layer's depth.</summary>
    public sealed class GMTile
    {
        public int Id { get; private set; }
        public int Depth { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int SpriteIndex { get; private set; }
        public int U0 { get; private set; }
        public int V0 { get; private set; }
        public int W { get; private set; }
        public int H { get; private set; }
        /// <summary>
        /// Stays with all bits set unless a colour is read.
        /// </summary>
        public uint Colour { get; private set; } = uint.MaxValue;
        public bool Ignore { get; private set; }

        /// <summary>
        /// Id and depth come from the caller, not from the dictionary.
        /// </summary>
        public GMTile(GMAssets _a, Dictionary<string, object> _tile, int _id, int _depth)
        {
            Id = _id;
            Depth = _depth;
            // The invariant culture makes numeric strings parse the same under any locale; for a
            // double, Convert.ToInt32 rounds to the nearest integer, with halves going to even, so
            // 2.5 gives 2.
            if (_tile.TryGetValue("x", out object x)) X = Convert.ToInt32(x, CultureInfo.InvariantCulture);
            if (_tile.TryGetValue("y", out object y)) Y = Convert.ToInt32(y, CultureInfo.InvariantCulture);
            if (_tile.TryGetValue("u0", out object u)) U0 = Convert.ToInt32(u, CultureInfo.InvariantCulture);
            if (_tile.TryGetValue("v0", out object v)) V0 = Convert.ToInt32(v, CultureInfo.InvariantCulture);
            if (_tile.TryGetValue("w", out object w)) W = Convert.ToInt32(w, CultureInfo.InvariantCulture);
            if (_tile.TryGetValue("h", out object h)) H = Convert.ToInt32(h, CultureInfo.InvariantCulture);
            if (_tile.TryGetValue("colour", out object colour)) Colour = GMAssets.TryConvertToUInt32(colour);
            if (_tile.TryGetValue("ignore", out object ignore)) Ignore = Convert.ToBoolean(ignore);
            // SpriteIndex becomes -1 when the key is missing, the value is not a string, or it is
            // not a valid GUID; otherwise it takes the lookup result.
            SpriteIndex = _tile.TryGetValue("spriteId", out object sprite) && sprite is string s && Guid.TryParse(s, out Guid g) ? GMAssets.FindIndexByGuid(g, _a.SpritesById) : -1;
        }

        public GMTile(GMAssets _a, GMRItem _item, int _id, int _depth)
        {
            Id = _id;
            Depth = _depth;
            GMRGraphic graphic = _item as GMRGraphic;
            X = (int)_item.x;
            Y = (int)_item.y;
            Ignore = _item.ignore;
            // For an item that is not a GMRGraphic, U0, V0, W and H stay 0, Colour keeps all bits
            // set, and SpriteIndex stays 0 rather than the -1 the JSON path gives.
            if (graphic != null)
            {
                U0 = (int)graphic.u0;
                V0 = (int)graphic.v0;
                W = (int)graphic.w;
                H = (int)graphic.h;
                Colour = graphic.colour;
                SpriteIndex = GMAssets.FindIndexByIdRef(GMAssets.RefOf(graphic.spriteId), _a.SpritesByIdRef);
            }
        }
    }

    /// <summary>A sprite placed on an asset layer.</summary>
    public sealed class GMSpriteGraphic
    {
        public int X { get; private set; }
        public int Y { get; private set; }
        /// <summary>
        /// Kept at -1 whenever no lookup is made.
        /// </summary>
        public int SpriteIndex { get; private set; } = -1;
        public bool Ignore { get; private set; }

        public GMSpriteGraphic(GMAssets _a, Dictionary<string, object> _sprite)
        {
            if (_sprite.TryGetValue("x", out object x)) X = Convert.ToInt32(x, CultureInfo.InvariantCulture);
            if (_sprite.TryGetValue("y", out object y)) Y = Convert.ToInt32(y, CultureInfo.InvariantCulture);
            if (_sprite.TryGetValue("ignore", out object ignore)) Ignore = Convert.ToBoolean(ignore);
            if (_sprite.TryGetValue("spriteId", out object sprite) && sprite is string s && Guid.TryParse(s, out Guid g))
                SpriteIndex = GMAssets.FindIndexByGuid(g, _a.SpritesById);
        }

        public GMSpriteGraphic(GMAssets _a, GMRItem _item)
        {
            X = (int)_item.x;
            Y = (int)_item.y;
            Ignore = _item.ignore;
            // Items of any other type keep SpriteIndex at -1 while still taking position and
            // ignore.
            if (_item is GMRSpriteGraphic graphic)
                SpriteIndex = GMAssets.FindIndexByIdRef(GMAssets.RefOf(graphic.spriteId), _a.SpritesByIdRef);
        }
    }

    /// <summary>The image of a background layer: its sprite, tiling, stretch and colour.</summary>
    public sealed class GMBack
    {
        public bool Visible { get; set; }
        public int SpriteIndex { get; set; } = -1;
        public bool HTiled { get; set; }
        public bool VTiled { get; set; }
        public bool Stretch { get; set; }
        public uint Colour { get; set; } = uint.MaxValue;

        /// <summary>
        /// Only visibility is set here; the other fields keep their defaults until one of the Read
        /// methods runs. Neither Read method changes Visible.
        /// </summary>
        public GMBack(bool _visible)
        {
            Visible = _visible;
        }

        /// <summary>From the JSON project form of the layer.</summary>
        public void ReadFromJSON(Dictionary<string, object> _layer, GMAssets _a)
        {
            // Each field changes only if its key is present, so calling this again over a partial
            // dictionary keeps earlier values.
            if (_layer.TryGetValue("htiled", out object h)) HTiled = Convert.ToBoolean(h);
            if (_layer.TryGetValue("vtiled", out object v)) VTiled = Convert.ToBoolean(v);
            if (_layer.TryGetValue("stretch", out object s)) Stretch = Convert.ToBoolean(s);
            if (_layer.TryGetValue("colour", out object c)) Colour = GMAssets.TryConvertToUInt32(c);
            if (_layer.TryGetValue("spriteId", out object sprite) && sprite is string text && Guid.TryParse(text, out Guid g))
                SpriteIndex = GMAssets.FindIndexByGuid(g, _a.SpritesById);
        }

        /// <summary>From a project (003) background layer.</summary>
        public void ReadFromResource(GMRBackgroundLayer _layer, GMAssets _a)
        {
            // Unlike the JSON path, this overwrites every field other than Visible, including
            // colour and sprite index.
            HTiled = _layer.htiled;
            VTiled = _layer.vtiled;
            Stretch = _layer.stretch;
            Colour = _layer.colour;
            SpriteIndex = GMAssets.FindIndexByIdRef(GMAssets.RefOf(_layer.spriteId), _a.SpritesByIdRef);
        }
    }
}
