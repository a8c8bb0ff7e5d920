using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Collections;
using Newtonsoft.Json;
using static SolbeTec.Resources.ResourceBase;


namespace SolbeTec.Resources
{
    /// <summary>
    /// The instance layer resource.
    /// 
    /// This is an instance layer from an assets folder.
    /// </summary>
    [DataContract()]
    public class GMRInstanceLayer : GMRLayer
    {
        /// <summary>
        /// All the instances in this layer.
        /// </summary>
        [DataMember()]
        public ResourceList<GMRInstance> instances
        {
            get { return GetValue( mInstances); }
            set { SetValueAndAlwaysThrowChange(value, ref mInstances); }
        }


        /// <summary>
        /// Starts as an empty list so the getter and the loops over it never see null after
        /// construction.
        /// </summary>
        private ResourceList<GMRInstance> mInstances = new();
        
        
        /// <summary>
        /// Only GMObject resources can be dropped onto an instance layer; every other type is
        /// refused.
        /// </summary>
        public static bool LayerAcceptsType(Type type)
        {
            return type == typeof(GMObject);
        }

        /// <summary>
        /// Updates all instances to match the parent instance layer.
        /// </summary>
        public override void UpdateInheritance()
        {
            // Deleted or otherwise inactive layers are skipped, so their instances never get
            // inheritance updates.
            if (ResourceState.Active != State) { return; }

            // The layer's own inheritance is updated before its instances, so each instance sees
            // the current layer settings.
            base.UpdateInheritance();

            for (int i=0; i < instances.Count; i++)
            {
                instances[i].UpdateInheritance();
            }
        }

        /// <summary>
        /// Inherits from the same named instance resource in the parent.
        /// </summary>
        public override void InheritAll(bool _fromNewRoom = true)
        {
            base.InheritAll(_fromNewRoom);

            // Check for new instances to add.
            if (project != null && !project.isSaving && !project.isLoading)
            {
                // The cast gives null when the inherited layer is another layer kind or there is
                // none, and then no instances are copied.
                GMRInstanceLayer? inheritLayer = inheritedLayer as GMRInstanceLayer;
                if (inheritLayer != null)
                {
                    List<GMRInstance>? newInstances = null;

                    foreach (GMRInstance instance in inheritLayer.instances)
                    {
                        // If we already have an instance with the resource then skip.
                        if (instances.Find((GMRInstance x) => { return instance.name == x.name; }) != null) { continue; }
                        // An instance already linked to this parent instance is skipped even after
                        // being renamed, so a parent instance is never duplicated twice.
                        if (instances.Find((GMRInstance x)=>{ return (object)instance == x.inheritedItem; }) != null) { continue; }

                        // Add the new instance
                        GMRInstance newInstance = (GMRInstance)instance.Duplicate(true, instance.project, false);
                        // The parent's name is copied over so the name check above matches this
                        // instance on the next pass.
                        newInstance.name = instance.name;
                        newInstance.parent = this;

                        // Wipe any overridden properties
                        newInstance.properties = new ResourceList<GMOverriddenProperty>();
                        // The duplicated source's link is cleared and the new copy is linked to
                        // the parent instance itself, so it inherits from that instance.
                        newInstance.inheritedItemId = instance;

                        // Need to do this here as PostDeserialise won't be called.
                        newInstance.PostDeserialise(project);
                        // This runs after parent is set, because UpdateInheritance reads the
                        // owning layer's settings.
                        newInstance.UpdateInheritance();
                        newInstance.inheritCode = true;

                        // The list is copied lazily, so a layer with nothing new keeps its
                        // original list and no change is raised.
                        if (newInstances == null) newInstances = new(instances);
                        newInstances.Add(newInstance);
                    }

                    if (newInstances != null)
                    {
                        // Assigning the whole list goes through the setter, which always raises a
                        // change even when the list is equal.
                        instances = newInstances.ToResourceList();
                    }
                }
            }

            // Inherit all existing instances
            foreach (GMRInstance inst in instances)
            {
                inst.InheritAll(_fromNewRoom);
            }
        }

