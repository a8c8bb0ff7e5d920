/*
 * Models one extension option: a GUID, display name, list items, description, type, default, and
 * export and hidden flags, linked to its owning extension. Its value property is not a plain
 * field: it lives in ExternalConfigValues, a table keyed by config name and then property name
 * that holds JSON text with the outer quotes removed. A write is stored under the current config
 * unless the nearest non-root ancestor holding the property already has the same text. A read
 * walks from the current config up through GetConfigParent, falling back to the field and then
 * defaultValue. Config deletes and renames drop or re-key table entries.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Inspector;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMExtensionOption : ResourceBase
    {
        /// <summary>
        /// While true, the value setter returns without storing; it is set only for the duration of
        /// a listItems assignment, so a value write made during that assignment is dropped.
        /// </summary>
        private bool skipSave;
        private Guid mGuid = Guid.NewGuid();
        [DataMember]
        public Guid guid { get { return GetValue(mGuid); } set { SetValueAndThrowChange(value, ref mGuid); } }
        private string mDisplayName = "";
        [DataMember]
        public string displayName { get { return GetValue(mDisplayName); } set { SetValueAndThrowChange(value, ref mDisplayName); } }
        private List<string> mListItems = new List<string>();
        [DataMember]
        public List<string> listItems { get { return GetValue(mListItems); } set { skipSave = true; SetValueAndAlwaysThrowChange(value, ref mListItems); skipSave = false; } }
        private string mDescription = "";
        [DataMember]
        public string description { get { return GetValue(mDescription); } set { SetValueAndThrowChange(value, ref mDescription); } }
        private string mDefaultValue = "0";
        /// <summary>
        /// After storing, the setter also raises a change named "value", because nameof(value)
        /// inside a setter is the string "value"; value listeners are told even when the default
        /// itself did not change.
        /// </summary>
        [DataMember]
        public string defaultValue { get { return GetValue(mDefaultValue); } set { SetValueAndThrowChange(value, ref mDefaultValue); Throw_Change(nameof(value)); } }
        private bool mExportToINI;
        [DataMember]
        public bool exportToINI { get { return GetValue(mExportToINI); } set { SetValueAndThrowChange(value, ref mExportToINI); } }
        private bool mHidden;
        [DataMember]
        public bool hidden { get { return GetValue(mHidden); } set { SetValueAndThrowChange(value, ref mHidden); } }
        private eExtensionOptionType mOptType = eExtensionOptionType.Number;
        [DataMember]
        public eExtensionOptionType optType
        {
            get
            {
                return GetValue(mOptType);
            }
            // Before the type is stored, the default is coerced to parse as that type: switching
            // to Boolean turns "0" into "False", switching to Number turns "True" into "0", and a
            // default that parses is reassigned unchanged; float.TryParse uses the current
            // culture, and other types leave the default alone.
            set
            {
                switch (value)
                {
                    case eExtensionOptionType.Boolean:
                        defaultValue = bool.TryParse(defaultValue, out bool result) ? defaultValue : "False";
                        break;
                    case eExtensionOptionType.Number:
                        defaultValue = float.TryParse(defaultValue, out float parsedNumber) ? defaultValue : "0";
                        break;
                }
                SetValueAndThrowChange(value, ref mOptType);
            }
        }

        /// <summary>
        /// Does not change the name itself; it only reports a result and, for a real change on an
        /// active, writable option, marks every referencing resource dirty.
        /// </summary>
        protected override bool Rename(string _newName)
        {
            //guard to avoid checking out project.yyp during many renames
            if (!IsActive || project?.isReadOnly == true)
                return true;

            //avoid no change "renames"
            if (_newName == name)
                return false;

            //hack to force invalidation of ExtensionsProvider
            foreach(var res in references)
                res.SetDirty();

            return true;
        }


        private string mValue;
        public string value
        {
            get
            {
                // Resolves through the per-config table first; when no config on the chain sets
                // the property and the field is null, defaultValue is used instead.
                return GetExternalConfigValue(mValue) ?? defaultValue;
            }
            set
            {
                if (skipSave)
                    return;
                SetExternalConfigValueAndThrowChange(value, ref mValue);
            }
        }

        /// <summary>
        /// Alias for name that ignores same-name assignments and, after a real rename, raises an
        /// extra change under "optName".
        /// </summary>
        public string optName
        {
            get
            {
                return name;
            }
            set
            {
                if (name == value)
                    return;

                name = value;
                Throw_Change(nameof(optName));
            }
        }
        private GMExtension mExtension;
        [DataMember]
        [GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
        public GMExtension extensionId { get { return GetValue(mExtension); } set { UpdateResourceReference(value, ref mExtension); } }

        // Per-config support
        public Dictionary<string, Dictionary<string, string>> ExternalConfigValues;
        public bool HasExternalConfigValues => ExternalConfigValues != null && ExternalConfigValues.Any();

        public override string GetPath(string _name = null)
        {
            return String.Empty;
        }

        /// <summary>
        /// Drops the deleted config's entry and marks the option dirty; the const dirty is true, so
        /// a removal makes the result true, and otherwise the base result is returned.
        /// </summary>
        internal override bool ConfigDeleted(string _configName)
        {
            const bool dirty = true;
            bool deasynced = base.ConfigDeleted(_configName);
            if (ExternalConfigValues is not null)
                if (ExternalConfigValues.TryGetValue(_configName, out _))
                {
                    ExternalConfigValues.Remove(_configName);
                    isDirty = true;
                    deasynced |= dirty;
                }
            return deasynced;

        }

        /// <summary>
        /// Moves the old config's entry to the new name through the indexer, replacing any entry
        /// already stored under the new name.
        /// </summary>
        internal override bool ConfigRenamed(string _oldName, string _newName)
        {
            const bool dirty = true;
            bool deasynced = base.ConfigRenamed(_oldName, _newName);

            if (ExternalConfigValues is not null)
                if (ExternalConfigValues.TryGetValue(_oldName, out Dictionary<string, string> config))
                {
                    ExternalConfigValues.Remove(_oldName);
                    ExternalConfigValues[_newName] = config;
                    isDirty = true;
                    deasynced |= dirty;
                }

            return deasynced;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SetExternalConfigValueAndThrowChange<T>(T _value, ref T _toSet, bool _relativePath = false, [CallerMemberName] string _property = null)
        {
            string c = project?.config;

            // Do nothing if we don't have a config.
            if (c is null)
            {
                // With no current config it acts as a plain setter: null to non-null, or any value
                // not Equal to the old one, records undo, updates the field and raises the change;
                // null to null does nothing.
                if (_toSet is null && _value is not null ||
                    _toSet is not null && !_toSet.Equals(_value))
                {
                    StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, this, _property));
                    _toSet = _value;
                    Throw_Change(_property);
                }
                return;
            }

            ExternalConfigValues ??= new();

            Dictionary<string, string> config;

            if (!ExternalConfigValues.TryGetValue(c, out config))
                config = new();

            // Strings serialise with surrounding quotes, which are cut off, so "abc" is stored as
            // abc and a"b as a\"b with its escape kept; numbers and booleans pass through as 5 or
            // true.
            var newvalue = JsonConvert.SerializeObject(_value);
            if (newvalue.Length >= 2 && newvalue.StartsWith("\"") && newvalue.EndsWith("\""))
                newvalue = newvalue[1..^1];


            //compare if value is same as parent config, only store difference
            //except if setting paths. We need to do that, as the value can be the same (e.g. from local to local defaults can be the same but we need to override the value)
            
            if(!config.ContainsKey(_property))
                while (c != project?.configs?.name)
                {
                    // Reached only when the current config lacks the property and is not the root;
                    // with chain root, A, B and current B, if A holds "5" then setting 5 returns
                    // without storing or raising a change, so B keeps inheriting, while setting 6,
                    // or any _relativePath write, breaks out and stores under B.
                    if (ExternalConfigValues.TryGetValue(c, out Dictionary<string, string> n_config) && n_config.TryGetValue(_property, out string value))
                    {
                        newvalue = JsonConvert.SerializeObject(_value).Trim('"');

                        if (value != newvalue || _relativePath)
                            break;

                        return;
                    }
                    c = project?.GetConfigParent(c);
                }
            

            if (string.IsNullOrWhiteSpace(newvalue))
                newvalue = JsonConvert.SerializeObject(_value).Trim('"');

            // Undo records the effective old value as resolved through the config chain, not the
            // raw field.
            StoreUndoCommand(PropertyUndoCommand<T>.Create(GetExternalConfigValue(_toSet, _property), _value, this, _property));

            // The store uses project.config again because c may have been moved up the chain by
            // the walk above.
            config[_property] = newvalue;
            ExternalConfigValues[project?.config] = config;
            Throw_Change(_property);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected T GetExternalConfigValue<T>(T _value, [CallerMemberName] string _property = null)
        {
            if (ExternalConfigValues == null || State != ResourceState.Active)
                return _value;

            var c = project?.config;

            Dictionary<string, string> config;

            // go top down looking for the first setting of the value
            while (!ExternalConfigValues.TryGetValue(c, out config))
            {
                if (c == project.configs.name)
                    break;
                c = project.GetConfigParent(c);
            }

            // The loop above stops at the nearest config on the chain, root included, that has any
            // entry; if that entry holds the property it is decoded here, otherwise the walk below
            // continues upward but stops before the root.
            if (config != null && config.TryGetValue(_property, out string value))
            {
                // Resource-typed values are stored as a JSON object with name and path and
                // resolved through the project, and an empty object or a blank name or path yields
                // default; other types wrap the stored text as a JSON string and convert it, so a
                // stored a\"b reads back as a"b.
                if (typeof(T).IsAssignableTo(typeof(ResourceBase)))
                {
                    var jop = JToken.Parse(value);
                    if (!jop.HasValues)
                        return default;
                    else
                    {
                        string resource = jop.Value<string>("name");
                        string path = jop.Value<string>("path");

                        if (!string.IsNullOrWhiteSpace(resource) && !string.IsNullOrWhiteSpace(path))
                            return (T)(object)project.ResolveResourceLink(new() { name = resource, path = path });
                        else
                            return default;
                    }
                }
                else
                    return JToken.Parse("{\"" + _property + "\" : \"" + value + "\"}").Value<T>(_property);
            }

            while (c != project.configs.name)
            {
                if (ExternalConfigValues.TryGetValue(c, out config) && config.TryGetValue(_property, out value))
				{
					if (typeof(T).IsAssignableTo(typeof(ResourceBase)))
					{
						var jop = JToken.Parse(value);
                        if (!jop.HasValues)
                            return default;
                        else
                        {
                            string resource = jop.Value<string>("name");
                            string path = jop.Value<string>("path");
                            if (!string.IsNullOrWhiteSpace(resource) && !string.IsNullOrWhiteSpace(path))
                                return (T)(object)project.ResolveResourceLink(new() { name = resource, path = path });
                            else
                                return default;
                        }
					}
					else
						return JToken.Parse("{\"" + _property + "\" : \"" + value + "\"}").Value<T>(_property);
                }

                c = project.GetConfigParent(c);
            }

            // No config on the chain held the property, so the field value comes back, which the
            // value getter replaces with defaultValue when it is null.
            return _value;
        }
    }
}
