// Stand-in for the studio host's GUI toolkit (the host program is not in the tree): the members
// and gadgets the Gallanex plug-in (001) calls beyond what Gadgets.cs and DnD/Gui*.cs hold.
// Headless, as there: gadgets keep what they are given and raise their events when a user's action
// (a method call) happens; a gadget bound to a model object writes what the user enters into the
// bound property of that object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    public enum eGUIDirection { Horizontal, Vertical }

    public delegate void ButtonStateCallback(bool _pressed);
    public delegate void FocusChangeCallback(GUIBase _activeGadget, GUIBase _activeWindow);
    public delegate void LayoutUpdateCallback(bool _updated, rect _contentArea, rect _clipArea);

    public partial class GadgetLayout
    {
        /// <summary>Scroll offset and zoom of the gadget's content.</summary>
        public float ClipOffsetX { get; set; }
        public float ClipOffsetY { get; set; }
        public float ClipScale { get; set; } = 1f;
    }

    public partial class GUIBase
    {
        private object m_model;

        public GUIBase FocusParent => Parent;
        public bool AllowRender { get; set; } = true;
        public rect AbsoluteClipRect => ContentArea;
        public rect AbsoluteContentRect => ContentArea;
        public Layout.LayoutID LayoutID => Name == null ? null : new Layout.LayoutID(Name);
        /// <summary>Property of the bound model this gadget shows and edits (default: its name).</summary>
        public string BindPropertyName { get; set; }
        /// <summary>The model object bound to this gadget or, when none, to its nearest parent.</summary>
        public object Model => m_model ?? Parent?.Model;

        public WeakEvent<RenderCallback> OnRender;
        public WeakEvent<RenderCallback> OnClientRender;

        public void AddChildGadget(GUIBase _child, int _column, int _row) { AddChildGadget(_child); }
        public void AddWindow(GUIBase _window) { AddChildGadget(_window); }
        public void AddWindow(GUIBase _window, int _column, int _row) { AddChildGadget(_window); }

        public virtual void BindModelObject(object _model)
        {
            m_model = _model;
            NotifyModelChanged();
        }

        private void NotifyModelChanged()
        {
            ModelChanged();
            foreach (GUIBase child in Children.ToList())
                child.NotifyModelChanged();
        }

        public virtual void UnbindModelObject() { m_model = null; }

        /// <summary>The bound model changed: a gadget showing a property reads it again.</summary>
        protected virtual void ModelChanged()
        {
        }

        /// <summary>Writes a value the user entered into the bound model's property.</summary>
        protected bool WriteBoundValue(object _value)
        {
            object model = Model;
            PropertyInfo info = model?.GetType().GetProperty(BindPropertyName ?? Name ?? string.Empty);
            if (info == null || !info.CanWrite)
                return false;
            Type type = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;
            object value = _value is string s && type != typeof(string)
                ? (type.IsEnum ? Enum.Parse(type, s) : Convert.ChangeType(s, type, CultureInfo.InvariantCulture))
                : _value;
            info.SetValue(model, value);
            return true;
        }

        /// <summary>The bound model's property, as shown.</summary>
        public object ReadBoundValue()
        {
            object model = Model;
            return model?.GetType().GetProperty(BindPropertyName ?? Name ?? string.Empty)?.GetValue(model);
        }
    }

    public partial class Grid
    {
        private readonly Dictionary<(int, int), GridCell> m_gridCells = new Dictionary<(int, int), GridCell>();

        public Grid(int _columns, int _rows) : this(_columns, _rows, null) { }

        public class GridCell
        {
            public float Width { get; set; }
        }

        public GridCell RetrieveGridCell(int _column, int _row)
        {
            if (!m_gridCells.TryGetValue((_column, _row), out GridCell cell))
                m_gridCells[(_column, _row)] = cell = new GridCell();
            return cell;
        }

        public GUIBase AddSplitter(eGUIDirection _direction, int _column, int _row)
        {
            GUIBase splitter = new GUIBase { Name = "splitter" };
            AddChildGadget(splitter);
            return splitter;
        }
    }

    public partial class GridLayout
    {
        /// <summary>"300" is pixels, "50%" a percentage.</summary>
        public static GridLayout Parse(string _text)
        {
            string text = _text.Trim();
            if (text.EndsWith("%"))
                return new GridLayout(float.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture), eGridLayoutMode.PERCENTAGE);
            return new GridLayout(float.Parse(text, CultureInfo.InvariantCulture), eGridLayoutMode.PIXELS);
        }

        public override string ToString()
        {
            return Size.ToString(CultureInfo.InvariantCulture) + (Mode == eGridLayoutMode.PERCENTAGE ? "%" : "");
        }
    }

    public partial class Window
    {
        private GUIBase m_clientPanel;

        public string[] LocaliseArgs { get; set; }
        /// <summary>The window's client area, which holds its content.</summary>
        public GUIBase ClientPanel
        {
            get
            {
                if (m_clientPanel == null)
                    AddChildGadget(m_clientPanel = new GUIBase { Name = "client_panel" });
                return m_clientPanel;
            }
        }
        public eWindowFlags WindowFlags { get; set; }
        public WeakEvent<EmptyCallback> OnRestoreWindow;
        /// <summary>Raised by a window that built its gadgets from a layout itself.</summary>
        public WeakEvent<EmptyCallback> OnLayoutCreated = new WeakEvent<EmptyCallback>();
    }

    /// <summary>What a module asks of the window manager it was given.</summary>
    public interface IWindowInterface
    {
        IList<IGadget> CreateLayout(string _name);
        void SetFocus(Window _window, bool _focus = true, bool _center = false, bool _flash = false);
        void SetOwner(Window _window);
    }

    public partial class WindowManager : IWindowInterface
    {
        public static WeakEvent<FocusChangeCallback> OnFocusChange;

        public GUIBase ActiveGadget { get; private set; }
        public GUIBase ActiveWindow => Focus;
        public TabItem CurrentWorkspace { get; set; } = new TabItem { Name = "workspace" };
        private readonly List<WorkspaceChain> m_chains = new List<WorkspaceChain>();

        /// <summary>Keyboard focus moves to the gadget (and to its window).</summary>
        public void SetFocus(GUIBase _gadget, bool _focus = true, bool _center = false, bool _flash = false)
        {
            if (_gadget is Window window)
                SetFocus(window, _focus, _center, _flash);
            if (_focus)
                ActiveGadget = _gadget;
            OnFocusChange?.Throw(ActiveGadget, Focus);
        }

        public void PanToGadget(GUIBase _gadget) { }

        /// <summary>A window docked in a workspace starts a chain there.</summary>
        public void AddChainRoot(GUIBase _window, TabItem _workspace)
        {
            (_workspace ?? CurrentWorkspace).AddChildGadget(_window);
            m_chains.Add(new WorkspaceChain(_window));
            if (_window is Window window)
                AddWindow(window);
        }

        public WorkspaceChain FindParentChain(GUIBase _gadget)
        {
            return m_chains.FirstOrDefault(c => c.Root == _gadget);
        }

        /// <summary>Opens a tab on the studio desktop with the given title.</summary>
        public TabItem OpenDesktopTab(string _title)
        {
            TabItem tab = OpenLocalisedDesktopTab(_title, true);
            tab.Label = _title;
            return tab;
        }

        public void RegisterToolbar(GUIBase _toolbar) { }
        public void RemoveToolbar() { }
        public void TransferGadgetMouseEvents(GUIBase _gadget) { }
    }

    /// <summary>Windows docked together in a workspace.</summary>
    public class WorkspaceChain
    {
        public GUIBase Root { get; private set; }
        public float Width { get; set; } = 640f;
        public WorkspaceChain(GUIBase _root) { Root = _root; }

        public void RestoreWorkspaceChainInfo(WorkspaceChainInfo _info) { Width = _info.Width; }
    }

    /// <summary>The saved state of a workspace chain (written to and read from a project layout).</summary>
    public class WorkspaceChainInfo
    {
        public string NodeName { get; private set; }
        public float Width { get; set; } = 640f;

        public WorkspaceChainInfo(string _nodeName) { NodeName = _nodeName; }
        public WorkspaceChainInfo(WorkspaceChain _chain, string _nodeName) : this(_nodeName) { Width = _chain.Width; }

        public void SaveLayout(XmlDocument _doc, XmlElement _parent)
        {
            XmlElement node = _doc.CreateElement(NodeName);
            node.SetAttribute("width", Width.ToString(CultureInfo.InvariantCulture));
            _parent.AppendChild(node);
        }

        public void LoadLayout(XmlNode _node)
        {
            string width = _node.Attributes?["width"]?.Value;
            if (width != null)
                Width = float.Parse(width, CultureInfo.InvariantCulture);
        }
    }

    [Flags]
    public enum SystemFlags
    {
        None = 0,
        HasDragPressed = 1,
    }

    public static partial class GUILayout
    {
        public static float DPIPixelToScreenConversion { get; set; } = 1f;
    }
}

