// Stand-in for the studio host's GUI toolkit (SolbeTec.GUI.*), the part the drag-and-drop maker
// (002) calls: alignment inputs, gadget geometry, saving gadgets to layout XML and reading them back,
// destroy, the drag-and-drop events and the window flags. Headless: nothing is drawn; a user's
// action is a method call that raises the gadget's events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI
{
    public enum eGUIAlignmentMode
    {
        ALIGN_PIXEL,
        ALIGN_PERCENT,
        FIXED = ALIGN_PIXEL,
        PIXEL = ALIGN_PIXEL,
        PIXELS = ALIGN_PIXEL,
        SIZE = ALIGN_PIXEL,
        PERCENTAGE = ALIGN_PERCENT,
        Pixels = ALIGN_PIXEL,
    }

    [Flags]
    public enum eResizeFlags
    {
        NONE = 0,
        LEFT = 1,
        TOP = 2,
        RIGHT = 4,
        BOTTOM = 8,
    }

    [Flags]
    public enum eWindowFlags
    {
        NONE = 0,
        TITLE = 1,
        CAPTION = 2,
        CLOSE = 4,
        DRAGGABLE = 8,
        MINIMISE = 16,
        RESIZABLE = 32,
        RESIZE = RESIZABLE,
        BLOCK_INPUT = 64,
        AlwaysOnTop = 128,
    }

    public enum eGridResizeMode
    {
        NONE,
        WIDTH,
        HEIGHT,
        BOTH,
    }

    public enum eGUIArea
    {
        Window,
        Content,
    }

    public delegate void GadgetDroppedCallback(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY);
    public delegate bool WillAcceptDragCallback(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY);
    public delegate GUIBase PreviewDropTargetCallback(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY);

    /// <summary>What a layout is made of: a gadget that can write itself into a layout document.</summary>
    public interface IGadget
    {
        void Save(XmlElement _parent, XmlDocument _document);
    }

    /// <summary>
    /// One position or size value: pixels (ALIGN_PIXEL) or percent of the parent (ALIGN_PERCENT).
    /// Written "12px" / "50%".
    /// </summary>
    public class GUIAlignmentInput
    {
        public float value;
        public eGUIAlignmentMode mode;
        public bool scaled;

        public GUIAlignmentInput(GUIAlignmentInput _other)
        {
            value = _other.value;
            mode = _other.mode;
            scaled = _other.scaled;
        }

        public GUIAlignmentInput(float _value, eGUIAlignmentMode _mode = eGUIAlignmentMode.ALIGN_PIXEL, bool _scaled = true)
        {
            value = _value;
            mode = _mode;
            scaled = _scaled;
        }

        /// <summary>Reads "12", "12px" or "50%"; an empty text is no value (null).</summary>
        public static GUIAlignmentInput Parse(string _text)
        {
            if (string.IsNullOrWhiteSpace(_text))
                return null;
            string text = _text.Trim();
            eGUIAlignmentMode mode = eGUIAlignmentMode.ALIGN_PIXEL;
            if (text.EndsWith("%"))
            {
                mode = eGUIAlignmentMode.ALIGN_PERCENT;
                text = text.Substring(0, text.Length - 1);
            }
            else if (text.EndsWith("px"))
                text = text.Substring(0, text.Length - 2);
            return new GUIAlignmentInput(float.Parse(text, CultureInfo.InvariantCulture), mode, false);
        }

        public override string ToString()
        {
            return value.ToString(CultureInfo.InvariantCulture) + (mode == eGUIAlignmentMode.ALIGN_PERCENT ? "%" : "px");
        }
    }

    /// <summary>Converts positions between a gadget's parent space and its own space.</summary>
    public partial class GadgetLayout
    {
        private readonly GUIBase m_gadget;

        public GadgetLayout(GUIBase _gadget)
        {
            m_gadget = _gadget;
        }

        /// <summary>A position relative to the gadget's parent, moved into the gadget's child space.</summary>
        public void ConvertRelativePositionToChildSpace(float _x, float _y, out float _childX, out float _childY)
        {
            rect bounds = m_gadget.CalculateBounds();
            _childX = _x - bounds.x;
            _childY = _y - bounds.y;
        }

        /// <summary>A position in the gadget's child space, moved to its parent's space.</summary>
        public void ConvertRelativePositionToGadgetOrigin(float _x, float _y, out float _originX, out float _originY)
        {
            rect bounds = m_gadget.CalculateBounds();
            _originX = _x + bounds.x;
            _originY = _y + bounds.y;
        }
    }

    public static partial class GUILayout
    {
        /// <summary>Widens _minMax (left, top, right, bottom) by each gadget's bounds.</summary>
        public static void CalculateBounds(List<GUIBase> _gadgets, eGUIArea _area, float[] _minMax)
        {
            foreach (GUIBase gadget in _gadgets)
            {
                rect bounds = gadget.CalculateBounds();
                _minMax[0] = Math.Min(_minMax[0], bounds.left);
                _minMax[1] = Math.Min(_minMax[1], bounds.top);
                _minMax[2] = Math.Max(_minMax[2], bounds.right);
                _minMax[3] = Math.Max(_minMax[3], bounds.bottom);
            }
        }
    }

    /// <summary>Headless text drawing: the texts drawn in the last frames are kept, nothing is shown.</summary>
    public static class TextRenderer
    {
        public static readonly List<string> Drawn = new List<string>();

        public static void DrawText(string _text, float _x, float _y, object _font, object _horizontalAlign, object _verticalAlign, Colour _colour)
        {
            lock (Drawn)
            {
                if (Drawn.Count > 100)
                    Drawn.RemoveAt(0);
                Drawn.Add(_text);
            }
        }
    }

    public partial class GUIBase : GUIStyle, IGadget
    {
        private GadgetLayout m_layout;
        private bool m_layoutDirty;

        public bool Destroyed { get; private set; }
        public bool RequestDisabled { get; set; }
        public Colour ContentColour { get; set; }

        public WeakEvent<MouseCallback> OnMouseUp;
        public WeakEvent<MouseCallback> OnMouseOver;
        public WeakEvent<GadgetDroppedCallback> OnGadgetDropped;
        public WeakEvent<WillAcceptDragCallback> OnWillAcceptDragGadget;
        public WeakEvent<PreviewDropTargetCallback> OnPreviewDropTarget;

        public GUIBase parent { get { return Parent; } }
        public IList<GUIBase> ChildGadgets { get { return Children; } }
        /// <summary>Gadgets a composite gadget holds besides its children (grid cells); none by default.</summary>
        public virtual IEnumerable<GUIBase> Gadgets { get { return Enumerable.Empty<GUIBase>(); } }
        public GadgetLayout Layout { get { return m_layout ?? (m_layout = new GadgetLayout(this)); } }

        public void AddChildGadget(GUIBase _child)
        {
            AddChildGadget(_child, -1);
        }

        /// <summary>Adds the child (taking it from its old parent); _fill makes it fill this gadget.</summary>
        public void AddChildGadget(GUIBase _child, bool _fill)
        {
            AddChildGadget(_child);
            if (_fill)
            {
                _child.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.ALIGN_PERCENT);
                _child.Height = new GUIAlignmentInput(100, eGUIAlignmentMode.ALIGN_PERCENT);
            }
        }

        /// <summary>Adds the child at the index (-1: at the end).</summary>
        public virtual void AddChildGadget(GUIBase _child, int _index)
        {
            if (_child == null)
                return;
            _child.RemoveFromParent();
            AddChild(_child);
            if (_index >= 0 && _index < Children.Count - 1)
            {
                Children.Remove(_child);
                Children.Insert(_index, _child);
            }
            DirtyLayout();
        }

        public void RemoveFromParent()
        {
            if (Parent != null)
            {
                Parent.DirtyLayout();
                Parent.RemoveChild(this);
            }
        }

        /// <summary>Destroys the gadget and its children: each raises OnDestroyed once.</summary>
        public virtual void Destroy()
        {
            if (Destroyed)
                return;
            Destroyed = true;
            foreach (GUIBase child in Children.ToList())
                child.Destroy();
            RaiseDestroyed();
        }

        public GUIBase FindGadget(string _name, bool _recursive = true)
        {
            return FindGadget<GUIBase>(_name, _recursive);
        }

        public void DirtyLayout()
        {
            m_layoutDirty = true;
        }

        /// <summary>Lays out this gadget and its children again (headless: only clears the dirty flag).</summary>
        public void UpdateLayout(bool _force, bool _recurse, object _area, object _parentArea, object _style)
        {
            m_layoutDirty = false;
            foreach (GUIBase child in Children)
                child.UpdateLayout(_force, _recurse, null, null, null);
        }

        private static float Resolve(GUIAlignmentInput _input, float _parentSize)
        {
            if (_input == null)
                return 0;
            return _input.mode == eGUIAlignmentMode.ALIGN_PERCENT ? _parentSize * _input.value / 100f : _input.value;
        }

        /// <summary>
        /// Bounds in the parent's space: Left/Top (or Right/Bottom from the far edge), Width/Height
        /// in pixels or percent of the parent, margins added to the position.
        /// </summary>
        public rect CalculateBounds()
        {
            float parentW = ContentArea.w, parentH = ContentArea.h;
            if (Parent != null)
            {
                rect p = Parent.CalculateBounds();
                parentW = p.w;
                parentH = p.h;
            }
            float w = Width != null ? Resolve(Width, parentW) : parentW;
            float h = Height != null ? Resolve(Height, parentH) : parentH;
            float x = Left != null ? Resolve(Left, parentW) : (Right != null ? parentW - Resolve(Right, parentW) - w : 0);
            float y = Top != null ? Resolve(Top, parentH) : (Bottom != null ? parentH - Resolve(Bottom, parentH) - h : 0);
            x += Resolve(MarginLeft, parentW);
            y += Resolve(MarginTop, parentH);
            return new rect(x, y, w, h, true);
        }

        /// <summary>The user drags gadgets onto this one and lets go: accepted drops reach the drop target.</summary>
        public bool DropGadgets(List<GUIBase> _dragGadgets, float _x, float _y)
        {
            if (OnWillAcceptDragGadget != null && !(bool)(OnWillAcceptDragGadget.Throw(_dragGadgets, _x, _y) ?? false))
                return false;
            GUIBase target = this;
            if (OnPreviewDropTarget != null)
                target = (GUIBase)OnPreviewDropTarget.Throw(_dragGadgets, _x, _y) ?? this;
            target.OnGadgetDropped?.Throw(_dragGadgets, _x, _y);
            return true;
        }

        #region Layout XML
        private static readonly string[] ms_alignmentNames = { "Left", "Top", "Right", "Bottom", "MarginLeft", "MarginTop", "MarginRight", "MarginBottom", "Width", "Height", "MinWidth", "MinHeight" };

        /// <summary>
        /// Writes this gadget (element named after its class, with its name, style, alignment and
        /// the gadget's own saved properties) and its children under _parent.
        /// </summary>
        public virtual void Save(XmlElement _parent, XmlDocument _document)
        {
            XmlElement element = _document.CreateElement(GetType().Name);
            if (!string.IsNullOrEmpty(Name))
                element.SetAttribute("name", Name);
            if (!string.IsNullOrEmpty(StyleName))
                element.SetAttribute("style", StyleName);
            foreach (string alignment in ms_alignmentNames)
            {
                GUIAlignmentInput value = (GUIAlignmentInput)typeof(GUIStyle).GetProperty(alignment).GetValue(this);
                if (value != null)
                    element.SetAttribute(alignment, value.ToString());
            }
            foreach (KeyValuePair<string, string> pair in SaveProperties())
            {
                if (pair.Value != null)
                    element.SetAttribute(pair.Key, pair.Value);
            }
            _parent.AppendChild(element);
            foreach (GUIBase child in SavedChildren())
                child.Save(element, _document);
        }

        /// <summary>Children written to a layout (by default all of them).</summary>
        protected virtual IEnumerable<GUIBase> SavedChildren()
        {
            return Children;
        }

        /// <summary>The gadget's own properties written as attributes (name, text form).</summary>
        protected virtual IEnumerable<KeyValuePair<string, string>> SaveProperties()
        {
            yield break;
        }

        /// <summary>Reads back what Save wrote (LayoutDefinition calls this on each gadget it builds).</summary>
        internal void LoadAttributes(XElement _element)
        {
            StyleName = (string)_element.Attribute("style") ?? StyleName;
            foreach (string alignment in ms_alignmentNames)
            {
                XAttribute attribute = _element.Attribute(alignment);
                if (attribute != null)
                    typeof(GUIStyle).GetProperty(alignment).SetValue(this, GUIAlignmentInput.Parse(attribute.Value));
            }
            LoadProperties(_element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
        }

        protected virtual void LoadProperties(Dictionary<string, string> _attributes)
        {
        }

        /// <summary>Sets a public property from its text form (enums, numbers, bools, strings, colours).</summary>
        protected static void SetFromString(object _target, PropertyInfo _property, string _text)
        {
            Type type = _property.PropertyType;
            object value;
            if (type == typeof(string))
                value = _text;
            else if (type.IsEnum)
                value = Enum.Parse(type, _text);
            else if (type == typeof(Colour))
                value = new Colour(_text);
            else if (type == typeof(GUIAlignmentInput))
                value = GUIAlignmentInput.Parse(_text);
            else
                value = Convert.ChangeType(_text, type, CultureInfo.InvariantCulture);
            _property.SetValue(_target, value);
        }

        protected static string ToText(object _value)
        {
            if (_value == null)
                return null;
            if (_value is IFormattable formattable && !(_value is Enum))
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (_value is Colour colour)
                return colour.ToString();
            return _value.ToString();
        }
        #endregion
    }

    public partial class Grid
    {
        public int Columns { get; private set; } = 1;
        public int Rows { get; private set; } = 1;
        public GridLayout[] GridColumnLayout { get; set; }
        public GridLayout[] GridRowLayout { get; set; }
        public eGridResizeMode GridResizeMode { get; set; }

        public Grid()
        {
        }

        public Grid(int _columns, int _rows, string _styleName)
        {
            Columns = _columns;
            Rows = _rows;
            StyleName = _styleName;
        }

        /// <summary>Puts the gadget into the cell at row/column, spanning rows/columns.</summary>
        public void AddChildGadget(GUIBase _child, int _row, int _column, int _rowSpan, int _columnSpan)
        {
            AddChildGadget(_child);
        }
    }

    public partial class Window
    {
        public eWindowFlags Flags { get; private set; }
        public string Title { get; set; }
        /// <summary>Localisation key (or text) of the title.</summary>
        public string LocaliseTitle { get; set; }
        public TitleBar WindowTitleBar { get; } = new TitleBar { Height = new GUIAlignmentInput(24) };
        public WeakEvent<EmptyCallback> OnCloseBegin;

        public Window()
        {
        }

        public Window(eWindowFlags _flags)
        {
            Flags = _flags;
        }

        /// <summary>Destroys the window at once: it leaves the window manager without closing.</summary>
        public override void Destroy()
        {
            WindowManager.Main.Forget(this);
            base.Destroy();
        }
    }

    public partial class WindowManager
    {
        private readonly Dictionary<int, string> m_cursors = new Dictionary<int, string>();
        private int m_nextCursor;
        private readonly Dictionary<string, float> m_progressBars = new Dictionary<string, float>();
        private readonly List<Window> m_owned = new List<Window>();

        /// <summary>Progress bars shown, by name, with their progress (removed when completed).</summary>
        public IReadOnlyDictionary<string, float> ProgressBars { get { lock (m_progressBars) return new Dictionary<string, float>(m_progressBars); } }

        internal void Forget(Window _window)
        {
            lock (m_windows)
                m_windows.Remove(_window);
            if (Focus == _window)
                Focus = null;
        }

        /// <summary>Pushes a mouse cursor; the id removes it again.</summary>
        public int AddCursor(string _cursorName)
        {
            m_cursors[m_nextCursor] = _cursorName;
            return m_nextCursor++;
        }

        public void RemoveCursor(int _id)
        {
            m_cursors.Remove(_id);
        }

        public void UpdateProgressBar(string _name, float _progress, string[] _arguments = null)
        {
            lock (m_progressBars)
                m_progressBars[_name] = _progress;
        }

        public void CompleteProgressBar(string _name)
        {
            lock (m_progressBars)
                m_progressBars.Remove(_name);
        }

        /// <summary>Marks the window as owned by the studio's main window.</summary>
        public void SetOwner(Window _window)
        {
            if (!m_owned.Contains(_window))
                m_owned.Add(_window);
        }

        /// <summary>Builds the gadget a layout XML element describes.</summary>
        public IGadget CreateGadget(XmlElement _element)
        {
            if (_element == null)
                return null;
            XElement wrapper = new XElement("Layout", XElement.Parse(_element.OuterXml));
            return new Layout.LayoutDefinition(null, wrapper).Create().FirstOrDefault();
        }

        /// <summary>Opens a tab on the studio desktop titled by the localisation key.</summary>
        public TabItem OpenLocalisedDesktopTab(string _localisedTitle, bool _closable)
        {
            TabItem tab = new TabItem { Name = _localisedTitle, Caption = _localisedTitle, Closable = _closable };
            Panels.DesktopTabs.Add(tab);
            return tab;
        }
    }
}

