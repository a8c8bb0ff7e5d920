/*
 * Supplies the host side that the FendaRen editor needs in order to run in a console. It provides
 * a client, a 40-row viewer whose view coordinates equal cursor coordinates, fixed options, a
 * colour style, and a small code definition. The client turns key combo strings into editor
 * commands through its Keymap and keeps clipboard text in a public field, so the driver can read
 * it or plant text directly. CalculateLineDisplayMetrics builds on GetTabWidth and GetSpaceWidth,
 * and GetTabWidth reads the document's TabSize option, so display x equals the column except after
 * a tab.
 */
using System;
using System.Collections.Generic;
using FendaRen;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace FendaRen.Example
{
    /// <summary>
    /// The host side of the editor: a text-mode client where every character is one display unit
    /// wide (a tab runs to the next tab stop), so display x is the column; a keymap, and a
    /// clipboard of its own.
    /// </summary>
    public class ExampleClient : IEditorClient
    {
        /// <summary>
        /// Combo strings put their modifiers first, joined by '+'; flags combine a movement kind, a
        /// direction and how the selection grows, e.g. SHIFT+Right is one step right extending a
        /// normal selection, ALT+SHIFT+Right extends a column selection, and any combo missing here
        /// maps to eCommand.Invalid.
        /// </summary>
        public readonly Dictionary<string, eCommand> Keymap = new Dictionary<string, eCommand>
        {
            { "Left", eCommand.MoveOne | eCommand.MoveLeft },
            { "Right", eCommand.MoveOne | eCommand.MoveRight },
            { "Up", eCommand.MoveOne | eCommand.MoveUp },
            { "Down", eCommand.MoveOne | eCommand.MoveDown },
            { "SHIFT+Left", eCommand.MoveOne | eCommand.MoveLeft | eCommand.ExtendSelection },
            { "SHIFT+Right", eCommand.MoveOne | eCommand.MoveRight | eCommand.ExtendSelection },
            { "SHIFT+Down", eCommand.MoveOne | eCommand.MoveDown | eCommand.ExtendSelection },
            { "ALT+SHIFT+Right", eCommand.MoveOne | eCommand.MoveRight | eCommand.ExtendColumnSelection },
            { "ALT+SHIFT+Down", eCommand.MoveOne | eCommand.MoveDown | eCommand.ExtendColumnSelection },
            { "Home", eCommand.Home },
            { "End", eCommand.End },
            { "CTRL+Home", eCommand.MoveDocument | eCommand.MoveUp },
            { "CTRL+End", eCommand.MoveDocument | eCommand.MoveDown },
            { "Enter", eCommand.LineBreak },
            { "Backspace", eCommand.DeleteBack },
            { "Delete", eCommand.DeleteFwd },
            { "Tab", eCommand.Tab },
            { "Escape", eCommand.Cancel },
            { "CTRL+Z", eCommand.Undo },
            { "CTRL+Y", eCommand.Redo },
            { "CTRL+A", eCommand.SelectAll },
            { "CTRL+C", eCommand.Copy },
            { "CTRL+X", eCommand.Cut },
            { "CTRL+V", eCommand.Paste },
            { "CTRL+K", eCommand.CommentBlock },
            { "CTRL+SHIFT+K", eCommand.UncommentBlock },
            { "CTRL+Space", eCommand.ShowCodeCompletion },
            { "CTRL+J", eCommand.ShowSnippets },
            { "CTRL+M", eCommand.ExpandCollapseRegion },
            { "CTRL+SHIFT+M", eCommand.FoldAllRegions },
            { "CTRL+SHIFT+U", eCommand.UnfoldAllRegions },
        };

        /// <summary>
        /// Written by SetSystemClipboardText and read by GetSystemClipboardText; Program reads it
        /// after a copy and assigns it to mimic text copied by another program.
        /// </summary>
        public string SystemClipboard = "";

        /// <summary>
        /// Row i holds the start and end x of character i, and a tab runs to the next multiple of
        /// the tab width; e.g. with TabSize 4, "a\tb" gives a at 0-1, the tab at 1-4, b at 4-5 and
        /// the line end at 5-6.
        /// </summary>
        public LineDisplayMetrics CalculateLineDisplayMetrics(string _text, ColourSpan[] _cspans, Document _doc)
        {
            // One row per character plus a last row for the line end, where the caret sits
            // after the last character.
            int[,] widths = new int[_text.Length + 1, 2];
            int x = 0;
            int tab = GetTabWidth(_doc);
            for (int i = 0; i <= _text.Length; i++)
            {
                widths[i, 0] = x;
                // For the line-end row i equals the text length, so the tab test is skipped and
                // that row is always one space width.
                x = (i < _text.Length && _text[i] == '\t') ? x + tab - (x % tab) : x + GetSpaceWidth(_doc);
                widths[i, 1] = x;
            }
            return new LineDisplayMetrics(widths);
        }

        /// <summary>
        /// No resources are known to this client: both lookups return null.
        /// </summary>
        public Type FindResourceType(string _candidateName) { return null; }
        public IEnumerable<KeyValuePair<string, IdReference>> GetResourceNameList() { return null; }

        public eCommand GetKeymapCommand(string _keyCombo)
        {
            eCommand cmd;
            return Keymap.TryGetValue(_keyCombo, out cmd) ? cmd : eCommand.Invalid;
        }

        /// <summary>
        /// In display units: with a space width of 1 and the default TabSize of 4, tab stops fall
        /// every 4 columns.
        /// </summary>
        public int GetTabWidth(Document _doc) { return _doc.Options.TabSize * GetSpaceWidth(_doc); }
        public int GetSpaceWidth(Document _doc) { return 1; }
        public void SetSystemClipboardText(string _str) { SystemClipboard = _str; }
        public string GetSystemClipboardText() { return SystemClipboard; }
        public bool IsLayoutRestoring { get { return false; } }
    }

    /// <summary>A window of 40 rows where view coordinates are display columns and visible rows.</summary>
    public class ExampleViewer : IDocumentViewer
    {
        /// <summary>
        /// A fixed 40 rows, more than either document in the example has.
        /// </summary>
        public int GetVisibleLineCount() { return 40; }

        /// <summary>
        /// Both conversions are the identity: gadget x is the display column and gadget y is the
        /// line, which is why Driver can pass a line number as the mouse y.
        /// </summary>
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
    }

    /// <summary>
    /// Each ExampleSettings creates its own instance; TabSize 4 feeds the client's tab width, and
    /// the remaining values switch on the editing features the example exercises.
    /// </summary>
    public class ExampleOptions : ICodeEditorOptions
    {
        public bool KeepTabs { get; set; } = false;
        public int TabSize { get; set; } = 4;
        public bool ShowWhitespace { get; set; }
        public bool ShowLineNumbers { get; set; } = true;
        public bool ShowTabLines { get; set; }
        public bool EnableColourCoding { get; set; } = true;
        public int MaxLineCount { get; set; } = 100000;
        public bool AutoIndent { get; set; } = true;
        public bool BraceIndent { get; set; } = true;
        public bool EnableCodeCompletion { get; set; } = true;
        public bool EnableFunctionBracketsCompletion { get; set; }
        public bool EnableContextMenu { get; set; } = true;
        public bool AllowColumnSelection { get; set; } = true;
        public bool AllowBlockComment { get; set; } = true;
        public bool AllowOverwriteMode { get; set; } = true;
        public int UndoStackSize { get; set; } = 100;
        public bool HighlightMatches { get; set; }
        public bool HighlightSymbolPairs { get; set; }
        public bool ShowObsoletes { get; set; }
    }

    /// <summary>
    /// Every colour type maps to the same colour and no font is returned; space width and line
    /// height of 1 match the client's one-unit widths.
    /// </summary>
    public class ExampleStyle : ITextStyleConfig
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

    /// <summary>
    /// Each instance creates its own options and style, so a change to one document's options does
    /// not reach documents given a different ExampleSettings.
    /// </summary>
    public class ExampleSettings : IDocumentSettings
    {
        public ICodeEditorOptions Options { get; } = new ExampleOptions();
        public ITextStyleConfig StyleConfig { get; } = new ExampleStyle();
    }

    /// <summary>
    /// The host's language: a few keywords, "#region"/"#endregion" among them, with regions
    /// parsed from the text, and built-in functions that code completion offers.
    /// </summary>
    public class ExampleCodeDef : CodeDefinition
    {
        /// <summary>
        /// Keywords and symbols are newline-separated lists, and each symbol carries its argument
        /// list; BuildSymbolLists is called after both lists have been added.
        /// </summary>
        public ExampleCodeDef()
        {
            AddKeywords("#region\n#endregion\nif\nelse\nvar\nreturn\nfunction");
            AddSymbols("angle(x, y)\nlength(x, y)\nlerp(a, b, t)");
            BuildSymbolLists();
        }

        /// <summary>
        /// Program calls ParseRegions after each SetText reset, so the fold regions follow the
        /// restored text.
        /// </summary>
        public override bool ManualRegionParse() { return true; }
    }
}
