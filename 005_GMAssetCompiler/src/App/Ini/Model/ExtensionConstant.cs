/*
 * Builds an extension constant, a name paired with a string value, from an XML node, a JSON
 * dictionary, a resource reference or a binary stream. The constructors set only Name and Value,
 * plus GUID when the JSON carries an id. Keys they do not recognise are logged to Program.Out and
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GMAssetCompiler;
using Nintendo3DSAndUapTargets;
using SolbeTec.Resources;

namespace App.Ini.Model
{
    public sealed class ExtensionConstant : GMResource
    {
        public string Value { get; private set; }
        public ExtensionConstant(GMAssets _a, XmlNode _n)
        {
            foreach (XmlNode cnode in _n.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "name":
                        Name = cnode.InnerText;
                        break;
                    case "value":
                        Value = cnode.InnerText;
                        break;
                    case "hidden":
                        break;
                    default:
                        Program.Out.WriteLine("GMExtensionConstant - Unable to parse node - {0} - text - {1}", cnode.Name, cnode.InnerText);
                        break;
                }
            }
        }
        public ExtensionConstant(GMAssets _a, Dictionary<string, object> _inc)
        {
            foreach (KeyValuePair<string, object> pair in _inc)
            {
                switch (pair.Key)
                {
                    case "id":
                        GUID = new Guid(Convert.ToString(pair.Value));
                        break;
                    case "modelName":
                    case "mvc":
                        break;
                    // In JSON the name comes from constantName, not name, so a name key falls to
                    // the default branch and is only logged.
                    case "constantName":
                        Name = pair.Value as string;
                        break;
                    case "value":
                        // The as cast yields null when the value is not a string, for example a
                        // bare number, which leaves Value null.
                        Value = pair.Value as string;
                        break;
                    case "hidden":
                        break;
                    default:
                        Program.Out.WriteLine("GMExtensionConstant - Unable to json node - {0} - text - {1}", pair.Key, pair.Value);
                        break;
                }
            }
        }
        public ExtensionConstant(GMAssets _a, IdReference _id)
        {
            var cse = _id.resource as SolbeTec.Resources.GMExtensionConstant;
            Name = cse.name;
            Value = cse.value;
        }
        public ExtensionConstant(Stream _s)
        {
            // The first integer is read and discarded so the two strings after it are read from
            // the right position.
            BinaryIO.Read(_s);
            Name = BinaryIO.ReadString(_s);
            Value = BinaryIO.ReadString(_s);
        }
    }
}
