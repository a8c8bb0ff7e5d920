/*
 * Describes one data file bundled with a game, built from an XML project node, an included-file
 * reference, a path on disk or a binary stream. Each constructor fills the same name, size, data
 * and export properties. The XML constructor also gathers per-configuration copy masks and
 * rebuilds the relative path from its enclosing datafiles folders. ApplyCopyToMask can later
 * replace the mask from a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;

using SolbeTec.Resources;

using Nintendo3DSAndUapTargets;

namespace GMAssetCompiler
{
    public sealed class GMDataFile : GMResource
    {
        public string FileName { get; private set; }
        public string OrigName { get; private set; }
        public bool Exists { get; private set; }
        public int Size { get; private set; }
        public bool Store { get; private set; }
        public byte[] Data { get; private set; }

        public int ExportAction { get; private set; }
        public string ExportDir { get; private set; }
        public bool Overwrite { get; private set; }
        public bool FreeData { get; private set; }
        public bool RemoveEnd { get; private set; }
        public Dictionary<string, long> ConfigOptions { get; private set; }
        public long CopyToMask { get; set; }

        public GMDataFile(GMAssets _a, XmlNode _n, string _baseDir)
        {
            ConfigOptions = new Dictionary<string, long>();
            foreach (XmlNode node in _n.ChildNodes)
            {
                switch (node.Name)
                {
                    // The filename tag is skipped because FileName is rebuilt after the loop from
                    // the folder chain and the name tag.
                    case "filename":
                        break;

                    case "name":
                        OrigName = node.InnerText;
                        break;

                    case "exists":
                        Exists = GMAssets.ReadBool(node.InnerText);
                        break;

                    case "size":
                        Size = Convert.ToInt32(node.InnerText);
                        break;

                    case "store":
                        Store = GMAssets.ReadBool(node.InnerText);
                        break;

                    case "exportAction":
                        ExportAction = Convert.ToInt32(node.InnerText);
                        break;
                        
                    case "exportDir":
                        ExportDir = node.InnerText;
                        break;

                    case "overwrite":
                        Overwrite = GMAssets.ReadBool(node.InnerText);
                        break;

                    case "freeData":
                        FreeData = GMAssets.ReadBool(node.InnerText);
                        break;

                    case "removeEnd":
                        RemoveEnd = GMAssets.ReadBool(node.InnerText);
                        break;

                    case "ConfigOptions":
                        // Each Config child maps its name attribute to its CopyToMask text parsed
                        // as a 64-bit value; a repeated name makes Add throw.
                        foreach (XmlNode gmtCONFIG in node.SelectNodes("Config"))
                            ConfigOptions.Add(gmtCONFIG.Attributes["name"].Value, Convert.ToInt64(gmtCONFIG.SelectSingleNode("CopyToMask").InnerText));
                        break;

                    default:
                        // Unknown tags are logged and skipped, so parsing goes on with the
                        // remaining children.
                        Program.Out.WriteLine("GMDataFile - Unable to parse node - {0} - text - {1}", node.Name, node.InnerText);
                        break;
                }
            }

            // Walks up through ancestors named datafiles, collecting folder names innermost first,
            // then combines them in reverse so the outermost comes first; a file in folder b
            // inside folder a gives reverse [b, a] and full a/b.
            List<string> reverse = new List<string>();
            XmlNode parent = _n.ParentNode;
            while (parent.Name == 
            "datafiles")
            {
                reverse.Add(parent.Attributes["name"].Value);
                parent = parent.ParentNode;
            }
            string full = string.Empty; ;
            for (int n = reverse.Count - 1; n >= 0; n--)
                full = Path.Combine(full, reverse[n]);

            // FileName stays relative to the datafiles tree, while OrigName is overwritten with
            // the source path under _baseDir, replacing the bare name read from the XML.
            FileName = Path.Combine(full, OrigName);
            OrigName = Path.Combine(_baseDir, FileName);
        }

        public GMDataFile(GMAssets _a, IdReference _id)
        {
            var gmif = _id.resource as GMIncludedFile;
            // The relative name comes from the included file's folder and name, and the source
            // path is resolved against the directory holding the project file.
            FileName = Path.Combine(gmif.filePath, gmif.name);
            OrigName = Path.Combine(Path.GetDirectoryName(ProjectInfo.GetProjectPath(_id.project)), gmif.filePath, gmif.name);
            Exists = true;
            ExportAction = 2;
            ExportDir = gmif.filePath;
            FreeData = true;
            Store = false;
            RemoveEnd = false;
            CopyToMask = gmif.CopyToMask;
        }

        public GMDataFile(string _filename, string _dir, Guid _guid, long _copyToMask)
        {
            ConfigOptions = new Dictionary<string, long>();
            // The default configuration gets long.MaxValue, so every mask bit except the sign bit
            // is set.
            ConfigOptions.Add("default", long.MaxValue);
            // Replace removes every occurrence of _dir, so C:/p/data/x/y.txt with _dir C:/p/data
            // gives /x/y.txt. ExportDir skips _dir plus one separator and keeps the directory
            // part, here x, which assumes _filename starts with _dir.
            FileName = _filename.Replace(_dir, "");
            OrigName = _filename;
            Exists = true;
            ExportAction = 2;
            ExportDir = Path.GetDirectoryName(_filename.Substring(_dir.Length + 1));
            FreeData = true;
            Store = false;
            RemoveEnd = false;
            GUID = _guid;
            CopyToMask = _copyToMask;
        }

        public void ApplyCopyToMask(Dictionary<string, object> _d)
        {
            // When the key is absent, the current mask is kept.
            if (_d.ContainsKey("CopyToMask"))
            {
                CopyToMask = Convert.ToInt64(_d["CopyToMask"]);
            }
        }

        public GMDataFile(GMAssets _a, Stream _stream)
        {
            // Fields are read in a fixed order after the version number, so this order must match
            // the writer.
            int bver = BinaryIO.ReadInt32(_stream);
            FileName = BinaryIO.ReadString(_stream);
            OrigName = BinaryIO.ReadString(_stream);
            Exists = BinaryIO.ReadBool(_stream);
            Size = BinaryIO.ReadInt32(_stream);
            Store = BinaryIO.ReadBool(_stream);
            if (Exists && Store)
            {
                // Version 620 reads compressed bytes and version 800 reads a raw array; any other
                // version leaves Data null.
                if (bver == 620)
                    Data = BinaryIO.ReadCompressedBytes(_stream);
                else if (bver == 800)
                    Data = BinaryIO.ReadByteArray(_stream);
            }
            ExportAction = BinaryIO.ReadInt32(_stream);
            ExportDir = BinaryIO.ReadString(_stream);
            Overwrite = BinaryIO.ReadBool(_stream);
            FreeData = BinaryIO.ReadBool(_stream);
            RemoveEnd = BinaryIO.ReadBool(_stream);
        }
    }
}
