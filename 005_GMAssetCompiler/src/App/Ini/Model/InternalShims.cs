/*
 * Reads, edits and writes INI files, and turns objects into JSON text that can then be
 * re-indented. IniFile parses a file once, in its constructor, into a dictionary of IniSection
 * objects keyed by header name. GetValue, GetStringValue and SetValue work on that in-memory copy,
 * and nothing reaches disk until Save rewrites the whole file. JsonHelper.ToJson serializes an
 * object to compact JSON, and FormatJson walks that text character by character to add line breaks
 * and indentation.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace App.Ini.Model {
internal sealed class IniSection {
    private string name;
    /// <summary>
    /// Keys use the default case-sensitive comparer, so "Name" and "name" are separate entries.
    /// </summary>
    private Dictionary<string, string> entries;
    public string Name {
        get {
            return name;
        }
        set {
            name = value;
        }
    }
    public Dictionary<string, string> Entries {
        get {
            return entries;
        }
        set {
            entries = value;
        }
    }
    public IniSection(string name) {
        Name = name;
        Entries = new Dictionary<string, string>();
    }
}
}

namespace App.Ini {
using App.Ini.Model;
using System.IO;
internal sealed class IniFile {
    private string path;
    private Dictionary<string, IniSection> sections;
    public Dictionary<string, IniSection> Sections {
        get {
            return sections;
        }
        set {
            sections = value;
        }
    }
    /// <summary>
    /// A missing file leaves Sections empty rather than throwing. Lines are trimmed first, so
    /// indented headers and comments still count, but text around '=' is not trimmed: "a = b"
    /// stores key "a " with value " b". A repeated key within one section makes Entries.Add throw.
    /// </summary>
    public IniFile(string path) {
        this.path = path;
        Sections = new Dictionary<string, IniSection>();
        if (File.Exists(path)) {
            string[] lines = File.ReadAllLines(path);
            IniSection section = null;
            foreach (string line in lines) {
                string trimmed = line.Trim();
                if (trimmed.StartsWith(";")) {
                    continue;
                }
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) {
                    // The brackets are stripped by position, so "[Main]" (length 6) becomes
                    // Substring(1, 4), which is "Main". A repeated header makes Sections.Add
                    // throw.
                    section = new IniSection(trimmed.Substring(1, trimmed.Length - 2));
                    Sections.Add(section.Name, section);
                    continue; 
                }
                // A line with no '=' is dropped silently; the first '=' splits key from value, so
                // a value may hold '='. A key=value line before any section header leaves section
                // null and throws.
                string[] parts = trimmed.Split(new char[] { '=' }, 2);
                if (parts.Length == 2) {
                    section.Entries.Add(parts[0], parts[1]);
                }
            }
        }
    }
    public void Save() {
        // With an empty path nothing is written.
        if (!(this.path == "")) {
            // The file is overwritten, and characters outside ASCII are written as '?'. Comment
            // lines from the original file were never stored, so they are lost.
            StreamWriter streamWriter = new StreamWriter(path, false, Encoding.ASCII);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, IniSection> section in Sections) {
                stringBuilder.AppendFormat("[{0}]\n", section.Key);
                foreach (KeyValuePair<string, string> entry in section.Value.Entries) {
                    stringBuilder.AppendFormat("{0}={1}\n", entry.Key, entry.Value);
                }
            }
            // Every line ends with "\n", and WriteLine adds one more newline after the last entry.
            streamWriter.WriteLine(stringBuilder.ToString());
            streamWriter.Close();
        }
    }
    public IniSection GetSection(string name) {
        // Returns null for an unknown section name.
        IniSection value = null;
        Sections.TryGetValue(name, out value);
        return value;
    }
    public string GetValue(string sectionName, string key, string defaultValue) {
        IniSection section = GetSection(sectionName);
        string value = defaultValue;
        // On a miss, TryGetValue sets value to null, so the default is restored afterwards. A
        // missing section keeps the default assigned earlier.
        if (section != null && !section.Entries.TryGetValue(key, out value)) {
            value = defaultValue;
        }
        return value;
    }
    public void SetValue(string sectionName, string key, string value) {
        IniSection section = GetSection(sectionName);
        if (section != null) {
            // Remove then Add replaces any existing value. If the section does not exist, the
            // value is silently not stored, because no section is created.
            section.Entries.Remove(key);
            section.Entries.Add(key, value);
        }
    }
    public string GetStringValue(string sectionName, string key, string defaultValue) {
        string text = GetValue(sectionName, key, defaultValue);
        // Only one enclosing pair of quotes is removed: "\"abc\"" becomes "abc", while a lone "\""
        // (length 1) is returned unchanged.
        if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') {
            text = text.Substring(1, text.Length - 2);
        }
        return text;
    }
}
}

namespace App.Json {
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
internal static class JsonHelper {
    private const string Indent = "    ";
    public static string ToJson(object obj) {
        using (var memoryStream = new MemoryStream()) {
            // The serializer is built from the runtime type of obj, not a declared type.
            var serializer = new DataContractJsonSerializer(obj.GetType(), new DataContractJsonSerializerSettings());
            serializer.WriteObject(memoryStream, obj);

            using (var streamReader = new StreamReader(memoryStream)) {
                // Writing left the stream position at the end, so it is rewound before reading
                // back.
                memoryStream.Seek(0, SeekOrigin.Begin);
                return streamReader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// inString stops commas, colons and brackets inside string values from being treated as
    /// structure. For example, "{}" becomes "{", a newline, four spaces, a newline, then "}". More
    /// closers than openers drive indent negative, and Enumerable.Range then throws.
    /// </summary>
    public static string FormatJson(string json, bool escapeBackslashes = true) {
        int indent = 0;
        bool inString = false;
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < json.Length; i++) {
            char c = json[i];
            switch (c) {
            case ',':
                stringBuilder.Append(c);
                if (!inString) {
                    stringBuilder.AppendLine();
                    Enumerable.Range(0, indent).ForEach(delegate {
                        stringBuilder.Append(Indent);
                    });
                }
                break;
            case ':':
                stringBuilder.Append(c);
                if (!inString) {
                    stringBuilder.Append(" ");
                }
                break;
            case '[':
            case '{':
                stringBuilder.Append(c);
                if (!inString) {
                    stringBuilder.AppendLine();
                    Enumerable.Range(0, ++indent).ForEach(delegate {
                        stringBuilder.Append(Indent);
                    });
                }
                break;
            case ']':
            case '}':
                if (!inString) {
                    stringBuilder.AppendLine();
                    Enumerable.Range(0, --indent).ForEach(delegate {
                        stringBuilder.Append(Indent);
                    });
                }
                stringBuilder.Append(c);
                break;
            case '"': {
                stringBuilder.Append(c);
                bool escaped = false;
                // Counts the backslashes directly before the quote. An odd count means the quote
                // is escaped: \" does not toggle inString, but \\" does.
                for (int j = i; j > 0 && json[--j] == '\\'; escaped = !escaped) {
                }
                if (!escaped) {
                    inString = !inString;
                }
                break;
            }
            case '\\':
                if (!escapeBackslashes) {
                    stringBuilder.Append(c);
                    break;
                }
                // \" and \/ are kept as they are. Any other backslash is doubled: \n becomes \\n.
                // An existing \\ is written once as two characters, and its second backslash is
                // skipped.
                if (i < json.Length - 1 && (json[i + 1] == '"' || json[i + 1] == '/')) {
                    stringBuilder.Append(c);
                    break;
                }
                stringBuilder.Append(c, 2);
                if (i < json.Length - 1 && json[i + 1] == '\\') {
                    i++;
                }
                break;
            default:
                stringBuilder.Append(c);
                break;
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Only the indentation loops in FormatJson use this.
    /// </summary>
    private static void ForEach<T>(this IEnumerable<T> items, Action<T> action) {
        foreach (T item in items) {
            action(item);
        }
    }
}
}
