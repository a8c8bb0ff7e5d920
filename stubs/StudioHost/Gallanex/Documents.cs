// Stand-in for the studio host's document windows, code text boxes and code-editor look-ups that
// the Gallanex plug-in (001) calls (the host program is not in the tree). Headless: document tabs
// are plain gadgets that keep the document they show; an open document's text is the FendaRen
// document the text-editor manager keeps for its path, and updating it changes that text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using FendaRen;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;

namespace SolbeTec.Support
{
    /// <summary>The events a sequence can call a function on (indexes of SequenceEventConstants).</summary>
    public static class EventSequence
    {
        public static class Event
        {
            public enum type
            {
                Create = SequenceEventConstants.create,
                Destroy = SequenceEventConstants.destroy,
                CleanUp = SequenceEventConstants.clean_up,
                Step = SequenceEventConstants.step,
                Begin_Step = SequenceEventConstants.begin_step,
                End_Step = SequenceEventConstants.end_step,
                AsyncEvent = SequenceEventConstants.async_system,
                BroadcastMessage = SequenceEventConstants.broadcast_message,
            }
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Documents
{
    public enum eDocumentType { CODE, eEvent }

    /// <summary>A tab showing one document (a script or an object's event code).</summary>
    public class DocumentTabItem : TabItem
    {
        private static readonly List<DocumentTabItem> ms_open = new List<DocumentTabItem>();

        public IdReference Owner { get; private set; }
        public IdReference DocumentId { get; private set; }
        public eDocumentType DocumentType { get; private set; }
        public string Path { get; private set; }

        public DocumentTabItem(IdReference _owner, IdReference _document, eDocumentType _type, string _path)
        {
            Owner = _owner;
            DocumentId = _document;
            DocumentType = _type;
            Path = _path;
            Name = _document?.name;
            Label = _document?.name;
            lock (ms_open)
                ms_open.Add(this);
            OnDestroyed += _ => { lock (ms_open) ms_open.Remove(this); };
        }

        public static DocumentTabItem FindDocumentTab(IdReference _document, eDocumentType _type)
        {
            lock (ms_open)
                return ms_open.FirstOrDefault(t => t.DocumentType == _type && t.DocumentId == _document && !t.Destroyed);
        }
    }

    /// <summary>A window of document tabs.</summary>
    public class DocumentWindow : GUI.Window
    {
        public bool CloseIfEmpty { get; set; } = true;
        public TabControl Tabs { get; } = new TabControl { Name = "document_tabs" };

        public DocumentWindow(bool _floating, string _styleName)
        {
            StyleName = _styleName;
            AddChildGadget(Tabs);
        }

        public DocumentTabItem OpenDocumentTab(IdReference _owner, IdReference _document, string _path)
        {
            DocumentTabItem tab = new DocumentTabItem(_owner, _document, eDocumentType.eEvent, _path);
            Tabs.AddTab(tab);
            return tab;
        }

        public void SaveLayout(XmlDocument _doc, XmlElement _parent)
        {
            XmlElement node = _doc.CreateElement("DocumentWindow");
            foreach (DocumentTabItem tab in Tabs.Tabs.OfType<DocumentTabItem>())
            {
                XmlElement t = _doc.CreateElement("Document");
                t.SetAttribute("path", tab.Path);
                node.AppendChild(t);
            }
            _parent.AppendChild(node);
        }

        public void RestoreLayout(XmlNode _node) { }
    }

    /// <summary>The open document on a file, if any.</summary>
    public class DocumentRef
    {
        public Document Document { get; private set; }
        public string DocumentContent => Document?.GetText();

        public static DocumentRef Get(string _path)
        {
            Document doc = TextEditor.TextEditorManager.FindDocument(_path);
            return doc == null ? null : new DocumentRef { Document = doc };
        }
    }

    public static class DocumentHelper
    {
        /// <summary>An open document on the file shows the new text.</summary>
        public static void UpdateDocument(string _path, string _contents)
        {
            TextEditor.TextEditorManager.FindDocument(_path)?.SetText(_contents);
        }
    }
}

namespace SolbeTec.TextEditor
{
    /// <summary>
    /// The studio's GML language definition (registered for "gml" at start-up); the studio's
    /// lists of built-in names are not in the tree, so it holds only the user's functions: those
    /// the project's script files declare, read again each time the functions are asked for.
    /// </summary>
    public class GmlCodeDefinition : FendaRen.Config.CodeDefinition
    {
        private static readonly Regex ms_function = new Regex(@"\bfunction\s+(\w+)\s*\(([^)]*)\)");

        public GmlCodeDefinition() { BuildSymbolLists(); }

        public override List<CodeCompItem> GetFunctionsCodeCompletionList(string _candidate, bool _userFunctionsOnly)
        {
            m_functionsUser.Clear();
            foreach (GMScript script in ProjectInfo.Current?.GetProjectResources(_r => _r, true).OfType<GMScript>() ?? Enumerable.Empty<GMScript>())
            {
                string path = script.adapter<GMScriptAdapter>().GetScriptPath();
                FunctionSet functions = m_functionsUser[script.name] = new FunctionSet();
                if (File.Exists(path))
                    foreach (Match m in ms_function.Matches(File.ReadAllText(path)))
                        functions.Add(m.Groups[1].Value, m.Groups[2].Value);
            }
            return base.GetFunctionsCodeCompletionList(_candidate, _userFunctionsOnly);
        }
    }

    public static partial class TextEditorManager
    {
        /// <summary>The code definition of the project's language (GML).</summary>
        public static FendaRen.Config.CodeDefinition CodeDef => CodeEditor.Config.GetCodeLanguageDef("file.gml");

        /// <summary>Views on the open document of the resource's code (null when it is not open).</summary>
        public static List<DocumentView> GetDocumentViews(IdReference _resource, eDocumentType _type)
        {
            string path = _resource?.adapter<GMScriptAdapter>()?.GetScriptPath();
            Document doc = string.IsNullOrEmpty(path) ? null : FindDocument(path);
            return doc == null ? null : new List<DocumentView> { TheCodeEditor.AddDocumentView(doc) };
        }
    }
}

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>The code-completion pop-up of a text box.</summary>
    public class CodeCompletionWindow
    {
        public bool Active { get; set; }
    }

    /// <summary>A one-line text box for a function name, with code completion.</summary>
    public class FunctionTextBox : TextBox
    {
        private static readonly Regex ms_identifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        public CodeCompletionWindow CodeCompletionWin { get; } = new CodeCompletionWindow();
        public string InvalidChars { get; set; } = string.Empty;
        public Colour TextColour { get; set; } = new Colour(eColour.White);
        public WeakEvent<InputValueChanged> OnInputComplete;

        public void EnableCodeCompletion(bool _enable, string _language, ICodeCompletionProvider _provider, string _style) { }
        public void SetCodeLanguage(string _language) { }
        public void SetTextCursorToEnd() { }
        public void ShowResourceHelp(string _name) { }

        /// <summary>A function name: a letter or underscore, then letters, digits or underscores (empty is allowed: no function).</summary>
        public static bool IsValidFunctionName(FunctionTextBox _textBox, string _value)
        {
            return string.IsNullOrEmpty(_value) || ms_identifier.IsMatch(_value);
        }

        /// <summary>The user types the text and presses Enter: OnInputComplete gets it.</summary>
        public void TypeAndEnter(string _text)
        {
            TypeText(_text);
            OnInputComplete?.Throw(_text);
        }
    }
}