namespace SolbeTec.GUI.Styles
{
    /// <summary>Position, size and margins of a gadget (null: not set).</summary>
    public partial class GUIStyle
    {
        public GUIAlignmentInput Left { get; set; }
        public GUIAlignmentInput Top { get; set; }
        public GUIAlignmentInput Right { get; set; }
        public GUIAlignmentInput Bottom { get; set; }
        public GUIAlignmentInput MarginLeft { get; set; }
        public GUIAlignmentInput MarginTop { get; set; }
        public GUIAlignmentInput MarginRight { get; set; }
        public GUIAlignmentInput MarginBottom { get; set; }
        public GUIAlignmentInput Width { get; set; }
        public GUIAlignmentInput Height { get; set; }
        public GUIAlignmentInput MinWidth { get; set; }
        public GUIAlignmentInput MinHeight { get; set; }
    }
}

namespace SolbeTec.GUI.Panels
{
    /// <summary>The tabs open on the studio desktop; a closed tab is destroyed.</summary>
    public static class DesktopTabs
    {
        private static readonly List<TabItem> ms_tabs = new List<TabItem>();

        public static IReadOnlyList<TabItem> Tabs { get { lock (ms_tabs) return ms_tabs.ToList(); } }

        internal static void Add(TabItem _tab)
        {
            lock (ms_tabs)
                ms_tabs.Add(_tab);
        }

        /// <summary>The user closes the tab.</summary>
        public static void Close(TabItem _tab)
        {
            lock (ms_tabs)
                ms_tabs.Remove(_tab);
            _tab.Destroy();
        }
    }
}
