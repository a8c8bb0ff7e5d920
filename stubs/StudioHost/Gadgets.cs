// Stand-in for the studio host's GUI toolkit (SolbeTec.GUI.*; the host program is not in the
// tree). Headless: gadgets are plain objects that keep what they are given; a user's action is a
// method call (Click, Select, Enter...) that raises the gadget's events. Nothing is drawn: a frame
// runs the post-layout handlers, then each shown gadget's post-render handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI
{
    public delegate void GUICallback(GUIBase _gadget);
    public delegate void EmptyCallback();
    public delegate void RenderCallback(TimeSpan _deltaTime, rect _contentArea);
    public delegate void MouseCallback(float _x, float _y, eMouseButtons _buttons);
    public delegate void GadgetSelectedCallback(GUIBase _gadget, int _index);

    public enum eGridLayoutMode
    {
        PIXELS,
        PERCENTAGE,
        RATIO,
        GRID_PROPORTIONAL_POINTY_PIXELS,
        AUTO_SIZE,
        PERCENTAGE_OF_PARENT,
    }

    public enum eWindowCloseReason
    {
        Default,
        Deactivate,
        PROJECT_CLOSED,
        USER,
        PROGRAMMATIC,
        Module, ModuleAction, ProgramControlled, UserClosed,
    }

    /// <summary>Size of one cell of a grid row.</summary>
    public partial class GridLayout
    {
        public float Size { get; private set; }
        public eGridLayoutMode Mode { get; private set; }

        public GridLayout(float _size, eGridLayoutMode _mode, bool _scaled = true)
        {
            Size = _size;
            Mode = _mode;
        }
    }

    public partial class GUIBase
    {
        public string Name { get; set; }
        public object Tag { get; set; }
        public string StyleName { get; set; }
        public bool Deactivated { get; set; }
        public bool HandleMouseEvents { get; set; } = true;
        public bool RequireRender { get; set; }
        public GUIBase Parent { get; private set; }
        public List<GUIBase> Children { get; } = new List<GUIBase>();
        public rect ContentArea { get; set; } = new rect(0, 0, 640, 480);

        public WeakEvent<RenderCallback> OnPostRender;
        public WeakEvent<MouseCallback> OnMouseDown;
        public WeakEvent<MouseCallback> OnMouseLeftDoubleClick;
        public WeakEvent<GUICallback> OnDestroyed;

        public virtual void AddChild(GUIBase _child)
        {
            _child.Parent = this;
            Children.Add(_child);
        }

        public void RemoveChild(GUIBase _child)
        {
            Children.Remove(_child);
            _child.Parent = null;
        }

        public T FindGadget<T>(string _name, bool _recursive = true) where T : GUIBase
        {
            foreach (GUIBase child in Children)
            {
                if (child.Name == _name && child is T)
                    return (T)child;
            }
            if (_recursive)
            {
                foreach (GUIBase child in Children)
                {
                    T found = child.FindGadget<T>(_name, true);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        /// <summary>Runs this gadget's post-render handlers, then its children's.</summary>
        public void Render(TimeSpan _deltaTime)
        {
            OnPostRender?.Throw(_deltaTime, ContentArea);
            RequireRender = false;
            foreach (GUIBase child in Children.ToList())
                child.Render(_deltaTime);
        }

        /// <summary>The user presses a mouse button on the gadget.</summary>
        public void MouseDown(eMouseButtons _buttons = eMouseButtons.Left)
        {
            OnMouseDown?.Throw(0f, 0f, _buttons);
        }

        internal void RaiseDestroyed()
        {
            OnDestroyed?.Throw(this);
        }
    }

    public partial class Grid : GUIBase
    {
        /// <summary>Adds the gadgets of a layout (from LayoutManager) as children.</summary>
        public void AddLayout(Layout.LayoutDefinition _layout)
        {
            if (_layout == null)
                return;
            foreach (GUIBase gadget in _layout.Create())
                AddChild(gadget);
        }
    }

    public partial class Window : Grid
    {
        public bool Closing { get; private set; }
        public bool Closed { get; private set; }
        public WeakEvent<EmptyCallback> OnCloseComplete;

        /// <summary>Starts closing; the window goes at the end of the next frame.</summary>
        public void Close(eWindowCloseReason _reason = eWindowCloseReason.Default)
        {
            if (Closing || Closed)
                return;
            Closing = true;
            OnCloseBegin?.Throw();
            WindowManager.Main.QueueClose(this);
        }

        internal void FinishClose()
        {
            Closed = true;
            OnCloseComplete?.Throw();
            RaiseDestroyed();
            Closing = false;
        }
    }

    /// <summary>
    /// Keeps the shown windows and runs the frame passes: post-layout handlers, post-render
    /// handlers, then windows that finished closing.
    /// </summary>
    public partial class WindowManager
    {
        public static readonly WindowManager Main = new WindowManager();
        public static WeakEvent<EmptyCallback> OnPostLayout;

        private readonly List<Window> m_windows = new List<Window>();
        private readonly List<Window> m_closing = new List<Window>();

        public Window Focus { get; private set; }
        public IReadOnlyList<Window> Windows { get { lock (m_windows) return m_windows.ToList(); } }

        public IList<IGadget> CreateLayout(string _name)
        {
            return (Layout.LayoutManager.RetrieveLayout(Layout.LayoutManager.RetrieveLayoutID(_name))?.Create() ?? new List<GUIBase>()).ToList<IGadget>();
        }

        public void AddWindow(Window _window, bool _docked = false, bool _modal = false, int _index = -1)
        {
            lock (m_windows)
            {
                if (!m_windows.Contains(_window))
                    m_windows.Insert(_index < 0 || _index > m_windows.Count ? m_windows.Count : _index, _window);
            }
        }

        public void SetFocus(Window _window, bool _focus = true, bool _center = false, bool _flash = false)
        {
            Focus = _focus ? _window : Focus;
        }

        internal void QueueClose(Window _window)
        {
            lock (m_closing)
                m_closing.Add(_window);
        }

        public T Find<T>() where T : Window
        {
            return Windows.OfType<T>().LastOrDefault();
        }

        /// <summary>One headless frame.</summary>
        public void Frame(TimeSpan _deltaTime)
        {
            OnPostLayout?.Throw();
            foreach (Window window in Windows)
                window.Render(_deltaTime);

            List<Window> closing;
            lock (m_closing)
            {
                closing = m_closing.ToList();
                m_closing.Clear();
            }
            foreach (Window window in closing)
            {
                lock (m_windows)
                    m_windows.Remove(window);
                if (Focus == window)
                    Focus = null;
                window.FinishClose();
            }
        }
    }
}

namespace SolbeTec.GUI.Gadgets
{
    public delegate void InputValueChanged(string _value);

    public partial class Label : GUIBase
    {
        public string Caption { get; set; } = string.Empty;
        public string LocalisationCaption { get; set; } = string.Empty;

        public Label() { }

        public Label(string _caption)
        {
            Caption = _caption;
        }
    }

    public class TitleBar : Label
    {
        public string[] LocalisationArguments { get; set; }
    }

    public partial class Button : Label
    {
        public WeakEvent<EmptyCallback> OnButtonClick;

        /// <summary>The user clicks the button; a deactivated button does nothing.</summary>
        public void Click()
        {
            if (!Deactivated)
                OnButtonClick?.Throw();
        }
    }

    public partial class TextBox : GUIBase
    {
        public string Text { get; set; } = string.Empty;
        public WeakEvent<InputValueChanged> OnValueChanged;

        /// <summary>The user types a new value.</summary>
        public void Enter(string _text)
        {
            Text = _text;
            OnValueChanged?.Throw(_text);
        }
    }

    public class MultiLineTextBox : TextBox
    {
    }

    public class FileInputGadget : TextBox
    {
        public bool AppsAsFolder { get; set; } = true;
    }

    public class TableRow : Grid
    {
    }

    public class TableListBox : GUIBase
    {
        public bool MultiSelect { get; set; }
        public List<GUIBase> GadgetSelections { get; } = new List<GUIBase>();
        public WeakEvent<GadgetSelectedCallback> OnGadgetSelected;
        public WeakEvent<EmptyCallback> OnSelectionCleared;

        public IReadOnlyList<TableRow> Rows { get { return Children.OfType<TableRow>().ToList(); } }

        public TableRow AddRow(GUIBase[] _items, GridLayout[] _layout)
        {
            TableRow row = new TableRow();
            foreach (GUIBase item in _items)
                row.AddChild(item);
            AddChild(row);
            return row;
        }

        public void RemoveAllListItems(bool _clearSelection = true)
        {
            foreach (TableRow row in Rows)
                RemoveChild(row);
            GadgetSelections.Clear();
        }

        public void UpdateRowColouring()
        {
            int i = 0;
            foreach (TableRow row in Rows)
                row.StyleName = (i++ % 2 == 0) ? "row_even" : "row_odd";
        }

        /// <summary>The user clicks a row (adding to the selection with _add when MultiSelect).</summary>
        public void Select(int _index, bool _add = false)
        {
            TableRow row = Rows[_index];
            if (!(_add && MultiSelect))
                GadgetSelections.Clear();
            if (!GadgetSelections.Contains(row))
                GadgetSelections.Add(row);
            OnGadgetSelected?.Throw(row, _index);
            row.MouseDown();
        }
    }

    /// <summary>A pop-up menu of buttons attached to gadgets.</summary>
    public partial class ContextMenu : GUIBase
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GUIBase, ContextMenu> ms_attached = new System.Runtime.CompilerServices.ConditionalWeakTable<GUIBase, ContextMenu>();

        /// <summary>The menu a right-click on the gadget opens (null when none).</summary>
        public static ContextMenu Of(GUIBase _gadget)
        {
            ContextMenu menu;
            return ms_attached.TryGetValue(_gadget, out menu) ? menu : null;
        }

        public Button RetrieveEntry(string _name, bool _recursive = true)
        {
            return FindGadget<Button>(_name, _recursive);
        }

        public void AttachToGadget(GUIBase _gadget, bool _rightClick = true)
        {
            ms_attached.AddOrUpdate(_gadget, this);
        }
    }
}
