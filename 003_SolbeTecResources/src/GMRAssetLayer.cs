/*
 * Holds a room layer's list of placed asset items, such as sprites and sequences, and keeps those
 * items in step with the layer they inherit from. Layer-level calls (inheritance updates, restore,
 * delete, post-load fix-up) pass through to every item in `assets`, before or after the base
 * layer's own work. InheritAll adds copies of parent-layer items this layer lacks, then recurses
 * into every item. Lookups treat the items as sub-resources alongside child layers, so GetResource
 * and GetResources search both.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRAssetLayer : GMRLayer, IResourceContainer
    {
        #region Public

        /// <summary>
        /// The setter is used for both single-item edits and wholesale list swaps; InheritAll and
        /// RemoveDeletedItem assign a new or the same list through it so a change is raised for the
        /// list as a whole.
        /// </summary>
        [DataMember]
        public ResourceList<GMRItem> assets { get { return GetValue<ResourceList<GMRItem>>(mAssets, "assets"); } set { SetValueAndAlwaysThrowChange<ResourceList<GMRItem>>(value, ref mAssets, "assets"); } }
        #endregion

        #region Private
        private ResourceList<GMRItem> mAssets = new ResourceList<GMRItem>();
        #endregion

        #region Public

        /// <summary>
        /// Matches exact types only, since it compares with ==, so a subclass of one of these four
        /// types is not accepted.
        /// </summary>
        public static bool LayerAcceptsType(Type type)
        {
            return type == typeof(GMSprite) ||
                type == typeof(GMSequence) ||
                type == typeof(GMParticleSystem) ||
                type == typeof(GMFont);
        }

        public override void UpdateInheritance()
        {
            // Inheritance is only refreshed on active layers; for any other state neither the base
            // layer nor the items are touched.
            if (ResourceState.Active != State) return;

            base.UpdateInheritance();

            for (int i = 0; i < assets.Count; i++)
                assets[i].UpdateInheritance();
        }
        public override void InheritAll(bool _fromNewRoom = true)
        {
            base.InheritAll(_fromNewRoom);

            // Cloning is skipped without a project or while the project is saving or loading; the
            // items already present still get InheritAll below.
            if (project != null && !project.isSaving && !project.isLoading)
            {
                GMRAssetLayer inherited = inheritedLayer as GMRAssetLayer;
                if (inherited != null)
                {
                    List<GMRItem> newItems = null;
                    foreach (GMRItem item in inherited.assets)
                    {
                        // Only add them if we don't have an item with this name (included inherited items)
                        GMRItem existing = assets.Find(x => item.name == x.name);
                        // An inherited item counts as present either by name or because one of
                        // this layer's items already records it as its inheritedItem, so renamed
                        // copies are not cloned a second time.
                        if (existing == null)
                            existing = assets.Find(x => item == x.inheritedItem);

                        if (existing == null)
                        {
                            // The clone's name is set back to the source item's name so the name
                            // match above finds it on later calls.
                            ResourceBase idup = item.Duplicate(true, item.project, false);
                            GMRItem inheritedItemClone = idup as GMRItem;
                            inheritedItemClone.name = item.name;
                            inheritedItemClone.parent = this;
                            // The clone is bound to this layer's project, not the source item's,
                            // before its inheritance is refreshed.
                            inheritedItemClone.PostDeserialise(project);
                            inheritedItemClone.UpdateInheritance();
                            // The working list is copied from assets only when the first missing
                            // item turns up, so the setter runs once at most, and not at all when
                            // nothing is added.
                            if (newItems == null)
                                newItems = new List<GMRItem>(assets);
                            newItems.Add(inheritedItemClone);
                        }
                    }
                    if (newItems != null)
                        assets = newItems.ToResourceList();
                }
            }

            // This runs over the final list, so newly cloned items also get InheritAll.
            foreach (GMRItem item in assets)
                item.InheritAll(_fromNewRoom);
        }
        internal override void RemoveInheritance()
        {
            // Items drop their inheritance before the layer itself does.
            for (int i = 0; i < assets.Count; i++)
                assets[i].RemoveInheritance();
            base.RemoveInheritance();
        }
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            // Each item needs its parent and project before UpdateInheritance below walks the
            // items.
            foreach (GMRItem item in assets)
            {
                item.parent = this;
                item.PostDeserialise(_project);
            }
            
            UpdateInheritance();
            // This layer's pending reference patches are handed to the parent layer, if any.
            parent?.m_refPatchList.AddRange(m_refPatchList);
            RemoveBadReferences();
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();
            if (assets != null)
                assets.Owner = this;
        }
        public override void Restore()
        {
            foreach (GMRItem item in assets)
                item.Restore();
            base.Restore();
        }
        public override void Delete()
        {
            foreach (GMRItem item in assets)
                item.Delete();
            base.Delete();
        }
        /// <summary>
        /// Placed items are reported as sub-resources, not children, which is why GetResources and
        /// GetResource walk assets as well as layers.
        /// </summary>
        public override bool ContainsChildren()
        {
            return false;
        }
        public override bool ContainsSubResources()
        {
            return true;
        }

        public override IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            List<ResourceBase> result = new List<ResourceBase>();

            // Child layers come first, each followed by its own resources when recursive; this
            // layer's items follow without recursion, and the sort delegate decides the final
            // order.
            foreach (GMRLayer layer in layers)
            {
                result.Add(layer);
                if (_recursive) result.AddRange(layer.GetResources(_sort, _recursive));
            }
            foreach (GMRItem item in assets)
                result.Add(item);

            return _sort(result);
        }
        public override bool GetResource(string _resourceName, string? _resourcePath, bool _recursive, out ResourceBase? _res)
        {
            // Lookup order is this layer, then its own items by name, then child layers; the first
            // match wins, so an item sharing a name with a child layer shadows it.
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            GMRItem? asset = assets.Find(x => x.name == _resourceName);
            if (asset != null)
            {
                _res = asset;
                return true;
            }

            foreach (GMRLayer child in layers)
            {
                if (_resourceName == child.name)
                {
                    _res = child;
                    return true;
                }

                if (_recursive && child.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                    return true;
            }

            _res = null;
            return false;
        }

        internal override void RemoveDeletedItem(GMRItem _item)
        {
            // Remove acts on the list directly, so the list is assigned back to itself to run the
            // setter and raise a change for the removal; nothing happens when the item was not in
            // the list.
            if (_item is not null)
                if (assets.Remove(_item))
                    assets = assets;
        }
        #endregion
    }
}
