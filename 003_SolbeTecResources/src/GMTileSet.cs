/*
 * Models a tile set resource cut from a sprite. It holds the tile size, offset, separation and
 * output border, a texture group, and two sub-resource lists: auto tile sets and tile animations.
 * Property accessors go through the base GetValue and SetValue helpers so that edits are reported
 * as changes. Whenever the animation list is replaced or the resource is loaded, TileAnimation
 * rebuilds a table that maps each tile and frame to the tile to draw. PostDeserialise2 repairs the
 * texture group, re-parents the sub-resources, attaches the sprite listener and then rebuilds that
 * table. The upgrade and downgrade functions add or remove the serialised tileAnimation record
 * between format versions 0 and 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using GMSCLibrary;
using GMSCJsonLibrary.Converters;
using GMSCJsonLibrary.Traversal;
using GMSCJsonLibrary.Versioning;
using SolbeTec.Inspector;
using SolbeTec.IO;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Serialisation;
using SolbeTec.Serialisation.Converters;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Tile set resource that is also a container for GMAutoTileSet and GMTileAnimation
    /// sub-resources.
    /// </summary>
    [DataContract]
    public class GMTileSet : ResourceBase, IResourceContainer, IAmPrefabbable
    {
        /// <summary>
        /// Version 1 is the format without a stored tileAnimation record; the upgrade and downgrade
        /// functions at the end of the class convert to and from version 0.
        /// </summary>
        public const int GMSCVersion = 1;

        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        [DataMember]
        [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky = true, Order = 2)]
        public GMSprite spriteId
        {
            get { return GetValue<GMSprite>(mSprite, nameof(spriteId)); }
            set 
            { 
                // The old sprite is captured before the reference is replaced, so the change
                // listener can be moved from the old sprite to the new one.
                GMSprite oldSprite = mSprite;
                UpdateResourceReference(value, ref mSprite, nameof(spriteId));
                SetReferencedResourceListener(oldSprite, mSprite, SpriteChanged);
            }
        }
        private GMSprite mSprite;

        private void SpriteChanged(object _sender, string _property)
        {
            // Only a change to the sprite's frames is passed on, re-raised as "spriteId.frames";
            // other sprite property changes are ignored here.
            if (_property == nameof(GMSprite.frames))
            {
                Throw_Change($"{nameof(spriteId)}.{_property}", null, false);
            }
        }
        
        [DataMember]
        [InspectableRange(CustomLayout = "Inspector_TileSetWH", LocalisedName = "TileSetEditor_TileSize", FieldName = "Inspector_Field_Width", MinRange = 1, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Category = "Inspector_Category_Properties", AutoExpand = true, Slider = false, Order = 10, GhostEdit = false)]
        public int tileWidth
        {
            get { return GetValue<int>(mTileWidth, nameof(tileWidth)); }
            set
            {
                // Zero or negative widths are dropped without an error, and the previous value
                // (default 16) stays.
                if(value>0)
                    SetValueAndThrowChange(value, ref mTileWidth, nameof(tileWidth));
            }
        }
        private int mTileWidth = 16;

        [DataMember]
        [InspectableRange(CustomLayout = "Inspector_TileSetWH", LocalisedName = "TileSetEditor_TileSize", FieldName = "Inspector_Field_Height", MinRange = 1, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Category = "Inspector_Category_Properties", Slider = false, Order = 20, GhostEdit = false)]
        public int tileHeight
        {
            get { return GetValue<int>(mTileHeight, nameof(tileHeight)); }
            set
            {
                // Same rule as tileWidth: a non-positive height is ignored.
                if (value > 0)
                    SetValueAndThrowChange(value, ref mTileHeight, nameof(tileHeight));
            }
        }
        private int mTileHeight = 16;
        
        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_TileOffset", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Slider = false, Order = 30, GhostEdit = false)]
        public int tilexoff
        {
            get { return GetValue<int>(mTilexoff, nameof(tilexoff)); }
            set
            {
                // Unlike width and height, the offset and separation setters have no guard and
                // store any int, including negatives.
                SetValueAndThrowChange(value, ref mTilexoff, nameof(tilexoff));
            }
        }
        private int mTilexoff = 0;

        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_TileOffset", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Slider = false, Order = 40, GhostEdit = false)]
        public int tileyoff
        {
            get { return GetValue<int>(mTileyoff, nameof(tileyoff)); }
            set
            {
                SetValueAndThrowChange(value, ref mTileyoff, nameof(tileyoff));
            }
        }
        private int mTileyoff = 0;

        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_Separation", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Slider = false, Order = 50, GhostEdit = false)]
        public int tilehsep
        {
            get { return GetValue<int>(mTilehsep, nameof(tilehsep)); }
            set
            {
                SetValueAndThrowChange(value, ref mTilehsep, nameof(tilehsep));
            }
        }
        private int mTilehsep = 0;

        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_Separation", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Slider = false, Order = 60, GhostEdit = false)]
        public int tilevsep
        {
            get { return GetValue<int>(mTilevsep, nameof(tilevsep)); }
            set
            {
                SetValueAndThrowChange(value, ref mTilevsep, nameof(tilevsep));
            }
        }
        private int mTilevsep = 0;

        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_OutputBorder", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Slider = false, Order = 70, GhostEdit = false)]
        public int out_tilehborder
        {
            get { return GetValue<int>(mOut_tilehborder, nameof(out_tilehborder)); }
            set
            {
                SetValueAndThrowChange(value, ref mOut_tilehborder, nameof(out_tilehborder));
            }
        }
        /// <summary>
        /// The output border defaults to 2 on each axis.
        /// </summary>
        private int mOut_tilehborder = 2;

        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_OutputBorder", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 9999, DataType = eInspectorRangeType.Integer, Slider = false, Order = 80, GhostEdit = false)]
        public int out_tilevborder
        {
            get { return GetValue<int>(mOut_tilevborder, nameof(out_tilevborder)); }
            set
            {
                SetValueAndThrowChange(value, ref mOut_tilevborder, nameof(out_tilevborder));
            }
        }
        private int mOut_tilevborder = 2;

        [DataMember]
        [Inspectable("TileSetEditor_SpriteNoExport", CustomLayout = "Inspector_Boolean_FW", Category = "Inspector_Category_Properties", Order = 90, GhostEdit = true)]
        public bool spriteNoExport
        {
            get { return GetValue<bool>(mSpriteNoExport, nameof(spriteNoExport)); }
            set
            {
                SetValueAndThrowChange(value, ref mSpriteNoExport, nameof(spriteNoExport));
            }
        }
        private bool mSpriteNoExport = false;

        [GMSCSymbolicLink(typeof(TextureGroupsSymbolicLink))]
        [DataMember]
        [Inspectable("SpriteEditor_TextureGroup", CustomLayout = "Inspector_TexGroupGadget", Category = "Inspector_Category_Properties", Order = 85, GhostEdit = true)]
        public GMTextureGroup textureGroupId
        {
            get { return GetConfigValue<GMTextureGroup>(mTextureGroup, nameof(textureGroupId)); }
            set
            {
                UpdateConfigResourceReference(value, ref mTextureGroup, nameof(textureGroupId));
            }
        }
        private GMTextureGroup mTextureGroup;

        [DataMember]
        public int out_columns
        {
            get { return GetValue<int>(mOut_columns, nameof(out_columns)); }
            set 
            {
                SetValueAndThrowChange(value, ref mOut_columns, nameof(out_columns));
            }
        }
        private int mOut_columns = 0;

        [DataMember]
        public int tile_count
        {
            get { return GetValue<int>(mTile_count, nameof(tile_count)); }
            set
            {
                SetValueAndThrowChange(value, ref mTile_count, nameof(tile_count));
            }
        }
        private int mTile_count = 0;

        [DataMember]
        public ResourceList<GMAutoTileSet> autoTileSets
        {
            get { return GetValue(mAutoTileSets, nameof(autoTileSets)); }
            set { SetValueAndAlwaysThrowChange(value, ref mAutoTileSets, nameof(autoTileSets)); }
        }
        private ResourceList<GMAutoTileSet> mAutoTileSets = new ResourceList<GMAutoTileSet>();

        [DataMember]
        public ResourceList<GMTileAnimation> tileAnimationFrames
        {
            get { return GetValue(mTileAnimationFrames, nameof(tileAnimationFrames)); }
            set
            {
                // The list is stored before regenerating, because RegenerateFrameData reads the
                // new frames back through _model.tileAnimationFrames.
                SetValueAndAlwaysThrowChange(value, ref mTileAnimationFrames, nameof(tileAnimationFrames));
                tileAnimation?.RegenerateFrameData(this);
            }
        }
        private ResourceList<GMTileAnimation> mTileAnimationFrames = new ResourceList<GMTileAnimation>();
        
        [DataMember]
        public float tileAnimationSpeed
        {
            get { return GetValue<float>(mTileAnimationSpeed, nameof(tileAnimationSpeed)); }
            set { SetValueAndThrowChange(value, ref mTileAnimationSpeed, nameof(tileAnimationSpeed)); }
        }
        private float mTileAnimationSpeed = 15;

        /// <summary>
        /// Has no DataMember, so it is not written out. It is rebuilt from tileAnimationFrames when
        /// tileAnimationFrames is set and when the resource is loaded.
        /// </summary>
        public TileAnimation tileAnimation
        {
            get { return GetValue<TileAnimation>(mTileAnimation, nameof(tileAnimation)); }
            set { SetValueAndAlwaysThrowChange(value, ref mTileAnimation, nameof(tileAnimation)); }
        }
        private TileAnimation mTileAnimation = new TileAnimation();

        [DataMember]
        [InspectableIgnore]
        public TileMap macroPageTiles
        {
            get { return GetValue(mMacroPageTiles, nameof(macroPageTiles)); }
            set
            {
                // The handler is removed from the outgoing map before the swap and added to the
                // incoming one. Only the current map marks this resource dirty, and setting the
                // same map again leaves a single subscription.
                if (mMacroPageTiles != null)
                {
                    mMacroPageTiles.OnChange -= TileMapChange;
                }

                SetValueAndAlwaysThrowChange(value, ref mMacroPageTiles, nameof(macroPageTiles));
                
                if (mMacroPageTiles != null)
                {
                    mMacroPageTiles.OnChange += TileMapChange;
                }
            }
        }

        /// <summary>
        /// Marks the resource dirty so that tile edits get saved.
        /// </summary>
        private void TileMapChange(TileMap _sender)
        {
            // NOTE: Regeneration is handled internally. This only exists to flag changes when tiles are changed
            SetDirty();
        }

        private TileMap mMacroPageTiles = new TileMap(0, 0);

        public override string GetDirectory(string _name = null)
        {
            // Falls back from _name to name to an empty string. For example, with _name null and
            // name "ts_ground" it combines "tilesets" with "ts_ground".
            return FileIO.PathCombine("tilesets", (_name ?? name ?? string.Empty));
        }
        public string GetTilesetPath(string _name = null)
        {
            // Returns the same file name for any _name argument.
            return "output_tileset.png";
        }

        public override List<string> GetAllFilePaths()
        {
            const int capacity = 2;
            // SetCount grows the list to two null entries so the span below has slots to write
            // into. The list must not be resized while the span is in use.
            List<string> allFilePaths = new(capacity);
            CollectionsMarshal.SetCount(allFilePaths, capacity);
            
            Span<string> span = CollectionsMarshal.AsSpan(allFilePaths);

            int i = 0;
            // The first entry is the resource's own path and the second is the output tileset
            // image name.
            span[i++] = GetPath();
            span[i] = GetTilesetPath();

            return allFilePaths;
        }

        protected override bool Rename(string _newName)
        {
            // An inactive resource or a read-only project reports success without renaming
            // anything.
            if (!IsActive || project?.isReadOnly == true)
                return true;

            // The name is captured before base.Rename changes it, so the old tileset path can
            // still be built.
            string oldName = name;
            _ = project.pathToProjectFolder;

            if (base.Rename(_newName))
            {
                string oldTilesetPath = GetTilesetPath(oldName);
                string newTilesetPath = GetTilesetPath(_newName);

                // If the base rename succeeded but moving the tileset file fails, the method
                // returns false.
                if (!RenameResourceFile(_newName, oldTilesetPath, newTilesetPath))
                    return false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters here. The texture group is settled first, the sub-resources are parented
        /// and deserialised, and only then is the animation table built from their frames.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            if (textureGroupId == null)
            {
                // When the project has no texture groups, FirstOrDefault leaves textureGroupId
                // null, and the AddReference call below is skipped.
                MessageIO.ShowInfo("TextureGroup missing for TileSet - " + name + " - resetting to Default Texture Group");
                textureGroupId = _project?.TextureGroups?.FirstOrDefault();
                SetDirty();
            }
            else if (textureGroupId.project != _project && !_project.IsPrefabProject())
            {
                // A group owned by another project is replaced with the first group of
                // ProjectInfo.Current, not of _project. Prefab projects keep the foreign group.
                textureGroupId = ProjectInfo.Current?.TextureGroups.FirstOrDefault();
                SetDirty();
            }

            // The reference is registered after the group has been chosen, so the final group
            // records this tile set as a user.
            textureGroupId?.AddReference(this);

            base.PostDeserialise2(_project);

            foreach (GMAutoTileSet tileset in autoTileSets)
            {
                tileset.parent = this;
                tileset.PostDeserialise(_project);
            }

            foreach (GMTileAnimation tileset in tileAnimationFrames)
            {
                tileset.parent = this;
                tileset.PostDeserialise(_project);
            }


            // A null old sprite means the listener is only attached, with nothing to detach after
            // loading.
            SetReferencedResourceListener(null, mSprite, SpriteChanged);
            
            // Runs after the tileAnimationFrames loop because the table is built from each
            // animation's frames.
            tileAnimation.OnDeserialised(this);

            if (macroPageTiles != null)
            {
                macroPageTiles.Owner = this;
            }
            
            RemoveBadReferences();
        }
        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);

            // Also true when textureGroupId is null, so a missing group is replaced as well.
            if (textureGroupId?.project != _project)
            {
                textureGroupId = _project.TextureGroups.FirstOrDefault();
                textureGroupId?.AddReference(this);
                SetDirty();
            }
        }

        #region Containers

        /// <summary>
        /// Reports no child resources, only sub-resources, which are returned by GetResources.
        /// </summary>
        public bool ContainsChildren()
        {
            return false;
        }

        public bool ContainsSubResources()
        {
            return true;
        }

        /// <summary>
        /// Auto tile sets are listed before animations, and _sort decides the final order.
        /// _recursive is not used.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            List<ResourceBase> list = new List<ResourceBase>();
            foreach (GMAutoTileSet ats in autoTileSets)
            {
                list.Add(ats);
            }
            foreach (GMTileAnimation ats in tileAnimationFrames)
            {
                list.Add(ats);
            }
            return _sort(list);
        }

        public bool AddResource(ResourceBase _res)
        {
            // Refuses this tile set itself, and any resource whose parent is already this tile
            // set. This method does not set parent.
            if (_res == this || _res.parent == this)
            {
                return false;
            }
            if (_res is GMAutoTileSet ats)
            {
                // While a project is loading, the Contains check is skipped, so duplicates can be
                // added.
                if (ProjectInfo.IsLoading || !autoTileSets.Contains(ats))
                {
                    autoTileSets.Add(ats);
                    return true;
                }
            }
            if (_res is GMTileAnimation ta)
            {
                if (ProjectInfo.IsLoading || !tileAnimationFrames.Contains(ta))
                {
                    tileAnimationFrames.Add(ta);
                    return true;
                }
            }
            return false;
        }

        public bool RemoveResource(ResourceBase _res)
        {
            // Returns false for any other resource type or when the item is not in its list.
            if (_res is GMAutoTileSet ats)
            {
                return autoTileSets.Remove(ats);
            }
            if (_res is GMTileAnimation ta)
            {
                return tileAnimationFrames.Remove(ta);
            }
            return false;
        }

        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            if (!String.IsNullOrWhiteSpace(_resourcePath) && _resourcePath == GetHostedFilePath())
            {
                _res = null;
                return false; // resource path can never be successfully found in children if it is instead a match with itself
            }
            // Matches by name in this order: this tile set, then its auto tile sets, then its
            // animations. The first match wins and _recursive is not used.
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }
            GMAutoTileSet ats = autoTileSets.Find(x => x.name == _resourceName);
            if (ats != null)
            {
                _res = ats;
                return true;
            }
            GMTileAnimation ta = tileAnimationFrames.Find(x => x.name == _resourceName);
            if (ta != null)
            {
                _res = ta;
                return true;
            }
            _res = null;
            return false;
        }
        #endregion

        #region Upgrade/Downgrade

        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord rootRecord)
        {
            // Version 1 does not store the table, because it is rebuilt from tileAnimationFrames
            // on load.
            rootRecord.Remove("tileAnimation");
            return rootRecord;
        }

        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord rootRecord)
        {
            // Recreates a placeholder record so that a version 0 reader finds tileAnimation, with
            // empty FrameData and a SerialiseFrameCount of 1.
            GMSCJsonTree.GMRecord tileAnimation = new GMSCJsonTree.GMRecord()
                .Add("FrameData", new GMSCJsonTree.GMArray())
                .Add("SerialiseFrameCount", GMSCJsonTree.GMNumber.Of(1));
            rootRecord.Add("tileAnimation", tileAnimation);
            return rootRecord;
        }

        #endregion

        #region IAmPrefabbable

        public bool isPrefabSelectable => true;
        /// <summary>
        /// Prefabs of this tile set are linked by default.
        /// </summary>
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

        #endregion
    }

    /// <summary>
    /// Lookup table indexed [tile, frame] that gives the tile index to draw for that tile at that
    /// frame. The first dimension is the tile count and the second is the frame count.
    /// </summary>
    public class TileAnimation
    {
        public int FrameData_TileCount => m_frames.GetLength(0);
        public int FrameData_FrameCount => m_frames.GetLength(1);

        /// <summary>
        /// Out-of-range indices throw IndexOutOfRangeException from the array.
        /// </summary>
        [InspectableIgnore]
        public uint this[int _tile, int _frame] => m_frames[_tile, _frame];


        /// <summary>
        /// Raised at the end of every RegenerateFrameData call.
        /// </summary>
        public event TileAnimationChanged OnChange;

        private uint[,] m_frames = new uint[0, 0];

        public TileAnimation()
        {
        }
        public TileAnimation(uint[,] _data)
        {
            // The array is cloned so later changes to the caller's array do not alter this table.
            m_frames = (uint[,])_data.Clone();
        }

        public void RegenerateFrameData(GMTileSet _model)
        {
            IReadOnlyList<GMTileAnimation> anims = _model.tileAnimationFrames;

            // The frame count is the longest animation's frame list, with a minimum of 1, so every
            // tile has at least column 0.
            int frames = 1;
            // How many frames do we allocate?
            foreach (GMTileAnimation gmsca in anims)
            {
                frames = Math.Max(gmsca.frames.Count, frames);
            }
            // Did the amount of frames change?
            if (m_frames == null || frames != FrameData_FrameCount || _model.tile_count != FrameData_TileCount)
            {
                // The array is only reallocated when either dimension changes. Otherwise it is
                // reused, and every cell is overwritten below.
                m_frames = new uint[_model.tile_count, frames];
            }

            int width = FrameData_TileCount;
            int height = FrameData_FrameCount;
            // Fill all tiles with themselves
            for (int cx = 0; cx < width; cx++)
            {
                for (int cy = 0; cy < height; cy++)
                {
                    // Identity fill: every tile shows itself in every frame until an animation
                    // overrides its row.
                    m_frames[cx, cy] = (uint)cx;
                }
            }

            var createdAnimations = CreateAnimationDictionary(anims);
            // regenerate the animation
            RegenerateAnimSequences(createdAnimations);

            // Animation changed
            OnChange?.Invoke(this);
        }

        private Dictionary<uint, List<uint>> CreateAnimationDictionary(IReadOnlyList<GMTileAnimation> _anims)
        {
            int capacity = _anims.Count;
            List<uint> badAnims = new(capacity);
            Dictionary<uint, List<uint>> createdAnimations = new(capacity);
            foreach (GMTileAnimation gmta in _anims)
            {
                // Each animation is keyed by its first frame, so every animation must have at
                // least one frame.
                uint animStart = gmta.frames[0];

                if (!createdAnimations.ContainsKey(animStart))
                {
                    createdAnimations.Add(animStart, gmta.frames);
                }
                else
                {
                    // A start tile that appears twice is recorded, and the loop below removes its
                    // key. Both animations are then dropped, not just the second: for example,
                    // [5,6] and [5,7] both end up unused.
                    badAnims.Add(animStart);
                }
            }

            foreach (uint badAnim in badAnims)
            {
                createdAnimations.Remove(badAnim);
            }

            return createdAnimations;
        }

        private void RegenerateAnimSequences(Dictionary<uint, List<uint>> _createdAnimations)
        {
            // Column 0 is never written here, so frame 0 always shows the tile itself.
            int tc = FrameData_TileCount;
            int fc = FrameData_FrameCount;

            // First pass: for each tile, count how many animations contain it. Each animation
            // counts once even if the tile repeats in it, and animations that start outside the
            // table are skipped.
            uint[] usedInAnim = new uint[tc];
            foreach (KeyValuePair<uint, List<uint>> kvp in _createdAnimations)
            {
                if (kvp.Key < tc)
                {
                    var chainsWithoutDupes = kvp.Value.Distinct();
                    foreach (uint tile in chainsWithoutDupes)
                    {
                        if (tile < tc)
                        {
                            usedInAnim[tile]++;
                        }
                    }
                }
            }

            foreach (KeyValuePair<uint, List<uint>> kvp in _createdAnimations)
            {
                if (kvp.Key < tc)
                {
                    List<uint> chain = kvp.Value;
                    int chainCount = chain.Count;
                    for (int chainIndex = 0; chainIndex < chainCount; chainIndex++)
                    {
                        uint tile = chain[chainIndex];
                        // Tile 0 and indices past the table are never rewritten.
                        if (tile > 0 && tile < tc)
                        {
                            // Only write the animation if the tile is the first in the animation
                            if (chainIndex == 0 || chain.IndexOf(tile) == chainIndex)
                            {
                                // Only write the animation if the tile is not used in another animation
                                // AND the tile is not a start of another animation
                                if (chainIndex == 0 || (usedInAnim[tile] == 1 && !_createdAnimations.ContainsKey(tile)))
                                {
                                    for (int suffixI = 1; suffixI < fc; suffixI++)
                                    {
                                        // The chain wraps with the modulo. For tile_count 4 and
                                        // one chain [1,2,3], the rows for tiles 1, 2 and 3 become
                                        // 1,2,3, then 2,3,1, then 3,1,2, and tile 0 stays 0,0,0.
                                        // With a chain [1,2] and three frames, row 1 becomes
                                        // 1,2,1.
                                        m_frames[tile, suffixI] = chain[(chainIndex + suffixI) % chainCount];
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        internal void OnDeserialised(GMTileSet _tileset)
        {
            // Called from GMTileSet.PostDeserialise2 once the animation sub-resources are loaded.
            RegenerateFrameData(_tileset);
        }
    }
}
