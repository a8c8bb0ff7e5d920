// Stand-in for the studio host's GUI gadgets (SolbeTec.GUI.Gadgets) that the drag-and-drop maker
// (002) uses: tree view, combo/list boxes, check box, stack/scroll panels, table, tabs, menu bar
// entries, in-place label editing, and the input-gadget interface the property editors use.
// Headless: gadgets keep what they are given; a user's action is a method call (Select, Toggle,
// TypeText, CompleteEdit, DragNode...) that raises the gadget's events.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI
{
    /// <summary>A gadget that edits one value in its text form.</summary>
    public interface IInputGadget
    {
        WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        void ValueFromString(string _value);
    }
}

namespace SolbeTec.GUI.Layout
{
    /// <summary>Names a layout, or a gadget inside one.</summary>
    public class LayoutID
    {
        public string Name { get; private set; }

        public LayoutID(string _name)
        {
            Name = _name;
        }

        public override bool Equals(object _other)
        {
            return _other is LayoutID id && id.Name == Name;
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}

namespace SolbeTec.GUI.Gadgets
{
    public delegate void EditCompleteCallback(string _oldText, string _newText);
    public delegate void NodeDroppedCallback(TreeViewNode _dropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex);
    public delegate void NodeSelectedCallback(TreeViewNode _selected);

    public partial class Label
    {
        public string[] LocalisationArguments { get; set; }
        public bool IsEditing { get; private set; }
        public WeakEvent<EditCompleteCallback> OnEditComplete;

        /// <summary>Setting it names the label after the id, so FindGadget finds it.</summary>
        public LayoutID LayoutID
        {
            get { return Name == null ? null : new LayoutID(Name); }
            set { Name = value == null ? null : value.Name; }
        }

        /// <summary>Starts (or stops) editing the caption in place.</summary>
        public void EditLabelInPlace(bool _edit)
        {
            IsEditing = _edit;
        }

        /// <summary>The user types a new caption and confirms it: OnEditComplete gets old and new text.</summary>
        public void CompleteEdit(string _text)
        {
            if (!IsEditing)
                return;
            IsEditing = false;
            string old = Caption;
            Caption = _text;
            OnEditComplete?.Throw(old, _text);
        }

        protected override IEnumerable<KeyValuePair<string, string>> SaveProperties()
        {
            yield return new KeyValuePair<string, string>("caption", Caption);
            if (!string.IsNullOrEmpty(LocalisationCaption))
                yield return new KeyValuePair<string, string>("localisation", LocalisationCaption);
        }

        protected override void LoadProperties(Dictionary<string, string> _attributes)
        {
            string localisation;
            if (_attributes.TryGetValue("localisation", out localisation))
                LocalisationCaption = localisation;
        }
    }

    public partial class Button
    {
        public string LocalisedLabel { get; set; }
        /// <summary>Command a click executes (from the layout's "command" attribute).</summary>
        public string Command { get; private set; }

        protected override void LoadProperties(Dictionary<string, string> _attributes)
        {
            base.LoadProperties(_attributes);
            string command;
            if (_attributes.TryGetValue("command", out command) && !string.IsNullOrEmpty(command))
            {
                Command = command;
                OnButtonClick += delegate () { Plugins.Command.execute(Command); };
            }
        }
    }

    public partial class TextBox : IInputGadget
    {
        public WeakEvent<InputValueChanged> OnTextChanged;

        public TextBox()
        {
        }

        public TextBox(string _text)
        {
            Text = _text ?? string.Empty;
        }

        WeakEvent<InputValueChanged> IInputGadget.OnValueChanged
        {
            get { return OnValueChanged; }
            set { OnValueChanged = value; }
        }

        public void ValueFromString(string _value)
        {
            Text = _value ?? string.Empty;
        }

        /// <summary>The user types the text: OnTextChanged and OnValueChanged get it.</summary>
        public void TypeText(string _text)
        {
            if (RequestDisabled)
                return;
            Text = _text;
            OnTextChanged?.Throw(_text);
            OnValueChanged?.Throw(_text);
        }

        protected override IEnumerable<KeyValuePair<string, string>> SaveProperties()
        {
            yield return new KeyValuePair<string, string>("text", Text);
        }
    }

    public class CheckBox : GUIBase, IInputGadget
    {
        public bool Checked { get; set; }
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

        public void ValueFromString(string _value)
        {
            bool value;
            Checked = bool.TryParse(_value, out value) && value;
        }

        /// <summary>The user clicks the box (nothing happens while it is disabled).</summary>
        public void Toggle()
        {
            if (RequestDisabled)
                return;
            Checked = !Checked;
            OnValueChanged?.Throw(Checked.ToString());
        }
    }

