/*
 * Models a room's UI as two child lists, the ordinary children inherited from the container plus a
 * separate viewspace list, and walks both wherever layers, resources or instances are gathered.
 * Lifecycle calls (post-deserialise, delete, restore) are forwarded to the viewspace children as
 * well as to the base. A cached instance list is built after deserialisation and rebuilt when
 * either child list reports a change, through the change watcher registered in the constructor.
 * Rebuilds can be suspended during editing and run once on resume, and the document links are read
 * from that cache.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

using GMSharedLogic.Structs;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// GM resource representing the UI of a GML room.
    /// </summary>
    [DataContract]
    public class GMRoomUI : GMRUIContainer, IProvideText, IUILayerLockVis, IAmPrefabbable
    {
        private bool mVisible = true;
        [DataMember]
        public bool visible { get => Changeable.GetValue(mVisible); set => Changeable.SetValueAndThrowChangeIn(value, ref mVisible, this, nameof(visible), true); }

        private bool mLocked = false;
        [DataMember]
        public bool locked { get => Changeable.GetValue(mLocked); set => Changeable.SetValueAndThrowChangeIn(value, ref mLocked, this, nameof(locked), true); }

        public bool IsVisible => UILayerLockVis.IsVisible(this);

        public bool GetVisibleState(out bool _isHiddenByParent) => UILayerLockVis.GetVisibleState(this, out _isHiddenByParent);

        public bool IsLocked => UILayerLockVis.IsLocked(this);

        public bool GetLockedState(out bool _isLockedByParent) => UILayerLockVis.GetLockedState(this, out _isLockedByParent);

        public const string kDefaultName = "RoomUI";
        public const string kDirectoryName = "roomui";
        /// <summary>
        /// The explicit name wins, then the resource's own name, then an empty string; a resource
        /// named "RoomUI" gives "RoomUI.yy" and the directory "roomui" combined with "RoomUI".
        /// </summary>
        public override string GetPath(string _name = null) => (_name ?? name ?? string.Empty) + ".yy";
        public override string GetDirectory(string _name = null) => FileIO.PathCombine(kDirectoryName, _name ?? name ?? string.Empty);

        private ResourceList<ResourceBase> mViewspaceChildren = new ResourceList<ResourceBase>();
        [DataMember]
        public ResourceList<ResourceBase> viewspaceChildren { get => Changeable.GetValue(mViewspaceChildren); set => Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mViewspaceChildren, this, nameof(viewspaceChildren), true); }

        public bool isPrefabSelectable => false;

        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.None;

        public override bool NameMustBeUnique() => true;

        string IProvideText.DocumentLinksSourceProperty => nameof(allInstances);
        string IProvideText.CreateNewDocumentCommand => null;
        string IProvideText.DeleteDocumentCommand => "gmroom_delete_document";
        string IProvideText.DocumentContextMenuCommand => null;

        IReadOnlyList<DocumentLink> IProvideText.DocumentLinks
        {
            get
            {
                // The list is rebuilt on every read from the cached instances, keeping only those
                // with creation code. Each code path is resolved lazily by its lambda. If an
                // instance has no object resource, the null name concatenates as empty, giving " :
                // name".
                List<DocumentLink> codeFiles = new List<DocumentLink>();
                foreach (GMRInstance inst in allInstances)
                {
                    if (inst.hasCreationCode)
                    {
                        codeFiles.Add(new DocumentLink(
                            inst,
                            () => FileIO.ResourceReferencePath(FileIO.PathCombine(GetDirectory(), inst.GetCodePath())),
                            "DocumentWindow2_Title_RoomInstanceCreationCode",
                            inst.ObjectResource?.name + " : " + inst.name,
                            inst.isDnd,
                            "[\"asset_type_icon_font\", \"AT_icon_objects\"]"
                        ));
                    }
                }
                return codeFiles;
            }
        }

        public static bool CanAddLayerType(Type _type)
        {
            // Only these three types are accepted, and AcceptsChildType reuses this test, so it
            // also gates insertion into the viewspace list.
            return _type == typeof(GMRUILayer) || _type == typeof(GMRUIEffectLayer) || _type == typeof(GMRUIFolder);
        }

        public override bool AcceptsChildType(Type _type)
        {
            return CanAddLayerType(_type);
        }

        public override void PostDeserialise2(GMProject _project)
        {
            // The base runs first, then each viewspace child is re-parented to this room and
            // deserialised. The instance cache is built last so that it reflects both lists once
            // they are ready.
            base.PostDeserialise2(_project);
            foreach (ResourceBase child in viewspaceChildren) {
                child.parent = this;
                child.PostDeserialise(_project);
            }
            m_allInstances = AllInstances().ToList();
        }

        public override void Delete()
        {
            // Viewspace children are deleted before the base deletes the main children; Restore
            // below follows the same order.
            foreach (ResourceBase child in viewspaceChildren) {
                child.Delete();
            }
            base.Delete();
        }

        public override void Restore()
        {
            foreach (ResourceBase child in viewspaceChildren) {
                child.Restore();
            }
            base.Restore();
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();
            // The null guard covers a viewspace list that has not been assigned yet.
            if (viewspaceChildren != null) viewspaceChildren.Owner = this;
        }

        public List<GMRUIContainer> GetAllLayers()
        {
            // Main layers come first and viewspace layers are appended after them, so callers can
            // rely on that order.
            List<GMRUIContainer> layers = GetFlatLayers(false);
            List<GMRUIContainer> viewspaceLayers = GetFlatLayers(true);
            layers.AddRange(viewspaceLayers);
            return layers;
        }

        public List<GMRUIContainer> GetFlatLayers(bool _viewspace)
        {
            if (_viewspace)
            {
                // Only entries that are GMRUIContainer are passed to the flattening overload;
                // other resources in the list are ignored.
                return GetFlatLayers(viewspaceChildren.OfType<GMRUIContainer>());
            }
            
            return GetFlatLayers(children.OfType<GMRUIContainer>());
        }

        public IEnumerable<GMRUILayer> GetUILayers()
        {
            // Recursion stops at a GMRUILayer, so anything nested inside a layer is not searched,
            // while folders and other containers are descended. A null child list simply ends that
            // branch.
            void FindUILayers(IEnumerable<GMRUIContainer> _children, List<GMRUILayer> _uiLayers)
            {
                if (_children == null)
                {
                    return;
                }

                foreach (GMRUIContainer container in _children)
                {
                    if (container is GMRUILayer uiLayer)
                    {
                        _uiLayers.Add(uiLayer);
                    }
                    else
                    {
                        FindUILayers(container.children.OfType<GMRUIContainer>(), _uiLayers);
                    }
                }
            }

            // Main-list layers are collected before viewspace layers.
            List<GMRUILayer> uiLayers = new List<GMRUILayer>();
            FindUILayers(children.OfType<GMRUIContainer>(), uiLayers);
            FindUILayers(viewspaceChildren.OfType<GMRUIContainer>(), uiLayers);
            return uiLayers;
        }

        [UndoDisable]
        public List<GMRInstance> allInstances => m_allInstances;

        public IEnumerable<GMRInstance> AllInstances()
        {
            return GetResources(ContainerSorting.None, true).OfType<GMRInstance>();
        }

        public override IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            List<ResourceBase> resources = new List<ResourceBase>();
            // Main children are visited before viewspace children, and each child is followed by
            // its descendants. Nested containers are asked for unsorted results, so _sort is
            // applied only once, to the whole flattened list.
            foreach (ResourceBase child in children.Concat(viewspaceChildren))
            {
                resources.Add(child);

                if (_recursive)
                {
                    IResourceContainer resourceContainer = child as IResourceContainer;
                    if (resourceContainer != null)
                    {
                        resources.AddRange(resourceContainer.GetResources(ContainerSorting.None, _recursive));
                    }
                }
            }
            return _sort(resources);
        }

        public override bool RemoveResource(ResourceBase _res)
        {
            // The main list is tried first. The change notification names whichever list held the
            // resource, which lets RoomUIChanged refresh the instance cache. A null resource, or
            // one found in neither list, returns false.
            if (_res != null)
            {
                if (children.Remove(_res))
                {
                    Throw_Change(nameof(children), null, true);
                    return true;
                }
                if (viewspaceChildren.Remove(_res))
                {
                    Throw_Change(nameof(viewspaceChildren), null, true);
                    return true;
                }
            }
            return false;
        }

        public bool InsertResourceToViewspaceAbove(ResourceBase _res, ResourceBase _above)
        {
            // The new resource takes the index of _above, landing just before it. For [A,B,C] with
            // _above = B, index 1 gives [A,X,B,C]. A null or missing _above inserts at the front.
            int index = 0;
            if (_above != null) {
                index = viewspaceChildren.IndexOf(_above);
                if (index < 0) {
                    index = 0;
                }
            }
            return InsertResourceToViewspace(_res, index);
        }

        public bool InsertResourceToViewspace(ResourceBase _res, int _index)
        {
            // Unaccepted types and resources already in the list are rejected. A negative index
            // appends, and a too-large index is clamped: with Count 3, index 7 becomes 3 and also
            // appends.
            if(AcceptsChildType(_res.GetType()) && !viewspaceChildren.Contains(_res))
            {
                if (_index < 0)
                {
                    viewspaceChildren.Add(_res);
                }
                else
                {
                    _index = Math.Min(_index, viewspaceChildren.Count);
                    viewspaceChildren.Insert(_index, _res);
                }
                _res.parent = this;
                Throw_Change(nameof(viewspaceChildren), null, true);
                return true;
            }
            return false;
        }

        public bool AddResourceToViewspace(ResourceBase _res)
        {
            // Passing -1 takes the append branch.
            return InsertResourceToViewspace(_res, -1);
        }

        /// <summary>
        /// When set true the list of all instances (used for DnD purposes) won't be recalculated on change (performance optimization for editing)
        /// </summary>
        private bool mSuspendInstanceListUpdates = false;

        /// <summary>
        /// Set to 'true' if list of all instances needs recalculation (change happened while instance method update has been been suspended)
        /// </summary>
        private bool mUpdateInstanceListOnResume = false;

        public bool SuspendInstanceListUpdates
        {
            get => mSuspendInstanceListUpdates;
            set
            {
                // Only a real transition does anything. Resuming with a pending change triggers
                // exactly one rebuild and clears the pending flag.
                if (value != mSuspendInstanceListUpdates)
                {
                    mSuspendInstanceListUpdates = value;

                    // Resuming from pause and changes have been detected. 
                    if (!value && mUpdateInstanceListOnResume)
                    {
                        UpdateAllInstancesList();
                        mUpdateInstanceListOnResume = false;
                    }
                }
            }
        }

        /// <summary>
        /// Contains a cached collection of all instances in all layers (main or viewspace) 
        /// </summary>
        private List<GMRInstance> m_allInstances = new List<GMRInstance>();

        private void UpdateAllInstancesList()
        {
            // The cache is replaced only when membership differs, checked by count and by set
            // differences in both directions. If the same instances merely change order, no change
            // is raised and the old order is kept.
            var instances = AllInstances().ToList();
            
            if (instances.Count != m_allInstances.Count || instances.Except(m_allInstances).Any() || m_allInstances.Except(instances).Any())
            {
                m_allInstances = instances;
                Throw_Change(nameof(allInstances));
            }
        }

        private void RoomUIChanged(object _sender, string _property)
        {
            // Structural changes to either list rebuild the cache immediately, or are only flagged
            // while updates are suspended.
            if(_property == nameof(children) || _property == nameof(viewspaceChildren))
            {
                if (!mSuspendInstanceListUpdates)
                {
                    UpdateAllInstancesList();
                }
                else
                {
                    mUpdateInstanceListOnResume = true;
                }
            }

            // A renamed instance does not change membership, but re-raising the allInstances
            // change lets listeners refresh text built from the name, such as the document link
            // titles.
            if (_sender is GMRInstance inst && _property == nameof(inst.name))
            {
                Throw_Change(nameof(allInstances));
            }
        }

        public GMRoomUI()
        {
            // The change watcher is registered here, so cache maintenance is active from
            // construction onward.
            StartWatchingForChange(RoomUIChanged);
        }
    }
}
