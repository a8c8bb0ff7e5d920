/*
 * Registration data for a resource type, built on SerialiseMetaData: a factory that creates
 * instances through ResourceActivator, an optional adapter type with its own factory, a name
 * validator and arbitrary user data. Create is the public way in. Primary types get
 * CoreValidation's default validator, and a validator passed to Create replaces it for any type.
 */
using System;

namespace SolbeTec.Resources
{
    public class ResourceMetaData : SerialiseMetaData
    {
        public Type adapterType { get; private set; }
        public object userData { get; private set; }

        public bool isPrimary { get; }

        /// <summary>
        /// Returns null when no user data is set or it is not a T, rather than throwing.
        /// </summary>
        public T GetUserData<T>() where T : class
        {
            return userData as T;
        }

        public void SetUserData(object _data)
        {
            userData = _data;
        }

        /// <summary>
        /// Delegate for determining whether name given to 
        /// inspected object is valid
        /// </summary>
        public ValidateResourceName nameValidator { get; set; }

        public ResourceCreateCallback createResource { get; set; }

        private ResourceMetaData(Type _type, bool _isPrimary, string _name, string _iconPath, string _localisedName) : base(_type, _name)
        {
            adapterType = null;

            if (_isPrimary)
            {
                nameValidator = (ValidateResourceName)CoreValidation.DefaultNameValidator;
            }

            isPrimary = _isPrimary;

            // The factory captures _type and creates it with no constructor arguments; a result
            // that is not a ResourceBase comes back null.
            createResource = () => { return ResourceActivator.CreateInstance(_type, null) as ResourceBase; };
        }

        public static ResourceMetaData Create(bool _isPrimary, Type _type, string _iconPath, string _localisedName, ValidateResourceName nameValidator = null)
        {
            var metaData = new ResourceMetaData(_type, _isPrimary, _type.Name, _iconPath, _localisedName);
            if (nameValidator != null) metaData.nameValidator = nameValidator;
            return metaData;
        }

        public void SetAdapterType(Type _type)
        {
            adapterType = _type;
        }

        /// <summary>
        /// The adapter is constructed with the resource as its only argument; null is returned when
        /// no adapter type is set or the instance is not a ResourceAdapter.
        /// </summary>
        public ResourceAdapter CreateAdapter(ResourceBase _resource)
        {
            if (null == adapterType) return null;
            return ResourceActivator.CreateInstance(adapterType, new object[] { _resource }) as ResourceAdapter;
        }
    }
}
