using System;
using System.Collections.Generic;
using Newtonsoft;
using SolbeTec;
using SolbeTec.Resources;
using Newtonsoft.Json.Linq;

namespace GMAssetCompiler
{
    /// <summary>
    /// An object property has a unique id within one object.
    /// It has a name, a type and a value.
    /// </summary>
    public sealed class GMObjectProperty
    {
        // unique within the Object
        public Guid id;
        public IdReference IdRef;
        public string name;
        // A property can have a default value
        public string value;
        public eObjectPropertyType type;
        public bool multiselect;

        /// <summary>
        /// Built from one parsed JSON object. Unknown keys are ignored; a missing "id" leaves
        /// Guid.Empty, which is still registered.
        /// </summary>
        public GMObjectProperty(GMAssets _a, Dictionary<string, object> _object)
        {
            foreach (KeyValuePair<string, object> item in _object)
            {
                switch ((string)item.Key)
                {
                    case "id":
                        // Throws FormatException if the text is not a GUID.
                        id = new Guid(item.Value.ToString());
                        break;

                    case "multiselect":
                        // A value that does not parse as a bool sets multiselect to false rather
                        // than failing.
                        bool.TryParse(item.Value.ToString(), out multiselect);
                        break;

                    case "value":
                        value = item.Value.ToString();
                        break;

                    case "varName":
                        name = item.Value.ToString();
                        break;

                    case "varType":
                        // Throws if the text is not a member name or number of
                        // eObjectPropertyType.
                        type = (eObjectPropertyType)Enum.Parse(typeof(eObjectPropertyType), item.Value.ToString());
                        break;
                }
            }

            // The table is a list of pairs, so a repeated id adds a second entry instead of
            // failing.
            _a.ObjectPropertyById.Add(new KeyValuePair<Guid, GMObjectProperty>(id, this));
        }

        /// <summary>
        /// Built from an editor resource. IdRef is set here, while id stays Guid.Empty.
        /// </summary>
        public GMObjectProperty(GMAssets _a, IdReference _id)
        {
            SolbeTec.Resources.GMObjectProperty p = _id.resource as SolbeTec.Resources.GMObjectProperty;
            IdRef = _id;

            // If the resource is not a SolbeTec GMObjectProperty, p is null and this throws
            // NullReferenceException.
            this.value = p.value;
            this.name = p.varName;
            this.multiselect = p.multiselect;
            this.type = p.varType;

            _a.ObjectPropertyByIdRef.Add(new KeyValuePair<IdReference, GMObjectProperty>(_id, this));
        }
    }
}
