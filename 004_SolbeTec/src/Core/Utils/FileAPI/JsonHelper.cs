/*
 * Converts between JSON text and .NET objects in two ways: DataContractJsonSerializer with one
 * shared date format for typed contracts, and Newtonsoft.Json for loose data. Loose objects and
 * arrays are rewritten recursively by ConvertType into Dictionary<string, object>, ArrayList,
 * long, decimal, string and bool values. The ReadField helpers then read those dictionaries and
 * fall back to defaults instead of throwing. FormatJson pretty-prints compact JSON text one
 * character at a time, and SerializeObject uses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Core.Utils.FileAPI
{
    // helper functions for anything json
    public class JsonHelper
    {
        private const string INDENT_STRING = "    ";
        /// <summary>
        /// Tracks nesting depth in indent and whether the scan is inside a string literal in
        /// quoted. Brackets, commas and colons get line breaks, indentation or a space only outside
        /// strings. Input whitespace is copied through, so text that is already indented gains
        /// extra breaks. Example: {"a":1} becomes three lines: {, then "a": 1 indented by four
        /// spaces, then }.
        /// </summary>
        public static string FormatJson(string _str, bool _escapeString=true)
        {
            int indent = 0;
            bool quoted = false;
            var sb = new StringBuilder();
            for (var i = 0; i < _str.Length; i++) {
                var ch = _str[i];
                switch (ch) {
                    case '{':
                    case '[':
                        sb.Append(ch);
                        if (!quoted) {
                            sb.AppendLine();
                            Enumerable.Range(0, ++indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        break;
                    case '}':
                    case ']':
                        if (!quoted) {
                            sb.AppendLine();
                            // When there are more closers than openers, indent drops below zero
                            // and Enumerable.Range throws ArgumentOutOfRangeException.
                            Enumerable.Range(0, --indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        sb.Append(ch);
                        break;
                    case '"':
                        sb.Append(ch);
                        bool escaped = false;
                        // Counts the backslashes directly before the quote; an odd count means the
                        // quote is escaped and neither starts nor ends a string. Example: in a\\"
                        // the two backslashes cancel, so the quote still toggles quoted.
                        var index = i;
                        while (index > 0 && _str[--index] == '\\') {
                            escaped = !escaped;
                        }
                        if (!escaped) {
                            quoted = !quoted;
                        }
                        break;
                    case ',':
                        sb.Append(ch);
                        if (!quoted) {
                            sb.AppendLine();
                            Enumerable.Range(0, indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        break;
                    case ':':
                        sb.Append(ch);
                        if (!quoted)
                            sb.Append(" ");
                        break;
                    // With escaping on, a lone backslash is doubled, so \n becomes \\n. A \\ pair
                    // is kept as one pair because its second character is skipped, and \" and \/
                    // pass through unchanged. This also happens inside strings.
                    case '\\':
                        if (!_escapeString) {
                            sb.Append(ch);
                            break;
                        }
                        if (i < _str.Length - 1) {
                            if (_str[i + 1] == '"'  ||  // deal with \"
                                _str[i + 1] == '/') {   // deal with \/
                                sb.Append(ch);
                                // Here continue acts like break, because the backslash has already
                                // been written.
                                continue;
                            }
                        }
                        sb.Append(ch);
                        sb.Append(ch);
                        if (i < _str.Length - 1) {
                            if (_str[i + 1] == '\\') {  // deal with \\
                                ++i;
                            }
                        }
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a new settings object on every call, so dates are written and read as yyyy-MM-dd
        /// HH:mm:ss.
        /// </summary>
        public static DataContractJsonSerializerSettings GetCommonSerializerSettings()
        {
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
            settings.DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd HH:mm:ss");

            return settings;
        }

        /// <summary>
        /// Bad input never throws: any exception, including one from a null json, is caught. Its
        /// message goes to _errorMessage, the full exception and the JSON are logged, and
        /// default(T) is returned. A null or zero result is therefore a failure only when
        /// _errorMessage is non-null.
        /// </summary>
        public static T Deserialize<T>(string json, out string _errorMessage)
        {
            _errorMessage = null;

            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    DataContractJsonSerializer serial = new DataContractJsonSerializer(typeof (T), GetCommonSerializerSettings());
                    T deserialized = (T)serial.ReadObject(ms);
                    return deserialized;
                }
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                Log.WriteLine( eLog.Developer, "Json deserialize error: {0} in json string {1}", e.ToString(), json );
            }

            return default(T);
        }

        /// <summary>
        /// Same steps as Deserialize, but the target type is chosen at run time and a failure
        /// returns null.
        /// </summary>
        public static object DeserializeType(string json, Type _type, out string _errorMessage)
        {
            _errorMessage = null;

            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    DataContractJsonSerializer serial = new DataContractJsonSerializer(_type, GetCommonSerializerSettings());
                    object deserialized = serial.ReadObject(ms);
                    return deserialized;
                }
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                Log.WriteLine( eLog.Developer, "Json deserialize error: {0} in json string {1}", e.ToString(), json );
            }

            return null;
        }

        /// <summary>
        /// Unlike the deserialize methods, nothing is caught here: a null _obj or a type the
        /// serializer rejects throws to the caller. The contract comes from the runtime type of
        /// _obj.
        /// </summary>
        public static string Serialize(object _obj)
        {
            string result = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serial = new DataContractJsonSerializer(_obj.GetType(), GetCommonSerializerSettings());
                serial.WriteObject(ms, _obj);
                // WriteObject on a stream writes UTF-8, so the bytes are decoded as UTF-8.
                result = Encoding.UTF8.GetString(ms.ToArray());
            }
            return result;
        }

        /// <summary>
        /// Newtonsoft leaves nested objects and arrays as JObject and JArray, and
        /// ConvertJDictToDict replaces them with plain dictionaries and lists. The JSON text null
        /// gives a null dictionary, which becomes an empty one.
        /// </summary>
        public static Dictionary<string, object> DeserializeObject(string _jsonString)
        {
            return ConvertJDictToDict(JsonConvert.DeserializeObject<Dictionary<string, object>>(_jsonString));
        }

        public static ArrayList DeserializeList(string _jsonString)
        {
            // The top-level value must be a JSON array; anything else becomes null through the as
            // cast before ConvertJArrayToList reads its Count.
            return ConvertJArrayToList(JsonConvert.DeserializeObject(_jsonString) as JArray);
        }

        public static string[] DeserializeStringArray(string _jsonString)
        {
            return JsonConvert.DeserializeObject<string[]>(_jsonString);
        }
		
        public static int[] DeserializeIntArray(string _jsonString)
        {
            return JsonConvert.DeserializeObject<int[]>(_jsonString);
        }

        /// <summary>
        /// A missing, null or unconvertible field gives string.Empty, never null.
        /// </summary>
        public static string ReadStringField(Dictionary<string, object> _dict, string _fieldName)
        {
            string result = ReadField<string>(_dict, _fieldName);
            if (result == null)
                return string.Empty;

            return result;
        }

        /// <summary>
        /// Only ArrayList values are read, which is the shape ConvertJArrayToList produces.
        /// ToArray(typeof(string)) throws InvalidCastException if any element is not a string; for
        /// example, ["a", 1] holds a long. That exception is swallowed, so the result is an empty
        /// array, the same as for a missing field.
        /// </summary>
        public static string[] ReadStringArrayField(Dictionary<string, object> _dict, string _fieldName)
        {
            object item;
            if (_dict.TryGetValue(_fieldName, out item))
            {
                ArrayList item_list = item as ArrayList;
                if (item_list != null)
                {
                    try
                    {
                        return (string[])item_list.ToArray(typeof(string));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Tries an exact type match first, then Convert.ChangeType, and any conversion error
        /// yields default(T). Example: a long 5 read as int gives 5, while a long 3000000000 read
        /// as int overflows and gives 0, as a missing key does.
        /// </summary>
        public static T ReadField<T>(Dictionary<string, object> _dict, string _fieldName)
        {
            object item;
            if (_dict.TryGetValue(_fieldName, out item))
            {
                if (item is T)
                {
                    return (T)item;
                }
                try
                {
                    return (T)Convert.ChangeType(item, typeof(T));
                }
                catch(Exception)
                {
                }
            }
            return default(T);
        }

        /// <summary>
        /// Serialize an object using JsonConvert
        /// </summary>
        /// <param name="_data">Object to serialize.</param>
        /// <param name="_bFormat">Whether to format the result or not (defaults to true)</param>
        /// <returns>Serialized data.</returns>
        public static string SerializeObject(object _data, bool _bFormat=true)
        {
            string result = JsonConvert.SerializeObject(_data);
            if (_bFormat)
            {
                // FormatJson runs with escaping off, so backslashes in the serialized text are
                // kept as they are.
                result = FormatJson(result, false);
            }
            return result;
        }

        /// <summary>
        /// Copies each entry and passes its value through ConvertType. A null input gives an empty
        /// dictionary rather than null.
        /// </summary>
        public static Dictionary<string, object> ConvertJDictToDict(Dictionary<string, object> _JDict)
        {
            if (_JDict == null)
            {
                return new Dictionary<string, object>(0);
            }
            var dict = new Dictionary<string, object>(_JDict.Count);
            foreach (var kv in _JDict)
            {
                dict.Add(kv.Key, ConvertType(kv.Value));
            }
            return dict;
        }

        /// <summary>
        /// Converts the elements in order, recursing through ConvertType for nested arrays and
        /// objects.
        /// </summary>
        static ArrayList ConvertJArrayToList(JArray _jArray)
        {
            ArrayList list = new ArrayList(_jArray.Count);
            foreach (var vitem in _jArray)
            {
                list.Add(ConvertType(vitem));
            }
            return list;
        }

        // this does all the conversion of the objects from the JSON that were wrapped
        static object ConvertType(object _item)
        {
            // Boxed longs come back as long; other values that are not tokens, such as plain
            // strings, fall through to the end unchanged.
            if (_item is Int64)
            {
                return Convert.ToInt64(_item);
            }
            JToken token = _item as JToken;
            if (token != null)
            {
                switch (token.Type)
                {
                    case JTokenType.Array:
                        return ConvertJArrayToList(token as JArray);
                    case JTokenType.Object:
                        return ConvertJObject(token as JObject);
                    case JTokenType.Integer:
                        return Convert.ToInt64(_item);
                    // Floats become decimal, parsed with the invariant culture, so 1.5 gives 1.5m
                    // whatever the machine's decimal separator is.
                    case JTokenType.Float:
                        return Convert.ToDecimal(token, CultureInfo.InvariantCulture.NumberFormat);
                    case JTokenType.String:
                        return token.ToString();
                    // Goes through the token's text, True or False, which Convert.ToBoolean
                    // parses.
                    case JTokenType.Boolean:
                        return Convert.ToBoolean(token.ToString());
                    // Null, date, GUID and other token kinds are returned as the JToken itself, so
                    // a nested JSON null stays a JValue rather than a C# null.
                    default:
                        return token;
                }
            }
            return _item;
        }

        /// <summary>
        /// Builds a dictionary from the object's properties, passing each value through ConvertType
        /// so nested data becomes plain types all the way down.
        /// </summary>
        static object ConvertJObject(JObject jObject)
        {
            var dict = new Dictionary<string, object>();

            foreach (var item in jObject.Children())
            {
                var itemProperty = item as JProperty;
                if (itemProperty != null)
                {
                    var itemValue = itemProperty.Value;
                    if (itemValue != null)
                    {
                        dict.Add(itemProperty.Name, ConvertType(itemValue));
                    }
                    else
                    {
                        Console.WriteLine("ConvertJObject: property.Value no a JToken");
                    }
                }
                else
                {
                    Console.WriteLine("ConvertJObject: item not a JProperty");
                }
            }

            return dict;
        }
    }
}
