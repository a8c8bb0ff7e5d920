/*
 * Holds an instance's override of an object property's value, built either from a parsed key/value
 * dictionary or from an IdReference resource. The dictionary constructor sets propertyId and
 * value, while the resource constructor sets propertyIdRef and value. GetProperty resolves
 * propertyIdRef against ObjectPropertyByIdRef, which GMObjectProperty's IdReference constructor
 * fills.
 */
using System;
using System.Collections.Generic;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>
    /// A property can be overridden in an instance, with the id referring
    /// to the id of the property in the respective Object asset
    /// </summary>
    public sealed class GMOverriddenProperty
    {
        public Guid propertyId;
        public IdReference propertyIdRef;
        public string value;

        /// <summary>
        /// Unknown keys are ignored, and new Guid throws if "propertyId" is not a GUID string.
        /// </summary>
        public GMOverriddenProperty(Dictionary<string, object> _object)
        {
            foreach (KeyValuePair<string, object> item in _object)
            {
                switch ((string)item.Key)
                {
                    case "propertyId":
                        propertyId = new Guid(item.Value.ToString());
                        break;

                    case "value":
                        value = item.Value.ToString();
                        break;
                }
            }
        }

        public GMOverriddenProperty(IdReference _id)
        {
            // The as-cast yields null for another resource type, so the next line would throw.
            SolbeTec.Resources.GMOverriddenProperty p = _id.resource as SolbeTec.Resources.GMOverriddenProperty;
            propertyIdRef = GMAssets.RefOf(p.propertyId);

            this.value = p.value;
        }

        public GMObjectProperty GetProperty(GMAssets _a)
        {
            int idx = GMAssets.GetByIdRef<GMObjectProperty>(propertyIdRef, _a.ObjectPropertyByIdRef);
            // -1 means no registered property matches, so null is returned.
            if (idx == -1) return null;

            return _a.ObjectPropertyByIdRef[idx].Value;
        }
    }
}