    /// <summary>A list of item gadgets (labels) of which some are selected.</summary>
    public partial class ListBox : GUIBase, IInputGadget
    {
        public List<GUIBase> Items { get; } = new List<GUIBase>();
        public List<GUIBase> GadgetSelections { get; } = new List<GUIBase>();
        public bool MultiSelect { get; set; }
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        public WeakEvent<GUICallback> OnSelectionChange;

        public void AddItem(GUIBase _item)
        {
            Items.Add(_item);
        }

        /// <summary>One item per enum name (the item's Tag is the value); a flags enum allows several.</summary>
        public void AddEnumList(Type _enum)
        {
            MultiSelect = _enum.IsDefined(typeof(FlagsAttribute), false);
            foreach (string name in Enum.GetNames(_enum))
                AddItem(new Label(name) { Name = name, Tag = Enum.Parse(_enum, name) });
        }

        /// <summary>The value as text: selected captions joined by ", ".</summary>
        public string Value
        {
            get { return string.Join(", ", GadgetSelections.OfType<Label>().Select(l => l.Caption)); }
        }

        public void ValueFromString(string _value)
        {
            GadgetSelections.Clear();
            var parts = (_value ?? string.Empty).Split(',').Select(p => p.Trim()).ToList();
            foreach (Label item in Items.OfType<Label>())
            {
                if (parts.Contains(item.Caption))
                    GadgetSelections.Add(item);
            }
        }

        /// <summary>The user clicks the item at the index (adding to the selection with _add when MultiSelect).</summary>
        public void Select(int _index, bool _add = false)
        {
            if (RequestDisabled)
                return;
            GUIBase item = Items[_index];
            if (!(_add && MultiSelect))
                GadgetSelections.Clear();
            if (!GadgetSelections.Contains(item))
                GadgetSelections.Add(item);
            OnSelectionChange?.Throw(item);
            OnValueChanged?.Throw(Value);
        }
    }

    /// <summary>A drop-down holding a list box of items; one item is selected.</summary>
    public class ComboBox : GUIBase, IInputGadget
    {
        public ListBox SelectionListBox { get; } = new ListBox();
        public WeakEvent<GUICallback> OnSelectionChange;

        public WeakEvent<InputValueChanged> OnValueChanged
        {
            get { return SelectionListBox.OnValueChanged; }
            set { SelectionListBox.OnValueChanged = value; }
        }

        public void AddItem(GUIBase _item)
        {
            SelectionListBox.AddItem(_item);
        }

        public void ValueFromString(string _value)
        {
            SelectionListBox.ValueFromString(_value);
        }

        /// <summary>The user picks the item at the index.</summary>
        public void Select(int _index)
        {
            if (RequestDisabled)
                return;
            SelectionListBox.GadgetSelections.Clear();
            SelectionListBox.GadgetSelections.Add(SelectionListBox.Items[_index]);
            OnSelectionChange?.Throw(SelectionListBox.Items[_index]);
            OnValueChanged?.Throw(SelectionListBox.Value);
        }
    }

    public class ScrollPanel : GUIBase
    {
    }

    /// <summary>Stacks its children one under the other in child order.</summary>
    public class StackPanel : GUIBase
    {
        public IList<GUIBase> StackedGadgets { get { return ChildGadgets; } }
    }

    public partial class TabItem : Label
    {
        public bool IgnoreLayoutSerialization { get; set; }
        public bool Closable { get; set; }
    }

    /// <summary>An entry of a window's menu bar, opening its context menu.</summary>
    public class MenuBarEntry : Label
    {
        public ContextMenu ContextMenu { get; } = new ContextMenu();
    }

    public partial class ContextMenu
    {
        /// <summary>Adds an entry (a button named and captioned _label) at the index; clicking it calls _onClick.</summary>
        public Button AddEntry(int _index, string _label, string _icon, string _shortcut, EmptyCallback _onClick)
        {
            Button entry = new Button { Name = _label, Caption = _label };
            if (_onClick != null)
                entry.OnButtonClick += _onClick;
            AddChildGadget(entry, _index);
            return entry;
        }
    }

    /// <summary>One node of a tree view: an item gadget (its child) and child nodes.</summary>
    public class TreeViewNode : GUIBase
    {
        private readonly List<TreeViewNode> m_nodes = new List<TreeViewNode>();

        public TreeView Tree { get; internal set; }
        public TreeViewNode ParentNode { get; internal set; }
        public bool Expanded { get; set; }
        public IList<TreeViewNode> Nodes { get { return m_nodes; } }

