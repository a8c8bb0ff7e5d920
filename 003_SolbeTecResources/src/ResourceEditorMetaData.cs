/*
 * Describes one editor: the resource types it can edit, its name, icon path and localised display
 * name, all set once by the constructor and read-only from outside.
 */
using System;

namespace SolbeTec.Resources
{
    public class ResourceEditorMetaData
    {
        public Type[] editable { get; private set; }
        public string name { get; private set; }
        public string iconPath { get; private set; }
        public string localisedName { get; private set; }

        public ResourceEditorMetaData(Type[] _types, string _name, string _iconPath, string _localisedName)
        {
            editable = _types;
            name = _name;
            iconPath = _iconPath;
            localisedName = _localisedName;
        }

    }
}
