// Stand-in for the studio host's layout manager (the host program and its layout files are not in
// the tree). Layouts are read from Layouts/*.xml next to this assembly: each <Layout name="...">
// holds gadget elements named after the gadget classes, with name/caption/text attributes and
// child gadgets, and every CreateLayout builds fresh gadgets from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI.Layout
{
    public class LayoutDefinition
    {
        public string Name { get; private set; }
        private readonly XElement m_xml;

        internal LayoutDefinition(string _name, XElement _xml)
        {
            Name = _name;
            m_xml = _xml;
        }

        public List<GUIBase> Create()
        {
            return m_xml.Elements().Select(Build).ToList();
        }

        private static GUIBase Build(XElement _element)
        {
            Type type = typeof(GUIBase).Assembly.GetTypes().FirstOrDefault(t => t.Name == _element.Name.LocalName && typeof(GUIBase).IsAssignableFrom(t));
            if (type == null)
                throw new InvalidDataException("layout gadget type " + _element.Name.LocalName + " is unknown");
            GUIBase gadget = (GUIBase)Activator.CreateInstance(type);
            gadget.Name = (string)_element.Attribute("name");
            if (gadget is Label label)
                label.Caption = (string)_element.Attribute("caption") ?? string.Empty;
            if (gadget is TextBox textBox)
                textBox.Text = (string)_element.Attribute("text") ?? string.Empty;
            foreach (XElement child in _element.Elements())
                gadget.AddChild(Build(child));
            gadget.LoadAttributes(_element);
            return gadget;
        }
    }

    public static partial class LayoutManager
    {
        private static List<LayoutDefinition> ms_layouts;

        /// <summary>Folder the layout files are read from: Layouts next to this assembly.</summary>
        public static string LayoutFolder { get; } = Path.Combine(Path.GetDirectoryName(typeof(LayoutManager).Assembly.Location), "Layouts");

        private static List<LayoutDefinition> Layouts
        {
            get
            {
                if (ms_layouts == null)
                {
                    var layouts = new List<LayoutDefinition>();
                    if (Directory.Exists(LayoutFolder))
                    {
                        foreach (string file in Directory.GetFiles(LayoutFolder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                        {
                            foreach (XElement layout in XDocument.Load(file).Root.Elements("Layout"))
                                layouts.Add(new LayoutDefinition((string)layout.Attribute("name"), layout));
                        }
                    }
                    ms_layouts = layouts;
                }
                return ms_layouts;
            }
        }

        /// <summary>Index of the named layout, -1 when there is none.</summary>
        public static int RetrieveLayoutID(string _name)
        {
            return Layouts.FindIndex(l => l.Name == _name);
        }

        public static LayoutDefinition RetrieveLayout(int _id)
        {
            return (_id >= 0 && _id < Layouts.Count) ? Layouts[_id] : null;
        }
    }
}