namespace SolbeTec.GUI.Styles
{
    public partial class GUIStyle
    {
        /// <summary>Folder the GUI images are found in (default: GUI next to this assembly).</summary>
        public static string GUIFolder { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "GUI");
        public static string ResolveGUIPath(string _path) { return System.IO.Path.Combine(GUIFolder, _path); }
    }
}

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>A window that pops up over its owner.</summary>
    public class PopupWindow : GUI.Window
    {
        protected string m_clientStyle;
        public bool CloseOnFocusLost { get; set; }
        public bool DestroyOnClose { get; set; } = true;
        /// <summary>Asked before the window closes; any false keeps it open.</summary>
        public Func<bool> TestCanClose;

        public void ActivateAtMouse()
        {
            WindowManager.Main.AddWindow(this);
            WindowManager.Main.SetFocus(this);
        }

        public void ActivateAt(point _position, GUIBase _relativeTo, bool _focus)
        {
            ActivateAtMouse();
        }
    }

    public partial class Button
    {
        public WeakEvent<ButtonStateCallback> OnButtonStateChange;
        private bool m_pressed;
        public object FontIcon { get; set; }
        public Colour IconColour { get; set; }

        /// <summary>Setting it raises OnButtonStateChange when the state changes.</summary>
        public bool Pressed
        {
            get { return m_pressed; }
            set
            {
                if (m_pressed == value)
                    return;
                m_pressed = value;
                OnButtonStateChange?.Throw(value);
            }
        }

        /// <summary>A click from code: as the user's click.</summary>
        public virtual void ClickButton() { Click(); }
    }

    /// <summary>A button that stays pressed until clicked again.</summary>
    public class ToggleButton : Button
    {
        public override void ClickButton()
        {
            if (Deactivated)
                return;
            Pressed = !Pressed;
            Click();
        }
    }

    public partial class TextBox
    {
        /// <summary>The user enters a value: it is kept, written to the bound property and reported.</summary>
        public void EnterValue(string _text)
        {
            if (Deactivated)
                return;
            Text = _text;
            WriteBoundValue(_text);
            OnValueChanged?.Throw(_text);
        }

        protected override void ModelChanged()
        {
            object value = ReadBoundValue();
            if (value != null)
                Text = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A text box for numbers.</summary>
    public class NumericTextBox : TextBox
    {
    }

    public partial class ListBox
    {
        public bool DisableHighlightRendering { get; set; }
        public void AddListItem(GUIBase _item) { AddItem(_item); }
    }

    public class Image : GUIBase
    {
        public string ImagePath { get; set; }
    }

    /// <summary>The tab strip a tab sits in.</summary>
    public class TabControl : GUIBase
    {
        public TabItem ActiveTab { get; set; }
        public IReadOnlyList<TabItem> Tabs => Children.OfType<TabItem>().ToList();

        public void AddTab(TabItem _tab)
        {
            AddChildGadget(_tab);
            ActiveTab = _tab;
        }

        /// <summary>Closes the tab: OnTabClosing is raised, then the tab is destroyed.</summary>
        public void CloseTab(TabItem _tab)
        {
            _tab.OnTabClosing?.Throw();
            if (ActiveTab == _tab)
                ActiveTab = null;
            _tab.Destroy();
            ActiveTab = ActiveTab ?? Tabs.LastOrDefault();
        }
    }

    public partial class TabItem
    {
        private static readonly TabControl ms_desktop = new TabControl { Name = "desktop" };
        public bool EditingTitle { get; private set; }
        public WeakEvent<EmptyCallback> OnTabClosing;
        /// <summary>The title shown on the tab.</summary>
        public string Label { get { return Caption; } set { Caption = value; } }
        /// <summary>The tab strip; a tab not in one belongs to the desktop's.</summary>
        public TabControl TabControlGadget
        {
            get
            {
                if (Parent == null && !Destroyed)
                    ms_desktop.AddTab(this);
                return Parent as TabControl;
            }
        }
        public GUIBase TabPanel => this;

        public void EditTabTitle() { EditingTitle = true; }
        public void ActivateTab() { if (TabControlGadget != null) TabControlGadget.ActiveTab = this; }

        public GUIBase GetParentWindow()
        {
            GUIBase g = Parent;
            while (g != null && !(g is GUI.Window))
                g = g.Parent;
            return g;
        }
    }
}
