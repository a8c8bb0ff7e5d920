// Stand-in for the studio host's code-editor services (the host program is not in the tree): the
// one CodeEditor (FendaRen) the studio runs, its default document settings, and the panel gadget a
// document view is shown in. Headless: every character is one display unit, nothing is drawn.
using System;
using System.Collections.Generic;
using FendaRen;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.TextEditor
{
    public static partial class TextEditorManager
    {
        private static CodeEditor ms_codeEditor;

        public static CodeEditor TheCodeEditor
        {
            get { return ms_codeEditor ?? (ms_codeEditor = new CodeEditor(new HostEditorClient())); }
        }

        public static IDocumentSettings DefaultEditorSettings { get; } = new HostDocumentSettings();

        private class HostEditorClient : IEditorClient
        {
            private string m_clipboard = string.Empty;

            public LineDisplayMetrics CalculateLineDisplayMetrics(string _text, ColourSpan[] _cspans, Document _doc)
            {
                int[,] widths = new int[_text.Length + 1, 2];
                int x = 0;
                int tab = GetTabWidth(_doc);
                for (int i = 0; i <= _text.Length; i++)
                {
                    widths[i, 0] = x;
                    x = (i < _text.Length && _text[i] == '\t') ? x + tab - (x % tab) : x + 1;
                    widths[i, 1] = x;
                }
                return new LineDisplayMetrics(widths);
            }

            public Type FindResourceType(string _candidateName) { return null; }
            public IEnumerable<KeyValuePair<string, IdReference>> GetResourceNameList() { return new KeyValuePair<string, IdReference>[0]; }
            public eCommand GetKeymapCommand(string _keyCombo) { return eCommand.Invalid; }
            public int GetTabWidth(Document _doc) { return _doc.Options.TabSize; }
            public int GetSpaceWidth(Document _doc) { return 1; }
            public void SetSystemClipboardText(string _str) { m_clipboard = _str; }
            public string GetSystemClipboardText() { return m_clipboard; }
            public bool IsLayoutRestoring { get { return false; } }
        }

        private class HostOptions : ICodeEditorOptions
        {
            public bool KeepTabs { get; set; } = true;
            public int TabSize { get; set; } = 4;
            public bool ShowWhitespace { get; set; }
            public bool ShowLineNumbers { get; set; } = true;
            public bool ShowTabLines { get; set; }
            public bool EnableColourCoding { get; set; } = true;
            public int MaxLineCount { get; set; } = 100000;
            public bool AutoIndent { get; set; } = true;
            public bool BraceIndent { get; set; } = true;
            public bool EnableCodeCompletion { get; set; }
            public bool EnableFunctionBracketsCompletion { get; set; }
            public bool EnableContextMenu { get; set; }
            public bool AllowColumnSelection { get; set; } = true;
            public bool AllowBlockComment { get; set; } = true;
            public bool AllowOverwriteMode { get; set; } = true;
            public int UndoStackSize { get; set; } = 100;
            public bool HighlightMatches { get; set; }
            public bool HighlightSymbolPairs { get; set; }
            public bool ShowObsoletes { get; set; }
        }

        private class HostStyle : ITextStyleConfig
        {
            public Colour GetColour(eColourType _colType) { return new Colour(0xFFFFFFFF); }
            public FontTTF GetFont(eColourType _colType) { return null; }
            public void GetColourAndFont(eColourType _colType, out Colour _colour, out FontTTF _font)
            {
                _colour = GetColour(_colType);
                _font = null;
            }
            public Colour SelectionColour { get { return new Colour(0xFF804020); } }
            public Colour HighlightColour { get { return new Colour(0xFF606060); } }
            public Colour BackgroundColour { get { return new Colour(0xFF000000); } }
            public Colour CurrentLineColour { get { return new Colour(0xFF202020); } }
            public Colour DebuggerLineColour { get { return new Colour(0xFF0000FF); } }
            public Colour BracketSuccessColour { get { return new Colour(0xFF00FF00); } }
            public Colour BracketFailColour { get { return new Colour(0xFF0000FF); } }
            public Colour TabLinesColour { get { return new Colour(0xFF404040); } }
            public float SpaceWidth { get { return 1; } }
            public float LineHeight { get { return 1; } }
            public bool DisableRTL { get { return false; } }
        }

        private class HostDocumentSettings : IDocumentSettings
        {
            public ICodeEditorOptions Options { get; } = new HostOptions();
            public ITextStyleConfig StyleConfig { get; } = new HostStyle();
        }
    }

    /// <summary>The gadget a code document view is shown in (40 visible lines, one unit per column).</summary>
    public class TextEditorPanel : GUIBase, IDocumentViewer
    {
        public DocumentView DocumentView { get; set; }

        public int GetVisibleLineCount() { return 40; }

        public void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine)
        {
            _cursorX = _gadgetX;
            _cursorLine = _gadgetY;
        }

        public void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
        {
            _gadgetX = _cursorX;
            _gadgetY = _cursorLine;
        }

        /// <summary>The user replaces the whole text of the shown document (select all, paste).</summary>
        public void ReplaceText(string _text)
        {
            DocumentView?.GetDocument().SetText(_text);
        }
    }
}
