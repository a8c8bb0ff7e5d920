/*
 * Holds one variable declared on an object resource: its type, its value as a string, an optional
 * numeric range, list items, resource filters and optional friendly name, description and group
 * text. Assigning a new type converts or resets the value string to suit that type. It also clears
 * the resource reference unless the new type is Resource. For Resource-typed properties the value
 * holds a resource name: after loading, the reference is found by that name, and on a rename the
 * name is copied back into value. Static methods add or strip fields when records move between
 * format versions 0, 1 and 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;
using GMSCLibrary;
using GMSCJsonTree;
using SolbeTec.Inspector;
using Newtonsoft.Json.Linq;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMObjectProperty : ResourceBase
    {
        /// <summary>
        /// Current serialisation format version; the static upgrade and downgrade methods below
        /// step records between version 0 and this one.
        /// </summary>
        public const int GMSCVersion = 2;

        private eObjectPropertyType mVarType = eObjectPropertyType.Real;
        private ResourceBase mResource = null;

        /// <summary>
        /// Alias over the inherited name; the setter also raises a varName change.
        /// </summary>
        public string varName { get { return name; } set { name = value; Throw_Change("varName"); } }
        
        [DataMember]
        public string varFriendlyName
        {
            get { return mVarFriendlyName; }
            set { mVarFriendlyName = value; Throw_Change("varFriendlyName"); }
        }
        /// <summary>
        /// Json.NET's ShouldSerialize convention: the member is written only when this returns
        /// true, so an empty friendly name is left out of the output.
        /// </summary>
        public bool ShouldSerializevarFriendlyName()
        { return string.Empty != mVarFriendlyName; }
        private string mVarFriendlyName = string.Empty;

        [DataMember]
        public string varDescription
        {
            get { return mVarDescription; }
            set { mVarDescription = value; Throw_Change("varDescription"); }
        }
        public bool ShouldSerializevarDescription()
        { return string.Empty != mVarDescription; }
        private string mVarDescription = string.Empty;

        [DataMember]
        public string varGroup
        {
            get { return mVarGroup; }
            set { mVarGroup = value; Throw_Change("varGroup"); }
        }
        public bool ShouldSerializevarGroup()
        { return string.Empty != mVarGroup; }
        private string mVarGroup = string.Empty;

        [DataMember]
        public eObjectPropertyType varType
        {
            get { return GetValue<eObjectPropertyType>(mVarType, "varType"); }
            set 
            {
                // This runs on every assignment, even when inactive or when the type is unchanged,
                // so only the Resource type keeps a reference.
                if(eObjectPropertyType.Resource != value)
                    resource = null; //Always compulsorily clear any resource reference
                // Value conversion happens only while active and when the type really changes;
                // otherwise the stored value string is kept as it is.
                if(IsActive && value != mVarType)
                {
                   switch(value)
                   {
                      // An empty value becomes "0.0". Integer text is reformatted, e.g. "7"
                      // becomes "7.0", and is left unchanged if it does not parse. Expression text
                      // is kept, and any other previous type resets to "0.0".
                      case eObjectPropertyType.Real:
                          if(this.value == string.Empty)
                            this.value = "0.0";
                          else if(eObjectPropertyType.Integer == mVarType)
                          {
                              int intValue;
                              if(int.TryParse(this.value, out intValue))
                                this.value = ((double)intValue).ToString("0.0", CultureInfo.InvariantCulture);
                          }
                          else if(eObjectPropertyType.Expression != mVarType)
                            this.value = "0.0";
                          break;

                      // Real text is parsed with invariant culture and thousands separators, then
                      // cast, which truncates toward zero: "3.9" gives "3", "-2.5" gives "-2",
                      // "1,234.5" gives "1234". Unparsable Real text is kept.
                      case eObjectPropertyType.Integer:
                          if(this.value == string.Empty)
                            this.value = 0.ToString();
                          else if(eObjectPropertyType.Real == mVarType)
                          {
                              double realValue;
                              if(double.TryParse(this.value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out realValue))
                                this.value = ((int)realValue).ToString();
                          }
                          else if(eObjectPropertyType.Expression != mVarType)
                            this.value = 0.ToString();
                          break;

                       // String keeps the previous text, except List or Boolean values, which are
                       // cleared.
                       case eObjectPropertyType.String:
                          if(eObjectPropertyType.List == mVarType || eObjectPropertyType.Boolean == mVarType)
                            this.value = "";
                          break;

                       // Boolean always starts from "true", whatever the previous value was.
                       case eObjectPropertyType.Boolean:
                            this.value = "true";
                            break;

                       // Numeric text from Integer or Real is kept as the starting expression;
                       // anything else is cleared.
                       case eObjectPropertyType.Expression:
                          if(eObjectPropertyType.Integer != mVarType && eObjectPropertyType.Real != mVarType)
                            this.value = "";
                          break;

                       // Colour always starts from this fixed default string.
                       case eObjectPropertyType.Color:
                          this.value = "$FF000000";
                          break;

                       case eObjectPropertyType.List:
                          this.value = "";
                          break;

                       case eObjectPropertyType.Resource:
                          this.value = "";
                          break;

                       default:
                          this.value = "";
                          break;
                   }

                   // mVarType still holds the old type here, because it is stored only further
                   // down, so this clears the items when leaving List.
                   if(eObjectPropertyType.List == mVarType)
                   {
                      if(listItems != null)
                        listItems.Clear();
                   }

                }

                // The new type is stored only after conversion, so the switch can compare against
                // the old type. varTypeLabel is derived from varType, so it is announced as
                // changed too.
                SetValueAndThrowChange<eObjectPropertyType>(value, ref mVarType, "varType");
                Throw_Change("varTypeLabel");
            }
        }

        /// <summary>
        /// Does nothing and returns true while inactive or in a read-only project. Returns false
        /// only when the name is unchanged. Otherwise it marks every referencing resource dirty so
        /// that each one is saved again with the new name.
        /// </summary>
        protected override bool Rename(string _newName)
        {
            if(!IsActive || project?.isReadOnly == true)
                return true;
            if(_newName == name)
                return false;

            foreach(ResourceBase res in references)
                res.SetDirty();
            return true;
        }

        [UndoDisable]
        [InspectableIgnore]
        public string varTypeLabel { get { return "ListBoxEnum_eObjectPropertyType_" + varType.ToString(); } }

        [DataMember]
        [InspectableIgnore]
        [GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
        public ResourceBase resource
        {
            get { return GetValue<ResourceBase>(mResource, "resource"); }
            set
            {
                UpdateResourceReference<ResourceBase>(value, ref mResource, "resource");
            }
        }
        /// <summary>
        /// The reference is written only when one is set.
        /// </summary>
        public bool ShouldSerializeresource()
        {
            return null != resource;
        }

        [DataMember]
        public string value
        {
            get { return GetValue<string>(mValue, "value"); }
            set { SetValueAndThrowChange<string>(value, ref mValue, "value"); }
        }
        /// <summary>
        /// The default matches the default Real type of mVarType.
        /// </summary>
        private string mValue = "0.0";

        // Only valid for Real and Integer
        [DataMember]
        public bool rangeEnabled
        {
            get { return GetValue<bool>(mRangeEnabled, "rangeEnabled"); }
            set { SetValueAndThrowChange<bool>(value, ref mRangeEnabled, "rangeEnabled"); }
        }
        private bool mRangeEnabled = false;

        // Only valid for Real and Integer
        [DataMember]
        public float rangeMin
        {
            get { return GetValue<float>(mRangeMin, "rangeMin"); }
            set { SetValueAndThrowChange<float>(value, ref mRangeMin, "rangeMin"); }
        }
        private float mRangeMin = 0.0f;

        // Only valid for Real and Integer
        [DataMember]
        public float rangeMax
        {
            get { return GetValue<float>(mRangeMax, "rangeMax"); }
            set { SetValueAndThrowChange<float>(value, ref mRangeMax, "rangeMax"); }
        }
        private float mRangeMax = 10.0f;

        // Only valid for ComboBox
        [DataMember]
        public ResourceList<string> listItems
        {
            get { return GetValue<ResourceList<string>>(mListItems, "listItems"); }
            set { SetValueAndAlwaysThrowChange<ResourceList<string>>(value, ref mListItems, "listItems"); }
        }
        private ResourceList<string> mListItems = new ResourceList<string>();

        // Only valid for ComboBox
        [DataMember]
        public bool multiselect
        {
            get { return GetValue<bool>(mMultiselect, "multiselect"); }
            set { SetValueAndThrowChange<bool>(value, ref mMultiselect, "multiselect"); }
        }
        private bool mMultiselect = false;

        // Only valid for Resources
        [DataMember]
        public ResourceList<string> filters
        {
            get { return GetValue<ResourceList<string>> (mFilters, "filters"); }
            set { SetValueAndAlwaysThrowChange<ResourceList<string>>(value, ref mFilters, "filters"); }
        }
        private ResourceList<string> mFilters = new ResourceList<string> ();

        /// <summary>
        /// A property has no path of its own, so an empty string is returned whatever name is
        /// passed.
        /// </summary>
        public override string GetPath(string _name = null)
        { return string.Empty; }

        /// <summary>
        /// After loading, a Resource-typed property whose reference is missing or whose name
        /// differs from value is re-resolved by looking up the name held in value. Its pending
        /// reference patches are then handed to the parent's list.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2 (_project);

            if (eObjectPropertyType.Resource == varType )
            {
                if (resource == null || (resource != null && resource.name != value)) //resource needs to be updated
                    resource = _project.FindResourceByName(value);
            }
            parent?.m_refPatchList.AddRange(m_refPatchList); 
        }

        /// <summary>
        /// Lets the two lists report their changes to this property as their owner.
        /// </summary>
        protected override void SetIChangeableOwners()
        {
            if (listItems != null)
                listItems.Owner = this;

            if (filters != null)
                filters.Owner = this;
        }
        /// <summary>
        /// Uses reflection to copy every public DataMember property that has a setter from _from
        /// onto this object. An exception from one property is swallowed so that the rest are still
        /// copied.
        /// </summary>
        internal void AssignDataMembersFrom(GMObjectProperty _from)
        {
            foreach (PropertyInfo _prop in GetType().GetProperties().Where(_prop => _prop.IsDefined(typeof(DataMemberAttribute), false)))
            {
                try
                {
                    if (null != _prop.GetSetMethod())
                        _prop.SetValue(this, _prop.GetValue(_from));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Keeps the value text equal to the referenced resource's name after that resource is
        /// renamed.
        /// </summary>
        protected override void OnRefRename(object _sender, string _property)
        {
            base.OnRefRename(_sender, _property);
            if(null != resource && varType == eObjectPropertyType.Resource)
                value = resource.name;
        }

        /// <summary>
        /// Version 2 only adds optional text fields, so the record passes through unchanged.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
        {
            return rootRecord;
        }
        /// <summary>
        /// Strips the three text fields that version 1 does not know about.
        /// </summary>
        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
        {
            rootRecord.EnsureRemoved("varFriendlyName");
            rootRecord.EnsureRemoved("varDescription");
            rootRecord.EnsureRemoved("varGroup");
             return rootRecord;
        }
        /// <summary>
        /// Version 1 adds the resource field; the downgrade below removes it again.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            return rootRecord.Add("resource");
        }
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            return rootRecord.Remove("resource");
        }

        public GMObjectProperty() { }

    }
}
