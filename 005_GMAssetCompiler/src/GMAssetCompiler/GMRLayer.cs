/*
 * Builds a room's layer tree from either a parsed JSON dictionary or a GMRLayer resource object.
 * GMLayerBase reads the fields every layer shares, then recurses into child layers through the
 * owning GMRoom's ReadLayerFromJSON or ReadLayerFromResource, so Room must be set before any
 * reading starts. The effect, background, instance and asset subclasses each call the base reader
 * first and then add their own content: effect properties, a GMBack, object instances, or tiles,
 * sprites and sequences. Instances and tiles take their IDs from static counters on GMRoom.
 * Instance layers also register their instances in the room's Instances list, and Dispose undoes
 * that registration.
 */
using System;
using System.Collections.Generic;
using Ionic.Zlib;
using System.Globalization;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec;

namespace GMAssetCompiler
{
    public class GMLayerBase : GMResource
    {
        /// <summary>
        /// Owning room. Sub-layer reading goes through it, and GMInstanceLayer.Dispose uses it, so
        /// it must not be null when either runs.
        /// </summary>
        private GMRoom room;
        /// <summary>
        /// Child layers, kept in read order. Dispose disposes each one and then empties the list.
        /// </summary>
        private List<GMLayerBase> subLayers;
        private int id;
        private LayerKind layerType;
        private int depth;
        private double xOffset;
        private double yOffset;
        private double hSpeed;
        private double vSpeed;
        private bool isVisible;

        public GMRoom Room
        {
            get
            {
                return this.room;
            }
            set
            {
                this.room = value;
            }
        }

        public List<GMLayerBase> SubLayers
        {
            get
            {
                return this.subLayers;
            }
            set
            {
                this.subLayers = value;
            }
        }

        public int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public LayerKind LayerType
        {
            get
            {
                return this.layerType;
            }
            set
            {
                this.layerType = value;
            }
        }

        public int Depth
        {
            get
            {
                return this.depth;
            }
            set
            {
                this.depth = value;
            }
        }

        public double xoffset
        {
            get
            {
                return this.xOffset;
            }
            set
            {
                this.xOffset = value;
            }
        }

        public double yoffset
        {
            get
            {
                return this.yOffset;
            }
            set
            {
                this.yOffset = value;
            }
        }

        public double hspeed
        {
            get
            {
                return this.hSpeed;
            }
            set
            {
                this.hSpeed = value;
            }
        }

        public double vspeed
        {
            get
            {
                return this.vSpeed;
            }
            set
            {
                this.vSpeed = value;
            }
        }

        public bool visible
        {
            get
            {
                return this.isVisible;
            }
            set
            {
                this.isVisible = value;
            }
        }

        /// <summary>
        /// Sets id -1, depth 0, zero offsets and speeds, visible, and an empty SubLayers list. The
        /// constructor calls this first, so any JSON key that is absent keeps these values.
        /// </summary>
        private void SetDefaults()
        {
            this.Id = -1;
            this.LayerType = LayerKind.Basic;
            this.Depth = 0;
            this.xoffset = 0.0;
            this.yoffset = 0.0;
            this.hspeed = 0.0;
            this.vspeed = 0.0;
            this.visible = true;
            this.SubLayers = new List<GMLayerBase>();
        }

        /// <summary>
        /// Runs SetDefaults before applying the arguments, so the passed id replaces the -1
        /// default. Subclass constructors then overwrite LayerType after this returns.
        /// </summary>
        public GMLayerBase(string _name, int _id, GMRoom _room)
        {
            this.SetDefaults();
            this.Name = _name;
            this.Id = _id;
            this.Room = _room;
            this.LayerType = LayerKind.Basic;
        }

