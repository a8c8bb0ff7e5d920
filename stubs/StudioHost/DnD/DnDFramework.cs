// Stand-in for the studio host's drag-and-drop framework (SolbeTec.DnD.*; the host program is not in
// the tree): the gadget interfaces, the installed layout and argument gadgets, the DnD node an
// action's layout is shown in, the conversion of nodes to code, and the expansion of a language
// file. The argument gadgets keep their values and write them to and read them from layout XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Definitions;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.DnD
{
    public delegate void ArgumentPropertyChanged(IDnDArgumentGadget _sender, string _property, object _value);

    [Flags]
    public enum eDnDConversionFlags
    {
        NONE = 0,
        /// <summary>Leave out the comment line naming each action.</summary>
        NO_COMMENTS = 1,
    }

    /// <summary>A gadget the maker places in an action's layout.</summary>
    public interface IDnDGadgetBase
    {
        int GroupIndex { get; set; }
        string LocalisedGadgetName { get; }
        /// <summary>The properties the maker lets the user edit.</summary>
        List<PropertyInfo> GetEditableProperties();
    }

    /// <summary>A layout gadget (panel, grid).</summary>
    public interface IDnDGadget : IDnDGadgetBase
    {
    }

    /// <summary>A gadget holding one argument of an action, found in code by its tag name.</summary>
    public interface IDnDArgumentGadget : IDnDGadgetBase
    {
        /// <summary>Gadget type name (with Organization, "Organization.Name" names the type).</summary>
        string Name { get; }
        string Organization { get; }
        string TagName { get; set; }
        WeakEvent<ArgumentPropertyChanged> OnPropertyChanged { get; set; }
    }

    public struct DndGadgetInfo
    {
        public Type Type;
        public string LocalisedName;
    }

    public static class DnDManager
    {
        private static List<DndGadgetInfo> Installed<T>()
        {
            return typeof(DnDManager).Assembly.GetTypes()
                .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .Select(t => new DndGadgetInfo { Type = t, LocalisedName = ((IDnDGadgetBase)Activator.CreateInstance(t)).LocalisedGadgetName })
                .OrderBy(i => i.Type.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>The layout gadgets (panels, grids) installed.</summary>
        public static List<DndGadgetInfo> GetInstalledGadgets()
        {
            return Installed<IDnDGadget>();
        }

        /// <summary>The argument gadgets installed.</summary>
        public static List<DndGadgetInfo> GetInstalledArguments()
        {
            return Installed<IDnDArgumentGadget>();
        }

        /// <summary>
        /// Converts the nodes to code: each node's action code with $(tag) replaced by the value of
        /// the argument gadget of that tag, one node after another. The callback gets the code.
        /// </summary>
        public static void SaveDocumentAsync(List<DnDNode> _nodes, object _userData, Action<string> _onComplete, eDnDConversionFlags _flags, bool _includeDisabled)
        {
            StringBuilder code = new StringBuilder();
            foreach (DnDNode node in _nodes)
            {
                if (!_flags.HasFlag(eDnDConversionFlags.NO_COMMENTS))
                    code.AppendLine("/// @DnDAction : " + node.Action.Definition.FullName);
                code.AppendLine(node.ToCode());
            }
            _onComplete?.Invoke(code.ToString());
        }
    }

    /// <summary>An action placed in a DnD script: its layout's gadgets hold the argument values.</summary>
    public class DnDNode : GUIBase
    {
        public DnDAction Action { get; private set; }
        public DnDNode ParentNode { get; private set; }
        public bool Expanded { get; set; }

        public DnDNode(DnDAction _action, DnDNode _parent, bool _expanded)
        {
            Action = _action;
            ParentNode = _parent;
            Expanded = _expanded;
            Name = _action.Definition.Name;
            if (!string.IsNullOrEmpty(_action.Definition.LayoutName))
            {
                foreach (IGadget gadget in WindowManager.Main.CreateLayout(_action.Definition.LayoutName))
                    AddChildGadget(gadget as GUIBase);
            }
        }

        /// <summary>The argument gadgets of the node's layout, in layout order.</summary>
        public List<IDnDArgumentGadget> Arguments
        {
            get { return Descendants(this).OfType<IDnDArgumentGadget>().ToList(); }
        }

        private static IEnumerable<GUIBase> Descendants(GUIBase _gadget)
        {
            foreach (GUIBase child in _gadget.ChildGadgets)
            {
                yield return child;
                foreach (GUIBase grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        public string ToCode()
        {
            string code = Action.Code ?? string.Empty;
            foreach (DnDArgumentGadget argument in Arguments.OfType<DnDArgumentGadget>())
            {
                if (!string.IsNullOrEmpty(argument.TagName))
                    code = code.Replace("$(" + argument.TagName + ")", argument.ValueText);
            }
            return code;
        }
    }

    public static class DnDLanguage
    {
        /// <summary>
        /// Writes the language file (name, English, translation, restrictions, description lines)
        /// to _target with every entry complete: an entry without a translation gets its English
        /// text. Lines that are not entries are dropped.
        /// </summary>
        public static void ExpandLanguageFile(string _source, string _target)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder scratch = new StringBuilder();
            foreach (string line in File.ReadAllLines(FileSystem.PlatformSafePath(MacroExpansion.Expand(_source))))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                List<string> fields = Language.Separate(line, scratch);
                if (fields.Count != 5)
                    continue;
                string english = fields[1].Trim('"');
                string translation = fields[2].Trim('"');
                if (translation.Length == 0)
                    translation = english;
                output.AppendLine(string.Format("{0},\"{1}\",\"{2}\",{3},{4}", fields[0], english.Replace("\"", "\"\""), translation.Replace("\"", "\"\""), fields[3], fields[4]));
            }
            string target = FileSystem.PlatformSafePath(MacroExpansion.Expand(_target));
            string folder = Path.GetDirectoryName(Path.GetFullPath(target));
            Directory.CreateDirectory(folder);
            File.WriteAllText(target, output.ToString());
        }
    }

    /// <summary>
    /// What every argument gadget shares: a caption, the tag its value is found by in the action's
    /// code, and its editable properties (the public settable ones its own classes declare).
    /// </summary>
    public abstract class DnDArgumentGadget : GUIBase, IDnDArgumentGadget
    {
        private string m_tagName = string.Empty;
        private string m_caption = string.Empty;

        public int GroupIndex { get; set; } = -1;
        public WeakEvent<ArgumentPropertyChanged> OnPropertyChanged { get; set; }
        public string Organization { get { return "SolbeTec"; } }
        public abstract string GadgetName { get; }
        string IDnDArgumentGadget.Name { get { return GadgetName; } }
        public string LocalisedGadgetName { get { return "DnD_Argument_" + GadgetName; } }

        public string TagName
        {
            get { return m_tagName; }
            set { m_tagName = value ?? string.Empty; Changed(nameof(TagName), value); }
        }

        public string Caption
        {
            get { return m_caption; }
            set { m_caption = value ?? string.Empty; Changed(nameof(Caption), value); }
        }

        /// <summary>The value as it is put into code.</summary>
        public abstract string ValueText { get; }

        protected void Changed(string _property, object _value)
        {
            OnPropertyChanged?.Throw(this, _property, _value);
        }

        public List<PropertyInfo> GetEditableProperties()
        {
            return GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.SetMethod != null && p.SetMethod.IsPublic && p.Name != nameof(GroupIndex) && p.Name != nameof(OnPropertyChanged)
                            && typeof(DnDArgumentGadget).IsAssignableFrom(p.DeclaringType))
                .OrderBy(p => p.DeclaringType == typeof(DnDArgumentGadget) ? 0 : 1).ToList();
        }

        protected override IEnumerable<KeyValuePair<string, string>> SaveProperties()
        {
            yield return new KeyValuePair<string, string>("GroupIndex", GroupIndex.ToString(CultureInfo.InvariantCulture));
            foreach (PropertyInfo property in GetEditableProperties())
                yield return new KeyValuePair<string, string>(property.Name, ToText(property.GetValue(this)));
        }

        protected override void LoadProperties(Dictionary<string, string> _attributes)
        {
            string text;
            if (_attributes.TryGetValue("GroupIndex", out text))
                GroupIndex = int.Parse(text, CultureInfo.InvariantCulture);
            foreach (PropertyInfo property in GetEditableProperties())
            {
                if (_attributes.TryGetValue(property.Name, out text))
                    SetFromString(this, property, text);
            }
        }
    }
}

namespace SolbeTec.DnD.Arguments
{
    /// <summary>An expression typed by the user (a temporary variable when IsTemp).</summary>
    public class DnDExpressionInput : DnDArgumentGadget
    {
        private string m_value = string.Empty;
        public override string GadgetName { get { return "ExpressionInput"; } }
        public string Value { get { return m_value; } set { m_value = value ?? string.Empty; Changed(nameof(Value), value); } }
        public bool IsTemp { get; set; }
        public override string ValueText { get { return IsTemp && !string.IsNullOrEmpty(m_value) ? "var " + m_value : m_value; } }
    }

    public class DnDBooleanInput : DnDArgumentGadget
    {
        private bool m_value;
        public override string GadgetName { get { return "BooleanInput"; } }
        public bool Value { get { return m_value; } set { m_value = value; Changed(nameof(Value), value); } }
        public override string ValueText { get { return m_value ? "true" : "false"; } }
    }

    public class DnDColorPicker : DnDArgumentGadget
    {
        private Colour m_value = new Colour(0xFFFFFFFF);
        public override string GadgetName { get { return "ColorPicker"; } }
        public Colour Value { get { return m_value; } set { m_value = value; Changed(nameof(Value), value); } }
        /// <summary>The colour as a code literal ($BBGGRR, alpha left out).</summary>
        public override string ValueText { get { return "$" + (m_value.Value & 0xFFFFFF).ToString("X6"); } }
    }

    /// <summary>A direction in degrees (0 right, 90 up).</summary>
    public class DnDDirectionalInput : DnDArgumentGadget
    {
        private float m_value;
        public override string GadgetName { get { return "DirectionalInput"; } }
        public float Value { get { return m_value; } set { m_value = value; Changed(nameof(Value), value); } }
        public override string ValueText { get { return m_value.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>Whether the action's values are relative to the current ones.</summary>
    public class DnDIsRelative : DnDArgumentGadget
    {
        private bool m_value;
        public override string GadgetName { get { return "IsRelative"; } }
        public bool Value { get { return m_value; } set { m_value = value; Changed(nameof(Value), value); } }
        public override string ValueText { get { return m_value ? "true" : "false"; } }
    }

    /// <summary>A resource of the project picked by name.</summary>
    public class DnDResourceSelection : DnDArgumentGadget
    {
        private string m_value = string.Empty;
        public override string GadgetName { get { return "ResourceSelection"; } }
        public string ResourceType { get; set; } = string.Empty;
        public string Value { get { return m_value; } set { m_value = value ?? string.Empty; Changed(nameof(Value), value); } }
        public override string ValueText { get { return m_value; } }
    }
}

namespace SolbeTec.DnD.Gadgets
{
    /// <summary>A layout panel stacking argument gadgets.</summary>
    public class DnDStackPanel : StackPanel, IDnDGadget
    {
        public int GroupIndex { get; set; } = -1;
        public string LocalisedGadgetName { get { return "DnD_Gadget_StackPanel"; } }

        public List<PropertyInfo> GetEditableProperties()
        {
            return new List<PropertyInfo>();
        }
    }

    /// <summary>A layout grid; its cells (children) hold argument gadgets.</summary>
    public class DnDGrid : Grid, IDnDGadget
    {
        public int GroupIndex { get; set; } = -1;
        public string LocalisedGadgetName { get { return "DnD_Gadget_Grid"; } }
        public override IEnumerable<GUIBase> Gadgets { get { return ChildGadgets; } }

        public List<PropertyInfo> GetEditableProperties()
        {
            return new List<PropertyInfo>();
        }
    }
}
