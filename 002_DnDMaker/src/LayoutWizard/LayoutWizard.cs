/*
 * Open builds the wizard window once, hooks its three buttons and then refills the rows from the
 * JSON file kept for the action, so reopening for another action reuses the window but replaces
 * the rows. m_items holds the rows in order, mirrored in the stack_args panel. Generate reads that
 * order to build the layout and writes it to the file. Load returns rows made without their
 * constructor, holding only Serialized_* values; ShowItems copies those into fresh rows, which are
 * the ones BuildLayout reads. RegenerateLayouts goes through the same ShowItems and BuildLayout
 * path, leaving m_action and m_items set to the last action it handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace DnDMaker.LayoutWizard
{
    /// <summary>
    /// Builds an action's layout from a list of arguments: one row per argument (caption, type,
    /// relative, temporary and the type's properties). Generate stacks one gadget per row (plus an
    /// is-relative gadget for relative rows) in a DnD stack panel and hands it to the caller. The
    /// rows are kept per action in the library's Wizard folder, so layouts can be regenerated.
    /// </summary>
    internal class LayoutWizard
    {
        /// <summary>
        /// Every layout row, whether a gadget or an is-relative gadget, is 30 pixels tall. For
        /// example, three arguments with one of them relative give 4 rows and a 120-pixel panel.
        /// </summary>
        private const int ROW_HEIGHT = 30;
        private const int LAYOUT_WIDTH = 300;

        private readonly DnDMakerModule m_module;
        /// <summary>
        /// The list position of a row becomes its GroupIndex and its fallback tag "argN", so
        /// reordering rows changes both.
        /// </summary>
        private readonly List<LayoutWizArgItem> m_items = new List<LayoutWizArgItem>();
        private Window m_window;
        private GUIBase m_argPanel;
        private Action<IDnDGadgetBase> m_onGenerate;
        /// <summary>
        /// Set by Open and overwritten by RegenerateLayouts, so a later Generate saves under
        /// whichever action was set last.
        /// </summary>
        private DnD.DnDAction m_action;

        public LayoutWizard(DnDMakerModule _module)
        {
            m_module = _module;
        }

        public bool IsOpen
        {
            // This is false before the first Open, when the layout gave no window, and once the
            // window is closing, closed or destroyed; Open then builds a new window.
            get { return m_window != null && !m_window.Destroyed && !m_window.Closing && !m_window.Closed; }
        }

        public void Focus()
        {
            if (IsOpen)
                m_module.Ide.WindowManager.SetFocus(m_window, true);
        }

        /// <summary>
        /// Shows the wizard for the action, with the rows last generated for it. Generate hands the
        /// new layout to _onGenerate.
        /// </summary>
        public void Open(Action<IDnDGadgetBase> _onGenerate, DnD.DnDAction _action)
        {
            m_onGenerate = _onGenerate;
            m_action = _action;

            if (!IsOpen)
            {
                IList<IGadget> gadgets = m_module.Ide.WindowManager.CreateLayout("DnDMaker_LayoutWizard");
                // The layout's first gadget has to be a Window. Otherwise Open returns after the
                // popup, with the callback and action already stored.
                m_window = gadgets == null ? null : gadgets.FirstOrDefault() as Window;
                if (m_window == null)
                {
                    m_module.ShowPopUp("DnDMaker_CantShowWizard");
                    return;
                }

                // When stack_args is missing this is null, and AddArgument and Move then update
                // only m_items.
                m_argPanel = m_window.FindGadget("stack_args", true);
                // The lambda drops AddArgument's return value so that it fits Hook's Action
                // parameter.
                Hook("btn_addarg", () => AddArgument());
                Hook("btn_generate", Generate);
                Hook("btn_close", Close);

                m_module.Ide.WindowManager.AddWindow(m_window);
            }

            // This runs for a reused window as well, so the previous action's rows are replaced. A
            // null from Load leaves the wizard empty.
            ShowItems(Load(_action));
            Focus();
        }

        private void Hook(string _name, Action _action)
        {
            // A button missing from the layout is skipped without an error.
            Button button = m_window.FindGadget<Button>(_name, true);
            if (button != null)
                button.OnButtonClick += delegate () { _action(); };
        }

        public void Close()
        {
            if (IsOpen)
                m_window.Close(eWindowCloseReason.USER);
        }

        /// <summary>Adds an empty argument row at the end.</summary>
        public LayoutWizArgItem AddArgument()
        {
            LayoutWizArgItem item = new LayoutWizArgItem(m_module);
            // When the row has no GUI form, nothing is added and null is returned; ShowItems skips
            // such a row.
            if ((GUIBase)item == null)
                return null;

            // The handlers capture the row itself, so Move looks up its current index rather than
            // the index it had when it was created.
            item.OnRequestMove += delegate (LayoutWizArgItem.MoveDir _dir) { Move(item, _dir); };
            item.OnRemove += delegate () { m_items.Remove(item); };

            m_items.Add(item);
            if (m_argPanel != null)
                m_argPanel.AddChildGadget(item);
            return item;
        }

        public IList<LayoutWizArgItem> Items
        {
            get { return m_items; }
        }

        private void Move(LayoutWizArgItem _item, LayoutWizArgItem.MoveDir _dir)
        {
            int index = m_items.IndexOf(_item);
            int target = _dir == LayoutWizArgItem.MoveDir.Up ? index - 1 : index + 1;
            // IndexOf gives -1 for a row that is not in the list. Moving the first row up gives
            // target -1 and moving the last row down gives Count; both leave the list unchanged.
            if (index < 0 || target < 0 || target >= m_items.Count)
                return;

            m_items.RemoveAt(index);
            m_items.Insert(target, _item);
            if (m_argPanel != null)
                m_argPanel.AddChildGadget(_item, target);
        }

        /// <summary>Builds the layout from the rows, keeps the rows for the action and hands the layout on.</summary>
        public void Generate()
        {
            // Without an action there is no file name to save the rows under, so nothing is built.
            if (m_action == null)
            {
                m_module.ShowPopUp("DnDMaker_NotEditingAction");
                return;
            }

            // The layout is built before Save, and Save then calls Serialize on each row that has
            // a gadget.
            IDnDGadgetBase layout = BuildLayout(m_items);
            Save(m_action, m_items);

            if (m_onGenerate != null)
                m_onGenerate(layout);
        }

        /// <summary>
        /// For each action that can be regenerated and has rows kept from an earlier Generate,
        /// shows its rows and hands the layout built from them to _onLayout. Others are skipped.
        /// </summary>
        public void RegenerateLayouts(IEnumerable<DnD.DnDAction> _actions, Action<DnD.DnDAction, IDnDGadgetBase> _onLayout)
        {
            // The actions are copied to a list before the loop starts calling out to _onLayout.
            foreach (DnD.DnDAction action in _actions.ToList())
            {
                if (!action.CanRegenerateLayout)
                    continue;

                List<LayoutWizArgItem> saved = Load(action);
                if (saved == null)
                    continue;

                // Each pass replaces the shown rows, so after the loop the wizard holds the last
                // regenerated action's rows.
                m_action = action;
                ShowItems(saved);
                // The layout is built from m_items, the rows ShowItems just rebuilt, because the
                // loaded objects have no gadgets.
                _onLayout(action, BuildLayout(m_items));
            }
        }

        private void ShowItems(List<LayoutWizArgItem> _saved)
        {
            // Every current row is detached from its parent and destroyed before the list is
            // cleared.
            foreach (LayoutWizArgItem item in m_items.ToList())
            {
                GUIBase gui = item;
                if (gui != null)
                {
                    gui.RemoveFromParent();
                    gui.Destroy();
                }
            }
            m_items.Clear();

            if (_saved == null)
                return;

            foreach (LayoutWizArgItem saved in _saved)
            {
                LayoutWizArgItem item = AddArgument();
                if (item == null)
                    continue;
                // The gadget is set after the caption and before the flags. Properties come last
                // because ToPropertyTypes reads them from the type of the gadget that SetGadget
                // created.
                item.SetCaption(saved.Serialized_Caption);
                item.SetGadget(saved.Serialized_Gadget);
                item.SetCanBeRelative(saved.Serialized_CanBeRelative);
                item.SetCanBeTemp(saved.Serialized_IsTemp);
                if (saved.Serialized_Properties != null && item.GetGadget() != null)
                    item.AssignGadgetProperties(ToPropertyTypes(item.GetGadget(), saved.Serialized_Properties));
            }
        }

        /// <summary>JSON gives numbers as long/double and enums as numbers: they are turned back into the property types.</summary>
        private static Dictionary<string, object> ToPropertyTypes(IDnDArgumentGadget _gadget, Dictionary<string, object> _values)
        {
            var result = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> pair in _values)
            {
                // The property is looked up by name on the gadget's runtime type. An unknown name
                // gives null, and its value is passed on unconverted.
                PropertyInfo property = _gadget.GetType().GetProperty(pair.Key);
                object value = pair.Value;
                try
                {
                    // For example, a long 5 read from JSON for an int property becomes int 5
                    // through Convert.ChangeType. A long 2 for an enum property becomes the member
                    // with value 2. A nested object arrives as a JToken and goes through ToObject.
                    if (property != null && value != null && !property.PropertyType.IsInstanceOfType(value))
                    {
                        if (property.PropertyType.IsEnum)
                            value = Enum.ToObject(property.PropertyType, value);
                        else if (value is JToken token)
                            value = token.ToObject(property.PropertyType);
                        else
                            value = Convert.ChangeType(value, property.PropertyType);
                    }
                }
                catch (Exception)
                {
                    // Left as read; AssignGadgetProperties skips a value that does not fit.
                }
                // The value is kept under its key whether or not it was converted.
                result[pair.Key] = value;
            }
            return result;
        }

        private static IDnDGadgetBase BuildLayout(IList<LayoutWizArgItem> _items)
        {
            DnDStackPanel panel = new DnDStackPanel();
            int rows = 0;

            for (int i = 0; i < _items.Count; ++i)
            {
                IDnDArgumentGadget source = _items[i].GetGadget();
                // A row with no type chosen adds no layout row, but i still advances. So if row 0
                // has no gadget, row 1 gets GroupIndex 1 and the fallback tag "arg1".
                if (source == null)
                    continue;

                // A fresh gadget with the row's values, so the row keeps editing its own.
                IDnDArgumentGadget gadget = (IDnDArgumentGadget)Activator.CreateInstance(source.GetType());
                // Only the editable properties are copied to the new gadget; any others keep the
                // fresh instance's defaults.
                foreach (PropertyInfo property in source.GetEditableProperties())
                    property.SetValue(gadget, property.GetValue(source));

                // A caption "Move Speed" gives the tag "movespeed". A caption starting with a
                // digit, such as "2nd", or one with no letters or digits at all, falls back to
                // "arg" plus the row index.
                string tag = _items[i].GetTagName(i);
                gadget.TagName = tag;
                gadget.GroupIndex = i;

                DnDArgumentGadget argument = gadget as DnDArgumentGadget;
                // An empty caption leaves the gadget's own caption in place.
                if (argument != null && !string.IsNullOrEmpty(_items[i].GetCaption()))
                    argument.Caption = _items[i].GetCaption();

                DnDExpressionInput expression = gadget as DnDExpressionInput;
                if (expression != null)
                    expression.IsTemp = _items[i].GetCanBeTemp();

                AddRow(panel, (GUIBase)gadget, rows++);

                if (_items[i].GetCanBeRelative())
                    AddRow(panel, new DnDIsRelative { TagName = tag + "_relative", GroupIndex = i }, rows++);
            }

            panel.Width = new GUIAlignmentInput(LAYOUT_WIDTH, eGUIAlignmentMode.ALIGN_PIXEL, true);
            // Math.Max keeps the panel at least one row high, so a layout with no gadgets is still
            // 30 pixels tall.
            panel.Height = new GUIAlignmentInput(Math.Max(1, rows) * ROW_HEIGHT, eGUIAlignmentMode.ALIGN_PIXEL, true);
            return panel;
        }

        private static void AddRow(DnDStackPanel _panel, GUIBase _gadget, int _row)
        {
            _gadget.Height = new GUIAlignmentInput(ROW_HEIGHT, eGUIAlignmentMode.ALIGN_PIXEL, true);
            _panel.AddChildGadget(_gadget);
        }

        private static string WizardFile(DnD.DnDAction _action)
        {
            // An action named "Jump" maps to "Jump.json" in the wizard directory, still in
            // unexpanded macro form.
            return MacroPath.Combine("${dndmaker_current_wizard_directory}", _action.ActionName + ".json");
        }

        private static void Save(DnD.DnDAction _action, List<LayoutWizArgItem> _items)
        {
            // Serialize fills each row's Serialized_* values before the JSON serializer reads
            // them. Rows without a gadget are neither serialized nor written, so they are missing
            // from the saved file.
            foreach (LayoutWizArgItem item in _items.Where(_i => _i.GetGadget() != null))
                item.Serialize();

            string json = JsonConvert.SerializeObject(_items.Where(_i => _i.GetGadget() != null).ToList(), Formatting.Indented);
            // Each wait blocks until its call finishes, so the directory exists before the write
            // starts and the file is complete when Generate hands on the layout.
            FileSystem.CreateDirectory("${dndmaker_current_wizard_directory}").wait();
            FileSystem.WriteText(WizardFile(_action), json, eFileMode.COMPUTER).wait();
        }

        /// <summary>The rows kept for the action (null when there are none).</summary>
        private static List<LayoutWizArgItem> Load(DnD.DnDAction _action)
        {
            // A null action or an empty action name is treated the same as having no saved file.
            if (_action == null || string.IsNullOrEmpty(_action.ActionName))
                return null;

            // The macro path is expanded and made platform-safe because File.Exists and
            // File.ReadAllText are plain System.IO calls that take a real path.
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(WizardFile(_action)));
            if (!File.Exists(path))
                return null;

            // The rows are read without their constructor (which builds gadgets): only the
            // Serialized_* values are filled.
            var items = new List<LayoutWizArgItem>();
            // Array entries that are not JSON objects are skipped.
            foreach (JObject row in JArray.Parse(File.ReadAllText(path)).OfType<JObject>())
            {
                LayoutWizArgItem item = (LayoutWizArgItem)RuntimeHelpers.GetUninitializedObject(typeof(LayoutWizArgItem));
                JsonConvert.PopulateObject(row.ToString(), item);
                items.Add(item);
            }
            return items;
        }
    }
}
