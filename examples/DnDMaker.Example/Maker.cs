using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Panels;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;

namespace DnDMaker.Example
{
    /// <summary>
    /// What the studio and its user do around the DnD maker, headless: start-up, loading the
    /// plug-in, starting the maker, and the user's clicks, typing, keys and file-dialog answers.
    /// </summary>
    public static class Maker
    {
        public const string ModuleType = "DnDMaker.DnDMakerModule";
        private static bool ms_started;
        public static Assembly Plugin;
        public static PluginConfig Config;

        /// <summary>Starts the studio in the folder (once), with headless file dialogs, and loads the plug-in.</summary>
        public static void Start(string _root)
        {
            if (ms_started)
                return;
            ms_started = true;
            Directory.CreateDirectory(_root);
            // The studio runs from its own folder: the maker reads ./property_to_gadget.xml.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Studio.Start(_root);
            // The studio's cache folder (${system_cache_directory}), under its system folder.
            if (!MacroExpansion.IsDefined("system_cache_directory"))
                MacroExpansion.Add("system_cache_directory", Path.Combine(_root, "system", "Cache"));
            FileDialogs.Install();
            Plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DnDMaker.dll"));
            Type pluginType = Plugin.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Config = PluginManager.Register((IPlugin)Activator.CreateInstance(pluginType));
        }

        public static string CacheFolder
        {
            get { return FileSystem.PlatformSafePath(MacroExpansion.Expand("${system_cache_directory}/DnD_Cache")); }
        }

        public static string LibraryFolder(string _library)
        {
            return Path.Combine(CacheFolder, "Libraries", _library);
        }

        /// <summary>Starts the maker module directly (the start_dnd_maker command is for internal developers only).</summary>
        public static void StartDirectly()
        {
            PluginManager.StartModule(Plugin.GetType(ModuleType));
        }

        public static IModule Module
        {
            get { return PluginManager.Modules.LastOrDefault(m => m.GetType().FullName == ModuleType); }
        }

        /// <summary>The user closes the maker's desktop tab: the module is done.</summary>
        public static void Close()
        {
            foreach (TabItem tab in DesktopTabs.Tabs.Where(t => t.Name == "DnDMaker_AppTitle"))
                DesktopTabs.Close(tab);
            IModule module = Module;
            if (module != null)
                PluginManager.DeactivatePlugin(module.GetType(), module);
        }

        public static Window MakerWindow
        {
            get { return DesktopTabs.Tabs.Where(t => t.Name == "DnDMaker_AppTitle" && !t.Destroyed).SelectMany(t => t.ChildGadgets).OfType<Window>().LastOrDefault(); }
        }

        public static T Find<T>(string _name) where T : GUIBase
        {
            return MakerWindow.FindGadget<T>(_name, true);
        }

        public static Window Shown(string _name)
        {
            return WindowManager.Main.Windows.LastOrDefault(w => w.Name == _name && !w.Destroyed && !w.Closing && !w.Closed);
        }

        public static void Click(GUIBase _root, string _button)
        {
            _root.FindGadget<Button>(_button, true).Click();
        }

        public static void Frames(int _count)
        {
            for (int i = 0; i < _count; ++i)
                Studio.Frame();
        }

        /// <summary>Runs frames until the condition holds (20 s at most).</summary>
        public static void FramesUntil(Func<bool> _done, string _what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!_done())
            {
                if (watch.ElapsedMilliseconds > 20000)
                    throw new TimeoutException("timed out waiting for " + _what);
                Studio.Frame();
                System.Threading.Thread.Sleep(2);
            }
        }

        /// <summary>Runs frames until every file write the maker started has finished.</summary>
        public static void WaitForWrites()
        {
            FramesUntil(() => WindowManager.Main.ProgressBars.Count == 0, "the library files to be written");
            Frames(2);
        }

        public static TreeView LibraryTree
        {
            get { return Find<TreeView>("tree_library"); }
        }

        /// <summary>The library tree as "name/name/..." paths of its nodes.</summary>
        public static List<string> TreePaths()
        {
            var paths = new List<string>();
            foreach (TreeViewNode node in LibraryTree.Nodes)
                AddPaths(node, string.Empty, paths);
            return paths;
        }

        private static void AddPaths(TreeViewNode _node, string _prefix, List<string> _paths)
        {
            string path = _prefix + _node.FindGadget<Label>("name", true).Caption;
            _paths.Add(path);
            foreach (TreeViewNode child in _node.Nodes)
                AddPaths(child, path + "/", _paths);
        }

        /// <summary>The user names what is being renamed in the library tree (selected node).</summary>
        public static void TypeNodeName(string _name)
        {
            LibraryTree.SelectedNode.FindGadget<Label>("name", true).CompleteEdit(_name);
        }

        /// <summary>
        /// The user makes a new action under the selected section and names it; asked about the
        /// unsaved layout of the action being edited, the user saves it.
        /// </summary>
        public static void NewAction(string _name)
        {
            Click(MakerWindow, "btn_newnode");
            if (WindowManager.Main.Windows.OfType<ConfirmDialog>().Any(d => !d.Closing && !d.Closed))
                Answer(ConfirmDialog.eResult.ACCEPT);
            TypeNodeName(_name);
        }

        /// <summary>The input gadget editing the named property in a properties panel.</summary>
        public static T PropertyEditor<T>(GUIBase _panel, string _property) where T : GUIBase
        {
            foreach (GUIBase item in Descendants(_panel))
            {
                GUIBase name = item.FindGadget("panel_name", false);
                if (name != null && name.ChildGadgets.OfType<Label>().Any(l => l.Caption == _property))
                    return item.FindGadget("panel_property", false).ChildGadgets.OfType<T>().FirstOrDefault();
            }
            return null;
        }

