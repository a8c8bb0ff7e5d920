using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonLibrary.Versioning.Exceptions;
using GMSCJsonTree;
using GMSCLibrary;
using SolbeTec.Dialogs;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Services;
using SolbeTec.Windows;
using static SolbeTec.Resources.GMTileSet;


namespace SolbeTec.Resources
{
    [InspectableClass()]
    [DataContract]
    public class GMRoom : ResourceBase, IResourceContainer, IProvideText, IAmPrefabbable
    {
        public const int GMSCVersion = 1;

    #region Serialisation Version Upgrade Methods

        /// <summary>
        /// Performs JSON upgrade from v0 to v1 version.
        /// </summary>
        /// <param name="jsonTree">Json record to upgrade.</param>
        /// <returns></returns>
        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "API should be consistent as more Upgrade methods are added here.")]
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
        {
            // nothing to do here
            return jsonTree;
        }

        /// <summary>
        /// Performs JSON downgrade from v1 to v0 version.
        /// </summary>
        /// <param name="jsonTree">Json record to downgrade.</param>
        /// <returns></returns>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
        {
            // Remove fields
            // we could reset to no script here, but losing undo data makes me worried so we'll leave it as-is
            return jsonTree.EnsureRemoved("scriptSource")
                           .EnsureRemoved("scriptLanguageType");
        }

        #endregion // Serialisation Version Upgrade Methods

        #region implementing IAmPrefabbable
        public bool isPrefabSelectable { get { return true; } }
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode { get { return IAmPrefabbable.eDefaultPrefabMode.Link; } }
        #endregion

        ///////////////////////////////////////////////////////////////////////////
        // GMRoom
        private bool mIsDnd;
        [DataMember]
        public bool isDnd
        {
            get { return Changeable.GetValue(mIsDnd); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mIsDnd, this, "isDnd"); }
        }
        private float mVolume = 1.0f;
        [DataMember]
        public float volume
        {
            get { return Changeable.GetValue(mVolume); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mVolume, this, "volume"); }
        }
        private string mScriptSource = string.Empty;
        [DataMember]
        [InspectableIgnore]
        public string scriptSource
        {
            get { return this.GetValue(mScriptSource); }
            set { this.SetValueAndThrowChange(value, ref mScriptSource); }
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "Used by serialization to exclude serialisation of an empty member.")]
        public bool ShouldSerializescriptSource() { return !String.IsNullOrEmpty(mScriptSource); }
        private string mScriptLanguageType = string.Empty;
        [DataMember]
        [InspectableIgnore]
        public string scriptLanguageType
        {
            get { return this.GetValue(mScriptLanguageType); }
            set { this.SetValueAndThrowChange(value, ref mScriptLanguageType); }
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "Used by serialization to exclude serialisation of an empty member.")]
        public bool ShouldSerializescriptLanguageType() { return !String.IsNullOrEmpty(mScriptLanguageType); }

        ///////////////////////////////////////////////////////////////////////////
        // GMRoom
        private GMRoom mParentRoom;
        [DataMember]
        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        public GMRoom parentRoom
        {
            get { return Changeable.GetValue(mParentRoom); }
            set
            {
                var oldParent = mParentRoom;
                // Changes made while loading or converting are not treated as real reparenting, so
                // inheritance is neither removed nor re-applied then.
                var parentChanging = (value != mParentRoom) && !ProjectInfo.IsLoading && !ProjectInfo.Converting;
                if (parentChanging && mParentRoom != null)
                {
                    // cleanup the value stored in inherited resources, e.g. views
                    if ((State == ResourceState.Active || State == ResourceState.Destroyed))
                        RemoveInheritance();
                }

                this.UpdateResourceReference(value, ref mParentRoom, "parentRoom");

                // Refresh inheritance
                UpdateInheritance();

                // The layer-change listener moves from the old parent to the new one, so only the
                // current parent's layer edits reach ParentRoomLayersChanged.
                SetReferencedResourceListener(oldParent, mParentRoom, ParentRoomLayersChanged, "layers");

                // Re-apply inheritance if active room loaded in IDE.
                if (parentChanging && State == ResourceState.Active)
                {
                    // Reset
                    inheritLayers = false;

                    if (mParentRoom != null)
                        InheritFrom(mParentRoom);
                }
            }
        }

        // Monitor if the parents 'layers' element changes...
        private void ParentRoomLayersChanged(object _sender, string _property)
        {
            if (inheritLayers && IsActive)
            {
                var ev_parent = _sender as GMRoom;
                // A sender of type GMRoom means the parent's whole layers list was replaced. A
                // GMRLayer sender means one layer changed inside it.
                if (ev_parent != null) // The entire layers object changed
                {
                    if (ShouldBreakLayerInheritance())
                        UpdateInheritedLayers(mInheritLayers, false);
                }
                else
                {
                    var ev_layer = _sender as GMRLayer;
                    if (ev_layer != null) // A specific layer changed
                    {
                        GMRLayer childLayer = null;
                        // Find the layers that use the changed layer
                        TraverseLayers(_layer =>
                        {
                            // If it's a layer that uses this one, store it and terminate the traversal
                            if (_layer.inheritedLayer == ev_layer)
                            {
                                childLayer = _layer;
                                return false;
                            }

                            // Keep checking
                            return true;
                        });

                        // Check that child is also in an inherit state, and then perform the layer inheritance check
                        if (childLayer != null && childLayer.isInheritingSubLayers && childLayer.ShouldBreakLayerInheritance())
                        {
                            // The sub list needs to be rebuilt
                            childLayer.UpdateInheritedLayers(true, false);
                        }
                    }
                }
            }
        }

        // Travel the layers in depth order - uses layer function
        internal void TraverseLayers(Func<GMRLayer, bool> _func)
        {
            if (mLayers != null)
            {
                foreach (GMRLayer subLayer in mLayers)
                {
                    if (!subLayer.TraverseLayers(_func))
                        break;
                }
            }
        }

        private ResourceList<GMRView> mViews = new ResourceList<GMRView>();
        [DataMember]
        [Inspectable("", null, 171, CustomLayout = "Inspector_RoomViewList", Category = "RoomProperties_Views", AllowCoalesce = false, Order = 250, PrefabProp = false)]
        public ResourceList<GMRView> views
        {
            get { return Changeable.GetValue(mViews); }
            set { Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mViews, this, "views"); }
        }

        private ResourceList<GMRLayer> mLayers = new ResourceList<GMRLayer>();
        [DataMember]
        public ResourceList<GMRLayer> layers
        {
            get { return Changeable.GetValue(mLayers); }
            set 
            {
                if (value != null)
                    foreach (var objInstance in value)
                        objInstance.parent = this;
                
                Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mLayers, this, "layers");

                // Validate inheritance status
                if (ResourceState.Active == State && inheritLayers && ShouldBreakLayerInheritance())
                    inheritLayers = false;
            }
        }

        // Serialisation flags
        private bool mInheritLayers;
        [DataMember]
        public bool inheritLayers
        {
            get { return Changeable.GetValue(mInheritLayers); }
            set 
            {
                var oldValue = mInheritLayers;
                Changeable.SetValueAndThrowChangeIn(value, ref mInheritLayers, this, "inheritLayers");

                // Handle change to the layer inheritance
                if (!ProjectInfo.IsLoading && mInheritLayers != oldValue)
                    UpdateInheritedLayers(value, true);
            }
        }

        private string mCreationCodeFile = "";
        [DataMember]
        public string creationCodeFile
        {
            // While code is inherited and a parent exists, the parent's file is returned and this
            // room's stored value is ignored.
            get { return inheritCode && parentRoom != null ? parentRoom.creationCodeFile : Changeable.GetValue(mCreationCodeFile); }
            // The stored path is normalised through FileIO.ResourceReferencePath before it is
            // compared and saved.
            set { Changeable.SetValueAndThrowChangeIn(FileIO.ResourceReferencePath(value), ref mCreationCodeFile, this, "creationCodeFile"); }
        }

        private bool mInheritCode;
        [DataMember]
        [Inspectable("", null, 216, CustomLayout = "Inspector_RoomCCButton", Category = "RoomProperties_Settings", AllowCoalesce = false, Order = 150, PrefabProp = false)]
        public bool inheritCode
        {
            get { return Changeable.GetValue(mInheritCode); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mInheritCode, this, "inheritCode"); }
        }

        IReadOnlyList<DocumentLink> IProvideText.DocumentLinks
        {
            get
            {
                // Capacity is one room creation-code link plus at most one per instance in the
                // creation order.
                var resultLinks = new List<DocumentLink>(1 + instanceCreationOrder.Count);

                resultLinks.Add(new DocumentLink
                    (
                        Resource: this,
                        getPath: () => FileIO.ResourceReferencePath(FileIO.PathCombine(GetDirectory(), GetCreationCodePath())),
                        Name: "DocumentWindow2_Title_RoomCreationCode",
                        IsDocumentVisualized: this.isDnd,
                        IconPath: "[\"asset_type_icon_font\", \"AT_icon_room\"]"
                    ));

                // Check for instance creation code in the instance creation order
                using (IEnumerator<GMRInstance> instEnum = AllInstances().GetEnumerator())
                {
                    while (instEnum.MoveNext())
                    {
                        var inst = instEnum.Current;
                        if (inst.hasCreationCode)
                        {
                            resultLinks.Add(new DocumentLink
                            (
                                Resource: inst,
                                getPath: () => FileIO.ResourceReferencePath(FileIO.PathCombine(GetDirectory(), inst.GetCodePath())),
                                Name: "DocumentWindow2_Title_RoomInstanceCreationCode",
                                NameArguments: inst.ObjectResource?.name + " : " + inst.name,
                                IsDocumentVisualized: inst.isDnd,
                                IconPath: "[\"asset_type_icon_font\", \"AT_icon_objects\"]"
                            ));
                        }
                    }
                }

                return resultLinks;
            }
        }

        string IProvideText.CreateNewDocumentCommand { get { return "gmroom_create_new_document"; } }

        string IProvideText.DeleteDocumentCommand { get { return "gmroom_delete_document"; } }

        string IProvideText.DocumentContextMenuCommand { get { return null; } }

        string IProvideText.DocumentLinksSourceProperty { get { return "instanceCreationOrder"; } }

        private ResourceList<GMRInstance> mInstanceCreationOrder = new ResourceList<GMRInstance>();
        [DataMember]
        [UndoDisable]
        [CanInherit()]
        [GMSCSymbolicLink(typeof(List<ResourceSymbolicLink>))]
        public ResourceList<GMRInstance> instanceCreationOrder
        {
            get { return Changeable.GetValue(mInstanceCreationOrder); }
            set { Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mInstanceCreationOrder, this, "instanceCreationOrder"); }
        }

        private bool mInheritCreationOrder;
        [DataMember]
        public bool inheritCreationOrder
        {
            get { return Changeable.GetValue(mInheritCreationOrder); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mInheritCreationOrder, this, "inheritCreationOrder"); }
        }

        private GMSequence mSequence;
        [DataMember]
        [InspectableIgnore()]
        [CanInheritAttribute]
        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        public GMSequence sequenceId
        {
            get { return Changeable.GetValue(mSequence); }
            set { this.UpdateResourceReference(value, ref mSequence, "sequenceId"); }
        }

        private GMRoomSettings mRoomSettings = new GMRoomSettings();
        [DataMember]
        public GMRoomSettings roomSettings
        {
            get { return Changeable.GetValue(mRoomSettings); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mRoomSettings, this, "roomSettings"); }
        }

        private GMRoomViewSettings mViewSettings = new GMRoomViewSettings();
        [DataMember]
        public GMRoomViewSettings viewSettings
        {
            get { return Changeable.GetValue(mViewSettings); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mViewSettings, this, "viewSettings"); }
        }

        private GMRoomPhysicsSettings mPhysicsSettings = new GMRoomPhysicsSettings();
        [DataMember]
        public GMRoomPhysicsSettings physicsSettings
        {
            get { return Changeable.GetValue(mPhysicsSettings); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsSettings, this, "physicsSettings"); }
        }
        
        public bool ProcessingInheritFrom { get; private set; }
        /// <summary>
        /// ProcessingInheritFrom stays true while every inherit flag is switched on, so listeners
        /// can tell these bulk changes from user edits.
        /// </summary>
        private void InheritFrom(GMRoom _parentRoom)
        {
            var parent = _parentRoom as GMRoom;
            if (parent == null)
                return;

            ProcessingInheritFrom = true;
            inheritCode = true;
            inheritCreationOrder = true;
            inheritLayers = true;

            // Refresh instance creation code and settings inheritance
            UpdateInheritance();

            foreach (GMRLayer layer in this.layers)
                layer.InheritAll(true);
                        
            foreach (var view in this.views)
                view.inherit = true;

            this.roomSettings.inheritRoomSettings = true;
            this.viewSettings.inheritViewSettings = true;
            this.physicsSettings.inheritPhysicsSettings = true;

            ProcessingInheritFrom = false;
        }

        // Set while the inherited layer list is being rebuilt
        private bool m_updatingInheritedLayers;

        // Updates the state of the layers list to match the inheritance state of the passed in data.
        // '_inherit' == true && mInheritLayers == false: going from non inherited to inherited
        // '_inherit' == false && mInheritLayers == true: going from inherited to non inherited
        private void UpdateInheritedLayers(bool _inherit, bool _inheritLayerSettings)
        {
            var parent = parentRoom;
            // With no parent, nothing is rebuilt; this runs again when parentRoom is set.
            if (parent == null)
                return; // We don't want to update anything, we'll do it when the parent is valid or changes

            // Flag for change exceptions firing in to subprocedures
            m_updatingInheritedLayers = true;

            // Resultant list
            var newLayers = new ResourceList<GMRLayer>();

            // Source control layers
            var iLayers = _inherit ? new ResourceList<GMRLayer>(parent.layers.ToList<GMRLayer>()) : new ResourceList<GMRLayer>();

            // Current layers (all destroyed if not inherited)
            var ourLayers = new ResourceList<GMRLayer>(this.layers.ToList<GMRLayer>());

            // Find all our layers based on the source list
            foreach (var iLayer in iLayers)
            {
                // Try to find ours corresponding to theirs
                GMRLayer ourLayer = ourLayers.Find(x => (x.name == iLayer.name && x.GetType() == iLayer.GetType()));

                // If found, add to the new list
                if (ourLayer != null)
                {
                    // Set inherited status, update flag
                    ourLayer.inheritedLayer = _inherit ? iLayer : null;

                    if (_inheritLayerSettings)
                        ourLayer.inheritLayerSettings = _inherit;

                    ourLayers.Remove(ourLayer);

                    // Update the layer list children
                    if (ourLayer.inheritSubLayers)
                        ourLayer.UpdateInheritedLayers(_inherit, _inheritLayerSettings);
                }
                else // Make a duplicate of the inherited layer
                {
                    // A parent layer with no counterpart is deep-copied into this room. The name
                    // is restored afterwards because duplication may rename the copy.
                    ourLayer = iLayer.Duplicate(true, iLayer.project) as GMRLayer;

                    // Must set the name, as duplicate will likely modify it to *_copy etc
                    ourLayer.name = iLayer.name;

                    // Set up parentage
                    ourLayer.parent = this;
                    ourLayer.inheritedLayer = iLayer;
                    ourLayer.OwnerRoom = this;

                    // Set up children - only once parenting is uptodate
                    ourLayer.UpdateInheritedLayers(_inherit, _inheritLayerSettings);

                    // During loading, PostDeserialise2 runs PostDeserialise on every layer
                    // afterwards, so it is skipped here to avoid running it twice.
                    if (!ProjectInfo.IsLoading)
                    {
                        ourLayer.PostDeserialise(project);
                        ourLayer.inheritLayerSettings = _inherit;
                    }
                }

                // Add the layer, inherited or not, to our newly generated list
                newLayers.Add(ourLayer);
            }

            // Add the leftover layers at incremental position 0: basically these are newly created layers and thus at the front.
            for (int i = ourLayers.Count - 1; i >= 0; i--)
            {
                var leftoverLayer = ourLayers[i];
                leftoverLayer.inheritLayerSettings = false;
                leftoverLayer.TraverseLayers(_layer => { _layer.inheritedLayer = null; return true; });
                newLayers.Insert(0, leftoverLayer); // For some reason the list can't take an index, so going down the list instead
            }

            // Set up the layer list. Property only updates if different.
            layers = newLayers;

            // Flag for change exceptions firing in to subprocedures
            m_updatingInheritedLayers = false;
        }

        // Tests if this layer's state has updated in a way that breaks inheritance
        internal bool ShouldBreakLayerInheritance()
        {
            // Do not decouple from inheritance if the inheritance state is being rebuilt
            if (m_updatingInheritedLayers)
                return false;

            var parent = parentRoom;
            if (parent == null)
                return false;

            return InheritanceLayersDiffer(parent.layers, layers);
        }

        // Finds if the state of the child layer list *could* be the same as the source layer list in terms of inheritance mapping
        // An offset in to the parent layers is NOT a break in inheritance
        internal static bool InheritanceLayersDiffer(ResourceList<GMRLayer> _parentLayers, ResourceList<GMRLayer> _childLayers)
        {
            int childCount = _childLayers.Count;
            int parentCount = _parentLayers.Count;
            int childOffsetPos = -1;

            // Go through our layers, searching for a first inherited layer
            for (int i = 0; i < childCount; i++)
            {
                // Our layer
                GMRLayer ourLayer = _childLayers[i];

                // If the layer is non-inherited then we can ignore it
                if (ourLayer.inheritedLayer == null)
                {
                    // HOWEVER - if we've already discovered inherited layers and then go non inherited then that's a break in inheritance pattern!
                    if (childOffsetPos >= 0)
                        return true;
                }
                else
                {
                    // Found the first inherited layer - sets the offset, and the remaining layers must match the parent's count
                    if (childOffsetPos < 0)
                    {
                        // Leading non-inherited layers are the child's own additions in front of
                        // the inherited block. Their count becomes the offset into the parent
                        // list.
                        childOffsetPos = i;
                        // Once the first inherited layer is found at index i, the child must end
                        // with exactly parentCount inherited layers. Example: 5 child layers,
                        // first inherited at index 2, so 3 remain; a parent with 4 layers differs
                        // at once.
                        if (parentCount != childCount - childOffsetPos)
                            return true;
                    }

                    // Offset in to the parent layers
                    int parentSelector = i - childOffsetPos;

                    // Check the references while in the parents range
                    if (parentSelector >= 0 && parentSelector < _parentLayers.Count && !object.ReferenceEquals(_parentLayers[parentSelector], ourLayer.inheritedLayer))
                        return true;
                }
            }

            // No inheritance breaks found...
            return false;
        }
        
        public override string GetPath(string _name = null)
        {
            return (_name ?? name ?? string.Empty) + ".yy";
        }

        public override string GetDirectory(string _name = null)
        {
            return FileIO.PathCombine("rooms", _name ?? name ?? string.Empty);
        }

        public string GetCreationCodePath(string _name = null)
        {
            // Follows the parent chain while inheritCode is set, so a room resolves to its
            // top-most non-inheriting ancestor's file.
            if (inheritCode && parentRoom != null)
                return parentRoom?.GetCreationCodePath(_name);

            // An empty scriptSource falls back to the default creation-code file name.
            if (String.IsNullOrEmpty(scriptSource))
                return "RoomCreationCode.gml";
            else
                return scriptSource;
        }

        public string GetFullCreationCodePath(string _projectDir, string _name = null)
        {
            if (inheritCode && parentRoom != null)
                return parentRoom.GetFullCreationCodePath(_projectDir, _name);

            // The file name follows GetCreationCodePath, so a set scriptSource is used.
            return FileIO.PathCombine(_projectDir, GetDirectory(_name), GetCreationCodePath(_name));
        }

        /// <summary>
        /// Retrieves a list of all file paths that this resource is associated with.
        /// </summary>
        /// <returns>A list of relative paths from the root project directory.</returns>
        public override List<string> GetAllFilePaths()
        {
            List<string> ret = new List<string>() { GetPath() };

            // The creation-code file is listed only when a path is set, and inherited rooms report
            // the parent's path.
            if (!string.IsNullOrWhiteSpace(creationCodeFile))
                ret.Add(this.GetCreationCodePath());
            
            // Check for instance creation code in the instance creation order
            foreach (var inst in mInstanceCreationOrder)
            {
                if (inst.hasCreationCode)
                    ret.Add(inst.GetCodePath());
            }

            return ret;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            // We build the inherited layers list so that the state of layers is valid before we work with layer resource stuff
            if (inheritLayers)
                UpdateInheritedLayers(inheritLayers, false);

            foreach (var layer in layers)
            {
                layer.parent = this;
                layer.OwnerRoom = this;
                layer.PostDeserialise(_project);
            }

            UpdateInheritance();
            // Runs after inheritance is restored, so references are checked against the final
            // layer set.
            RemoveBadReferences();
        }
        
        # region HackFix

        // This hack is to support processing on the layer list outside of layer code - the input list is a copy 
        // of layers by default so any operation needs to be applied back to the parent
        public static List<GMRLayer> RetrieveAllSubLayers(IReadOnlyList<GMRLayer> _layers, bool _bIgnoreFrozen = false)
        {
            // Resultant list
            var result = new List<GMRLayer>();

            foreach (var layer in _layers)
            {
                if (_bIgnoreFrozen && layer.hierarchyFrozen)
                    continue;
                
                result.Add(layer);
                result.AddRange(RetrieveAllSubLayers(layer.layers, _bIgnoreFrozen));
            }

            return result;
        }

        // Ensures that a proposed layer name is unique, and only returns true if the layer in question
        // is the layer of the name being tested OR if the name has no other use.
        public static bool ValidateLayerNameIsUnique(string _name, GMRLayer _controller, GMRoom _room)
        {
            if (_controller != null && _room != null)
            {
                foreach (var layer in RetrieveAllSubLayers(_room.layers))
                {
                    // The comparison ignores case and skips the controller itself. A null room or
                    // controller always yields false.
                    if (layer.name.ToLower() == _name.ToLower() && !object.ReferenceEquals(layer, _controller))
                        return false;
                }

                return true;
            }

            return false;
        }

        #endregion // HackFix

        ///  Collects all the children rooms of the specified parent room and optionally grandchildren rooms too
        public static List<GMRoom> RetrieveAllChildRooms(GMRoom _parentRoom, bool _includeGrandChildren)
        {
            var childrenList = new List<GMRoom>();

            // The grandchild search recurses through each child. A cycle of parent links would
            // never end.
            List<ResourceBase> list = ProjectInfo.Current?.GetResourcesByType<GMRoom>();
            if (list != null)
            {
                foreach (var res in list)
                {
                    var room = res as GMRoom;
                    if (room.parentRoom == _parentRoom)
                    {
                        childrenList.Add(room);
                        if (_includeGrandChildren)
                        {
                            childrenList.AddRange(RetrieveAllChildRooms(room, _includeGrandChildren));
                        }
                    }
                }
            }

            return childrenList;
        }

        ///////////////////////////////////////////////////////////////////////////
        // GMResource
        protected override void DuplicateExtraActions1(ResourceBase res, GMProject _destProject)
        {
            GMRoom room = res as GMRoom;

            GMProject resourceProject = _destProject ?? project;
            if (resourceProject != null)
            {
                // objects and assets need renaming per project - sequence instances aren't affected by this
                foreach (var resource in room.AllAssets().Concat<GMRItem>(room.AllInstances()))
                {
                    resource.name = resourceProject.GetDistinctRenamedResourceName(resource.name);
                }
            }
        }

        public GMRInstance FindInstanceFromCCFilename(string _filename)
        {
            GMRInstance instanceController = null;
            string instName = System.IO.Path.GetFileNameWithoutExtension(_filename);
            // Only names with the InstanceCreationCode_ prefix are looked up; all others return
            // null.
            if (instName.StartsWith("InstanceCreationCode_"))
            {
                instName = instName.Remove(0, "InstanceCreationCode_".Length);
                instanceController = ProjectInfo.Current.FindResourceByName(instName, null) as GMRInstance;
            }
            return instanceController;
        }


        public IEnumerable<GMRInstance> AllInstances()
        {
            return from _layer in AllLayers().Select(_layer => _layer as GMRInstanceLayer)
                   where _layer != null
                   from _instance in _layer.instances
                   select _instance;
        }

        public IEnumerable<GMRItem> AllAssets()
        {
            return from _layer in AllLayers().Select(_layer => _layer as GMRAssetLayer)
                   where _layer != null
                   from _asset in _layer.assets
                   select _asset;
        }

        public IEnumerable<GMRItem> AllItems()
        {
            // Fetch all the layers
            var layers = AllLayers();

            // Asset layers
            var from_layers = from _layer in layers.OfType<GMRAssetLayer>()
                              from _asset in _layer.assets
                              select _asset;

            // Instance layers
            var ins = from _layer in layers.OfType<GMRInstanceLayer>()
                      from _asset in _layer.instances
                      select _asset;

            // Chain to a single enumerable
            return from_layers.Concat(ins);
        }

        public List<GMRLayer> AllLayers()
        {
            return RetrieveAllSubLayers(this.layers);
        }

        // This version does not check for DND state
        public static List<GMRLayer> RetrieveAllSubLayers(IReadOnlyList<GMRLayer> _layers)
        {
            // Resultant list
            var result = new List<GMRLayer>();

            foreach (var layer in _layers)
            {
                result.Add(layer);
                result.AddRange(RetrieveAllSubLayers(layer.layers));
            }

            return result;
        }

        ///////////////////////////////////////////////////////////////////////////
        // ISerialiseTracker
        protected override void SetIChangeableOwners()
        {
            if (roomSettings != null)
                roomSettings.Owner = this;
            if (viewSettings != null)
                viewSettings.Owner = this;
            if (physicsSettings != null)
                physicsSettings.Owner = this;
            if (layers != null)
                layers.Owner = this;
            if (views != null)
            {
                views.Owner = this;
                foreach (GMRView view in views)
                {
                    view.SetOwner(views);
                }
            }
            if (instanceCreationOrder != null)
                instanceCreationOrder.Owner = this;
        }

        ///////////////////////////////////////////////////////////////////////////
        private void UpdateInheritance()
        {
            if (parentRoom != null)
            {
                // base settings
                roomSettings.inheritedRoom = parentRoom;
                viewSettings.inheritedRoom = parentRoom;
                physicsSettings.inheritedRoom = parentRoom;

                // views
                for (int index = 0; index < views.Count; ++index)
                {
                    // Views are paired with the parent's by index, so the parent needs at least as
                    // many views as this room.
                    views[index].inheritedSettings = (parentRoom.views[index] as GMRView);
                }
            }
        }

        /// <summary>
        /// Breaks inheritance on settings, views and layers, and clears the code and creation-order
        /// flags, so the room behaves as a root.
        /// </summary>
        private void RemoveInheritance()
        {
            // settings
            roomSettings.BreakInheritance();
            roomSettings.inheritedRoom = null;
            viewSettings.BreakInheritance();
            viewSettings.inheritedRoom = null;
            physicsSettings.BreakInheritance();
            physicsSettings.inheritedRoom = null;

            // views
            for (int index = 0; index < views.Count; ++index)
            {
                views[index].BreakInheritance();
                views[index].inheritedSettings = null;
            }

            // Layers inheritance must be cleared as they shouldn't exist in a root child
            foreach (GMRLayer layer in this.layers)
                layer.RemoveInheritance();

            inheritCode = false;
            inheritCreationOrder = false;
        }
        
		// GMR BEGIN
        public override void Delete()
		{
            base.Delete();

            // Loop through our layers to shut stuff off
            foreach (GMRLayer layer in this.layers)
                layer.Delete();

            // Finally, the views need to be removed in order to go from parent down to child
            foreach (GMRView view in this.views)
                view.objectId = null;
        }

        #region IResourceContainer

        // Layers are handled in the explorer and hence no children are accessed through the normal interface
        public bool ContainsChildren() { return false; }

        // Returns all child layers
        public bool ContainsSubResources() { return true; }

        // Gets descendent layers sequence (two stage depth first, but actually always two stage)
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            // Non recursive - just layers contained by the room
            List<ResourceBase> result = new List<ResourceBase>();

            foreach (GMRLayer layer in layers)
            {
                // Add the layer
                result.Add(layer);

                // Iterate the layer folder
                if (_recursive)
                    result.AddRange(layer.GetResources(ContainerSorting.None, _recursive));
            }

            // Sort
            return _sort(result);
        }

        // Adds a layer to the end of the origin list
        public bool AddResource(ResourceBase _res)
        {
            // We can't parent our selves
            if (_res == this)
                return false;

            // We're already parented
            if (_res.parent == this)
                return false;

            // Some children require some extra checks to ensure integrity - at the moment these are layers and sequence directors
            GMRLayer layer = _res as GMRLayer;
            if (layer != null)
            {
                // If we're loading then there is no danger of duplicates as we're doing a straight deserialisation without any renaming.
                // Also the checks below would prevent us loading a project where the .resource had been edited
                if (!ProjectInfo.IsLoading)
                {
                    // No duplicate layers
                    if (layers.Contains(layer))
                        return false;
                }

                // Add the new layer
                layers.Add(layer);
                return true;
            }

            return false;
        }

        // Removes a layer from the list
        public bool RemoveResource(ResourceBase _res)
        {
            GMRLayer layer = _res as GMRLayer;

            // Remove the resource
            return (layer != null && layers.Remove(layer));
        }

        // Retrieves a named resource from current folders children
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // A non-blank path that is not this room's hosted file means the resource is not here.
            if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
            {
                _res = null;
                return false;
            }
            
            // Check room creation code
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            // Check layers
            foreach (var layer in layers)
            {
                // Check layer
                if (_resourceName == layer.name)
                {
                    _res = layer;
                    return true;
                }

                // Check sub layers of layer - this won't match directly above
                if (_recursive && layer.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                    return true;
            }
            
            // Not found
            _res = null;
            return false;
        }

        #endregion
        // GMR END
    }
}
