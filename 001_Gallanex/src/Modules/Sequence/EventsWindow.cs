/*
 * Shows a popup that lists every declared sequence event beside a text box naming the function to
 * call for it, and keeps the sequence resource's event-to-function map in step with those boxes.
 * Init loads the frame layout, and CreatePanelLayout builds one row per event through
 * AddEventGadget, which wires that row's text box, go-to button, delete button and code
 * completion. Each name the user finishes entering passes through OnFunctionTextBoxTextUpdate,
 * which either stores it in the map or marks the row red. The create button generates stub text
 * for every event, then either creates a new script resource after the next project save or
 * appends the text to the script already linked to the sequence. The window is also the
 * code-completion provider for its boxes, and uses m_selected to know which box to read from and
 * fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.TextEditor;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.Utils;
using FendaRen;
using Core.CoreOS.FileAPI;
using FileSystem = SolbeTec.FileAPI.FileSystem;

namespace Gallanex.Modules.Sequence
{
    /// <summary>
    /// Declares a default CTRL input for the action named by MultiSelect in the Global context, the
    /// same context and constant that the row mouse-down handler queries through
    /// KeyboardShortcutManager.
    /// </summary>
    [SolbeTec.Plugins.Attributes.FrameBasedInputDefault("CTRL", MultiSelect, "Global", "MultiSelect")]
    public class EventsWindow : SolbeTec.GUI.Gadgets.PopupWindow, ICodeCompletionProvider
    {
        /// <summary>
        /// Set once in Init; supplies the SequenceResource that every handler reads and writes, and
        /// the Ide whose window manager builds the layouts.
        /// </summary>
        private SequenceEditorModule m_sequenceEditor = null;
        private GUIBase m_panel = null;
        /// <summary>
        /// Shared by all instances and seeded from a fresh GUID hash, so separate runs give
        /// different sequences; it only feeds the hash macro of drag-and-drop stubs.
        /// </summary>
        private static readonly Random m_rand = new Random(Guid.NewGuid().GetHashCode());
        private ListBox m_listBox = null;
        /// <summary>
        /// Text colour of the first row's box, captured before that row's first validation, so it
        /// is known before any row can turn red and can restore valid rows later.
        /// </summary>
        private Colour m_firstTextColour = null;
        /// <summary>
        /// Row panel per event key; Dictionary.Add throws on a repeated key, so each event may be
        /// declared only once.
        /// </summary>
        private Dictionary<int, GUIBase> m_gadgets = new Dictionary<int, GUIBase>();
        private const string MultiSelect = "EventsWindow_MultiSelect";
        /// <summary>
        /// Boxes recorded by the row mouse-down handler; the completion methods only ever read
        /// index 0.
        /// </summary>
        private List<GUIBase> m_selected = new List<GUIBase>();
        private ConfirmDialog m_dialog;
        /// <summary>
        /// True while the overwrite confirmation is showing, which makes CanClose refuse to close
        /// the window.
        /// </summary>
        private bool m_confirmDialogOpen = false;
        private IWindowInterface WindowInterface
        {
            // Goes through the module, so it can only be used after Init has stored
            // m_sequenceEditor.
            get { return m_sequenceEditor.Ide.WindowManager; }
        }
        public static void ShowWindow(SequenceEditorModule _module, point _activateAt = null)
        {
            // The constructor builds the whole list, so the window is filled before it is placed
            // either under the mouse or at the given point.
            EventsWindow eventsWindow = new EventsWindow(_module);
            if (_activateAt == null)
            {
                eventsWindow.ActivateAtMouse();
            }
            else
            {
                eventsWindow.ActivateAt(_activateAt, null, true);
            }
        }
        public EventsWindow(SequenceEditorModule _module)
        {
            // The window is destroyed when closed, and losing focus does not close it.
            DestroyOnClose = true;
            CloseOnFocusLost = false;
            // Destroy removes this same handler before the base teardown.
            TestCanClose += CanClose;
            Init(_module);

            WindowFlags |= eWindowFlags.AlwaysOnTop;
        }

        public override void Destroy()
        {
            TestCanClose -= CanClose;
            base.Destroy();
        }

        /// <summary>
        /// Returns false while the confirmation dialog is open or while any row's completion popup
        /// is active; otherwise, including when there are no rows at all, closing is allowed.
        /// </summary>
        public bool CanClose()
        {
            if (m_confirmDialogOpen)
            {
                return false;
            }

            foreach (var gadget in m_gadgets)
            {
                FunctionTextBox functionTextBox = gadget.Value.FindGadget<FunctionTextBox>("function_name_textbox");

                // We allow the TextBox to lose focus if auto-complete menu is visible
                 if(functionTextBox != null && functionTextBox.CodeCompletionWin.Active)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The frame layout must be added and OnLayoutCreated raised before CreatePanelLayout runs,
        /// since that step adds the event panel to ClientPanel.
        /// </summary>
        private void Init(SequenceEditorModule _module)
        {
            m_sequenceEditor = _module;

            StyleName = "seq_drop_shadow";
            m_clientStyle = "seq_borderless_client_panel";

            LocaliseTitle = "Sequences_Events";

            var layoutID = LayoutManager.RetrieveLayoutID("SeqBorderlessWindowFrame");
            var layout = LayoutManager.RetrieveLayout(layoutID);
            AddLayout(layout);
            OnLayoutCreated.Throw();

            // The icon image is only added when the frame layout provides an icon cell.
            var iconCell = FindGadget("icon_cell");
            if (iconCell != null)
            {
                Image image = new Image();
                image.StyleName = "dopesheet_events_icon";
                iconCell.AddChildGadget(image);
            }

            CreatePanelLayout();
        }

        private void CreatePanelLayout()
        {
            var panelLayoutName = "SeqEventListPanel";

            // The first gadget of the created layout is taken as the panel root and kept in
            // m_panel.
            var panel = WindowInterface.CreateLayout(panelLayoutName)[0] as GUIBase;
            m_panel = panel;
            ClientPanel.AddChildGadget(panel);

            var createButton = panel.FindGadget<Button>("create_button");
            createButton.OnButtonClick += OnCreateButtonClicked;

            // Replaces the style name that Init set earlier.
            StyleName = "seq_events_window_list";

            m_listBox = panel.FindGadget<ListBox>("list_box");
            if (m_listBox != null)
            {
                m_listBox.DisableHighlightRendering = true;

                // Add all the gadgets we know about
                foreach (var gadgetDef in EventsGadgetDeclaration.EventGadgets)
                {
                    AddEventGadget(gadgetDef);
                }
            }
        }

        /// <summary>
        /// Builds one row from the archetype layout, registers it under its event key and wires all
        /// its handlers, then validates once so the row's colour and go-to icon match the name
        /// loaded for it.
        /// </summary>
        private GUIBase AddEventGadget(EventsGadgetDeclaration.EventGadget _gadgetDef)
        {
                var layout = WindowInterface.CreateLayout("EventEntry_Archetype");
                GUIBase panel = layout[0] as GUIBase;

                panel.HandleMouseEvents = false;

                Image eventIcon = panel.FindGadget<Image>("event_icon");
                Label eventLabel = panel.FindGadget<Label>("event_label");

                // Declarations without an icon keep whatever image the archetype layout gives.
                if (_gadgetDef.m_icon != null)
                {
                    eventIcon.ImagePath = _gadgetDef.m_icon;
                }

                eventLabel.LocalisationCaption = _gadgetDef.m_displayName;

                m_listBox.AddListItem(panel);

                m_gadgets.Add(_gadgetDef.m_event, panel);

                // Hooking up the FunctionTextBox's change to update the map
                Button gotoButton = panel.FindGadget<Button>("goToDefButton");
                Image errorIndicator = panel.FindGadget<Image>("red_error_indicator");

                if (errorIndicator != null)
                {
                    // Hidden at first; the validation call at the end of this method decides
                    // whether it shows.
                    errorIndicator.AllowRender = false;
                }

                FunctionTextBox functionTextBox = panel.FindGadget<FunctionTextBox>("function_name_textbox");
                if (functionTextBox !=  null)
                {
                    string currentFunctionName = null;

                    // An event with no entry in the map leaves the box with its layout text.
                    if (m_sequenceEditor.SequenceResource.eventToFunction.TryGetValue(_gadgetDef.m_event, out currentFunctionName))
                    {
                        functionTextBox.Text = currentFunctionName;
                    }
                }

                // Validation and map updates happen when input is completed, not on every
                // keystroke; OnTextChanged below only toggles the delete button.
                functionTextBox.OnInputComplete += (string _value)
                    => OnFunctionTextBoxTextUpdate(functionTextBox, errorIndicator, gotoButton, _gadgetDef, _value);


                // Multi-select handling
                functionTextBox.OnMouseDown += (float _mousex, float _mousey, eMouseButtons _buttons) =>
                {
                    // Because ClearSelected runs first, m_selected holds just this box afterwards,
                    // which is the box the completion methods then read from and write to.
                    bool multiSelect = KeyboardShortcutManager.IsActionDown("Global", MultiSelect);

                    ClearSelected();
                    
                    if (m_selected.Contains(functionTextBox))
                    {
                        SelectItem(functionTextBox, false);
                    }
                    else
                    {
                        SelectItem(functionTextBox, true);
                    }
                };

                // Parentheses are rejected, so only a bare function name can be typed.
                functionTextBox.InvalidChars = "()";

                // The handler captures this row's own controls and declaration, so each row's
                // button acts only on its own row.
                gotoButton.OnButtonClick += () => OnGoToButtonClicked(panel, functionTextBox, errorIndicator, gotoButton, _gadgetDef);
                
                // find the delete cross
                Button deleteFuncButton = functionTextBox.FindGadget<Button>("function_delete");

                if (deleteFuncButton != null)
                {
                    // Clearing runs the same update as finished input, and since an empty name
                    // counts as valid, an empty string is written to the map for this event.
                    deleteFuncButton.OnButtonClick += () => {
                        functionTextBox.Text = "";
                        OnFunctionTextBoxTextUpdate(functionTextBox, errorIndicator, gotoButton, _gadgetDef, functionTextBox.Text);
                    };
                }

                // The delete cross shows only while the box has text.
                functionTextBox.OnTextChanged += (_value) => 
                {
                    if (_value.Length == 0)
                    {
                        deleteFuncButton.AllowRender = false;
                    }
                    else
                    {
                        deleteFuncButton.AllowRender = true;
                    }
                };

                // hook up the code completion
                {
                    // The language is "gml" unless the project is ECMA, in which case it is "js";
                    // passing this window makes it the provider that RequestCodeCompletion,
                    // GetCandidateWord and InsertCodeCompletion serve.
                    string CodeLang = "gml";

                    // Fix-up for ECMA projects
                    if (ProjectManager.Current.isEcma)
                    {
                        CodeLang = "js";
                    }
                    functionTextBox.EnableCodeCompletion(true, CodeLang, this, "tag_editor_codecomp_style");

                    functionTextBox.SetCodeLanguage(CodeLang);
                }

                if (m_firstTextColour == null)
                {
                    m_firstTextColour = functionTextBox.TextColour;
                }
                // For an event with no mapped function the text is empty, so this call writes an
                // empty entry for that event into the map; a loaded valid name is written back
                // unchanged.
                OnFunctionTextBoxTextUpdate(functionTextBox, errorIndicator, gotoButton, _gadgetDef, functionTextBox.Text);
                return panel;
        }

        /// <summary>
        /// A name is accepted when it exactly matches a known function or is empty; the map is then
        /// read, changed and assigned back through the property. A rejected name, for example one
        /// no known function has, turns the text red, shows the indicator and an exclamation icon,
        /// and leaves the previous map entry in place.
        /// </summary>
        private void OnFunctionTextBoxTextUpdate(FunctionTextBox _textBox, Image _errorIndicator, Button _gotoButton, EventsGadgetDeclaration.EventGadget _gadgetDef, string _value)
        {
            if (IsValidFunctionName(_value, true) || _value.Length == 0)
            {
                _textBox.TextColour = m_firstTextColour;
                _errorIndicator.AllowRender = false;

                _gotoButton.FontIcon = new Graphics.IconTTF("dope_sheet_icon_font", "ds_code_terminal");
                _gotoButton.IconColour = m_firstTextColour;

                var eventToFunction = m_sequenceEditor.SequenceResource.eventToFunction;
                eventToFunction[_gadgetDef.m_event] = _value;
                m_sequenceEditor.SequenceResource.eventToFunction = eventToFunction;
            }
            else
            {
                _textBox.TextColour = Colour.Red;
                _errorIndicator.AllowRender = true;
                _gotoButton.FontIcon = new Graphics.IconTTF("dope_sheet_icon_font", "ds_exclamation_mark");
                _gotoButton.IconColour = Colour.Red;
            }
        }

        /// <summary>
        /// Looks the row's text box up again by name, asks it to show resource help for the current
        /// name, then revalidates the row so its colour and icon reflect the present text.
        /// </summary>
        private void OnGoToButtonClicked(GUIBase panel, FunctionTextBox _textBox, Image _errorIndicator, Button _gotoButton, EventsGadgetDeclaration.EventGadget _gadgetDef)
        {
            var functionTextBox = panel.FindGadget<FunctionTextBox>("function_name_textbox");

            // Opens the resource editor to the def of the function
            if (functionTextBox != null)
            {
                functionTextBox.ShowResourceHelp(functionTextBox.Text);
            }

            OnFunctionTextBoxTextUpdate(_textBox, _errorIndicator, _gotoButton, _gadgetDef, _textBox.Text);
        }

        private bool IsValidFunctionName(FunctionTextBox _textBox, string _value)
        {
            // Delegates to the static check on FunctionTextBox, passing the box along with the
            // value.
            return FunctionTextBox.IsValidFunctionName(_textBox, _value);
        }

        /// <summary>
        /// Adding does not check for duplicates; removing takes out the first matching entry.
        /// </summary>
        private void SelectItem(GUIBase g, bool select)
        {
            if (select)
            {
                m_selected.Add(g);
            }
            else
            {
                m_selected.Remove(g);
            }
        }

        private void ClearSelected()
        {
            // Removes from the end until the list is empty.
            while (m_selected.Count > 0)
            {
                SelectItem(m_selected.Last(), false);
            }
        }


        /// <summary>
        /// If every row's text is empty, or there are no rows, stubs are generated at once;
        /// otherwise the user must confirm, since generation overwrites every row's name.
        /// </summary>
        private void OnCreateButtonClicked()
        {
            // No function names have been set
            if (!m_gadgets.Any(gadget => (gadget.Value?.FindGadget<FunctionTextBox>("function_name_textbox")?.Text?.Length ?? 0) > 0))
            {
                CreateNewFunctionStubs();
                return;
            }

            if(m_dialog != null)
            {
                // Only one confirmation is kept; a dialog still open from an earlier click is
                // closed before a new one is made.
                m_dialog.Close();
            }

            // Collects the non-empty names so the dialog can list what will be replaced.
            var currentFunctionNames = m_gadgets
                .Select(gadget => gadget.Value?.FindGadget<FunctionTextBox>("function_name_textbox")?.Text) // stores texts in a linq array
                .Where(functionTextBoxText => !string.IsNullOrEmpty(functionTextBoxText)) // filters out those that are null or empty
                .ToArray();

            // Gives each function name in a newline
            var summary = string.Join("\n", currentFunctionNames);
            
            // The newline-joined list is handed to ShowDialog as a one-element array.
            string[] currentFunctionNameSummary = { summary };

            // Function names already exist, warn removal!
            m_confirmDialogOpen = true;
            // The callback refocuses this window and clears both the open flag and m_dialog
            // whatever the answer; only Yes regenerates the stubs.
            m_dialog = ConfirmDialog.ShowDialog(
                "CreateNewFunctionsCancelDialog",
                (result) =>
                {
                    WindowInterface.SetFocus(this, true);
                    if (result == ConfirmDialog.eResult.ConfirmDialog_ButtonYes)
                    {
                        CreateNewFunctionStubs();
                    }
                    m_confirmDialogOpen = false;
                    m_dialog = null;
                },
                "SeqEvents_FuncOverrideMessage",
                "SeqEvents_FuncOverrideTitle",
                null,
                true,
                -1,
                currentFunctionNameSummary,
                true
            );

            // Size adjusting
            var fontScale = 13.0f * GUILayout.DPIPixelToScreenConversion;
            // The dialog grows by 13 scaled pixels per listed name; with three names and a
            // conversion of 1.0 its height rises by 39 pixels.
            var yHeight = m_dialog.Height.value;
            yHeight += fontScale * currentFunctionNames.Length;
            m_dialog.Height = new GUIAlignmentInput(yHeight, eGUIAlignmentMode.Pixels, false);
        }

        /// <summary>
        /// Chooses the stub style, builds the stub text, then writes it to a new script when none
        /// is linked or appends it to the linked one.
        /// </summary>
        private void CreateNewFunctionStubs()
        {
            // A fallback for when the script asset has not been determined
            var isDnd = ProjectManager.Current.isDnDProject;

            if (m_sequenceEditor.SequenceResource.eventStubScript != null)
            {
                // When a stub script is linked, its own drag-and-drop flag replaces the
                // project-wide setting.
                isDnd = (m_sequenceEditor.SequenceResource.eventStubScript.resource as GMScript).isDnD;
            }

            bool stubAdded = false;
            string fileContents = GenerateStubFileContents(out stubAdded, isDnd);

            // Nothing is written when no stub was produced, which happens only when m_gadgets is
            // empty.
            if (stubAdded == true && 
                m_sequenceEditor.SequenceResource.eventStubScript == null)
            {
                CreateNewScriptResource(fileContents);
            }
            else if (stubAdded == true && 
                m_sequenceEditor.SequenceResource.eventStubScript != null)
            {
                AppendToExistingScript(fileContents);
            }
        }

        /// <summary>
        /// For every row it appends two newlines and a stub, and also overwrites the row's text box
        /// and map entry with the generated name. The header line is only added for a new script;
        /// for example, two events and no linked script give the header, a blank line, the first
        /// stub, a blank line and the second stub.
        /// </summary>
        private string GenerateStubFileContents(out bool _stubAdded, bool isDnd)
        {
            _stubAdded = false;

            string stubContents = "";

            // Add a comment to create a new script for us
            if (m_sequenceEditor.SequenceResource.eventStubScript == null)
            {
                stubContents = "// Auto-generated stubs for each available event.";
            }

            foreach (var gadget in m_gadgets)
            {
                FunctionTextBox textBox = gadget.Value?.FindGadget<FunctionTextBox>("function_name_textbox");

                stubContents += Environment.NewLine;
                stubContents += Environment.NewLine;

                // Generate the function name
                EventsGadgetDeclaration.EventFunctionStubTemplate stub = new EventsGadgetDeclaration.EventFunctionStubTemplate(SequenceEventConstants.EventNames[gadget.Key], m_sequenceEditor.SequenceResource.name);
                var functionName = stub.GetFunctionName();
                
                if (isDnd == true)
                {
                    MacroExpansion expansions = new MacroExpansion();
                    expansions.add("funcName", functionName);

                    // Formats a random non-negative int as eight upper-case hex digits; for
                    // example 255 becomes 000000FF.
                    expansions.add("hash", string.Format("{0:X8}", m_rand.Next()));

                    var dndFuncDecl = Language.GetString("GMScript_DnDFuncDecl");

                    // Expands the localised drag-and-drop declaration with the funcName and hash
                    // macros in place of the plain code stub.
                    var dndStub = expansions.expand(dndFuncDecl, false);

                    stubContents += dndStub;
                }
                else
                {
                    stubContents += stub.GetFunctionStub();
                }


                // The generated name replaces whatever the user had typed in this row.
                textBox.Text = functionName;
                var eventToFunction = m_sequenceEditor.SequenceResource.eventToFunction;
                eventToFunction[gadget.Key] = stub.GetFunctionName();
                m_sequenceEditor.SequenceResource.eventToFunction = eventToFunction;

                // Becomes true on any pass through the loop, so one row is enough.
                _stubAdded = true;
            }

            return stubContents;
        }

        /// <summary>
        /// Creates the script resource at once under a unique name ending in "_Events", but writes
        /// its file in a handler that runs on the next project save. The handler removes itself
        /// whether or not that save succeeds; after a failed save the resource has no stub text and
        /// is not linked to the sequence.
        /// </summary>
        private void CreateNewScriptResource(string _fileContents)
        {
            string name = m_sequenceEditor.SequenceResource.name;
            name += "_";
            name += "Events";

            name = ResourcesHelper.MakeUniqueResourceName(ProjectManager.Current, name, typeof(GMScript));
            var scriptResource = SolbeTec.Resources.ResourcesHelper.CreateNewResource(typeof(GMScript), name);

            SolbeTec.Plugins.IDE.OnProjectSaved += delegate (bool _success)
            {
                if (_success)
                {
                    SolbeTec.Plugins.Command.execute(
                        "select_resource_node",
                        scriptResource.id, true
                    );

                    GMProject proj = scriptResource.project.resource as GMProject;
                    // The watcher ignores this resource between IgnoreResource and
                    // UnignoreResource, which bracket the file write.
                    proj.Watcher.IgnoreResource(scriptResource.id);

                    // Actually save the file and make the resource dirty
                    var scriptPath = scriptResource.adapter<GMScriptAdapter>().GetScriptPath();

                    var SCA = new SourceControlAction("SourceControlAction:SaveModel");
                    // Writes the stubs as a new text file inside a source-control action that End
                    // completes.
                    SCA.AddNewTextFile(scriptPath, _fileContents);
                    SCA.End();

                    proj.Watcher.UnignoreResource(scriptResource.id);

                   SolbeTec.Resources.ResourcesHelper.OpenResourceEditor(scriptResource.id);

                    // Set the reference
                    m_sequenceEditor.SequenceResource.eventStubScript = scriptResource as GMScript;

                    // Brings the document for the path up to date with the text just written.
                    DocumentHelper.UpdateDocument(scriptPath, _fileContents);
                }

                SolbeTec.Plugins.IDE.OnProjectSaved.RemoveThis();
            };
        }

        /// <summary>
        /// Reads the linked script's current text from an open code view if there is one, otherwise
        /// from the document reference for drag-and-drop scripts, and finally from disk, then saves
        /// it with the new stubs added. An empty script path or an unreadable file leaves the
        /// script untouched, although the rows and map were already updated by
        /// GenerateStubFileContents.
        /// </summary>
        private void AppendToExistingScript(string _fileContents)
        {
            // Get the reference we have stored
            ResourceBase scriptResource = m_sequenceEditor.SequenceResource.eventStubScript.resource;
            var scriptResourceAdapter = scriptResource.adapter<GMScriptAdapter>();

            var scriptPath = scriptResourceAdapter.GetScriptPath();

            if (scriptPath.Length == 0)
            {
                return;
            }

            var documentViews = SolbeTec.TextEditor.TextEditorManager.GetDocumentViews(scriptResource.id, eDocumentType.CODE);

            string fileContents = null;
            if (documentViews == null)
            {
                // We look for the document view first if a document view
                // has not been generated for the script resource, we try read from file
                if ((scriptResource as GMScript).isDnD)
                {
                    // A drag-and-drop script may have document content even with no code view
                    // open, so that is tried before reading the file.
                    var doc = DocumentRef.Get(scriptPath);
                    if (doc != null)
                    {
                        var docContents = doc.DocumentContent;

                        if (!string.IsNullOrEmpty(docContents))
                        {
                            fileContents = docContents;
                        }
                    }
                }

                // or we can just try loading from file fallback already tried document 
                if (string.IsNullOrEmpty(fileContents))
                {
                    // wait blocks until the read finishes; on failure the error callback does
                    // nothing and fileContents stays null, so nothing is saved.
                    FileSystem.ReadText(scriptPath, 
                        delegate (object _result, object _userData)
                        {
                            fileContents = (string)_result;
                        },
                        delegate (FileError err, string errorStr, object _userData)
                        {

                        }
                    ).wait();
                }
            }
            else
            {
                // When views exist, the first one's text is used; an empty list leaves
                // fileContents null and nothing is saved.
                if (documentViews.Count > 0)
                {
                    DocumentView docView = documentViews[0];
                    fileContents = docView.GetDocument().GetText();
                }
            }

            if (fileContents != null)
            {
                // Add the new contents 
                string appendContents = Environment.NewLine;
                appendContents += Environment.NewLine;
                appendContents += _fileContents;

                string newFileContents = fileContents;
                newFileContents += appendContents;

                GMProject proj = scriptResource.project.resource as GMProject;
                proj.Watcher.IgnoreResource(scriptResource.id);

                // Save the file directly
                var SCA = new SourceControlAction("SourceControlAction:SaveModel");
                // Unlike the new-script path, this overwrites an existing file with SaveTextFile.
                SCA.SaveTextFile(scriptPath, newFileContents);
                SCA.End();

                proj.Watcher.UnignoreResource(scriptResource.id);

                DocumentHelper.UpdateDocument(scriptPath, newFileContents);
            }
        }
        /// <summary>
        /// Asks the code definitions for functions matching the candidate, then requires an exact
        /// case-sensitive name match when _matchWholeName is set, or else only a case-sensitive
        /// prefix match.
        /// </summary>
        private bool IsValidFunctionName(string _candidate, bool _matchWholeName = false)
        {
            foreach (CodeCompItem item in TextEditorManager.CodeDef.GetFunctionsCodeCompletionList(_candidate, true))
            {
                if (_matchWholeName)
                {
                    if (item.Name.Equals(_candidate))
                    {
                        return true;
                    }
                }
                else
                {
                    if (item.Name.StartsWith(_candidate))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// OnRequestCodeCompletion
        /// raised by the TextBox we are using
        /// </summary>
        public void RequestCodeCompletion(string _candidate, CompletionResultsCB _callback)
        {
            // Keeps only items whose names start with the candidate ignoring case; for a candidate
            // "ab", names "abc" and "ABX" are kept and "xab" is dropped.
            var unfilteredList = TextEditorManager.CodeDef.GetFunctionsCodeCompletionList(_candidate, true);
            List<CodeCompItem> filteredList = new List<CodeCompItem>();
            foreach (CodeCompItem item in unfilteredList)
            {
                if (item.Name.StartsWith(_candidate, StringComparison.OrdinalIgnoreCase))
                {
                    filteredList.Add(item);
                }
            }
            _callback(filteredList);
        }
        /// <summary>
        /// OnGetCandidate
        /// </summary>
        public string GetCandidateWord(DocumentView _view, ref int _startPos, ref int _endPos, ref string context)
        {
            // Ignores the view and positions and returns the trimmed text of the first recorded
            // box, or an empty string when nothing is recorded or that entry is not a
            // FunctionTextBox.
            if (m_selected.Count > 0)
            {
                return (m_selected[0] as FunctionTextBox)?.Text?.Trim() ?? "";
            }
            return "";
        }
        public int MinCandidateLength
        {
            get { return 1; }
        }
        public int PresentationDelay
        {
            get { return 50; }
        }
        /// <summary>
        /// Replaces the recorded box's whole text with the chosen name rather than inserting it at
        /// the cursor, then puts the cursor at the end.
        /// </summary>
        public void InsertCodeCompletion(CodeCompItem _selected)
        {
            if (m_selected.Count > 0)
            {
                FunctionTextBox g = m_selected[0] as FunctionTextBox;

                if (g != null)
                {
                    g.Text = _selected.Name;
                    g.SetTextCursorToEnd();
                }
            }
        }
    }
}
