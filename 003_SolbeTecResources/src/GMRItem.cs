using SolbeTec.Inspector;
using GMSCLibrary;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.ComponentModel;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    /// <summary>
    /// The base class for items in a layer, such as array of instances or tiles
    /// </summary>
    [DataContract()]
    public class GMRItem : ResourceBase
    {
        // Base stuff.
        private GMRItem? mInheritedItemRes;
        private bool mFrozen;
        private bool mIgnore;
        private bool mInheritItemSettings;

        // Position stuff
        private float mX = 0;
        private float mY = 0;

        // Options
        private InstanceFlexProps mFlexProps;

        public virtual string itemBaseName
        {
            // This is the default prefix for item names; subclasses can override it.
            get { return "graphic_"; }
        }

        /// <summary>
        /// The layer the resource belongs to, otherwise null.
        /// </summary>
        public GMRLayer? OwnerLayer
        {
            get { return parent as GMRLayer; }
        }

        public GMRoom? OwnerRoom
        {
            get { return OwnerLayer?.OwnerRoom; }
        }

        /// <summary>
        /// The room or roomUI the resource belongs to
        /// </summary>
        public ResourceBase? OwnerResource
        {
            // A room takes precedence; otherwise the first room UI found up the parent chain is
            // used.
            get { return (ResourceBase?)OwnerRoom ?? OwnerRoomUI; }
        }

        [DataMember(), GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
        public GMRItem? inheritedItemId
        {
            get { return mInheritedItemRes; }
            set
            { 
                // The check stops listeners being re-registered when the same item is assigned
                // again.
                if (value != mInheritedItemRes)
                {
                    var oldItemRes = mInheritedItemRes;
                    SetValueAndThrowChange(value, ref mInheritedItemRes);

                    // The listeners move from the old item to the new one, so this item only
                    // follows its current parent item.
                    SetReferencedResourceListener(oldItemRes, mInheritedItemRes,  InheritedItemChanged);

                    SetReferencedResourceDeletedListener(oldItemRes, mInheritedItemRes, InheritedItemDeleted);
                }
            }
        }

        /// <summary>
        /// Returns null if the item is in a room.
        /// </summary>
        [UndoDisable()]
        public GMRItem? inheritedItem
        {
            get
            {
                // With no owning layer, no parent item is reported even when an id is stored.
                if (OwnerLayer == null) return null;
                return inheritedItemId;
            }
        }

        /// <summary>
        /// Is the item frozen in the IDE?
        /// </summary>
        [DataMember()]
        public bool frozen
        {
            get { return GetValue(mFrozen); }
            set
            {
                // Freezing is always allowed, but unfreezing is silently ignored inside a frozen
                // hierarchy.
                if (!value)
                {
                    // If the item is in a layer that is frozen or hidden then don't allow unfreezing.
                    if (OwnerLayer?.hierarchyFrozen == true)
                    {
                        return;
                    }
                }

                SetValueAndThrowChange(value, ref mFrozen);
            }
        }

        /// <summary>
        /// Checks if an item can be edited i.e is not frozen and is not in a frozen layer
        /// </summary>
        public bool CanEdit()
        {
            if (frozen) { return false; }

            if ((parent as GMRLayer)?.hierarchyFrozen == true) { return false; }

            return true;
        }

        /// <summary>
        /// Is the item ignored by the game?
        /// </summary>
        [DataMember()]
        public bool ignore
        {
            get { return GetValue(mIgnore); }
            set { SetValueAndThrowChange(value, ref mIgnore); }
        }

        /// <summary>
        /// Is the item inheriting it's settings from it's parent item?
        /// </summary>
        [DataMember()]
        public bool inheritItemSettings
        {
            get { return GetValue( mInheritItemSettings); }
            set { SetValueAndThrowChange(value, ref mInheritItemSettings); }
        }

        /// <summary>
        /// The x position of the item.
        /// </summary>
        [DataMember()]
        [Inspectable("CanvasItem_Position", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_X", Order = 100), CanInherit()]
        public float x
        {
            get
            {
                // The stored value is used unless the item inherits and a parent item exists, so a
                // dangling flag falls back to the local value.
                if (!inheritItemSettings || inheritedItem == null)
                {
                    return GetValue(mX);
                }

                return inheritedItem.x;
            }
            set
            {
                // Setting a position first copies every inheritable value from the parent and then
                // stops inheriting, so setting x alone never leaves y still inherited.
                if (inheritedItem != null)
                {
                    BreakInheritance();
                }

                SetValueAndThrowChange(value, ref mX);
            }
        }

        /// <summary>
        /// The y position of the item.
        /// </summary>
        [DataMember()]
        [Inspectable("CanvasItem_Position", Category = "Inspector_Category_Properties", FieldName="Inspector_Field_Y", Order = 101), CanInherit()]
        public float y
        {
            get
            {
                if (!inheritItemSettings || inheritedItem == null)
                {
                    return GetValue(mY);
                }

                return inheritedItem.y;
            }
            set
            {
                if (inheritedItem != null)
                {
                    BreakInheritance();
                }

                SetValueAndThrowChange(value, ref mY);
            }
        }

        [DataMember()]
        [Inspectable("Inspector_Category_FillContainer", Order = 500)]
        public InstanceFlexProps flexProperties
        {
            get { return GetValue( mFlexProps); }
            set
            {
                SetValueAndThrowChange(value, ref mFlexProps);

                if (mFlexProps != null)
                {
                    // The new flex object gets this item as its owner, while a null value leaves
                    // none.
                    mFlexProps.Owner = this;
                }
            }
        }

        /// <summary>
        /// Determines whether the flex config should be serialized.
        /// </summary>
        public bool ShouldSerializeflexProperties()
        {
            // A missing flex config is left out of the serialised data.
            return mFlexProps != null;
        }

        /// <summary>
        /// Creates a new flex config.
        /// </summary>
        public void CreateItemFlexProperties()
        {
            if (flexProperties == null)
            {
                // Create a new instance of InstanceFlexProps if it doesn't exist already.
                flexProperties = new();
                flexProperties.Owner = this; // Set 'this' as the owner of InstanceFlexProps.
            }
        }

        public override string GetPath(string? _name = null)
        {
            // Layer items give no path of their own.
            return string.Empty;
        }

        public void AddToProject(GMProject _project)
        {
            project = _project;
            _project.AddResourceNameLookup(this, true);
        }

        /// <summary>
        /// Whether or not the resource is referenced by name as well as id. Textures for example should be referenced by id and NOT by name.
        /// </summary>
        public override bool ReferencedByName()
        {
            return true;
        }

        public override bool NameMustBeUnique()
        {
            return true;
        }

        /// <summary>
        /// Do any post work after deserialisation.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            // The name is registered with the project on load, which matches NameMustBeUnique
            // returning true.
            _project.AddResourceNameLookup(this, true);

            // Add our callback for when the inherited item changes.
            SetReferencedResourceListener(null, mInheritedItemRes, InheritedItemChanged);
            SetReferencedResourceDeletedListener(null, mInheritedItemRes, InheritedItemDeleted);
        }

        /// <summary>
        /// Sets the owners of Inspectable sub-resources
        /// </summary>
        protected override void SetIChangeableOwners()
        {
            if (flexProperties != null) flexProperties.Owner = this;
        }

        /// <summary>
        /// the inherited item might have changed so update
        /// </summary>
        public virtual void UpdateInheritance()
        {
            if (ResourceState.Active != State) { return; }

            // When the layer stops inheriting, its items stop too; the comparison to false also
            // skips the case of no owning layer.
            if (OwnerLayer?.inheritLayerSettings == false)
            {
                // No point in breaking if we're loading.
                if (inheritItemSettings && !ProjectInfo.IsLoading) 
                {
                    BreakInheritance();
                }
                
            }

            // Just fire a change event as UpdateInheritance is called if anything changes.
            // This will update the instance/tile etc.
            Throw_Change("inheritedItem", null, true);
        }

        /// <summary>
        /// Removes inheritance from the item and copies the parents settings to property.
        /// </summary>
        public virtual void BreakInheritance()
        {
            if (ResourceState.Active != State) { return; }

            // The flag is cleared before copying, so the property setters do not loop back into
            // BreakInheritance.
            var wasInheriting = inheritItemSettings;
            inheritItemSettings = false;

            if (wasInheriting && inheritedItemId != null)
            {
                var inheritedItem = inheritedItemId;

                // Copy all values that were being inherited from the parent to us then
                // stop inheriting from it.
                //
                // This is a bit of cheat to find properties that need setting but it works :)
                foreach (var prop in this.GetType().GetProperties())
                {
                    if (Attribute.IsDefined(prop, typeof(CanInheritAttribute)))
                    {
                        try
                        {
                            // A property that fails to copy is skipped and the rest are still
                            // copied.
                            prop.SetValue(this, prop.GetValue(inheritedItem));
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }

            if (wasInheriting)
            {
                // Breaking one item also breaks the owning layer's inheritance. This assumes an
                // inheriting item always has a layer, since the null-forgiving operator would
                // throw otherwise.
                OwnerLayer!.BreakInheritance(false);
            }
        }
        
        /// <summary>
        /// Inherit all properties from the parent and wipe any overrides
        /// </summary>
        public virtual void InheritAll(bool _fromNewRoom = true)
        {
            // When false, the existing inheritItemSettings value stays as it is.
            if (_fromNewRoom)
            {
                //If we are calling inherit all from a new room, we should reset inheritItemSettings
                inheritItemSettings = true;
            }
        }

        /// <summary>
        /// Removes the inheritance from this item and all source
        /// </summary>
        public virtual void RemoveInheritance()
        {
            BreakInheritance();

            // The id is cleared after breaking, because BreakInheritance needs the parent item to
            // copy values from.
            inheritedItemId = null;
        }

        /// <summary>
        /// The parent item changed so fire off a change on us.
        /// </summary>
        /// <param name="_property">Name of property that has changed</param>
        protected void InheritedItemChanged(object? _sender, string? _property)
        {
            Throw_Change(_property, null, true);
        }

        private void InheritedItemDeleted(object? _sender)
        {
            // A null argument makes DeleteOnNullId go ahead and remove this item.
            DeleteOnNullId(null);
        }

        protected void DeleteOnNullId(ResourceBase? _res)
        {
            if (State == ResourceState.Active)
            {
                if (_res == null)
                {
                    // The item is first taken out of its owner and then deleted; layer parents
                    // take precedence over UI containers.
                    GMRLayer? parentLayer = parent as GMRLayer;
                    if (parentLayer != null)
                    {
                        parentLayer.RemoveDeletedItem(this);

                        Delete();

                        return;
                    }

                    GMRUIContainer? parentContainer = parent as GMRUIContainer;
                    if (parentContainer != null)
                    {
                        parentContainer.RemoveResource(this);

                        Delete();
                    }
                }
            }
        }

        public override void Delete()
        {
            // This will break all current inheritances
            inheritedItemId = null;

            base.Delete();
        }

        /// <summary>
        /// The room or roomUI the resource belongs to
        /// </summary>
        public GMRoomUI? OwnerRoomUI
        {
            get
            {
                ResourceBase? res = parent;

                // The walk goes up the parent chain and returns the nearest GMRoomUI, or null when
                // the chain ends without one.
                while (res != null)
                {
                    if (res is GMRoomUI)
                    {
                        return (GMRoomUI)res;
                    }

                    res = res.parent;
                }

                return null;
            }
        }

        /// <summary>
        /// Get the UI layer owned the resource
        /// </summary>
        public GMRUILayer? OwnerUILayer
        {
            get
            {
                ResourceBase? res = parent;

                while (res != null)
                {
                    if (res is GMRUILayer)
                    {
                        return (GMRUILayer)res;
                    }

                    res = res.parent;
                }

                return null;
            }

        }

        public virtual ResourceBase? GetReferencedResource()
        {
            return null;
        }
    }
}
