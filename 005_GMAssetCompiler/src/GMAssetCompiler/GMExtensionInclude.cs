/*
 * Builds the description of one file inside an extension, holding its exported functions,
 * constants, per-config copy masks and platform proxy files. It can load from an XML node, a JSON
 * dictionary, a resource reference or a binary stream. Nested functions and constants are built by
 * the ExtensionFunction and ExtensionConstant constructors for the same source kind, so each
 * source has a matching overload there. The XML and JSON paths can replace Filename with a proxy
 * file whose target mask overlaps Program.TargetMask. The stream path ignores the stored kind and
 * derives Kind from the file extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Collections;
using App.Compiler.Rewriting;
using App.Ini.Model;
using Nintendo3DSAndUapTargets;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    public sealed class GMExtensionInclude : GMResource
    {
        public string Filename { get; private set; }
        public string NewFilename { get; set; } // origname
        public int Kind { get; private set; }
        public string Init { get; private set; }
        public string Final { get; private set; }
        public bool Uncompress { get; private set; }
        public IList<ExtensionFunction> Functions { get; private set; }
        public IList<ExtensionConstant> Constants { get; private set; }
        /// <summary>
        /// Maps a config name to a bit mask. The XML path fills it from each Config element, while
        /// the resource and JSON paths set one entry for Program.Config.
        /// </summary>
        public Dictionary<string, long> ConfigOptions { get; private set; }
        /// <summary>
        /// Pairs of proxy file name and target mask. XML stores the mask as read, while the
        /// resource and JSON paths store 1L shifted left by the read value.
        /// </summary>
        public IList<KeyValuePair<string, long>> ProxyFiles { get; private set; }
        public int Index { get; set; }
        public bool Used { get; set; }
        public GMExtensionInclude(GMAssets _a, XmlNode _n)
        {
            Functions = new List<ExtensionFunction>();
            Constants = new List<ExtensionConstant>();
            ConfigOptions = new Dictionary<string, long>();
            ProxyFiles = new List<KeyValuePair<string, long>>();
            foreach (XmlNode cnode in _n.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "uncompress":
                        // Only -1 counts as true, so 0 and 1 both give false.
                        Uncompress = Convert.ToInt32(cnode.InnerText) == -1;
                        break;
                    case "ConfigOptions":
                        // Dictionary.Add throws ArgumentException if two Config elements share a
                        // name. A Config missing its name attribute or its CopyToMask child throws
                        // NullReferenceException.
                        foreach (XmlNode n in cnode.SelectNodes("Config"))
                            ConfigOptions.Add(n.Attributes["name"].Value, Convert.ToInt64(n.SelectSingleNode("CopyToMask").InnerText));
                        break;
                    case "filename":
                        Filename = cnode.InnerText;
                        break;
                    case "origname":
                        NewFilename = cnode.InnerText;
                        break;
                    case "init":
                        Init = cnode.InnerText;
                        break;
                    case "final":
                        Final = cnode.InnerText;
                        break;
                    case "functions":
                        foreach (XmlNode f in cnode.SelectNodes("function"))
                            Functions.Add(new ExtensionFunction(_a, f));
                        break;
                    case "kind":
                        Kind = Convert.ToInt32(cnode.InnerText);
                        break;
                    case "constants":
                        foreach (XmlNode c in cnode.SelectNodes("constant"))
                            Constants.Add(new ExtensionConstant(_a, c));
                        break;
                    case "ProxyFiles":
                        foreach (XmlNode pf in cnode.SelectNodes("ProxyFile"))
                        {
                            // These defaults let a ProxyFile that lacks Name or TargetMask still
                            // be added, with an empty name or a zero mask.
                            var filename = string.Empty;
                            long targetMask = 0;
                            foreach (XmlNode pfn in pf.ChildNodes)
                            {
                                switch (pfn.Name)
                                {
                                    case "Name":
                                        filename = pfn.InnerText;
                                        break;

                                    case "TargetMask":
                                        targetMask = Convert.ToInt64(pfn.InnerText);
                                        break;
                                }
                            }

                            // Filename is swapped for the proxy name when the mask shares a bit
                            // with Program.TargetMask. For example, mask 6 matches a
                            // Program.TargetMask of 4 but not one of 1. If several proxies match,
                            // the last one wins. A filename element that comes after ProxyFiles in
                            // the XML overwrites this choice.
                            if (!string.IsNullOrEmpty(filename) && (targetMask & Program.TargetMask) != 0) Filename = filename;
                            // Every proxy is recorded, whether or not it matched.
                            ProxyFiles.Add(new KeyValuePair<string, long>(filename, targetMask));
                        }
                        break;
                    default:
                        Program.Out.WriteLine("GMExtensionInclude - Unable to parse node - {0} - text - {1}", cnode.Name, cnode.InnerText);
                        break;
                }
            }
        }
        public GMExtensionInclude(GMAssets _a, IdReference _id)
        {
            Functions = new List<ExtensionFunction>();
            Constants = new List<ExtensionConstant>();
            ConfigOptions = new Dictionary<string, long>();
            ProxyFiles = new List<KeyValuePair<string, long>>();
            LoadFromResource(_a, _id);
        }
        public GMExtensionInclude(GMAssets _a, Dictionary<string, object> _inc)
        {
            Functions = new List<ExtensionFunction>();
            Constants = new List<ExtensionConstant>();
            ConfigOptions = new Dictionary<string, long>();
            ProxyFiles = new List<KeyValuePair<string, long>>();
            LoadFromJson(_a, _inc);
        }

        public void LoadFromResource(GMAssets data, IdReference _id)
        {
            var extfile = _id.resource as SolbeTec.Resources.GMExtensionFile;
            Filename = extfile.filename;
            NewFilename = extfile.origname;
            Init = extfile.init;
            Final = extfile.final;
            Kind = extfile.kind;
            Uncompress = extfile.uncompress;

            if (ConfigOptions == null) ConfigOptions = new Dictionary<string, long>();
            // Keyed by the current Program.Config, so this load replaces any mask already held for
            // that config.
            ConfigOptions[Program.Config] = extfile.copyToTargets;

            foreach (var fdata in extfile.functions)
                Functions.Add(new ExtensionFunction(data, fdata.id));
            foreach (var cdata in extfile.constants)
                Constants.Add(new ExtensionConstant(data, cdata.id));
            foreach (var pfdata in extfile.ProxyFiles)
                ProxyFiles.Add(new KeyValuePair<string, long>(pfdata.name, 1L << (int)pfdata.TargetMask));
        }

        public void LoadFromJson(GMAssets _a, Dictionary<string, object> _inc)
        {
            // Kept so the proxies can be examined again after every key has been read.
            List<object> proxies = null;

            foreach (KeyValuePair<string, object> pair in _inc)
            {
                switch (pair.Key)
                {
                    case "id":
                        GUID = new Guid(Convert.ToString(pair.Value));
                        break;
                    case "modelName":
                    case "mvc":
                    // Keys that are accepted without being stored; maskTarget below is handled the
                    // same way.
                    case "order":
                        break;
                    case "filename":
                        Filename = pair.Value as string;
                        break;
                    case "origname":
                        NewFilename = pair.Value as string;
                        break;
                    case "init":
                        Init = pair.Value as string;
                        break;
                    case "final":
                        Final = pair.Value as string;
                        break;
                    case "kind":
                        Kind = Convert.ToInt32(pair.Value);
                        break;
                    case "uncompress":
                        Uncompress = Convert.ToInt32(pair.Value) == -1;
                        break;
                    case "copyToTargets":
                        if (ConfigOptions == null) ConfigOptions = new Dictionary<string, long>();
                        ConfigOptions[Program.Config] = Convert.ToInt64(pair.Value);
                        break;
                    case "functions":
                        // Each entry goes through the JSON constructor of ExtensionFunction, which
                        // takes its Id from that class's shared counter, so functions are numbered
                        // in list order.
                        foreach (var f in pair.Value as List<object>)
                            Functions.Add(new ExtensionFunction(_a, f as Dictionary<string, object>));
                        break;
                    case "constants":
                        foreach (var c in pair.Value as List<object>)
                            Constants.Add(new ExtensionConstant(_a, c as Dictionary<string, object>));
                        break;
                    case "ProxyFiles":
                        proxies = pair.Value as List<object>;
                        foreach (var pf in proxies)
                        {
                            // The direct cast throws InvalidCastException for an entry that is not
                            // a dictionary. The indexers throw KeyNotFoundException when proxyName
                            // or TargetMask is missing.
                            var dict =  (Dictionary<string, object>) pf;
                            var proxyName = dict["proxyName"] as string;
                            var targetMask = Convert.ToInt64(dict["TargetMask"]);
                            ProxyFiles.Add(new KeyValuePair<string, long>(proxyName, 1L << (int)targetMask));
                        }
                        break;
                    case "maskTarget":
                        break;
                    default:
                        Program.Out.WriteLine("GMExtensionInclude - Unable to parse json - {0} - text - {1}", pair.Key, pair.Value);
                        break;
                }
            }

            // This pass runs after the key loop so that a matching proxy overrides the filename
            // key wherever filename appears in the JSON. The last proxy whose bit overlaps
            // Program.TargetMask wins: for example, TargetMask 2 gives bit 4, which matches a
            // Program.TargetMask of 4 or 6.
            if (proxies != null)
            {
                foreach (Dictionary<String, object> pf in proxies)
                {
                    var proxyName = pf["proxyName"] as string;
                    // This uses the same shifted 1L << value stored in ProxyFiles above.
                    var targetMask = 1L << (int)Convert.ToInt64(pf["TargetMask"]);

                    if ((targetMask & Program.TargetMask) != 0 && !string.IsNullOrEmpty(proxyName)) Filename = proxyName;
                }
            }
        }

        public GMExtensionInclude(Stream _s)
        {
            // The first integer is read and discarded so the fields after it line up.
            BinaryIO.Read(_s);
            Filename = BinaryIO.ReadString(_s);
            // This value is overwritten by the extension switch at the end of the constructor.
            Kind = BinaryIO.Read(_s);
            Init = BinaryIO.ReadString(_s);
            Final = BinaryIO.ReadString(_s);
            // Functions, then constants, are read in sequence, each list preceded by its count.
            // ConfigOptions and ProxyFiles are not created on this path and stay null.
            Functions = new List<ExtensionFunction>();
            int funcs = BinaryIO.Read(_s);
            for (int a = 0; a < funcs; a++) Functions.Add(new ExtensionFunction(_s));
            Constants = new List<ExtensionConstant>();
            int cons = BinaryIO.Read(_s);
            for (int c = 0; c < cons; c++) Constants.Add(new ExtensionConstant(_s));

            // Lower-casing makes .DLL and .dll match. For example, libfoo.so gives 1, init.gml
            // gives 2, and data.txt or a name without an extension gives 4.
            var ext = Path.GetExtension(Filename).ToLower();
            switch (ext)
            {
                case ".so":
                case ".dll":
                case ".dylib":
                case ".ssprx":
                case ".suprx":
                case ".sprx":
                case ".prx":
                    Kind = 1;
                    break;
                case ".gml":
                    Kind = 2;
                    break;
                default:
                    Kind = 4;
                    break;
            }
        }
    }
}