        /// <summary>Puts a node (taken from its old place) under this one.</summary>
        public void AddNode(TreeViewNode _node)
        {
            InsertNode(_node, m_nodes.Count);
        }

        internal void InsertNode(TreeViewNode _node, int _index)
        {
            _node.Detach();
            _node.ParentNode = this;
            _node.Tree = Tree;
            m_nodes.Insert(Math.Max(0, Math.Min(_index, m_nodes.Count)), _node);
        }

        /// <summary>Takes the node out from under this one (it is not destroyed).</summary>
        public void RemoveNode(TreeViewNode _node)
        {
            if (m_nodes.Remove(_node))
                _node.ParentNode = null;
        }

        internal void Detach()
        {
            if (ParentNode != null)
                ParentNode.RemoveNode(this);
            else if (Tree != null)
                Tree.RootNodes.Remove(this);
        }

        public override void Destroy()
        {
            foreach (TreeViewNode node in m_nodes.ToList())
                node.Destroy();
            base.Destroy();
        }
    }

    public class TreeView : GUIBase
    {
        internal readonly List<TreeViewNode> RootNodes = new List<TreeViewNode>();

        public bool StartExpanded { get; set; }
        public bool AcceptDraggedNodes { get; set; }
        public ContextMenu ContextMenu { get; } = new ContextMenu();
        public List<TreeViewNode> SelectedNodes { get; } = new List<TreeViewNode>();
        public WeakEvent<NodeDroppedCallback> OnNodeDropped;
        public WeakEvent<NodeSelectedCallback> OnNodeSelected;

        public IReadOnlyList<TreeViewNode> Nodes { get { return RootNodes; } }
        public TreeViewNode SelectedNode { get { return SelectedNodes.FirstOrDefault(); } }

        public TreeViewNode AddNode(GUIBase _item)
        {
            return AddNode(_item, null);
        }

        /// <summary>Adds a node showing the item under the parent node (null: at the top).</summary>
        public TreeViewNode AddNode(GUIBase _item, TreeViewNode _parent)
        {
            TreeViewNode node = new TreeViewNode { Tree = this, Expanded = StartExpanded };
            node.AddChildGadget(_item);
            if (_parent != null)
                _parent.AddNode(node);
            else
                RootNodes.Add(node);
            return node;
        }

        public void RemoveNode(TreeViewNode _node)
        {
            _node.Detach();
            SelectedNodes.RemoveAll(n => n == _node || n.Destroyed);
            _node.Destroy();
            SelectedNodes.RemoveAll(n => n.Destroyed);
        }

        public void RemoveAllNodes()
        {
            foreach (TreeViewNode node in RootNodes.ToList())
                RemoveNode(node);
            SelectedNodes.Clear();
        }

        public void SelectNode(TreeViewNode _node, bool _add, bool _raiseEvent)
        {
            SelectNode(_node, _add, _raiseEvent, true);
        }

        /// <summary>Selects the node (added to the selection with _add); OnNodeSelected when _raiseEvent.</summary>
        public void SelectNode(TreeViewNode _node, bool _add, bool _raiseEvent, bool _scrollTo)
        {
            if (!_add)
                SelectedNodes.Clear();
            if (_node != null && !SelectedNodes.Contains(_node))
                SelectedNodes.Add(_node);
            if (_raiseEvent)
                OnNodeSelected?.Throw(_node);
        }

        /// <summary>The user clicks the node: it becomes the selection.</summary>
        public void Click(TreeViewNode _node)
        {
            SelectNode(_node, false, true);
        }

        /// <summary>The user drags the node under another node at the index; OnNodeDropped tells the owner.</summary>
        public void DragNode(TreeViewNode _node, TreeViewNode _newParent, int _index)
        {
            if (!AcceptDraggedNodes)
                return;
            TreeViewNode oldParent = _node.ParentNode;
            _newParent.InsertNode(_node, _index);
            OnNodeDropped?.Throw(_node, oldParent, _newParent, _index);
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Documents
{
    /// <summary>A table of rows of gadgets under a row of headings.</summary>
    public class TableGadget : GUIBase
    {
        public string[] Headings { get; private set; } = new string[0];
        public List<GUIBase[]> Rows { get; } = new List<GUIBase[]>();

        public void SetHeadings(params string[] _headings)
        {
            Headings = _headings;
        }

        public void AddRow(GUIBase[] _items, GridLayout[] _layout, bool _fill)
        {
            Rows.Add(_items);
            foreach (GUIBase item in _items)
                AddChild(item);
        }
    }
}
