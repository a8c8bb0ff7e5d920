/*
 * Tile layer holding a tileset reference, an integer offset and a TileMap. While
 * inheritLayerSettings is on, the tileset and offset come from the inherited tile layer, and any
 * write breaks that inheritance. Changes in the tile map and the tileset are forwarded as this
 * layer's own changes under the names tiles.tilemap and tilesetView plus the property name.
 * PostDeserialise2 wires up inheritance and references after loading, and Finalise then attaches
 * the change handlers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
  [DataContract]
  public class GMRTileLayer: GMRLayer
  {
    private GMRTileLayer inheritedTileLayer { get { return inheritedLayer as GMRTileLayer; } }

    public GMRTileLayer()
    {
    }

    GMTileSet tileset { get { return tilesetId; } }

    GMTileSet mTilesetRes;
    [DataMember]
    [CanInherit]
    [InspectableAssetRef(typeof (GMTileSet), "Inspector_AssetRefFW", Sticky = true, Order = 2)]
    [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
    public GMTileSet tilesetId
    {
      get
      {
        if (inheritLayerSettings && inheritedTileLayer != null)
          return inheritedTileLayer.tilesetId;
        return GetValue<GMTileSet>(mTilesetRes);
      }
      set
      {
        if (inheritedTileLayer != null)
          BreakInheritance(false);

        // While loading, converting or with events suppressed, the value is stored without moving
        // the change watcher; during loading both UpdateResourceReference and
        // SetValueAndThrowChange run on the new value.
        if (ProjectInfo.IsLoading || ProjectInfo.Converting || EventsSuppressed)
        {
          if (ProjectInfo.IsLoading)
            UpdateResourceReference<GMTileSet>(value, ref mTilesetRes);
          SetValueAndThrowChange<GMTileSet>(value, ref mTilesetRes);
          return;
        }

        // The watcher is detached from the current tileset before the reference is replaced and
        // attached to the new one afterwards, so only the current tileset forwards changes.
        tilesetId?.StopWatchingForChange(TileSetViewChanged);

        UpdateResourceReference<GMTileSet>(value, ref mTilesetRes);

        tilesetId?.StartWatchingForChange(TileSetViewChanged);
      }

    }

    int mX;
    [DataMember]
    [CanInherit]
    [Inspectable("Inspector_Offset", null, 57, FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", Order = 100)]
    public int x
    {
      get
      {
        if (inheritLayerSettings && inheritedTileLayer != null)
          return inheritedTileLayer.x;
        return GetValue<int>(mX);
      }
      set
      {
        if (inheritedTileLayer != null)
          BreakInheritance(false);
        SetValueAndThrowChange<int>(value, ref mX);
      }
    }

    int mY;
    [DataMember]
    [CanInherit]
    [Inspectable("Inspector_Offset", null, 66, FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", Order = 110)]
    public int y
    {
      get
      {
        if (inheritLayerSettings && inheritedTileLayer != null)
          return inheritedTileLayer.y;
        return GetValue<int>(mY);
      }
      set
      {
        if (inheritedTileLayer != null)
          BreakInheritance(false);

        SetValueAndThrowChange<int>(value, ref mY);
      }
    }

    TileMap mTiles = new TileMap(0, 0);
    [DataMember]
    [InspectableIgnore]
    [CanInherit]
    public TileMap tiles
    {
      // Unlike x and y, the getter returns this layer's own map without consulting the inherited
      // layer.
      get { return GetValue<TileMap>(mTiles); }
      set
      {
        if (inheritedTileLayer != null)
          BreakInheritance(false);

        // Moves the OnChange handler from the old map to the new one, so a replaced map no longer
        // raises tiles.tilemap.
        if (tiles != null)
          tiles.OnChange -= TileMapChange;
        SetValueAndThrowChange<TileMap>(value, ref mTiles);
        if (tiles != null)
          tiles.OnChange += TileMapChange;
      }
    }

    private void TileMapChange(TileMap _sender)
    {
      Throw_Change("tiles.tilemap");
    }

    /// <summary>
    /// 0 when no tileset is set; prevTileHeight below follows the same rule.
    /// </summary>
    [SolbeTec.Inspector.InspectableIgnore]
    public int prevTileWidth { get { return (tileset != null) ? tileset.tileWidth : 0; } }

    [SolbeTec.Inspector.InspectableIgnore]
    public int prevTileHeight { get { return (tileset != null) ? tileset.tileHeight : 0; } }

    private void TileSetViewChanged(object _sender, string _property)
    {
      // A tileset property named tileWidth, for example, is forwarded as tilesetView.tileWidth.
      Throw_Change("tilesetView."+_property);
    }

    public override void PostDeserialise2(GMProject _project)
    {
      base.PostDeserialise2(_project);
      UpdateInheritance();
      // Copies this layer's reference patch list into the parent's, when there is a parent.
      parent?.m_refPatchList.AddRange(m_refPatchList);
      mTiles.Owner = this;
      RemoveBadReferences();
    }

    public override void Finalise()
    {
      base.Finalise();
      // Attaches the handlers that the tilesetId and tiles setters would otherwise attach on
      // assignment.
      tilesetId?.StartWatchingForChange(TileSetViewChanged);

      if (tiles != null)
      {
        tiles.OnChange += TileMapChange;
        tiles.Owner = this;
      }
    }
  }
}