        /// <summary>
        /// Removes inheritance from all instances in the layer.
        /// </summary>
        internal override void RemoveInheritance()
        {
            // Instances drop their inheritance before the layer does.
            for (int i=0; i < instances.Count; i++)
            {
                instances[i].RemoveInheritance();
            }

            // The layer's own inheritance is removed last.
            base.RemoveInheritance();            
        }
    
        /// <summary>
        /// We have to override as we need to do some stuff on the child instances.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            foreach (GMRInstance item in instances)
            {
                // The parent must be set before PostDeserialise, because owner lookups walk the
                // parent chain.
                item.parent = this;
                item.PostDeserialise(_project);
            }

            // This runs only after every instance is parented and deserialised, so each instance
            // can find its layer.
            UpdateInheritance();

            // Pending reference patches are passed up to the parent, and nothing is passed when
            // there is no parent.
            parent?.m_refPatchList.AddRange(base.m_refPatchList);

            RemoveBadReferences();
        }
    
        /// <summary>
        /// Sets the owners of Inspectable sub-resources
        /// </summary>
        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();

            if (instances != null) instances.Owner = this;
        }

        /// <summary>
        /// Restores any instances that are deleted.
        /// </summary>
        public override void Restore()
        {
            // Child instances are restored before the layer's own Restore.
            foreach (var instance in instances)
            {
                instance.Restore();
            }

            base.Restore();
        }
    
        /// <summary>
        /// Deletes all the instances.
        /// </summary>
        public override void Delete()
        { 
            // Instances are deleted first, while the layer is still active.
            foreach (var instance in instances)
            {
                instance.Delete();
            }

            base.Delete();
        }

        /// <summary>
        /// Gets all resources contained in this one if it's a container.
        /// </summary>
        /// <param name="_sort">Delegate defining the display order of items if this is a container. 
        /// This is also applied recursively to child containers (Groups etc).</param>
        public override IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            // Child layers come first, each followed by its own children when recursive, and this
            // layer's instances come last; _sort then decides the final order.
            List<ResourceBase> newRes = new List<ResourceBase>();

            foreach (GMRLayer layer in layers)
            {
                newRes.Add(layer);

                if (_recursive)
                {
                    newRes.AddRange(layer.GetResources(_sort, _recursive));
                }
            }

            foreach (GMRInstance instance in instances)
            {
                newRes.Add(instance);
            }

            return _sort(newRes);
        }

        /// <summary>
        /// Gets a resource by name and path.
        /// This function may also check child resources if it's a container.
        /// This function will set _res to null if nothing is found.
        /// </summary>
        /// <param name="_resourceName">The name of the resource to find.</param>
        /// <param name="_resourcePath">The path of the resource to find.</param>
        /// <param name="_recursive">Search child containers too.</param>
        /// <param name="_res">The found resource or null.</param>
        /// <returns>True if the resource has been found.</returns>
        public override bool GetResource(string _resourceName, string? _resourcePath, bool _recursive, out ResourceBase? _res)
        {
            // The search order is this layer, then its instances, then child layers, and the first
            // name match wins.
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            // Only the first instance with a given name is returned.
            GMRInstance? inst = instances.Find((GMRInstance x)=>{ return x.name == _resourceName;});

            if (inst != null)
            {
                _res = inst;
                return true;
            }

            foreach (GMRLayer layer in layers)
            {
                if (_resourceName == layer.name)
                {
                    _res = layer;
                    return true;
                }

                if (_recursive)
                {
                    if (layer.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                    {
                        return true;
                    }
                }
            }

            _res = null;
            return false;
        }
    
        /// <summary>
        /// Removes _item from the layer.
        /// All instanced resources will call this when deleted.
        /// </summary>
        internal override void RemoveDeletedItem(GMRItem _item)
        {
            GMRInstance? inst = _item as GMRInstance;

            if (inst != null)
            {
                // A remove that fails on an absent item leaves the list untouched and raises no
                // change.
                if (instances.Remove(inst))
                {
                    // Assigning the list to itself sends it through the setter, which always
                    // raises a change so listeners see the removal.
                    instances = instances;
                }
            }
        }
    }
}
