/*
 * Builds a tile layer from either JSON project data or a compiled resource layer. Each path runs
 * the base reader, finds the tileset's index, copies the map size and tileset geometry, then fills
 * Tiles with one packed uint per cell. Both paths clear the top bit of every cell and replace a
 * cell whose index field is at or past the tileset's tile count with 0.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    public sealed class GMTileLayer : GMLayerBase
    {
        public const uint TileBitMask_All = uint.MaxValue;
        public const uint RnTileMaxValue_TileIndex = 524287;
        public const uint RnTileMaxValue_ColourIndex = 511;
        public int Index;
        public int MapWidth;
        public int MapHeight;
        public int TileSize;
        public int TileHSep;
        public int TileVSep;
        public int TileColumns;
        public List<uint> Tiles;

        public GMTileLayer(string _name, int _id, GMRoom _room) : base(_name, _id, _room)
        {
            LayerType = LayerKind.Tile;
        }

        /// <summary>
        /// Clears only bit 31, keeping flip, mirror, rotate, colour and index bits; for example
        /// 2147483653 becomes 5.
        /// </summary>
        public uint TranslateTiledata(uint _tiledata)
        {
            return _tiledata & ~RnTileBitMask_Inherit;
        }

        public override void ReadFromJSON(Dictionary < string, object > _tilemapdata, GMAssets _a)
        {
            base.ReadFromJSON(_tilemapdata, _a);
            // With no "tilesetId" key, Index keeps its current value, which is 0 on a new layer,
            // so the first tileset is used.
            if (_tilemapdata.ContainsKey("tilesetId")) Index = GMAssets.FindIndexByGuid < GMBackground > (new Guid(Convert.ToString(_tilemapdata["tilesetId"])), _a.BackgroundsById);
            // With a negative Index nothing below runs, so Tiles stays null and MapWidth and
            // MapHeight stay unchanged.
            if (Index >= 0)
            {
                var tileset = _a.Backgrounds[Index].Value;
                if (_tilemapdata.ContainsKey("tiles"))
                {
                    var tiledata = _tilemapdata["tiles"] as Dictionary < string, object > ;
                    var w = Convert.ToInt32(tiledata["SerialiseWidth"]);
                    var h = Convert.ToInt32(tiledata["SerialiseHeight"]);
                    MapWidth = w;
                    MapHeight = h;
                    // The explicit cast throws if "TileSerialiseData" is not a List<object>; the
                    // cells keep their serialised order.
                    var data = ((List < object > )tiledata["TileSerialiseData"]).ConvertAll < uint > ((_x) => TranslateTiledata(Convert.ToUInt32(_x)));
                    TileSize = tileset.TileWidth;
                    TileHSep = tileset.TileHSep;
                    TileVSep = tileset.TileVSep;
                    TileColumns = tileset.Columns;
                    Tiles = new List < uint > ();
                    for (int i = 0; i < data.Count; i++)
                    {
                        var tileData = data[i];
                        // Only the low 19 index bits are compared. With TileCount 16, a cell
                        // holding 20 becomes 0 and loses its flag bits too.
                        if ((tileData & RnTileBitMask_TileIndex) >= tileset.TileCount) tileData = 0;
                        Tiles.Add(tileData);
                    }
                }
            }
        }

        public override void ReadFromResource(SolbeTec.Resources.GMRLayer _layer, GMAssets _a)
        {
            var layer = _layer as GMRTileLayer;
            base.ReadFromResource(_layer, _a);
            // These are set after the base read, so the resource layer's position and visibility
            // win over anything the base set.
            xoffset = layer.x;
            yoffset = layer.y;
            visible = ((GMRLayer)layer).visible;
            Index = GMAssets.FindIndexByRef < GMBackground > (layer.tilesetId, _a.BackgroundsByIdRef);
            if (Index >= 0)
            {
                var tileset = _a.Backgrounds[Index].Value;
                var tilemap = layer.tiles;
                MapWidth = tilemap.Width;
                MapHeight = tilemap.Height;
                Tiles = new List < uint > ();
                List < uint > tileTemp = new List < uint > ();
                // The outer loop walks y, so cells are stored row by row: cell (x, y) lands at
                // position y * Width + x in Tiles.
                for (int y = 0; y < tilemap.Height; y++)
                    for (int x = 0; x < tilemap.Width; x++)
                        tileTemp.Add(TranslateTiledata(tilemap.Tiles[x, y]));
                TileSize = tileset.TileWidth;
                TileHSep = tileset.TileHSep;
                TileVSep = tileset.TileVSep;
                TileColumns = tileset.Columns;
                for (int i = 0; i < tileTemp.Count; i++)
                {
                    var tileData = tileTemp[i];
                    // This is the same range check as the JSON path, so both sources yield
                    // identical cell values.
                    if ((tileData & RnTileBitMask_TileIndex) >= tileset.TileCount) tileData = 0;
                    Tiles.Add(tileData);
                }
            }
        }

        public const int RnTileBit_Rotate90 = 30;
        public const int RnTileBit_Flip = 29;
        public const int RnTileBit_Mirror = 28;
        public const int RnTileBit_TileIndex = 0;
        public const int RnTileBit_ColourIndex = 19;
        public const int RnTileBitRange_TileIndex = 19;
        public const int RnTileBitRange_ColourIndex = 9;
        public const int RnTileBit_Inherit = 31;
        public const uint RnTileBitMask_Flip = 536870912;
        public const uint RnTileBitMask_Mirror = 268435456;
        public const uint RnTileBitMask_Rotate90 = 1073741824;
        /// <summary>
        /// The low 19 bits, matching RnTileBitRange_TileIndex and RnTileMaxValue_TileIndex.
        /// </summary>
        public const uint RnTileBitMask_TileIndex = 524287;
        /// <summary>
        /// Covers bits 19 to 27, which is 511 shifted left by 19, just below the mirror bit at 28.
        /// </summary>
        public const uint RnTileBitMask_ColourIndex = 267911168;
        /// <summary>
        /// Bit 31, the only bit TranslateTiledata removes.
        /// </summary>
        public const uint RnTileBitMask_Inherit = 2147483648;
    }
}