        /// <summary>
        /// Applies only the keys that are present, so a layer with no "x" key keeps xoffset 0.
        /// Decimals parse with the invariant culture, so "1.5" reads as 1.5 on any machine locale.
        /// Depth goes through Convert.ToInt32, which rounds a fractional number to the nearest even
        /// integer, e.g. 2.5 becomes 2. Sub-layers are read last, after this layer's own fields.
        /// </summary>
        public virtual void ReadFromJSON(Dictionary<string, object> _jslayer, GMAssets _a)
        {
            if (_jslayer.ContainsKey("depth")) this.Depth = Convert.ToInt32(_jslayer["depth"]);
            // The "id" text must be in GUID format or the Guid constructor throws FormatException.
            // It sets GUID, not the integer Id.
            if (_jslayer.ContainsKey("id")) this.GUID = new Guid(Convert.ToString(_jslayer["id"]));
            if (_jslayer.ContainsKey("x")) xoffset = Convert.ToDouble(_jslayer["x"], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            if (_jslayer.ContainsKey("y")) yoffset = Convert.ToDouble(_jslayer["y"], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            if (_jslayer.ContainsKey("hspeed")) hspeed = Convert.ToDouble(_jslayer["hspeed"], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            if (_jslayer.ContainsKey("vspeed")) vspeed = Convert.ToDouble(_jslayer["vspeed"], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            if (_jslayer.ContainsKey("visible")) visible = Convert.ToBoolean(_jslayer["visible"]);

            // sublayers...
            this.ReadSubLayersFromJSON(_jslayer, _a);
        }

        /// <summary>
        /// Copies only depth and visibility from the resource. Offsets and speeds keep their
        /// defaults here; GMBackgroundLayer fills them in for background layers.
        /// </summary>
        public virtual void ReadFromResource(GMRLayer _layer, GMAssets _a)
        {
            this.Depth = _layer.depth;
            this.visible = _layer.visible;

            // sublayers...
            this.ReadSubLayersFromResource(_layer, _a);
        }

        /// <summary>
        /// The "layers" value is either a JSON array or a single object. A single object is handed
        /// to GMAssets.BuildIListFromArray along with this list, and the method returns without reading it as
        /// an array.
        /// </summary>
        private void ReadSubLayersFromJSON(Dictionary<string, object> jsLayer, GMAssets assets)
        {
            object obj;
            if (jsLayer.TryGetValue("layers", out obj))
            {
                if (!(obj is List<object>))
                {
                    assets.BuildIListFromArray(obj as Dictionary<string, object>, this.SubLayers, this);
                    return;
                }
                // Each array element must be a Dictionary<string, object>, or the foreach cast
                // throws InvalidCastException. The room turns each element into a layer, appended
                // in array order.
                foreach (Dictionary<string, object> item in obj as List<object>)
                {
                    GMLayerBase gmlayerBase2 = this.Room.ReadLayerFromJSON(assets, item);
                    this.SubLayers.Add(gmlayerBase2);
                }
            }
        }

        /// <summary>
        /// Hands each entry of the resource's layers list to the room in order. The list must not
        /// be null, or the foreach throws.
        /// </summary>
        private void ReadSubLayersFromResource(GMRLayer resourceLayer, GMAssets assets)
        {
            foreach (GMRLayer layer in resourceLayer.layers)
                this.SubLayers.Add(this.Room.ReadLayerFromResource(assets, layer));
        }

        /// <summary>
        /// Disposes this resource before its children, then empties SubLayers so a second Dispose
        /// finds no children to dispose again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            foreach (GMLayerBase subLayer in this.SubLayers) subLayer.Dispose();
            this.SubLayers.Clear();
        }
    }

    /// <summary>
    /// Only groups sub-layers. It adds no fields, and LayerType stays Basic as the base constructor
    /// sets it.
    /// </summary>
    public sealed class GMFolderLayer : GMLayerBase
    {
        public GMFolderLayer(string _name, int _id, GMRoom _room)
            : base(_name, _id, _room)
        {
            this.Room = _room;
        }
    }

    public sealed class GMEffectLayer : GMLayerBase
    {
        public string effectType;
        public List<EffectProp> props;

        public GMEffectLayer(string _name, int _id, GMRoom _room)
            : base(_name, _id, _room)
        {
            this.LayerType = LayerKind.Effect;
            this.props = new List<EffectProp>();
        }

        /// <summary>
        /// Reads "effectType" only when it is a string, and "properties" only when the value is
        /// already a ResourceList&lt;GMEffectProp&gt;. Any other value type leaves props empty.
        /// </summary>
        public override void ReadFromJSON(Dictionary<string, object> _jslayer, GMAssets _a)
        {
            base.ReadFromJSON(_jslayer, _a);
            if (_jslayer.ContainsKey("effectType")) if (_jslayer["effectType"] is string) this.effectType = _jslayer["effectType"] as string;
            if (_jslayer.ContainsKey("properties"))
            {
                object value = _jslayer["properties"];
                if (value is ResourceList<GMEffectProp>)
                {
                    foreach (GMEffectProp objectValue in value as ResourceList<GMEffectProp>)
                    {
                        EffectProp prop = new EffectProp();
                        // Maps the resource enum onto the nested EffectPropType. A type outside
                        // the three cases leaves prop.type at its default, Real, the enum's first
                        // member.
                        switch (objectValue.type)
                        {
                            case eEffectPropType.Real:
                                prop.type = EffectPropType.Real;
                                break;
                            case eEffectPropType.Colour:
                                prop.type = EffectPropType.Colour;
                                break;
                            case eEffectPropType.Sampler:
                                prop.type = EffectPropType.Sampler;
                                break;
                        }
                        prop.name = objectValue.name;
                        prop.value = objectValue.value;
                        this.props.Add(prop);
                    }
                }
            }
        }

        /// <summary>
        /// _layer must be a GMREffectLayer; otherwise the as-cast yields null and reading
        /// effectType throws. Properties are converted the same way as on the JSON path.
        /// </summary>
        public override void ReadFromResource(GMRLayer _layer, GMAssets _a)
        {
            base.ReadFromResource(_layer, _a);
            GMREffectLayer effectLayer = _layer as GMREffectLayer;
            this.effectType = effectLayer.effectType;
            foreach (GMEffectProp objectValue in effectLayer.properties)
            {
                EffectProp prop = new EffectProp();
                switch (objectValue.type)
                {
                    case eEffectPropType.Real:
                        prop.type = EffectPropType.Real;
                        break;
                    case eEffectPropType.Colour:
                        prop.type = EffectPropType.Colour;
                        break;
                    case eEffectPropType.Sampler:
                        prop.type = EffectPropType.Sampler;
                        break;
                }
                prop.name = objectValue.name;
                prop.value = objectValue.value;
                this.props.Add(prop);
            }
        }

        /// <summary>
        /// One converted effect property. Its value is kept as text whatever its type.
        /// </summary>
        public sealed class EffectProp
        {
            public EffectPropType type;
            public string name;
            public string value;
        }

        public enum EffectPropType
        {
            Real,
            Colour,
            Sampler
        }
    }

    public sealed class GMBackgroundLayer : GMLayerBase
    {
        public GMBack Background;

        public GMBackgroundLayer(string _name, int _id, GMRoom _room)
          : base(_name, _id, _room)
        {
            this.LayerType = LayerKind.Background;
        }

        /// <summary>
        /// The GMBack reads from the same dictionary as the layer, so background keys sit beside
        /// the layer keys rather than in a nested object.
        /// </summary>
        public override void ReadFromJSON(Dictionary<string, object> _jslayer, GMAssets _a)
        {
            base.ReadFromJSON(_jslayer, _a);
            this.Background = new GMBack(true);
            this.Background.ReadFromJSON(_jslayer, _a);
        }

        public override void ReadFromResource(GMRLayer _layer, GMAssets _a)
        {
            base.ReadFromResource(_layer, _a);
            // _layer must be a GMRBackgroundLayer, or the as-cast yields null and the next line
            // throws. Position and scroll speed are taken from the resource here because the base
            // reader skips them.
            GMRBackgroundLayer backgroundLayer = _layer as GMRBackgroundLayer;
            this.xoffset = backgroundLayer.x;
            this.yoffset = backgroundLayer.y;
            this.hspeed = backgroundLayer.hspeed;
            this.vspeed = backgroundLayer.vspeed;
            this.visible = backgroundLayer.visible;
            this.Background = new GMBack(true);
            this.Background.ReadFromResource(backgroundLayer, _a);
        }
    }

    public sealed class GMInstanceLayer : GMLayerBase
    {
        /// <summary>
        /// Gets an ID for each instance created on the array and resource paths. The single-object
        /// path changes Instances only and leaves this list alone.
        /// </summary>
        public List<int> InstanceIDs;
        public List<GMInstance> Instances;

        public GMInstanceLayer(string _name, int _id, GMRoom _room)
          : base(_name, _id, _room)
        {
            this.Room = _room;
            this.LayerType = LayerKind.Instance;
            this.visible = true;
            this.InstanceIDs = new List<int>();
            this.Instances = new List<GMInstance>();
        }

        /// <summary>
        /// An overload with an extra room argument, not an override. A call through GMLayerBase's
        /// two-argument ReadFromJSON therefore runs only the base reading and creates no instances.
        /// </summary>
        public void ReadFromJSON(Dictionary<string, object> _jslayer, GMAssets _a, GMRoom _room)
        {
            base.ReadFromJSON(_jslayer, _a);

            if (_jslayer.ContainsKey("instances"))
            {
                // A value that is not an array gives null here and is handled as one object by
                // BuildIListFromArray.
                var list = _jslayer["instances"] as List<object>;

                // We are getting an object instead of a array of objects

                if (list == null)
                {
                    // Get the choosen instances first to be sure that we restore them

                    var instancesStore = new List<GMInstance>(this.Instances);

                    _a.BuildIListFromArray(_jslayer["instances"] as Dictionary<string, object>, this.Instances, _room);

                    // Remove instances that don't belong here

                    foreach (var item in instancesStore.FindAll(i => !this.Instances.Contains(i)))
                    {
                        // Instances that are not in the rebuilt list are taken out of both the
                        // global GUID lookup and the room, so neither keeps a stale entry.
                        GMInstance.instancesByGuid.Remove(item.GUID);

                        _room.Instances.Remove(item);
                    }

                    // Add instances that didn't existed previously

                    foreach (var item in this.Instances.FindAll(i => !instancesStore.Contains(i)))
                    {
                        // Only instances absent from the snapshot are added. Ones kept from the
                        // snapshot are already in the room list, so none appear there twice.
                        _room.Instances.Add(item);
                    }
                }
                else
                {
                    // Entries with no objId key are kept. So are entries whose objId is not a
                    // string, because the as-cast gives null and compares unequal.
                    foreach (Dictionary<string, object> objectInstanceDictonary in list)
                    {
                        // Skip instances whose objId is the all-zero guid

                        if (!objectInstanceDictonary.ContainsKey("objId") ||
                            (objectInstanceDictonary["objId"] as string != "00000000-0000-0000-0000-000000000000"))
                        {
                            // The ID is recorded before the post-increment on the next line, so
                            // both use the same value. With CurrentInstanceID at 100, InstanceIDs
                            // gets 100, the instance is built with 100, and the counter moves to
                            // 101.
                            this.InstanceIDs.Add(GMRoom.CurrentInstanceID);
                            GMInstance gmInstance = new GMInstance(_a, objectInstanceDictonary, GMRoom.CurrentInstanceID++, _room.GetRoomDirectory());
                            this.Instances.Add(gmInstance);

                            // Each instance is held both by this layer and by the room's list;
                            // Dispose removes it from both.
                            _room.Instances.Add(gmInstance);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Follows the same overload pattern as the JSON reader. Resource instances with a null
        /// objectId are skipped and use up no ID; the rest take IDs from the shared counter as
        /// above.
        /// </summary>
        public void ReadFromResource(GMRLayer _layer, GMAssets _a, GMRoom _room)
        {
            base.ReadFromResource(_layer, _a);
            GMRInstanceLayer instanceLayer = _layer as GMRInstanceLayer;
            visible = instanceLayer.visible;
            foreach (GMRInstance objectInstance in instanceLayer.instances)
            {
                if (null != objectInstance.objectId)
                {
                    this.InstanceIDs.Add(GMRoom.CurrentInstanceID);
                    GMInstance gmInstance = new GMInstance(_a, objectInstance, GMRoom.CurrentInstanceID++, _room.GetRoomDirectory(), _room);
                    this.Instances.Add(gmInstance);

                    _room.Instances.Add(gmInstance);
                }
            }
        }

        /// <summary>
        /// Calls base first so sub-layers are disposed. It then removes each instance from the
        /// global GUID lookup and from the room, so Room must still be set.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            foreach (GMInstance instance in Instances) 
            {
                GMInstance.instancesByGuid.Remove(instance.GUID);
                Room.Instances.Remove(instance);
            }
            Instances.Clear();
        }
    }

    public sealed class GMAssetLayer : GMLayerBase
    {
        public List<GMTile> Tiles;
        public List<GMSpriteGraphic> Sprites;
        public List<GMSequenceGraphic> Sequences;

        public GMAssetLayer(string _name, int _id, GMRoom _room)
          : base(_name, _id, _room)
        {
            this.LayerType = LayerKind.Asset;
            this.Tiles = new List<GMTile>();
            this.Sprites = new List<GMSpriteGraphic>();
            this.Sequences = new List<GMSequenceGraphic>();
        }

        /// <summary>
        /// Base fields are read first because each tile is built with this.Depth, so a "depth" key
        /// must be applied before any tile exists.
        /// </summary>
        public override void ReadFromJSON(Dictionary<string, object> _jslayer, GMAssets _a)
        {
            base.ReadFromJSON(_jslayer, _a);
            if (_jslayer.ContainsKey("assets"))
            {
                // A single object in place of an array goes to BuildIListFromArray with the Tiles list.
                // Sprites and sequences are not read on that path.
                List<object> objectList = _jslayer["assets"] as List<object>;
                if (objectList == null)
                {
                    _a.BuildIListFromArray(_jslayer["assets"] as Dictionary<string, object>, this.Tiles, this);
                    return;
                }
                foreach (Dictionary<string, object> dictionary in objectList)
                {
                    // Each asset dictionary needs a "modelName" key, or the indexer throws
                    // KeyNotFoundException. Names other than the three cases are skipped without
                    // any message.
                    switch (Convert.ToString(dictionary["modelName"]))
                    {
                        case "GMRGraphic":
                            // Tile IDs come from the static GMRoom.CurrentTileID, shared across
                            // every room and layer. The counter advances only for tiles, not for
                            // sprites or sequences.
                            GMTile gmTile = new GMTile(_a, dictionary, GMRoom.CurrentTileID++, this.Depth);
                            this.Tiles.Add(gmTile);
                            break;
                        case "GMRSpriteGraphic":
                            GMSpriteGraphic gmSpriteGraphic = new GMSpriteGraphic(_a, dictionary);
                            this.Sprites.Add(gmSpriteGraphic);
                            break;
                        case "GMRSequenceGraphic":
                            GMSequenceGraphic gmSequenceGraphic = new GMSequenceGraphic(_a, dictionary);
                            this.Sequences.Add(gmSequenceGraphic);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts assets as the JSON path does, but by each item's runtime class name, so a subclass
        /// of GMRGraphic with a different name is skipped. _layer must be a GMRAssetLayer, or the
        /// as-cast yields null and the next line throws.
        /// </summary>
        public override void ReadFromResource(GMRLayer _layer, GMAssets _a)
        {
            base.ReadFromResource(_layer, _a);
            GMRAssetLayer assetLayer = _layer as GMRAssetLayer;
            visible = assetLayer.visible;
            foreach (GMRItem asset in assetLayer.assets)
            {
                switch (asset.GetType().Name)
                {
                    case "GMRGraphic":
                        GMTile gmTile = new GMTile(_a, asset, GMRoom.CurrentTileID++, this.Depth);
                        this.Tiles.Add(gmTile);
                        break;
                    case "GMRSpriteGraphic":
                        GMSpriteGraphic gmSpriteGraphic = new GMSpriteGraphic(_a, asset);
                        this.Sprites.Add(gmSpriteGraphic);
                        break;
                    case "GMRSequenceGraphic":
                        GMSequenceGraphic gmSequenceGraphic = new GMSequenceGraphic(_a, asset);
                        this.Sequences.Add(gmSequenceGraphic);
                        break;
                }
            }
        }
    }
}
