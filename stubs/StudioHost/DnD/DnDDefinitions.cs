// Stand-in for the studio host's drag-and-drop action definitions (SolbeTec.DnD.Definitions; the
// host program is not in the tree): an action library of nested sections of action definitions,
// written to and read from its JSON file for real, and the runtime action a DnD node is made from.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.DnD.Definitions
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum eActionType
    {
        SingleBlock,
        Block,
        Conditional,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum eActionCategory
    {
        Other,
        Common,
    }

    [Flags]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum eActionProperties
    {
        None = 0,
        IsApplicable = 1,
        IsQuestion = 2,
    }

    /// <summary>The code of an action in one language.</summary>
    public class DnDActionDefinitionCode
    {
        [JsonProperty("entry")]
        public string Entry { get; set; }

        public DnDActionDefinitionCode(string _entry)
        {
            Entry = _entry;
        }
    }

    public class DnDActionDefinition
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("namespace")] public string Namespace { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("layoutName")] public string LayoutName { get; set; }
        [JsonProperty("inputItems")] public string InputItems { get; set; }
        [JsonProperty("imageFileName")] public string ImageFileName { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("actionType")] public eActionType ActionType { get; set; }
        [JsonProperty("category")] public eActionCategory Category { get; set; }
        [JsonProperty("story")] public string Story { get; set; }
        [JsonProperty("showStory")] public bool ShowStory { get; set; }
        [JsonProperty("actionProperties")] public eActionProperties ActionProperties { get; set; }
        [JsonProperty("version")] public double Version { get; set; }
        [JsonProperty("tags")] public string Tags { get; set; }
        /// <summary>Code by language ("gml", "js").</summary>
        [JsonProperty("codes")] public Dictionary<string, DnDActionDefinitionCode> Codes { get; set; } = new Dictionary<string, DnDActionDefinitionCode>();

        public DnDActionDefinition(string _name, string _namespace, string _displayName)
        {
            Name = _name;
            Namespace = _namespace;
            DisplayName = _displayName;
        }

        /// <summary>Namespace-qualified name ("Lib.Section.Action").</summary>
        [JsonIgnore]
        public string FullName { get { return string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name; } }
    }

    public class DnDActionSection
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("namespace")] public string Namespace { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("actions")] public Dictionary<string, DnDActionDefinition> Actions { get; set; } = new Dictionary<string, DnDActionDefinition>();
        /// <summary>Sub-sections (null when there are none).</summary>
        [JsonProperty("sections", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, DnDActionSection> Sections { get; set; }

        public DnDActionSection(string _name, string _namespace)
        {
            Name = _name;
            Namespace = _namespace;
        }
    }

    /// <summary>A library of action sections, saved as one JSON file.</summary>
    public class DnDActionLibrary
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("sections")] public Dictionary<string, DnDActionSection> Sections { get; set; } = new Dictionary<string, DnDActionSection>();

        public DnDActionLibrary(string _name)
        {
            Name = _name;
        }

        /// <summary>The library as JSON text (sections and actions in insertion order).</summary>
        public string Save()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>Reads a library JSON file (macros in the path are expanded).</summary>
        public static DnDActionLibrary Load(string _filename)
        {
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filename));
            DnDActionLibrary library = JsonConvert.DeserializeObject<DnDActionLibrary>(File.ReadAllText(path));
            if (library == null || library.Name == null)
                throw new InvalidDataException(path + " is not a drag and drop library");
            return library;
        }
    }

    /// <summary>An action as a DnD node runs it: its definition and the code in the studio's language.</summary>
    public class DnDAction
    {
        public DnDActionDefinition Definition { get; private set; }
        public string Code { get; set; }

        public DnDAction(DnDActionDefinition _definition)
        {
            Definition = _definition;
            DnDActionDefinitionCode code;
            Code = (_definition.Codes != null && _definition.Codes.TryGetValue("gml", out code)) ? code.Entry : string.Empty;
        }
    }
}
