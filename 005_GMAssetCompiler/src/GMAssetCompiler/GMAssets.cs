using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace GMAssetCompiler
{
    /// <summary>
    /// The compiler's project: the asset lists the passes read (GMAssets.Lists.cs), the options,
    /// the path helpers and the lookups by name, Guid and project reference.
    /// </summary>
    public partial class GMAssets
    {
        /// <summary>Folder of the project file; relative asset paths are taken from here.</summary>
        public string ProjectDir { get; set; }

        public GMOptions Options { get; set; }

        /// <summary>The BuiltinCategory bits of every built-in function the code calls.</summary>
        public long FunctionClassifications { get; set; }

        public GMAssets(string projectDir)
        {
            ProjectDir = projectDir;
            Options = new GMOptions();
            InitLists();
        }

        partial void InitLists();

        #region Paths
        /// <summary>Turns both slash kinds into this machine's separator.</summary>
        public string CorrectFileSlashes(string path)
        {
            if (path == null)
                return null;
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>A relative path is taken from the project folder.</summary>
        public string PrependDir(string path)
        {
            path = CorrectFileSlashes(path);
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || string.IsNullOrEmpty(ProjectDir))
                return path;
            return Path.Combine(ProjectDir, path);
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(PrependDir(path));
        }

        public string ResolvePath(string path)
        {
            return GetFullPath(path);
        }

        /// <summary>The project folder a file belongs to (the file's own folder outside it).</summary>
        public string GetProjectPath(string fileName)
        {
            string full = GetFullPath(fileName);
            if (!string.IsNullOrEmpty(ProjectDir))
            {
                string root = Path.GetFullPath(ProjectDir);
                if (full.StartsWith(root, StringComparison.Ordinal))
                    return root;
            }
            return Path.GetDirectoryName(full);
        }

        public string GetProjectDirectory(string fileName)
        {
            return GetProjectPath(fileName);
        }

        /// <summary>The root a resource path is taken from, which a config folder can replace.</summary>
        public string ReplacePath(string fileName)
        {
            return GetProjectPath(fileName);
        }

        /// <summary>The part of a file's path that names its source root (the project folder).</summary>
        public string GetSourceTokenPath(string fileName)
        {
            return GetProjectPath(fileName);
        }

        public string ResolveTokenPath(string fileName)
        {
            return GetFullPath(fileName);
        }
        #endregion

        #region Values
        /// <summary>"1", "-1", "true" (any case) are true; anything else is false.</summary>
        public static bool ParseBool(string text)
        {
            if (text == null)
                return false;
            text = text.Trim();
            return text == "1" || text == "-1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ConvertBool(string text) => ParseBool(text);
        public static bool ConvertToBool(string text) => ParseBool(text);
        public static bool IsTrue(string text) => ParseBool(text);
        public static bool ReadBool(string text) => ParseBool(text);

        /// <summary>A colour as written in a project file: a number or a #RRGGBB / $BBGGRR string.</summary>
        public static uint TryConvertToUInt32(object value)
        {
            if (value == null)
                return 0;
            if (value is string s)
            {
                s = s.Trim();
                if (s.StartsWith("#") || s.StartsWith("$"))
                    return uint.Parse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return uint.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return unchecked((uint)Convert.ToInt64(s, CultureInfo.InvariantCulture));
            }
            return unchecked((uint)Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        #endregion

        #region Lookups
        /// <summary>Position of the entry with this name, or -1.</summary>
        public static int FindIndexByName<T>(string name, IList<KeyValuePair<string, T>> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key == name)
                    return i;
            }
            return -1;
        }

        /// <summary>Position of the entry with this id, or -1.</summary>
        public static int FindIndexByGuid<T>(Guid id, IList<KeyValuePair<Guid, T>> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key == id)
                    return i;
            }
            return -1;
        }

        public static int GetItemIndex<T>(Guid id, IList<KeyValuePair<Guid, T>> list) => FindIndexByGuid(id, list);
        public static int IDGetIndexFromList<T>(Guid id, IList<KeyValuePair<Guid, T>> list) => FindIndexByGuid(id, list);
        #endregion

        #region Files
        /// <summary>
        /// Reads a JSON file into dictionaries (objects), lists (arrays) and plain values; null when
        /// the file holds no object.
        /// </summary>
        public static Dictionary<string, object> ParseJsonFile(string fileName)
        {
            JToken token = JToken.Parse(File.ReadAllText(fileName));
            return ToPlain(token) as Dictionary<string, object>;
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)token).Properties())
                        dictionary[property.Name] = ToPlain(property.Value);
                    return dictionary;
                case JTokenType.Array:
                    List<object> list = new List<object>();
                    foreach (JToken item in (JArray)token)
                        list.Add(ToPlain(item));
                    return list;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// Fills a list from a JSON dictionary keyed by position ("0", "1", ...), the older form of
        /// a list in project files; each item of the list's own type is added.
        /// </summary>
        public void BuildIListFromArray(Dictionary<string, object> values, IList list, object owner)
        {
            if (values == null || list == null)
                return;
            Type[] itemTypes = list.GetType().GetGenericArguments();
            foreach (KeyValuePair<string, object> item in values)
            {
                if (itemTypes.Length == 0 || itemTypes[0].IsInstanceOfType(item.Value))
                    list.Add(item.Value);
            }
        }

        /// <summary>Data stored in a hidden form by old project files: not supported.</summary>
        public static void DeobfuscateData(int key, byte[] data, long offset)
        {
            throw new NotSupportedException("This project stores data in an encoded format that is not supported.");
        }

        /// <summary>Compressed extension data of old project files: not supported.</summary>
        public static void PreProcessLZ41(int size, byte[] data, long offset)
        {
            throw new NotSupportedException("This extension stores data in an encoded format that is not supported.");
        }
        #endregion
    }
}