        public static IEnumerable<GUIBase> Descendants(GUIBase _gadget)
        {
            foreach (GUIBase child in _gadget.ChildGadgets)
            {
                yield return child;
                foreach (GUIBase grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        /// <summary>The user answers the open question dialog.</summary>
        public static void Answer(ConfirmDialog.eResult _result)
        {
            ConfirmDialog dialog = WindowManager.Main.Windows.OfType<ConfirmDialog>().Last(d => !d.Closing && !d.Closed);
            dialog.Answer(_result);
        }

        /// <summary>
        /// The user makes a library: new library (Ctrl+Shift+N) named _library, a section
        /// _section, an action _action in it with a description, a story and code, and through
        /// the layout wizard an expression argument captioned "Height" (relative, value 32).
        /// </summary>
        public static void MakeLibrary(string _library, string _section, string _action)
        {
            Keyboard.Press("CTRL+SHIFT+N");
            Window wizard = Shown("DnDMaker_LibraryWizard");
            wizard.FindGadget<TextBox>("textbox_name", true).TypeText(_library);
            Click(wizard, "btn_ok");

            Click(MakerWindow, "btn_addsection");
            TypeNodeName(_section);

            NewAction(_action);
            Keyboard.Press("Enter");

            GUIBase actionPanel = Find<GUIBase>("panel_action_properties");
            PropertyEditor<TextBox>(actionPanel, "Description").TypeText("Moves the instance up");
            PropertyEditor<TextBox>(actionPanel, "Story").TypeText("DnD_" + _action + "_Story");
            Find<TextEditorPanel>("textbox_code").ReplaceText("y -= $(height);");

            Click(MakerWindow, "btn_wizard");
            Window layoutWizard = Shown("DnDMaker_LayoutWizard");
            Click(layoutWizard, "btn_addarg");
            GUIBase row = layoutWizard.FindGadget("arg_item", true);
            ComboBox type = row.FindGadget<ComboBox>("arg_type", true);
            type.Select(type.SelectionListBox.Items.FindIndex(i => i.Tag is SolbeTec.DnD.DndGadgetInfo info && info.Type == typeof(SolbeTec.DnD.Arguments.DnDExpressionInput)));
            row.FindGadget<TextBox>("arg_caption", true).TypeText("Height");
            row.FindGadget<CheckBox>("arg_isrelative", true).Toggle();
            PropertyEditor<TextBox>(row.FindGadget("prop_panel", true), "Value").TypeText("32");
            Click(layoutWizard, "btn_generate");
            Click(layoutWizard, "btn_close");
            Frames(2);
        }

        /// <summary>Saves the library (Ctrl+S) and waits for its files.</summary>
        public static void Save()
        {
            Keyboard.Press("CTRL+S");
            WaitForWrites();
        }

        /// <summary>
        /// A translator's language file is expanded into the library's Languages/Source folder
        /// (Ctrl+Shift+L, then the source and target files in the dialogs).
        /// </summary>
        public static string AddLanguage(string _library, string _language, string _sourceCsv)
        {
            string target = Path.Combine(LibraryFolder(_library), "Languages", "Source", _language + ".csv");
            FileDialogs.Answer(_sourceCsv);
            FileDialogs.Answer(target);
            Keyboard.Press("CTRL+SHIFT+L");
            return target;
        }

        /// <summary>Loads the library JSON (Ctrl+O), not saving the open one again.</summary>
        public static void Load(string _json)
        {
            FileDialogs.Answer(_json);
            Keyboard.Press("CTRL+O");
            if (WindowManager.Main.Windows.OfType<ConfirmDialog>().Any(d => !d.Closing && !d.Closed))
                Answer(ConfirmDialog.eResult.CANCEL);
            Frames(2);
        }

        /// <summary>Opens the language's translation table from the Translations menu and types a new English text for the entry.</summary>
        public static void EditTranslation(string _language, string _entry, string _english)
        {
            Find<MenuBarEntry>("menu_translations").ContextMenu.RetrieveEntry(_language).Click();
            Window window = WindowManager.Main.Windows.Last(w => w.Title == "Translation: " + _language);
            TableGadget table = Descendants(window).OfType<TableGadget>().First();
            ((TextBox)table.Rows.First(r => ((TextBox)r[0]).Text == _entry)[1]).TypeText(_english);
            Descendants(window).OfType<Button>().First(b => b.LocalisedLabel == "Button_Done").Click();
            Frames(2);
        }

        /// <summary>Exports the library into the folder (Ctrl+Shift+E); the maker tells when it is done.</summary>
        public static void Export(string _folder)
        {
            FileDialogs.Answer(_folder);
            Keyboard.Press("CTRL+SHIFT+E");
            FramesUntil(() => PopUp() != null, "the export");
            Frames(2);
        }

        /// <summary>The code the maker's Evaluate shows for the action being edited (preview, then evaluate).</summary>
        public static string Evaluate()
        {
            Keyboard.Press("ALT+T");
            FramesUntil(() => WindowManager.Main.Windows.Any(w => w.LocaliseTitle != null && !w.Closing && !w.Closed), "the preview");
            Keyboard.Press("ALT+E");
            Window result = Shown("DnDMaker_EvaluationResult");
            string code = result.FindGadget<TextEditorPanel>("text", true).DocumentView.GetDocument().GetText();
            Click(result, "close");
            Frames(2);
            return code;
        }

        /// <summary>The caption of the last pop-up the maker showed (null when none is open).</summary>
        public static string PopUp()
        {
            Window popup = Shown("DnDMaker_PopUp");
            return popup == null ? null : popup.FindGadget<Label>("popup_label", true).LocalisationCaption;
        }
    }
}
