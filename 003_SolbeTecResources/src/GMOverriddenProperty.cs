/*
 * Stores one property's overridden value for a GMObject or a GMRInstance, linking to the
 * GMObjectProperty it overrides and to the GMObject that declares it. Until a local value or
 * resource is set, both getters fall back to the linked property's own, so a new override shows
 * the inherited value. It listens to the linked property and forwards that property's change
 * events. When its property link is set to null while active, it removes itself from its owner's
 * list and deletes itself. After loading it resolves a resource by name and re-attaches its
 * listeners.
 */
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;
using GMSCLibrary;
using GMSCJsonTree;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMOverriddenProperty : ResourceBase
    {
        public const int GMSCVersion = 1;

        // the GMObjectProperty being overriden
        [DataMember]
        [InspectableIgnore]
        [GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
        public GMObjectProperty propertyId
        {
            get { return GetValue<GMObjectProperty>(mProperty, "propertyId"); }
            set
            {
                // This runs before the reference is replaced, so a null assignment while active
                // removes and deletes this override.
                DeleteOnNullId(value);
                GMObjectProperty prev = mProperty;
                UpdateResourceReference<GMObjectProperty>(value, ref mProperty, "propertyId");
                // Moves the change listener from the previous property to the new one so that
                // forwarding follows the current link.
                SetReferencedResourceListener(prev, mProperty, ParentPropertyChanged);
            }
        }
        private GMObjectProperty mProperty = null;

        /// <summary>
        /// Acts only when the override is Active and the new property is null, and only for a
        /// GMObject or GMRInstance owner. It removes itself from the owner's list and reassigns
        /// that list to its own property so the owner's setter runs, then calls Delete.
        /// </summary>
        private void DeleteOnNullId(GMObjectProperty _property)
        {
            if(State == ResourceState.Active && _property == null)
            {
	            switch(Owner) 
	            {
	               case GMObject _ownerObject:
	                   if(null != _ownerObject.overriddenProperties && _ownerObject.overriddenProperties.Remove(this))
	                       _ownerObject.overriddenProperties = _ownerObject.overriddenProperties;
	                   Delete(); 
	                   break;

	               case GMRInstance _ownerInst:
	                   if(null != _ownerInst.properties && _ownerInst.properties.Remove(this))
	                       _ownerInst.properties = _ownerInst.properties;
	                   Delete();
	                   break;
	            } // switch(Owner)
	        }
        }

        // the GMObject whose property is being overridden
        [DataMember]
        [InspectableIgnore]
        [GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
        public GMObject objectId
        {
            get { return GetValue<GMObject>(mObject, "objectId"); }
            set
            {
                GMObject prev = mObject;
                UpdateResourceReference<GMObject>(value, ref mObject, "objectId");
                // When switching away from a non-null object, the property with the same name is
                // looked up on the new object. If none is found, or the new object is null,
                // propertyId becomes null and the override deletes itself.
                if(null != prev && mObject != prev)
                    propertyId = mObject?.properties?.Find(_prop => _prop.name == propertyId.name);
            }
        }
        private GMObject mObject = null;

        [DataMember]
        public string value
        {
            // A null m_value means no local override, so the linked property's current value is
            // shown.
            get { return null != m_value? GetValue<string>(m_value, "value") : propertyId.value; }
            set { SetValueAndThrowChange<string>(value, ref m_value, "value"); }
        }
        private string m_value; // Important that this is null - see the get

        [DataMember]
        [InspectableIgnore]
        [GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
        public ResourceBase resource
        {
            // Without a local resource, the linked property's resource is returned instead.
            get { return null != mResource ? GetValue<ResourceBase>(mResource, "resource") : propertyId?.resource; }
            set
            {
                ResourceBase prev = mResource;
                UpdateResourceReference<ResourceBase>(value, ref mResource, "resource");
                // Moves the deletion listener so that only the locally set resource is watched.
                SetReferencedResourceDeletedListener(prev, mResource, PropertyResourceDeleted);
            }
        }
        private ResourceBase mResource = null;

        /// <summary>
        /// Reacts only when a local resource is set: it clears the resource, and for Resource-typed
        /// properties it also blanks the value that held its name.
        /// </summary>
        private void PropertyResourceDeleted(object _sender)
        {
            if(null != mResource)
            {
                resource = null;
                if(eObjectPropertyType.Resource == mProperty?.varType)
                    value = string.Empty;
            }
        }

        /// <summary>
        /// The getter falls back to the linked property, so an inherited resource also makes this
        /// true.
        /// </summary>
        public bool ShouldSerializeresource()
        {
            return null != resource;
        }
        public string varName { get { return propertyId?.varName; } }
        public string varTypeLabel { get { return propertyId?.varTypeLabel; } }

        protected override void OnRefRename(object _sender, string _property)
        {
            base.OnRefRename(_sender, _property);
            if(null != resource && eObjectPropertyType.Resource == propertyId?.varType)
                value = resource.name;
        }

        /// <summary>
        /// Re-raises value, varTypeLabel and varName under the same names. It drops the resource
        /// once the linked type is no longer Resource. Every change is also raised with a prefix,
        /// e.g. "GMObjectProperty.rangeMin".
        /// </summary>
        private void ParentPropertyChanged(object _sender, string _property)
        {
            if("value" == _property)
                Throw_Change("value");
            if("varTypeLabel" == _property)
                Throw_Change("varTypeLabel");
            if("varName" == _property)
                Throw_Change("varName");
            if("varType" == _property && eObjectPropertyType.Resource != propertyId.varType)
                resource = null;
            Throw_Change(string.Concat("GMObjectProperty.", _property));
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            // Resolves the resource by the name in value when it is missing or its name differs,
            // using the same rule as GMObjectProperty.
            if (eObjectPropertyType.Resource == propertyId?.varType)
            {
                if (resource == null || (resource != null && resource.name != value)) //resource needs to be updated
                    resource = _project.FindResourceByName(value);
            }
            parent?.m_refPatchList.AddRange(m_refPatchList);

            // Listeners are attached with no previous target, since loading does not go through
            // the setters that normally attach them.
            SetReferencedResourceListener(null, propertyId, ParentPropertyChanged);
            SetReferencedResourceDeletedListener(null, mResource, PropertyResourceDeleted);
            RemoveBadReferences();
        }

        public override string GetPath(string _name = null)
        { return string.Empty; }

        /// <summary>
        /// Stops listening to the linked property before the base deletion runs.
        /// </summary>
        public override void Delete()
        {
            GMObjectProperty prop = mProperty;
            prop?.StopWatchingForChange(ParentPropertyChanged);
            base.Delete();
        }

        public GMOverriddenProperty() {}
        /// <summary>
        /// Sets the parent first, then objectId while mObject is still null, so no same-name lookup
        /// runs before propertyId is assigned.
        /// </summary>
        public GMOverriddenProperty(GMObjectProperty _parentProperty, GMObject _object, ResourceBase _parent)
        {
            parent = _parent;
            objectId = _object;
            propertyId = _parentProperty;
        }

        /// <summary>
        /// Version 1 adds the resource field; the downgrade below removes it again.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            rootRecord.Add("resource");
            return rootRecord;
        }
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            rootRecord.Remove("resource");
            return rootRecord;
        }
    }
}
