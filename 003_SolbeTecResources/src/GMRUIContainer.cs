using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Base node for the UI layer tree; holds an ordered child list and keeps each child's parent
    /// pointing back at this container.
    /// </summary>
    [DataContract]
    public class GMRUIContainer : ResourceBase, IResourceContainer
    {
        [DataMember]
        public ResourceList<ResourceBase> children
        {
            get
            {
                return Changeable.GetValue<ResourceList<ResourceBase>>(mChildren);
            }
            set
            {
                Changeable.SetValueAndAlwaysThrowChangeIn<ResourceList<ResourceBase>>(value, ref mChildren, this, "children", true);
            }
        }
#pragma warning disable CS0618 // Type or member is obsolete
        /// <summary>
        /// UI containers report an empty path regardless of the name passed in.
        /// </summary>
        public override string GetPath(string _name = null)
        {
            return string.Empty;
        }
#pragma warning restore CS0618 // Type or member is obsolete

        private uint mNodeColour = 0;
        /// <summary>
        /// Node colour of this resource.
        /// Defaults to 0.
        /// </summary>
        [DataMember]
        public uint nodeColour
        {
            get
            {
                return Changeable.GetValue<uint>(mNodeColour);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<uint>(value, ref mNodeColour, this, "nodeColour", true);
            }
        }
        /// <summary>
        /// Node colour is written to JSON only when it differs from the default of 0.
        /// </summary>
        public bool ShouldSerializenodeColour() => mNodeColour != 0;


        /// <summary>
        /// Returns the GMRoomUI which owns this element, or null if it's floating
        /// </summary>
        public GMRoomUI OwnerRoomUI
        {
            get
            {
                // A GMRoomUI is its own owner, so the walk up the parents is skipped for it.
                if(this is GMRoomUI us)
                {
                    return us;
                }
                
                // Walks up the parent chain and returns the first GMRoomUI found; a detached
                // subtree yields null.
                ResourceBase parent = this.parent;
                while(parent != null)
                {
                    if(parent is GMRoomUI parentUI)
                    {
                        return parentUI;
                    }
                    
                    parent = parent.parent;
                }

                return null;
            }
        }

        /// <summary>
        /// Each child gets its parent set before its own PostDeserialise runs, so the child can
        /// walk up the tree during that call.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            foreach (var child in children)
            {
                child.parent = this;
                child.PostDeserialise(_project);
            }
        }

        /// <summary>
        /// Recursively deletes all children.
        /// </summary>
        public override void Delete()
        {
            // Children are deleted before this container, and Restore mirrors the same order, so
            // an undo brings back the whole subtree.
            foreach (var child in children)
            {
                child.Delete();
            }
            base.Delete();
        }

        /// <summary>
        /// Undoes a delete operation (so calls Restore() on all children)
        /// </summary>
        public override void Restore()
        {
            foreach (var child in children)
            {
                child.Restore();
            }
            base.Restore();
        }

        // Assigns the owners of Changeable properties that are ResourceLists.
        protected override void SetIChangeableOwners()
        {
            // The list owner is what routes change notifications from the children list back to
            // this container.
            if (children != null)
            {
                children.Owner = this;
            }
        }

        /// <summary>
        /// Starts as an empty list so children can be enumerated on a freshly built container
        /// without a null check.
        /// </summary>
        private ResourceList<ResourceBase> mChildren = new ResourceList<ResourceBase>();

        /// <summary>
        /// A plain container accepts only folders, flex layers and effect layers; subclasses narrow
        /// or replace this set.
        /// </summary>
        public virtual bool AcceptsChildType(Type _type)
        {
            return _type == typeof(GMRUIFolder) ||
                _type == typeof(GMRUILayer) ||
                _type == typeof(GMRUIEffectLayer);
        }

        /// <summary>
        /// Returns containers depth first: each container comes before its own descendants. A null
        /// input gives null, not an empty list.
        /// </summary>
        protected List<GMRUIContainer> GetFlatLayers(IEnumerable<GMRUIContainer> _children)
        {
            if (_children == null)
            {
                return null;
            }
            var ret = new List<GMRUIContainer>();
            foreach (var child in _children)
            {
                ret.Add(child);

                // OfType never returns null, so this check always passes; an empty child list just
                // adds nothing.
                var subChildren = child.children.OfType<GMRUIContainer>();
                if (subChildren != null)
                {
                    ret.AddRange(GetFlatLayers(subChildren));
                }
            }

            return ret;
        }

        /// <summary>
        /// Reports no direct children but does report sub-resources; the children are exposed
        /// through GetResources.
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
        /// Each child is followed by its own descendants when recursive. Only the outer call
        /// applies _sort; the nested results are gathered unsorted.
        /// </summary>
        public virtual IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            var ret = new List<ResourceBase>();
            foreach (ResourceBase child in children)
            {
                ret.Add(child);

                if (_recursive)
                {
                    // Recursive, so add the child container's resources
                    IResourceContainer childContainer = child as IResourceContainer;
                    if (childContainer != null)
                    {
                        ret.AddRange(childContainer.GetResources(ContainerSorting.None, _recursive));
                    }
                }
            }

            return _sort(ret);
        }

        /// <summary>
        /// Adds the given Resource as a child, directly above the given layer (which must be
        /// one of the children of this layer, otherwise will insert at the top of children)
        /// </summary>
        /// <returns>True if the resource was inserted</returns>
        public bool InsertResourceAbove(ResourceBase _res, ResourceBase _above)
        {
            // Index 0 is the top of the list. An _above that is not a container, or not a direct
            // child, puts the new resource at the top.
            int index = 0;
            var gmr = _above as GMRUIContainer;
            if (gmr != null)
            {
                index = children.IndexOf(gmr);
                if (index < 0)
                {
                    index = 0;
                }
            }

            return InsertResource(_res, index);
        }

        /// <summary>
        /// Adds the given Resource to this container, at the given index. If the index is less than 0, adds it to the end of the list.
        /// A resource can only be added if its type is accepted by this container (check with AcceptsChildType)
        /// </summary>
        /// <returns>True if the resource was inserted</returns>
        public bool InsertResource(ResourceBase _res, int _index)
        {
            // A rejected type or a resource already in the list leaves everything unchanged and
            // returns false.
            if (AcceptsChildType(_res.GetType()) && !children.Contains(_res))
            {
                if (_index < 0)
                {
                    children.Add(_res);
                }
                else
                {
                    // An index past the end is clamped, so the insert becomes an append instead of
                    // throwing.
                    _index = Math.Min(_index, children.Count);
                    children.Insert(_index, _res);
                }

                // Parent is set only after the insert succeeds. A resource moved from another
                // container must first be removed there by the caller, as the runtimeDraw setter
                // does.
                _res.parent = this;
                Throw_Change("children");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the given Resource to the end of this container. A resource can only
        /// be added if its type is accepted by this container (check with AcceptsChildType)
        /// </summary>
        /// <returns>True if the resource was added</returns>
        public virtual bool AddResource(ResourceBase _res)
        {
            return InsertResource(_res, -1);
        }

        /// <summary>
        /// Removes the given Resource from this container
        /// </summary>
        /// <returns>True if the resource was removed</returns>
        public virtual bool RemoveResource(ResourceBase _res)
        {
            // The parent of the removed resource is left as it was; the caller re-parents it by
            // adding it somewhere else.
            if (_res != null && children.Remove(_res))
            {
                Throw_Change("children");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the resource with the given name in the path
        /// </summary>
        public virtual bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // This container's own name is checked first, so a match here wins over any
            // descendant. _resourcePath is passed down but never compared.
            if (name == _resourceName)
            {
                _res = this;
                return true;
            }
            if (_recursive)
            {
                // Only child containers are searched, depth first, so a matching non-container
                // child is never returned.
                var childContainers = GetResources(ContainerSorting.None, false).OfType<GMRUIContainer>();
                foreach (var container in childContainers)
                {
                    if (container.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                    {
                        return true;
                    }
                }
            }

            _res = null;
            return false;
        }
    }
}
