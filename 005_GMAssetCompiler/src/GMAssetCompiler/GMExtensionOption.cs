using System;
using System.Collections.Generic;

namespace GMAssetCompiler
{
    /// <summary>
    /// One option of an extension as the compiler keeps it: its id, name and value (the default
    /// until an options file sets it), written to the options ini under the extension's name.
    /// </summary>
    public sealed class GMExtensionOption
    {
        public Guid GUID { get; private set; }
        public string Name { get; private set; }
        public string Value { get; private set; }

        /// <summary>From the extension's JSON: "id", "name" and "defaultValue".</summary>
        public void LoadFromJson(Dictionary<string, object> _option)
        {
            if (_option.TryGetValue("id", out object id) && Guid.TryParse(Convert.ToString(id), out Guid guid))
                GUID = guid;
            if (_option.TryGetValue("name", out object name))
                Name = Convert.ToString(name);
            if (_option.TryGetValue("defaultValue", out object value))
                Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>From an options file entry: its "value".</summary>
        public void UpdateFromJSON(Dictionary<string, object> _entry)
        {
            if (_entry.TryGetValue("value", out object value))
                Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the option's value into the options ini, in the extension's section.</summary>
        public void ReConfigureOptions(string _extensionName)
        {
            if (!string.IsNullOrEmpty(Name))
                Program.OptionsIniFile.SetValue(_extensionName, Name, Value ?? "");
        }
    }
}
