/*
 * Builds the Drag and Drop maker desktop tab and runs the commands that create, load, save and
 * export action libraries. Initialise makes the maker window once, builds its panels and wires
 * their events to the callbacks here, which pass each selection or change on to the other panels.
 * The action being edited lives in CurrentAction, and the layouts of the library's actions live in
 * LayoutDocument. SaveNode writes the editor into LayoutDocument, and the save and export commands
 * write that document and the action definitions to disk under path macros set by
 * PrepareNewLibrary. Most commands first check that a library exists and that no new-library
 * wizard is open, and show a pop-up if not.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils;

namespace DnDMaker
{
    /// <summary>
    /// The host calls Initialise with its ModulePackage. Destroying the tab calls Dispose, which
    /// clears the static active flag so a later Initialise can build the maker again.
    /// </summary>
    class DnDMakerModule : IModule, IDisposable
    {
        /// <summary>
        /// Returns Ide, which stays null until Initialise has found the maker window.
        /// </summary>
        public ModulePackage Package
        {
            get { return Ide; }
        }


        /// <summary>
        /// RecursiveRecreateGadgets copies only the properties named here, plus those declared by a
        /// type that implements IDnDGadgetBase. Every other settable property of a copied gadget
        /// keeps the value its parameterless constructor gave it.
        /// </summary>
        private readonly string[] PROPERTY_WHITELIST = new string[] { "Left", "Top", "Right", "Bottom", "MarginLeft", "MarginTop", "MarginRight", "MarginBottom", "Width", "Height", "Caption", "StackOrder", "ResizeMode" };

        /// <summary>
        /// Initialise expands this once and stores it as the dndmaker_cache_directory macro, which
        /// is the root of the library folder macros made by PrepareNewLibrary.
        /// </summary>
        private const string CACHE_DIR = "${system_cache_directory}/DnD_Cache/";

        private DnD.DnDAction m_currentAction = null;
        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old action to the new one, so
        /// only the action being edited can change the designer title. Setting the same action
        /// again returns at once, and setting null only detaches.
        /// </summary>
        private DnD.DnDAction CurrentAction
        {
            get { return m_currentAction; }
            set
            {
                if (m_currentAction == value)
                    return;

                if (m_currentAction != null)
                    m_currentAction.PropertyChanged -= SelectedAction_PropertyChanged;

                m_currentAction = value;

                if (m_currentAction != null)
                    m_currentAction.PropertyChanged += SelectedAction_PropertyChanged;
            }
        }


        /// <summary>
        /// Initialise sets this only after the layout has given it a Window. Every method that uses
        /// Ide.WindowManager relies on that having happened.
        /// </summary>
        internal ModulePackage Ide;

        private Window m_libraryWizardWindow;
        /// <summary>
        /// Only one pop-up is kept at a time. ShowPopUp closes the open one before making another,
        /// and the window's close and destroy handlers set this field back to null.
        /// </summary>
        private Window m_popup;

        private Label m_designerTitle;

        /// <summary>
        /// The PreviewNode callbacks set this when a preview starts and clear it when the preview
        /// ends. EvaluateNode refuses to run while it is null.
        /// </summary>
        private DnDNode m_previewNode = null;

        /// <summary>
        /// A detached copy taken at copy time, so later edits to the selected gadget, or its
        /// removal, do not change what gets pasted. PasteGadget copies it again on each paste.
        /// </summary>
        private GUIBase m_copyGadget;
        
        private ISaveFileDialog m_saveDialog;
        private IOpenFileDialog m_openDialog;

        private Window m_makerWindow;
        private DnD.DnDLibrary m_library;

        /// <summary>
        /// Static, so it is shared by every instance. While it is true, Initialise does nothing on
        /// any instance. The managed Dispose path clears it.
        /// </summary>
        private static bool m_isActive = false;
        /// <summary>
        /// Becomes true once a library has been confirmed or loaded. Most commands refuse to run
        /// while it is false, and LoadLibrary asks before replacing a library while it is true.
        /// </summary>
        private bool m_isLibrary = false;
        /// <summary>
        /// True while the new-library wizard is up. NewLibrary sets it. ConfirmNewLibrary,
        /// CancelNewLibrary, the wizard's close and destroy handlers, and a failed wizard layout
        /// all clear it.
        /// </summary>
        private bool m_isMakingLibrary = false;
        
        private ArgumentGadgetTree m_argumentTree;
        private GuiGadgetTree m_gadgetTree;
        private ArgumentPropertiesPanel m_propertiesPanel;
        private ArgumentLayoutPanel m_layoutPanel;
        private LayoutGroupsTree m_layoutGroups;
        private Library m_libraryView;
        private EditDisplayArea m_editArea;
        private ActionPropertiesPanel m_actionProperties;
        private GroupCodeView m_codeView;
        private LayoutWizard.LayoutWizard m_layoutWizard;

        /// <summary>
        /// One XML document holds the layouts of every action in the library. SaveNode writes the
        /// edited action's layout into it, LoadLibrary imports the loaded layouts, and save and
        /// export write it out as layout.xml. PrepareNewLibrary replaces it with an empty one.
        /// </summary>
        public XmlDocument LayoutDocument = LayoutManager.CreateLayoutDocument();

        private bool m_disposed = false;
        /// <summary>
        /// Runs only while no instance is active. If the DnDMaker layout gives no gadgets, or its
        /// first gadget is not a Window, it returns before Ide or the active flag is set, so a
        /// later call can try again.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (!m_isActive)
            {
                IList<IGadget> gadgets = _ide.WindowManager.CreateLayout("DnDMaker");

                if (gadgets == null || gadgets.Count == 0)
                    return;

                m_makerWindow = gadgets[0] as Window;

                if (m_makerWindow == null)
                    return;

                Ide = _ide;
                
                m_designerTitle = m_makerWindow.FindGadget<Label>("label_designer_title");
                // The title shows the localised no-action text until an action is edited, added or
                // renamed.
                m_designerTitle.LocalisationArguments = new string[] { Language.GetString("DnDMaker_NoAction") };

                PropertyGadgetFactory.Load();

                // Every panel is built on the same maker window. Most of them also receive this
                // module, which gives them a reference back to it.
                m_argumentTree = new ArgumentGadgetTree(m_makerWindow);
                m_gadgetTree = new GuiGadgetTree(m_makerWindow);
                m_propertiesPanel = new ArgumentPropertiesPanel(this, m_makerWindow);
                m_layoutPanel = new ArgumentLayoutPanel(this, m_makerWindow);
                m_layoutGroups = new LayoutGroupsTree(this, m_makerWindow);
                m_libraryView = new Library(this, m_makerWindow);
                m_editArea = new EditDisplayArea(this, m_makerWindow);
                m_actionProperties = new ActionPropertiesPanel(this, m_makerWindow);
                m_codeView = new GroupCodeView(m_makerWindow);
                m_layoutWizard = new LayoutWizard.LayoutWizard(this);

                // The edit area's events drive the other panels through the callbacks region
                // below. The handlers are attached only after every panel field has been assigned.
                m_editArea.OnActionAdded += EditArea_ActionAdded;
                m_editArea.OnGadgetSelected += EditArea_GadgetSelected;
                m_editArea.OnGadgetUpdated += EditArea_GadgetUpdated;
                m_editArea.OnGadgetDeselected += EditArea_GadgetDeselected;
                m_editArea.OnGadgetAdded += EditArea_GadgetAdded;
                m_editArea.OnLayoutCleared += EditArea_LayoutCleared;

                m_libraryView.OnAddedSection += Library_SectionAdded;
                m_libraryView.OnRemoveAction += Library_ActionRemoved;

                m_layoutGroups.OnGadgetSelected += Groups_GadgetSelected;
                
                // ShowMaker uses Ide.WindowManager, so it has to run after Ide is set above.
                ShowMaker(m_makerWindow);

                // Set only after the tab is shown. The tab's destroy handler leads to Dispose,
                // which clears this flag again.
                m_isActive = true;

                // PrepareNewLibrary builds its path macros on ${dndmaker_cache_directory}, so this
                // macro has to exist before a library is confirmed or loaded.
                MacroExpansion.Add("dndmaker_cache_directory", MacroExpansion.Expand(CACHE_DIR));
            }
        }

        /// <summary>
        /// Opens a localised desktop tab that is left out of layout serialisation and puts the
        /// maker window inside it. Destroying the tab disposes the module.
        /// </summary>
        private void ShowMaker(Window _window)
        {
            SolbeTec.GUI.Gadgets.TabItem designer = Ide.WindowManager.OpenLocalisedDesktopTab("DnDMaker_AppTitle", false);
            designer.IgnoreLayoutSerialization = true;
            designer.OnDestroyed += delegate (GUIBase _gadget) { Dispose(); };

            designer.AddChildGadget(_window, true);
        }


        /// <summary>
        /// Keeps the designer title in step with renames of the action being edited. Changes to any
        /// other property are ignored.
        /// </summary>
        private void SelectedAction_PropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "ActionName")
            {
                m_designerTitle.LocalisationArguments = new string[] { CurrentAction.ActionName };
            }
        }


        /// <summary>
        /// The caller has already set m_isMakingLibrary. Every way the wizard can end clears the
        /// flag: no layout, no window, a close beginning, or destruction. The last two also return
        /// focus to the maker, so NewLibrary and LoadLibrary become usable again.
        /// </summary>
        private void ShowLibraryWizard()
        {
            IList<IGadget> gadgets = Ide.WindowManager.CreateLayout("DnDMaker_LibraryWizard");

            if (gadgets == null || gadgets.Count == 0)
            {
                m_isMakingLibrary = false;
                return;
            }

            m_libraryWizardWindow = gadgets[0] as Window;

            if (m_libraryWizardWindow == null)
            {
                m_isMakingLibrary = false;
                return;
            }
            
            m_libraryWizardWindow.OnDestroyed += delegate (GUIBase _gadget)
            {
                m_isMakingLibrary = false;
                Ide.WindowManager.SetFocus(m_makerWindow, true);
            };

            m_libraryWizardWindow.OnCloseBegin += delegate ()
            {
                m_isMakingLibrary = false;
                Ide.WindowManager.SetFocus(m_makerWindow, true);
            };

            Ide.WindowManager.AddWindow(m_libraryWizardWindow);
            Ide.WindowManager.SetFocus(m_libraryWizardWindow, true);
        }


        #region Callbacks

        /// <summary>
        /// A selection in the layout groups tree is passed to the properties panel, the layout
        /// panel and the edit area. The tree itself is not told, because the selection came from
        /// it.
        /// </summary>
        private void Groups_GadgetSelected(IDnDGadgetBase _gadget)
        {
            m_propertiesPanel.Select(_gadget);
            m_layoutPanel.Select(_gadget);
            m_editArea.Select(_gadget);
        }

        /// <summary>
        /// Only removal of the action being edited matters here; removing any other action leaves
        /// the panels as they are. Setting CurrentAction to null also unhooks the removed action's
        /// rename handler.
        /// </summary>
        private void Library_ActionRemoved(DnD.DnDAction _action)
        {
            if (_action != CurrentAction)
                return;

            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_layoutGroups.Deselect();
            m_actionProperties.Deselect();

            CurrentAction = null;
        }

        private void Library_SectionAdded(DnD.DnDSection _section)
        {
        }


        /// <summary>
        /// The groups tree is reloaded from the action whose layout was cleared. The gadget panels
        /// are deselected because the gadget they showed is no longer in the layout.
        /// </summary>
        private void EditArea_LayoutCleared(DnD.DnDAction _action)
        {
            m_layoutGroups.SetAction(_action);
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
        }

        /// <summary>
        /// A new action from the edit area is added to the library view, selected there, and loaded
        /// into the groups tree and action properties. The gadget panels are cleared, and the title
        /// is set straight from the action's name.
        /// </summary>
        private void EditArea_ActionAdded(DnD.DnDAction _action)
        {
            m_libraryView.AddAction(_action, true);
            m_libraryView.Select(_action);
            m_layoutGroups.SetAction(_action);
            m_actionProperties.Select(_action);

            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();

            m_designerTitle.LocalisationArguments = new string[] { _action.ActionName };
        }

        /// <summary>
        /// If the groups tree has no action yet, it is given the edited action before the gadget is
        /// added.
        /// </summary>
        private void EditArea_GadgetAdded(IDnDGadgetBase _gadget)
        {
            if (m_layoutGroups.CurrentAction == null)
                m_layoutGroups.SetAction(m_currentAction);
            
            m_layoutGroups.AddArgumentGadget(_gadget, null);
        }

        /// <summary>
        /// Passes the edit area's selection to the three other views. The edit area is left out
        /// because the selection came from it.
        /// </summary>
        private void EditArea_GadgetSelected(IDnDGadgetBase _gadget)
        {
            m_propertiesPanel.Select(_gadget);
            m_layoutPanel.Select(_gadget);
            m_layoutGroups.Select(_gadget);
        }

        /// <summary>
        /// On a gadget update only the layout panel refreshes. The properties panel keeps its
        /// current view.
        /// </summary>
        private void EditArea_GadgetUpdated(IDnDGadgetBase _gadget)
        {
            m_layoutPanel.Update();
        }

        /// <summary>
        /// Clears the selection in every view except the edit area, where the deselection came
        /// from.
        /// </summary>
        private void EditArea_GadgetDeselected()
        {
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_layoutGroups.Deselect();
        }
        #endregion

        /// <summary>
        /// Makes the chained folder macros for a library. With cache directory C and the name Foo,
        /// the library folder is C/Libraries/Foo, the layouts folder is C/Libraries/Foo/Layouts and
        /// the wizard folder is C/Libraries/Foo/Wizard. It then resets the title, the layout
        /// document, the translations menu and the gadget panels.
        /// </summary>
        private void PrepareNewLibrary(string _libraryName)
        {
            MacroExpansion.Add("dndmaker_library_directory", MacroPath.Combine("${dndmaker_cache_directory}", "Libraries"));
            MacroExpansion.Add("dndmaker_current_library_folder", MacroPath.Combine("${dndmaker_library_directory}", _libraryName));
            MacroExpansion.Add("dndmaker_current_layouts_folder", MacroPath.Combine("${dndmaker_current_library_folder}", "Layouts"));
            MacroExpansion.Add("dndmaker_current_wizard_directory", MacroPath.Combine("${dndmaker_current_library_folder}", "Wizard"));

            m_designerTitle.LocalisationArguments = new string[] { Language.GetString("DnDMaker_NoAction") };

            // A fresh document drops the previous library's layouts, so later SaveNode calls and
            // saves of the new library do not carry them over.
            LayoutDocument = LayoutManager.CreateLayoutDocument();

            // The previous library's translation entries go with it; a load adds the new one's.
            MenuBarEntry translations = m_makerWindow.FindGadget<MenuBarEntry>("menu_translations");
            if (translations != null)
                foreach (GUIBase entry in translations.ContextMenu.ChildGadgets.ToList())
                    entry.RemoveFromParent();

            m_layoutPanel.Deselect();
            m_propertiesPanel.Deselect();
            // Passing null empties the layout groups tree.
            m_layoutGroups.SetAction(null);
        }

        /// <summary>
        /// If the wizard is already open, it is only focused. Otherwise the edited node is saved
        /// into LayoutDocument first, and the layout the wizard returns replaces the edit area's
        /// contents for the current action.
        /// </summary>
        [Function("dndmaker_layoutwizard", "", "Open the layout wizard", "command")]
        public void OpenLayoutWizard()
        {
            if (m_layoutWizard.IsOpen)
            {
                m_layoutWizard.Focus();
                return;
            }

            SaveNode();

            m_layoutWizard.Open(delegate(IDnDGadgetBase _layout)
            {
                m_editArea.ClearLayout();
                m_editArea.AddGadget(_layout, true);
            }, CurrentAction);
        }

        /// <summary>
        /// Needs an action being edited that allows regeneration. It opens the wizard if needed
        /// (OpenLayoutWizard saves the node itself), saves again, and regenerates only this action.
        /// </summary>
        [Function("dndmaker_regeneratelayout", "", "Regenerate current layout in the loaded library", "command")]
        public void RegenerateCurrentLayout()
        {
            if (m_currentAction == null)
            {
                ShowPopUp("DnDMaker_NotEditingAction");
                return;
            }

            if (!m_currentAction.CanRegenerateLayout)
            {
                ShowPopUp("DnDMaker_CantRegenerateAction");
                return;
            }

            if (!m_layoutWizard.IsOpen)
                OpenLayoutWizard();
            
            SaveNode();

            m_layoutWizard.RegenerateLayouts(new List<DnD.DnDAction>() { m_currentAction }, delegate (DnD.DnDAction _action, IDnDGadgetBase _layout)
            {
                m_libraryView.Select(_action);
                // EditNode works on the library view's selected action, so the Select call above
                // has to come first. The new layout is then saved into LayoutDocument before the
                // wizard closes.
                EditNode();
                m_editArea.ClearLayout();
                m_editArea.AddGadget(_layout, true);
                SaveNode();
                m_layoutWizard.Close();
            });
        }

        /// <summary>
        /// Runs the wizard over every action the library view holds. For each result the callback
        /// selects the action, edits it, replaces its layout and saves it. Unlike the single-action
        /// command, it makes no editing check and leaves the wizard open.
        /// </summary>
        [Function("dndmaker_regeneratelayouts", "", "Regenerate all layouts in the loaded library", "command")]
        public void RegenerateAllLayouts()
        {
            if (!m_layoutWizard.IsOpen)
                OpenLayoutWizard();
            
            SaveNode();

            m_layoutWizard.RegenerateLayouts(m_libraryView.GetAllActions(), delegate (DnD.DnDAction _action, IDnDGadgetBase _layout)
            {
                m_libraryView.Select(_action);
                EditNode();
                m_editArea.ClearLayout();
                m_editArea.AddGadget(_layout, false);
                SaveNode();
            });
        }


        /// <summary>
        /// Does nothing while the wizard is up, so pressing the shortcut again does not open a
        /// second wizard.
        /// </summary>
        [Function("dndmaker_newlibrary", "", "Make a new Drag and Drop library", "command")]
        [InputDefault("CTRL+SHIFT+N")]
        public void NewLibrary()
        {
            if (m_isMakingLibrary)
                return;

            m_isMakingLibrary = true;
            ShowLibraryWizard();
        }

        /// <summary>
        /// The name is read from the wizard's textbox before the wizard is destroyed. If the name
        /// is empty, or the wizard is already gone, the current library and m_isLibrary stay as
        /// they were.
        /// </summary>
        [Function("dndmaker_confirmnewlibrary", "", "User confirmed creation of the new library", "command")]
        public void ConfirmNewLibrary()
        {
            m_isMakingLibrary = false;

            string answer = string.Empty;

            if (m_libraryWizardWindow != null && !m_libraryWizardWindow.Destroyed)
            {
                SolbeTec.GUI.Gadgets.TextBox name = m_libraryWizardWindow.FindGadget<SolbeTec.GUI.Gadgets.TextBox>("textbox_name");

                if (name != null)
                    answer = name.Text;

                m_libraryWizardWindow.Destroy();
                m_libraryWizardWindow = null;
            }

            if (string.IsNullOrEmpty(answer))
                return;

            // For the name Foo, the folder macros are set for Foo, then a new empty library of
            // that name is shown in the library view. m_isLibrary then enables the editing
            // commands.
            PrepareNewLibrary(answer);
            m_library = new DnD.DnDLibrary(answer);
            m_libraryView.SetLibrary(m_library);

            m_isLibrary = true;
        }

        /// <summary>
        /// Destroys the wizard if it still exists and clears the flag, so NewLibrary can open it
        /// again.
        /// </summary>
        [Function("dndmaker_cancelnewlibrary", "", "User cancelled creation of the new library", "command")]
        public void CancelNewLibrary()
        {
            if (m_libraryWizardWindow != null && !m_libraryWizardWindow.Destroyed)
            {
                m_libraryWizardWindow.Destroy();
                m_libraryWizardWindow = null;
            }

            m_isMakingLibrary = false;
        }


        /// <summary>
        /// Asks first if a library is open, then lets the user pick a library JSON file. Any
        /// exception thrown while loading is logged and reported as an open failure.
        /// </summary>
        [Function("dndmaker_loadlibrary", "", "Load an existing Drag and Drop library", "command")]
        [InputDefault("CTRL+O")]
        public void LoadLibrary()
        {
            if (m_isMakingLibrary)
                return;

            // With a library open, the user is asked first. Yes saves first. Both answers clear
            // m_isLibrary so that re-entry gets past this check and goes on to the open
            // dialog.
            if (m_isLibrary)
            {
                ShowQuestion("DnDMaker_UnsavedLibrary", delegate()
                {
                    SaveLibrary();
                    m_isLibrary = false;
                    LoadLibrary();
                }, delegate()
                {
                    m_isLibrary = false;
                    LoadLibrary();
                });
                return;
            }

            // The dialog is created once and reused, so the InitialDirectory set after a load is
            // where the next load starts.
            if (m_openDialog == null)
            {
                m_openDialog = FileSystem.OpenFileDialog();
                m_openDialog.MultiSelect = false;
                m_openDialog.Filters = new List<Tuple<string, string>>() { new Tuple<string, string>(Language.GetString("FileFilters_Info", "JSON"), "*.json") };
                m_openDialog.SelectFolder = false;
            }

            m_openDialog.ShowDialog((object _result, object _data) =>
            {
                try
                {
                    // The dialog result is the chosen path. An empty or non-string result ends the
                    // load with no change.
                    string filename = _result as string;

                    if (string.IsNullOrEmpty(filename))
                        return;

                    // Also used two steps below as the library folder.
                    m_openDialog.InitialDirectory = SolbeTec.Core.Utils.MacroPath.GetDirectoryName(filename);

                    DnDActionLibrary library = DnDActionLibrary.Load(filename);

                    // PrepareNewLibrary sets the folder macros under the cache directory. The
                    // library folder macro is then pointed at the loaded file's own directory, so
                    // SaveLibrary writes the JSON and language files back beside the loaded file.
                    PrepareNewLibrary(library.Name);
                    
                    MacroExpansion.Add("dndmaker_current_library_folder", m_openDialog.InitialDirectory);

                    // For a file at X/Foo.json, the layouts are read from X/Layouts/layout.xml.
                    string layoutfile = MacroPath.Combine(MacroPath.GetDirectoryName(filename), "Layouts", "layout.xml");
                    ConcurrentDictionary<LayoutID, XmlElement> layouts = new ConcurrentDictionary<LayoutID, XmlElement>();

                    // Only the layouts gathered into this dictionary are filtered and imported
                    // into LayoutDocument below.
                    LayoutManager.LoadLayout(layoutfile, layouts, null, true);
                    LayoutManager.LoadLayoutFolder(MacroPath.Combine(MacroPath.GetDirectoryName(filename), "Layouts"));

                    m_library = new DnD.DnDLibrary(library);
                    m_libraryView.SetLibrary(m_library);

                    m_isLibrary = true;

                    // The translations menu was emptied by PrepareNewLibrary, so it now holds one
                    // entry for each translation file of this library.
                    MenuBarEntry translations = m_makerWindow.FindGadget<MenuBarEntry>("menu_translations");

                    if (translations != null)
                    {
                        foreach (KeyValuePair<string, CSVFile> pair in m_library.TranslationFiles)
                        {
                            // Copying the key into a local gives each menu delegate its own key.
                            // The file is looked up by that key only when the entry is clicked.
                            string s = pair.Key;
                            translations.ContextMenu.AddEntry(0, pair.Key, null, null, delegate()
                            {
                                // Passing true opens the three-column editor, in which editing the
                                // English text also overwrites the translation.
                                EditLanguage(m_library.TranslationFiles[s], true);

                            });
                        }
                    }

                    // This query is lazy, so it is evaluated again for every Contains call below.
                    // It reads the actions of every section in m_library, including nested
                    // subsections.
                    IEnumerable<string> sectionAndActionNames = CollectActions(m_library).Select(_a => _a.LayoutName);
                                                
                    // ToList takes a snapshot, so entries can be removed from the dictionary
                    // inside the loop. A layout is kept only if its ID name equals the LayoutName
                    // of some action in the library. Kept layouts are appended to LayoutDocument;
                    // all others are dropped.
                    foreach (KeyValuePair<LayoutID, XmlElement> pair in layouts.ToList())
                    {
                        if (!sectionAndActionNames.Contains(pair.Key.Name))
                        {
                            XmlElement removed;
                            layouts.TryRemove(pair.Key, out removed);
                        }
                        else
                        {
                            // ImportNode with deep set to true copies the element and its whole
                            // subtree into LayoutDocument. AppendChild does not accept a node
                            // owned by another XmlDocument.
                            XmlNode node = LayoutDocument.ImportNode(pair.Value, true);
                            LayoutDocument.DocumentElement.AppendChild(node);
                        }
                    }

                }
                catch(Exception e)
                {
                    Log.WriteLine(eLog.Error, "Loading library failed: " + e.ToString());
                    ShowPopUp("DnDMaker_OpenFailed");
                }
            }, delegate (FileError _result, string _message, object _data)
            {
                // Reports a failure of the dialog itself, as opposed to a failure while reading
                // the chosen file.
                ShowPopUp("DnDMaker_OpenFailed");
            });
        }

        /// <summary>
        /// Lazy depth-first walk over an owner's sections. Each section's own actions come before
        /// those of its subsections. For example, section A holding action a1 and subsection B
        /// holding b1 yields a1 and then b1.
        /// </summary>
        private static IEnumerable<DnD.DnDAction> CollectActions(DnD.ISectionOwner _owner)
        {
            foreach (DnD.DnDSection section in _owner.GetSections())
            {
                foreach (DnD.DnDAction action in section.GetActions())
                    yield return action;

                foreach (DnD.DnDAction action in CollectActions(section))
                    yield return action;
            }
        }

        /// <summary>
        /// Builds the translation editor window in code: a table of textboxes above a Done button.
        /// Each textbox writes straight back into its CSVEntry on every change, so edits take
        /// effect in memory at once, with no apply step. SaveLibrary later writes the file.
        /// </summary>
        private void EditLanguage(CSVFile file, bool isdefault)
        {
            Window window = new Window(eWindowFlags.TITLE | eWindowFlags.RESIZE | eWindowFlags.CAPTION | eWindowFlags.CLOSE | eWindowFlags.DRAGGABLE);
            window.Title = "Translation: " + SolbeTec.Core.Utils.MacroPath.GetFileNameWithoutExtension(file.Filename);

            Grid grid = new Grid(1, 2, "grid_container");
            grid.GridResizeMode = eGridResizeMode.BOTH;
            grid.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.PERCENTAGE);
            grid.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXELS);
            // A single full-width column. Row 0, holding the table, fills the space, and row 1
            // sizes itself to the Done button.
            grid.GridColumnLayout = new GridLayout[] { new GridLayout(1, eGridLayoutMode.PERCENTAGE_OF_PARENT) };
            grid.GridRowLayout = new GridLayout[] { new GridLayout(1, eGridLayoutMode.PERCENTAGE_OF_PARENT), new GridLayout(0, eGridLayoutMode.AUTO_SIZE) };
            
            TableGadget table = new TableGadget();
            table.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.PERCENTAGE);
            table.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXELS);
            
            // The default file has no separate translation column, so it gets three headings
            // instead of four.
            if (!isdefault)
                table.SetHeadings("DnDMaker_LangName", "DnDMaker_LangEng", "DnDMaker_LangTrans", "DnDMaker_LangDesc");
            else
                table.SetHeadings("DnDMaker_LangName", "DnDMaker_LangEng", "DnDMaker_LangDesc");

            foreach (CSVEntry entry in file.Entries)
            {
                TextBox name = new TextBox(entry.Name);
                name.OnTextChanged += delegate (string _text)
                {
                    entry.Name = _text;
                };

                TextBox des = new TextBox(entry.Description);
                des.OnTextChanged += delegate (string _text)
                {
                    entry.Description = _text;
                };

                if (isdefault)
                {
                    // In the default file the English text is also the translation, so an edit
                    // sets both. The box turns yellow to mark it as edited.
                    TextBox english = new TextBox(entry.EnglishVersion);
                    english.OnTextChanged += delegate (string _text)
                    {
                        english.ContentColour = Colour.Yellow;
                        entry.EnglishVersion = _text;
                        entry.Translation = _text;
                    };

                    table.AddRow(new GUIBase[] { name, english, des }, null, true);
                }
                else
                {
                    // In other files the English text and the translation are edited separately.
                    // Each box turns yellow once it has been edited.
                    TextBox english = new TextBox(entry.EnglishVersion);
                    english.OnTextChanged += delegate (string _text)
                    {
                        english.ContentColour = Colour.Yellow;
                        entry.EnglishVersion = _text;
                    };

                    TextBox translation = new TextBox(entry.Translation);
                    translation.OnTextChanged += delegate (string _text)
                    {
                        translation.ContentColour = Colour.Yellow;
                        entry.Translation = _text;
                    };

                    table.AddRow(new GUIBase[] { name, english, translation, des }, null, true);
                }
            }

            // The table goes in row 0 and the Done button in row 1 of the grid's single column.
            grid.AddChildGadget(table, 0, 0, 1, 1);

            Button done = new Button();
            done.LocalisedLabel = "Button_Done";

            done.OnButtonClick += delegate ()
            {
                // Done only closes the window. The entries have already been updated as the user
                // typed.
                window.Close(eWindowCloseReason.USER);
            };

            grid.AddChildGadget(done, 1, 0, 1, 1);

            window.AddChildGadget(grid, true);

            Ide.WindowManager.AddWindow(window);
            Ide.WindowManager.SetFocus(window, true);
        }

        /// <summary>
        /// Needs a library and no open wizard. It saves the edited node into LayoutDocument, then
        /// waits while it creates the folders and writes layout.xml. It then builds the definition
        /// tree from the library view and starts the language CSV writes and the JSON write, each
        /// of which reports on its own.
        /// </summary>
        [Function("dndmaker_savelibrary", "", "Save the Drag and Drop library", "command")]
        [InputDefault("CTRL+S")]
        public void SaveLibrary()
        {
            if (m_isMakingLibrary || !m_isLibrary)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            SaveNode();

            try
            {
                string library_folder = "${dndmaker_current_library_folder}";
                string layout_filename = MacroPath.Combine("${dndmaker_current_layouts_folder}", "layout.xml");

                // The empty callbacks together with wait() make the folder creation blocking, so
                // the folders exist before layout.xml is written into the layouts folder.
                FileSystem.CreateDirectory(library_folder, delegate (object s, object x) { }, delegate (FileError s, string x, object y) { }).wait();
                FileSystem.CreateDirectory("${dndmaker_current_layouts_folder}", delegate (object s, object x) { }, delegate (FileError s, string x, object y) { }).wait();

                FileSystem.WriteXML(layout_filename, LayoutDocument, null, null).wait();

                // Build gives the library as the tree currently shows it. BuildDefinition fills
                // actionlibrary with sections and actions under the library's name as the
                // namespace.
                DnD.DnDLibrary library = m_libraryView.Build();
                DnDActionLibrary actionlibrary = new DnDActionLibrary(library.LibraryName);

                string libraryname = library.LibraryName;
                BuildDefinition(actionlibrary, null, library, libraryname);
                // For a library named Foo, the JSON goes to the library folder as Foo.json.
                string libraryToWrite = MacroPath.Combine(library_folder, library.LibraryName + ".json");

                // Save the language CSV files first 
                int csvcount = 0;
                // csvcount tracks the CSV writes still pending. Each file adds one, and the first
                // one starts the localisation progress bar. Each success or failure callback
                // subtracts one, and the bar completes when the count reaches zero. A failed write
                // also shows the save error.
                foreach (KeyValuePair<string, CSVFile> file in library.TranslationFiles)
                {
                    if (++csvcount == 1)
                        Ide.WindowManager.UpdateProgressBar("ProgressBar_dndmakerloc", 0, new string[] { });

                    string filename = file.Key;
                    // For the translation key fr, the file goes to the library folder as
                    // Languages/Source/fr.csv.
                    string fileToWrite = MacroPath.Combine(library_folder, "Languages", "Source", filename + ".csv");
                    string fileContents = file.Value.ToString();

                    FileSystem.WriteText(fileToWrite, fileContents, delegate (object s, object x)
                    {
                        if (--csvcount == 0) Ide.WindowManager.CompleteProgressBar("ProgressBar_dndmakerloc");
                    }, delegate (FileError s, string x, object y)
                    {
                        if (--csvcount == 0) Ide.WindowManager.CompleteProgressBar("ProgressBar_dndmakerloc");
                        ShowPopUp("DnDMaker_SaveError");
                    }, eFileMode.COMPUTER);
                }

                // Write the JSON file 
                string jsContents = actionlibrary.Save();
                // The JSON write has its own progress bar, which completes on success and on
                // failure alike.
                Ide.WindowManager.UpdateProgressBar("dndmaker", 0);
                FileSystem.WriteText(libraryToWrite, jsContents, delegate (object s, object x)
                {
                    Ide.WindowManager.CompleteProgressBar("dndmaker");
                },
                delegate (FileError s, string x, object y)
                {
                    Ide.WindowManager.CompleteProgressBar("dndmaker");
                    ShowPopUp("DnDMaker_SaveError");

                }, eFileMode.COMPUTER);

            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Error, "Saving library failed: " + e.ToString());
                ShowPopUp("DnDMaker_SaveError");
            }
        }

        /// <summary>
        /// Chains two dialogs: first a source localisation CSV, then a target path. Only when both
        /// are chosen does it call DnDLanguage.ExpandLanguageFile. Cancelling either one stops
        /// quietly. It needs no library, and it makes new dialogs each time.
        /// </summary>
        [Function("dndmaker_expandlocalisation", "", "Expand the localisation strings", "command")]
        [InputDefault("CTRL+SHIFT+L")]
        public void ExpandLocalisation()
        {
            IOpenFileDialog open = FileSystem.OpenFileDialog();
            open.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_Localisation"), "*.csv"));

            open.ShowDialog((object _result, object _data) =>
            {
                if (string.IsNullOrEmpty(_result as string))
                    return;

                ISaveFileDialog next = FileSystem.SaveFileDialog();
                next.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_Localisation"), "*.csv"));

                next.ShowDialog((object _saveresult, object _savedata) =>
                {
                    if (string.IsNullOrEmpty(_saveresult as string))
                        return;

                    DnDLanguage.ExpandLanguageFile(_result as string, _saveresult as string);
                }, delegate (FileError _saveresult, string _savemessage, object _savedata)
                {
                    ShowPopUp("DnDMaker_ExpandLocalisationFailed");
                });

            }, delegate (FileError _result, string _message, object _data)
            {
                ShowPopUp("DnDMaker_ExpandLocalisationFailed");
            });
        }

        /// <summary>
        /// Needs a library. If the editor has unsaved changes, it asks first, and both answers
        /// re-enter this command. It then writes Layouts/layout.xml and the library JSON into a
        /// directory the user picks, and shows a completion pop-up. Language CSVs are not written
        /// here.
        /// </summary>
        [Function("dndmaker_exportlibrary", "", "Export the Drag and Drop library", "command")]
        [InputDefault("CTRL+SHIFT+E")]
        public void ExportLibrary()
        {
            if (m_isMakingLibrary || !m_isLibrary)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (m_editArea.HasUnsavedChanges)
            {
                ShowQuestion("DnDMaker_UnsavedChanges", delegate ()
                {
                    SaveNode();
                    ExportLibrary();
                }, delegate ()
                {
                    // Clearing the flag lets the re-entry get past this check. The layout in
                    // LayoutDocument stays as it was last saved.
                    m_editArea.HasUnsavedChanges = false;
                    ExportLibrary();
                });

                return;
            }

            if (m_saveDialog == null)
            {
                m_saveDialog = FileSystem.SaveFileDialog();
                // The dialog is created once and reused. Its result is treated as a directory path
                // below.
                m_saveDialog.Filters = new List<Tuple<string, string>>() { new Tuple<string, string>(Language.GetString("FileFilters_Directory"), "") };
            }

            m_saveDialog.ShowDialog((object _result, object _data) =>
            {
                try
                {
                    string directory = _result as string;

                    if (string.IsNullOrEmpty(directory))
                        return;

                    // Remembered, so the next export starts in the same directory.
                    m_saveDialog.InitialDirectory = directory;

                    DnD.DnDLibrary library = m_libraryView.Build();
                    string path = MacroPath.Combine(directory, "Layouts");
                    string filename = MacroPath.Combine(path, "layout.xml");
                    string fileToWrite = MacroPath.Combine(directory, library.LibraryName + ".json");

                    // The directory, the layouts folder and layout.xml are done in blocking steps,
                    // so they are in place before the JSON write begins.
                    FileSystem.CreateDirectory(directory).wait();
                    FileSystem.CreateDirectory(path).wait();
                    FileSystem.WriteXML(filename, LayoutDocument, null, null).wait();

                    DnDActionLibrary actionlibrary = new DnDActionLibrary(library.LibraryName);
                    string libraryname = library.LibraryName;
                    BuildDefinition(actionlibrary, null, library, libraryname);
                    string output = actionlibrary.Save();

                    FileSystem.WriteText(fileToWrite, output, delegate (object s, object x)
                    {
                        ShowPopUp("DnDMaker_SaveComplete");
                    },
                    delegate (FileError s, string x, object y)
                    {
                        ShowPopUp("DnDMaker_SaveError");

                    }, eFileMode.COMPUTER);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Error, "Exporting library failed: " + e.ToString());
                    ShowPopUp("DnDMaker_ExportFailed");
                }
            }, delegate (FileError s, string x, object y)
            {
                ShowPopUp("DnDMaker_ExportFailed");
            });
        }


        /// <summary>
        /// Adds a section with an empty name to the library view.
        /// </summary>
        [Function("dndmaker_addsection", "", "Add a new library section", "command")]
        public void AddSection()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            m_libraryView.AddSection("");
        }

        /// <summary>
        /// Saves any pending edits of the previous action into LayoutDocument before switching, so
        /// the switch loses nothing. It then loads the library's selected action into every panel
        /// and the code view. With no action selected, nothing changes after that save.
        /// </summary>
        [Function("dndmaker_editnode", "", "Edit the selected action", "command")]
        [InputDefault("Enter")]
        public void EditNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (m_editArea.HasUnsavedChanges)
                SaveNode();

            DnD.DnDAction action = m_libraryView.GetSelectedAction();

            if (action == null)
                return;

            CurrentAction = action;
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_layoutGroups.SetAction(action);
            m_editArea.Set(action);
            m_codeView.Set(action);
            m_actionProperties.Select(action);
            // Passes the selected section to the action properties panel. With no section
            // selected, the panel keeps what it had.
            EditSection();

            m_designerTitle.LocalisationArguments = new string[] { action.ActionName };
        }

        public void EditSection()
        {
            DnD.DnDSection section = m_libraryView.GetSelectedSection();

            if (section != null)
            {
                m_actionProperties.SetSection(section);
            }
        }

        /// <summary>
        /// Needs a library. Renaming happens on whichever library tree node is selected.
        /// </summary>
        [Function("dndmaker_renamesectionoraction", "", "Rename the selected library section", "command")]
        [InputDefault("F2", eInputLevel.GLOBAL, "", "Rename")]
        public void RenameSectionOrAction()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            m_libraryView.RenameSelectedNode();
        }

        /// <summary>
        /// Needs a library. The library view removes whichever section or action is selected.
        /// </summary>
        [Function("dndmaker_removesectionoraction", "", "Remove the selected library section", "command")]
        public void RemoveSectionOrAction()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            m_libraryView.RemoveSectionOrAction();
        }

        /// <summary>
        /// If the editor has unsaved changes, it asks first, and both answers re-enter this
        /// command. The action returned by the edit area becomes CurrentAction, so its renames
        /// update the title.
        /// </summary>
        [Function("dndmaker_newnode", "", "Make a new Drag and Drop node", "command")]
        [InputDefault("CTRL+N")]
        public void NewNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (m_editArea.HasUnsavedChanges)
            {
                ShowQuestion("DnDMaker_UnsavedChanges", delegate ()
                {
                    SaveNode();
                    NewNode();
                }, delegate ()
                {
                    // Clearing the flag lets the re-entry get past the unsaved-changes check. The
                    // changes are not written into LayoutDocument.
                    m_editArea.HasUnsavedChanges = false;
                    NewNode();
                });

                return;
            }

            CurrentAction = m_editArea.New(250, 150);
        }

        /// <summary>
        /// Writes the edit area's layout into the in-memory LayoutDocument only; SaveLibrary and
        /// ExportLibrary put it on disk. Without a library it shows the pop-up. With no action
        /// being edited it does nothing, silently.
        /// </summary>
        [Function("dndmaker_savenode", "", "Save the Drag and Drop node", "command")]
        public void SaveNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_layoutGroups == null || m_editArea == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (CurrentAction == null) return;

            m_editArea.BuildToAction(LayoutDocument);
        }


        /// <summary>
        /// Needs a library and a selected gadget. It creates a new gadget of the same runtime type
        /// through its parameterless constructor and fills it from the selection, including its
        /// stacked children.
        /// </summary>
        [Function("dndmaker_copygadget", "", "Copy the selected gadget hierarchy", "command")]
        [InputDefault("CTRL+C", eInputLevel.GLOBAL, "", "Copy")]
        public void CopyGadget()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_layoutGroups == null || m_editArea == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            GUIBase gadget = m_editArea.GetSelectedGadget();

            if (gadget == null)
            {
                ShowPopUp("DnDMaker_NoSelectedGadget");
                return;
            }

            m_copyGadget = Activator.CreateInstance(gadget.GetType()) as GUIBase;

            RecursiveRecreateGadgets(gadget, m_copyGadget);
        }
        
        [Function("dndmaker_cutgadget", "", "Cut the selected gadget hierarchy", "command")]
        [InputDefault("CTRL+X", eInputLevel.GLOBAL, "", "Cut")]
        public void CutGadget()
        {
            // The copy is taken first, so the gadget is captured before RemoveGadget takes it out
            // of the edit area.
            CopyGadget();
            RemoveGadget();
        }

        /// <summary>
        /// Copies every public settable property of the source that is on the whitelist, or
        /// declared by a type implementing IDnDGadgetBase, onto the new gadget. If the source is a
        /// StackPanel, each stacked child is recreated by type, attached to the new parent and
        /// filled in the same way. For example, a StackPanel of two Labels gives a new StackPanel
        /// with two new Labels.
        /// </summary>
        private void RecursiveRecreateGadgets(GUIBase _existing, GUIBase _newParent)
        {
            Type type = _newParent.GetType();

            foreach (PropertyInfo prop in _existing.GetType().GetProperties())
            {
                // Read-only properties are skipped because there is no setter to call on the copy.
                if (prop.SetMethod == null)
                    continue;

                if (PROPERTY_WHITELIST.Contains(prop.Name) || typeof(IDnDGadgetBase).IsAssignableFrom(prop.DeclaringType))
                {
                    try
                    {
                        // The property is looked up by name on the copy's type, which is the
                        // source's runtime type in every call made here. A failing set is
                        // swallowed, and that property keeps its default.
                        type.GetProperty(prop.Name).SetValue(_newParent, prop.GetValue(_existing));
                    }
                    catch (Exception)
                    {
                        // Catch  the PropertyType does not match the value type set error
                    }
                }
            }

            StackPanel panel = _existing as StackPanel;
            if (panel != null)
            {
                foreach (GUIBase stacked in panel.StackedGadgets)
                {
                    GUIBase newCopy = Activator.CreateInstance(stacked.GetType()) as GUIBase;
                    // The new child is attached to its parent before the recursion fills in its
                    // properties and its own children.
                    _newParent.AddChildGadget(newCopy);

                    RecursiveRecreateGadgets(stacked, newCopy);
                }
            }
        }

        /// <summary>
        /// Makes a fresh copy of the stored gadget on each paste, so repeated pastes give separate
        /// gadgets. A copy that does not implement IDnDGadgetBase is rejected with a pop-up.
        /// </summary>
        [Function("dndmaker_pastegadget", "", "Copy the selected gadget hierarchy", "command")]
        [InputDefault("CTRL+V", eInputLevel.GLOBAL, "", "Paste")]
        public void PasteGadget()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_layoutGroups == null || m_editArea == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (m_copyGadget == null)
            {
                ShowPopUp("DnDMaker_NoCopiedGadget");
                return;
            }

            GUIBase copy = Activator.CreateInstance(m_copyGadget.GetType()) as GUIBase;

            RecursiveRecreateGadgets(m_copyGadget, copy);

            IDnDGadgetBase asDragAndDropGadget = copy as IDnDGadgetBase;

            if (asDragAndDropGadget == null)
            {
                ShowPopUp("DnDMaker_NoCopiedGadget");
                return;
            }

            // Overrides any GroupIndex the property copy carried over from the source.
            asDragAndDropGadget.GroupIndex = -1;

            m_editArea.AddGadget(asDragAndDropGadget, false);
        }


        /// <summary>
        /// Needs a library and an action being edited. The first callback keeps the preview node
        /// and the second clears it, so EvaluateNode can run only while a preview is live.
        /// </summary>
        [Function("dndmaker_previewnode", "", "Preview the current Drag and Drop node", "command")]
        [InputDefault("ALT+T")]
        public void PreviewNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_editArea == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (CurrentAction == null)
            {
                ShowPopUp("DnDMaker_NotEditingAction");
                return;
            }

            m_editArea.PreviewLayout(delegate (DnDNode _node)
            {
                m_previewNode = _node;

            }, delegate ()
            {
                m_previewNode = null;
            });
        }

        /// <summary>
        /// Converts the previewed node into text with SaveDocumentAsync, using no conversion flags.
        /// The callback shows the result in a text editor inside an evaluation window. If that
        /// window's layout is missing, the not-previewing pop-up is shown.
        /// </summary>
        [Function("dndmaker_evaluatenode", "", "Evaluate the current Drag and Drop node", "command")]
        [InputDefault("ALT+E")]
        public void EvaluateNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_editArea == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (m_previewNode == null)
            {
                ShowPopUp("DnDMaker_NotPreviewingAction");
                return;
            }

            DnDManager.SaveDocumentAsync(new List<DnDNode>() { m_previewNode }, null, delegate (string _result)
            {
                IList<IGadget> gadgets = Ide.WindowManager.CreateLayout("DnDMaker_EvaluationResult");

                if (gadgets == null || !gadgets.Any())
                {
                    ShowPopUp("DnDMaker_NotPreviewingAction");
                    return;
                }

                Window window = gadgets[0] as Window;

                if (window == null)
                {
                    ShowPopUp("DnDMaker_NotPreviewingAction");
                    return;
                }

                TextEditorPanel text = window.FindGadget<TextEditorPanel>("text");
                // The editor document is created from the conversion result text.
                text.DocumentView = TextEditorManager.TheCodeEditor.CreateDocumentAndView(_result, TextEditorManager.DefaultEditorSettings, text);

                Button ok = window.FindGadget<Button>("close");

                if (ok != null)
                {
                    ok.OnButtonClick += delegate ()
                    {
                        // The destroyed check stops a late click from closing a window that has
                        // already been torn down.
                        if (!window.Destroyed)
                            window.Close(eWindowCloseReason.USER);
                    };
                }

                Ide.WindowManager.AddWindow(window);
                Ide.WindowManager.SetFocus(window, true);

            }, eDnDConversionFlags.NONE, false);
        }


        /// <summary>
        /// Needs a library and an action being edited. If the edit area removed a gadget, the
        /// groups tree drops it and the gadget panels are cleared. If nothing was selected, nothing
        /// else changes.
        /// </summary>
        [Function("dndmaker_removegadget", "", "Remove the selected gadget", "command")]
        [InputDefault("Delete", eInputLevel.GLOBAL, "", "Delete")]
        public void RemoveGadget()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_editArea == null)
            {
                ShowPopUp("DnDMaker_MustMakeLibrary");
                return;
            }

            if (CurrentAction == null)
            {
                ShowPopUp("DnDMaker_NotEditingAction");
                return;
            }

            IDnDGadgetBase removed = m_editArea.RemoveSelectedGadget();

            if (removed != null)
            {
                m_layoutGroups.RemoveGadget(removed);
                m_propertiesPanel.Deselect();
                m_layoutPanel.Deselect();
            }
        }
        
        /// <summary>
        /// Recursive. Top-level sections go into the library's Sections, and nested ones go into
        /// their parent's Sections, which is created when first needed. Each section is given its
        /// parent's namespace, and its actions are given one more level. For library Foo, section
        /// Move and subsection Basic, Move is in Foo, its actions are in Foo.Move, and Basic's
        /// actions are in Foo.Move.Basic.
        /// </summary>
        private void BuildDefinition(DnDActionLibrary _library, DnDActionSection _section, DnD.ISectionOwner _owner, string _namespace)
        {
            foreach (DnD.DnDSection section in _owner.GetSections())
            {
                DnDActionSection actionSection = new DnDActionSection(section.SectionName, _namespace);
                actionSection.DisplayName = section.DisplayName;

                if (_section == null) _library.Sections.Add(actionSection.Name, actionSection);
                else
                {
                    if (_section.Sections == null)
                        _section.Sections = new Dictionary<string, DnDActionSection>();

                    // Dictionary.Add throws on a duplicate section name. The callers' try blocks
                    // turn that into a save or export error.
                    _section.Sections.Add(actionSection.Name, actionSection);
                }

                string section_namespace = string.Format("{0}.{1}", _namespace, section.SectionName);

                foreach (DnD.DnDAction action in section.GetActions())
                {
                    DnDActionDefinition def = new DnDActionDefinition(action.ActionName, section_namespace, action.DisplayName);
                    actionSection.Actions.Add(def.Name, def);
                    action.ToDefinition(def);
                }

                BuildDefinition(_library, actionSection, section, section_namespace);
            }
        }

        /// <summary>
        /// GML maps to gml, and every other language maps to js.
        /// </summary>
        public static string CodeLanguageToDefinitionName(DnD.CodeLang _lang)
        {
            switch (_lang)
            {
                case DnD.CodeLang.GML: return "gml";
                default: return "js";
            }
        }

        /// <summary>
        /// Closes any open pop-up first, so only one is shown. The argument is used as the
        /// localisation key of the popup label. Closing or destroying the pop-up returns focus to
        /// the maker and clears the field.
        /// </summary>
        public void ShowPopUp(string _localisedText)
        {
            if (m_popup != null && !m_popup.Destroyed)
                m_popup.Close(eWindowCloseReason.USER);

            IList<IGadget> gadgets = Ide.WindowManager.CreateLayout("DnDMaker_PopUp");

            if (gadgets == null)
                return;

            m_popup = gadgets[0] as Window;

            if (m_popup == null)
                return;

            m_popup.OnDestroyed += delegate (GUIBase _gadget)
            {
                Ide.WindowManager.SetFocus(m_makerWindow, true);
                m_popup = null;
            };

            m_popup.OnCloseBegin += delegate ()
            {
                Ide.WindowManager.SetFocus(m_makerWindow, true);
                m_popup = null;
            };

            m_popup.FindGadget<Label>("popup_label").LocalisationCaption = _localisedText;

            Ide.WindowManager.AddWindow(m_popup);
            Ide.WindowManager.SetFocus(m_popup, true);

        }

        /// <summary>
        /// Does nothing if no pop-up is open. Otherwise it closes it and clears the field.
        /// </summary>
        [Function("dndmaker_closepopup", "", "Close any open pop up window", "command")]
        public void ClosePopUp()
        {
            if (m_popup == null || m_popup.Destroyed)
                return;

            m_popup.Close(eWindowCloseReason.USER);
            m_popup = null;
        }

        /// <summary>
        /// Shows a yes/no dialog with the given text. ACCEPT runs the yes action, CANCEL runs the
        /// no action, and any other result runs neither; a null action is skipped. Callers use this
        /// to re-enter a command after asking the user.
        /// </summary>
        public static void ShowQuestion(string _localisedText, Action _onYes, Action _onNo)
        {
            ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult _result)
            {
                if (_result == ConfirmDialog.eResult.ACCEPT)
                {
                    if (_onYes != null)
                        _onYes();
                }
                else if (_result == ConfirmDialog.eResult.CANCEL)
                {
                    if (_onNo != null)
                        _onNo();
                }

            }, _localisedText, "DnDMaker_DialogTitle", null, true, -1);
        }

        /// <summary>
        /// Called when the maker tab is destroyed, through the handler set in ShowMaker.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the managed path clears the static active flag; the finalizer's path only marks the
        /// instance as disposed. m_disposed makes every call after the first do nothing.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;

            if (_alsoManaged)
            {
                m_isActive = false;
            }

            m_disposed = true;
        }

        /// <summary>
        /// Passes false, so the finalizer does not touch the shared active flag.
        /// </summary>
        ~DnDMakerModule()
        {
            Dispose(false);
        }
    }
}
