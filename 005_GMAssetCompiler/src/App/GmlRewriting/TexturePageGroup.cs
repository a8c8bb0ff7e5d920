/*
 * Keeps a named set of texture pages and the entries placed on them, and moves that set to and
 * from disk as PNG files plus an XML index. SaveXml writes every texture as Name_index.png and
 * renames each texture to match. It then writes one tpe element per entry, naming its page by that
 * texture name. LoadXml reads such an index back but creates no entries: it fills X, Y, Entry and
 * TP on entries already in Entries, matched by the base name of their cache file. Entries must
 * therefore be filled before LoadXml runs, and texture elements must precede the tpe elements that
 * cite them, which is the order SaveXml writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using GMAssetCompiler;

namespace App.GmlRewriting
{
    internal sealed class TexturePageGroup
    {
        public string Name { get; set; }

        public List<GMAssetCompiler.Texture> Textures { get; set; }

        public List<GMAssetCompiler.TexturePageEntry> Entries { get; set; }

        public TexturePageGroup(string name)
        {
            this.Name = name;
            this.Textures = new List<GMAssetCompiler.Texture>();
            this.Entries = new List<GMAssetCompiler.TexturePageEntry>();
        }
        /// <summary>
        /// Returns false when a tpe names no known entry; duplicate entry names and unknown pages
        /// are reported but leave the result unchanged.
        /// </summary>
        public bool LoadXml(string fileName)
        {
            bool result = true;

            // Comments and DTDs are skipped, and the null resolver keeps the document from loading
            // external resources.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreComments = true;
            readerSettings.DtdProcessing = DtdProcessing.Ignore;

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;

            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = XmlReader.Create(fileStream, readerSettings))
            {
                document.Load(reader);
            }

            // Entries are keyed by cache file name without folder or extension, so
            // cache/spr_player_0.png gives spr_player_0. On a duplicate, only the first entry is
            // kept and ExitCode becomes 1.
            Dictionary<string, GMAssetCompiler.TexturePageEntry> dictionary = new Dictionary<string, GMAssetCompiler.TexturePageEntry>();
            Dictionary<string, GMAssetCompiler.Texture> dictionary2 = new Dictionary<string, GMAssetCompiler.Texture>();
            foreach (GMAssetCompiler.TexturePageEntry texturePageEntry in this.Entries)
            {
                string name = Path.GetFileNameWithoutExtension(texturePageEntry.CacheFileName);
                if (dictionary.ContainsKey(name))
                {
                    Program.Error.WriteLine("Error : Duplicate resource name found \"{0}\" - must be unique (NOTE: case insensitive)", name);
                    Program.ExitCode = 1;
                    continue;
                }
                lock (dictionary)
                {
                    dictionary.Add(name, texturePageEntry);
                }
            }
            // Only direct children of the TextureGroup root are visited, in document order;
            // elements other than texture and tpe are ignored.
            foreach (object obj in document.SelectNodes("/TextureGroup/*"))
            {
                XmlNode xmlNode = (XmlNode)obj;
                string name2 = xmlNode.Name;
                if (name2 != "texture")
                {
                    if (name2 == "tpe")
                    {
                        GMAssetCompiler.TexturePageEntry texturePageEntry2;
                        if (dictionary.TryGetValue(xmlNode.InnerText, out texturePageEntry2))
                        {
                            GMAssetCompiler.Texture tp;
                            // dictionary2 holds only textures read so far, so a tpe citing a later
                            // texture element takes the Bad branch and its entry keeps its old
                            // placement.
                            if (dictionary2.TryGetValue(xmlNode.Attributes["tpage"].Value, out tp))
                            {
                                texturePageEntry2.TP = tp;
                                texturePageEntry2.X = Convert.ToInt32(xmlNode.Attributes["x"].Value);
                                texturePageEntry2.Y = Convert.ToInt32(xmlNode.Attributes["y"].Value);
                                texturePageEntry2.Entry = Convert.ToInt32(xmlNode.Attributes["entry"].Value);
                            }
                            else
                            {
                                Program.Out.WriteLine("Bad");
                            }
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }
                else
                {
                    string text = xmlNode.InnerText;
                    // Texture file names are resolved relative to the folder that holds the XML
                    // file.
                    byte[] bitmapData = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(fileName), text));
                    int scale = Convert.ToInt32(xmlNode.Attributes["scale"].Value);
                    // mipsToGenerate is optional and defaults to 0, because SaveXml writes it only
                    // when Program.ZeusProject is set.
                    int generate_mips = 0;
                    if (xmlNode.Attributes["mipsToGenerate"] != null)
                    {
                        generate_mips = Convert.ToInt32(xmlNode.Attributes["mipsToGenerate"].Value);
                    }
                    GMAssetCompiler.Texture value = new GMAssetCompiler.Texture(bitmapData, scale, generate_mips);
                    this.Textures.Add(value);
                    // Pages are keyed by file base name, so Default_0.png becomes Default_0, which
                    // is the texture Name that SaveXml writes into tpage. A repeated name makes
                    // Dictionary.Add throw.
                    dictionary2.Add(Path.GetFileNameWithoutExtension(text), value);
                }
            }
            return result;
        }
        /// <summary>
        /// Writes into the folder of path and appends each saved PNG path, with its texture, to the
        /// caller's bitmaps list.
        /// </summary>
        public void SaveXml(string path, List<KeyValuePair<string, GMAssetCompiler.Texture>> bitmaps)
        {
            Program.EnsurePathToFile(path);
            XmlTextWriter xml = new XmlTextWriter(path, Encoding.UTF8)
            {
                Formatting = Formatting.Indented
            };
            xml.WriteStartDocument();
            xml.WriteStartElement("TextureGroup");
            string directoryName = Path.GetDirectoryName(path);
            int num = 0;
            foreach (GMAssetCompiler.Texture value in this.Textures)
            {
                // Pages are numbered from 0 in list order, so a group named Default gives
                // Default_0.png, Default_1.png and so on.
                string textureFileName = string.Format("{0}_{1}.png", this.Name, num);
                // Name is overwritten here, before any tpe is written, because each tpe's tpage
                // attribute is read from TP.Name.
                value.Name = Path.GetFileNameWithoutExtension(textureFileName);
                string filePath = Path.Combine(directoryName, textureFileName);
                xml.WriteStartElement("texture");
                xml.WriteAttributeString("scale", value.Scale.ToString());
                if (Program.ZeusProject)
                {
                    xml.WriteAttributeString("mipsToGenerate", value.MipsToGenerate.ToString());
                }
                xml.WriteString(textureFileName);
                xml.WriteEndElement();
                Program.EnsurePathToFile(filePath);
                value.Bitmap.Save(filePath);
                bitmaps.Add(new KeyValuePair<string, GMAssetCompiler.Texture>(filePath, value));
                num++;
            }
            foreach (GMAssetCompiler.TexturePageEntry value2 in this.Entries)
            {
                xml.WriteStartElement("tpe");
                xml.WriteAttributeString("x", value2.X.ToString());
                xml.WriteAttributeString("y", value2.Y.ToString());
                xml.WriteAttributeString("tpage", value2.TP.Name);
                xml.WriteAttributeString("entry", value2.Entry.ToString());
                string value3 = Path.GetFileNameWithoutExtension(value2.CacheFileName);
                xml.WriteString(value3);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();
            xml.Close();
        }
    }
}
