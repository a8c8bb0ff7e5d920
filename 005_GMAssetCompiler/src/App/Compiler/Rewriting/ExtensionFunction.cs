/*
 * Builds an extension function description from one of four sources: an XML node, a parsed JSON
 * dictionary, a resource reference, or a binary stream. The constructors fill largely the same
 * properties. The three non-stream constructors each take a fresh Id from a static counter shared
 * by all instances, while the stream constructor reads Id from the data. Unknown XML or JSON keys
 * are written to Program.Out and skipped instead of stopping the load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GMAssetCompiler;
using Nintendo3DSAndUapTargets;
using SolbeTec.Resources;

namespace App.Compiler.Rewriting
{
    public sealed class ExtensionFunction : GMResource
    {
        public enum FunctionFlag
        {
            Primary = 1,
            Secondary = 2
        }

        public string ExtName { get; private set; }
        public int Kind { get; private set; }
        public int Id { get; private set; }
        public IList<int> Args { get; private set; }
        public int ArgCount { get; private set; }
        public int ReturnType { get; private set; }
        public string Help { get; private set; }
        public int Index { get; set; }

        /// <summary>
        /// Shared by all instances and pre-incremented, so the first function built from XML, JSON
        /// or a resource gets Id 1, the next gets 2, and so on. Nothing in this class resets it.
        /// </summary>
        private static int IdCounter = 0;
        public ExtensionFunction(GMAssets _a, XmlNode _n)
        {
            Args = new List<int>();
            Id = ++IdCounter;

            foreach (XmlNode cnode in _n.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "name":
                        Name = cnode.InnerText;
                        break;
                    case "externalName":
                        ExtName = cnode.InnerText;
                        break;
                    case "kind":
                        // Convert.ToInt32 throws FormatException on non-numeric text, so a
                        // malformed kind, returnType or argCount aborts the whole constructor.
                        Kind = Convert.ToInt32(cnode.InnerText);
                        break;
                    case "help":
                        Help = cnode.InnerText;
                        break;
                    case "returnType":
                        ReturnType = Convert.ToInt32(cnode.InnerText);
                        break;
                    case "argCount":
                        // ArgCount is stored as given and is not checked against how many arg
                        // entries end up in Args.
                        ArgCount = Convert.ToInt32(cnode.InnerText);
                        break;
                    case "args":
                        // The .//arg path matches arg elements at any depth under args, in
                        // document order, and that order becomes the order of Args.
                        foreach (XmlNode argnode in cnode.SelectNodes(".//arg"))
                            Args.Add(Convert.ToInt32(argnode.InnerText));
                        break;
                    default:
                        Program.Out.WriteLine("GMExtensionFunction - Unable to parse node - {0} - text - {1}", cnode.Name, cnode.InnerText);
                        break;

                }
            }
        }
        public ExtensionFunction(GMAssets _a, Dictionary<string, object> _inc)
        {
            Args = new List<int>();
            Id = ++IdCounter;
            foreach (KeyValuePair<string, object> pair in _inc)
            {
                switch (pair.Key)
                {
                    case "id":
                        // The value is turned into a string and parsed as a Guid; text not in a
                        // Guid format throws FormatException.
                        GUID = new Guid(Convert.ToString(pair.Value));
                        break;
                    // These keys, and hidden below, are recognised only so that they do not reach
                    // the default log line.
                    case "modelName":
                    case "mvc":
                        break;
                    case "name":
                        Name = pair.Value as string;
                        break;
                    case "externalName":
                        ExtName = pair.Value as string;
                        break;
                    case "kind":
                        Kind = Convert.ToInt32(pair.Value);
                        break;
                    case "help":
                        Help = pair.Value as string;
                        break;
                    case "hidden":
                        break;
                    case "returnType":
                        ReturnType = Convert.ToInt32(pair.Value);
                        break;
                    case "argCount":
                        ArgCount = Convert.ToInt32(pair.Value);
                        break;
                    case "args":
                        foreach (var arg in pair.Value as List<object>)
                            Args.Add(Convert.ToInt32(arg));
                        break;
                    default:
                        Program.Out.WriteLine("GMExtensionFunction - Unable to parse node - {0} - text - {1}", pair.Key, pair.Value);
                        break;
                }
            }
        }
        public ExtensionFunction(GMAssets _a, IdReference _id)
        {
            Args = new List<int>();
            Id = ++IdCounter;
            // The resource fields are copied across, and each arg is appended to a new list, so
            // Args is not the resource's own collection.
            var fel = _id.resource as SolbeTec.Resources.GMExtensionFunction;
            Name = fel.name;
            ExtName = fel.externalName;
            Kind = fel.kind;
            Help = fel.help;
            ReturnType = fel.returnType;
            ArgCount = fel.argCount;
            foreach (var arg in fel.args)
                Args.Add(arg);
        }
        public ExtensionFunction(Stream _s)
        {
            // The first integer is read and discarded so that the following fields are read from
            // their positions in the stream.
            BinaryIO.Read(_s);
            Name = BinaryIO.ReadString(_s);
            ExtName = BinaryIO.ReadString(_s);
            Kind = BinaryIO.Read(_s);
            Id = BinaryIO.Read(_s);
            Args = new List<int>();
            int acount = BinaryIO.Read(_s);
            ArgCount = acount;
            // Exactly 17 argument slots are read (a runs from 0 to 16) whatever the count, so the
            // stream position after the loop is fixed. Only the first acount are kept: for
            // example, acount 3 keeps slots 0 to 2 and skips the other 14. If acount is above 17,
            // Args holds 17 entries while ArgCount keeps the larger number.
            for (int a = 0; a <= 16; a++)
            {
                int arg = BinaryIO.Read(_s);
                if (a < acount) Args.Add(arg);
            }
            ReturnType = BinaryIO.Read(_s);
        }
    }
}
