/*
 * Drives the code editor as a host would, sending keys, mouse selections and typed text through a
 * driver and reading back the text, selection and rendered rows. Open builds a new editor, client
 * and view each time. The clipboard, completion and fold store stay in statics across tests.
 */
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Config;
using FendaRen.Example;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using Xunit;

// The editor keeps its clipboard, completion and fold store in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The five editing jobs, driven through CodeEditor.ProcessInput as a host would.</summary>
public class JobTests
{
    /// <summary>
    /// Seven lines: Outer spans rows 0 to 5 and Inner rows 2 to 4, so folding Inner hides rows 3
    /// and 4.
    /// </summary>
    internal const string Source = "#region Outer\nvar speed = 4;\n#region Inner\nvar s = \"x\";\n#endregion\n#endregion\nreturn speed;";

    internal static Driver Open(string _text, string _file = "scripts/a.gml", CodeDefinition _def = null)
    {
        MacroExpansion.Initialise();
        Language.Initialise();
        Log.Level = Log.FileLevel = eLog.Critical;
        var client = new ExampleClient();
        var editor = new CodeEditor(client);
        var id = IdReference.ConstructForFastSerialisation(_file, _file);
        Document doc = editor.AddDocument(_file, id, null, _text, new ExampleSettings(), _def ?? new ExampleCodeDef());
        return new Driver(editor, client, editor.AddDocumentView(doc, new ExampleViewer())) { Quiet = true };
    }

    static string Line(Driver _d, int _line) { return _d.View.GetDocument().GetTextForLine(_line); }

    /// <summary>
    /// Line numbers of the rows the renderer emits, joined with commas, so rows hidden by a fold
    /// are missing.
    /// </summary>
    static string Rows(Driver _d) { return string.Join(",", _d.Render().TextLines.Select(t => t.LineNumber)); }

    [Fact]
    public void TypeBreakDeleteThenUndoAndRedoWithEitherCtrlKey()
    {
        Driver d = Open("ab\ncd");
        d.View.SetCursorToPosition(2, 0);
        d.Type("X");
        d.Key(Key.Enter);
        Assert.Equal(3, d.View.GetDocument().GetLineCount());
        d.Key(Key.Backspace);
        d.Key(Key.Delete);
        Assert.Equal("abXcd", d.Text);
        string edited = d.Text;
        // Six presses are enough to undo all four edits, and six more, with the other Ctrl key,
        // redo them. The Replace allows for CRLF line endings.
        for (int i = 0; i < 6; i++) d.Key(Key.Z, KeyModifiers.LControl);
        Assert.Equal("ab\ncd", d.Text.Replace("\r", ""));
        for (int i = 0; i < 6; i++) d.Key(Key.Y, KeyModifiers.RControl);
        Assert.Equal(edited, d.Text);
    }

    [Fact]
    public void SelectCopyCutAndPasteInternallyAndFromTheClient()
    {
        Driver d = Open("one two\nthree");
        // Dragging from column 4 to 7 on row 0 selects two.
        d.Mouse(4, 0, 7, 0);
        Assert.Equal("two", d.Selected);
        d.Key(Key.X, KeyModifiers.LControl);
        Assert.Equal("two", d.Client.SystemClipboard);
        // The cut went to the client's clipboard, and pasting at the start of row 1 gives
        // twothree. A new client clipboard value Z then pastes at the moved cursor.
        d.View.SetCursorToPosition(0, 1);
        d.Key(Key.V, KeyModifiers.LControl);
        Assert.Equal("twothree", Line(d, 1));
        d.Client.SystemClipboard = "Z";
        d.Key(Key.V, KeyModifiers.LControl);
        Assert.Equal("twoZthree", Line(d, 1));
        d.View.SetCursorToPosition(0, 0);
        // Alt+Shift arrows make a column selection one column wide over rows 0 and 1, read as o
        // and t joined by a newline.
        d.Key(Key.Right, KeyModifiers.LAlt | KeyModifiers.LShift);
        d.Key(Key.Down, KeyModifiers.LAlt | KeyModifiers.LShift);
        Assert.Equal("o\nt", d.Selected);
        d.Key(Key.A, KeyModifiers.LControl);
        Assert.Equal("one \ntwoZthree", d.Selected);
    }

    [Fact]
    public void FoldedRegionsAreSkippedAndTheirStateIsStoredAndRestored()
    {
        Driver d = Open(Source, "scripts/fold.gml");
        d.View.SetCursorToPosition(0, 2);
        // Ctrl+M on row 2 folds Inner. The stored state is read after the view is removed and
        // loaded back, and reopening the same path shows the fold again until Ctrl+Shift+U unfolds
        // all.
        d.Key(Key.M, KeyModifiers.LControl);
        Assert.Equal("0,1,2,5,6", Rows(d));
        d.Editor.RemoveDocumentView(d.View);
        var saved = d.Editor.GetStoredRegionStates();
        d.Editor.LoadStoredRegionStates(saved);
        Driver again = Open(Source, "scripts/fold.gml");
        Assert.Equal("0,1,2,5,6", Rows(again));
        again.Key(Key.U, KeyModifiers.LControl | KeyModifiers.LShift);
        Assert.Equal("0,1,2,3,4,5,6", Rows(again));
        again.Editor.LoadStoredRegionStates(null);
    }

    [Fact]
    public void ADocumentWithNoFileYetOpensWithNoStoredFolds()
    {
        Driver d = Open(Source, "scripts/saved.gml");
        // A document built with no path shows all seven rows unfolded.
        d.View = new DocumentView(new Document(null, Source, d.Client, d.Editor, new ExampleSettings(), new ExampleCodeDef()), new ExampleViewer());
        Assert.Equal("0,1,2,3,4,5,6", Rows(d));
    }

    [Fact]
    public void CommentSnippetCompletionAndReadOnlyLines()
    {
        Driver d = Open("a\n  b");
        d.Key(Key.Down, KeyModifiers.LShift);
        // Ctrl+K puts the marks at column 0, before the indentation, and Ctrl+Shift+K removes
        // them.
        d.Key(Key.K, KeyModifiers.LControl);
        Assert.Equal("//a\n//  b", d.Text.Replace("\r", ""));
        d.Key(Key.K, KeyModifiers.LControl | KeyModifiers.LShift);
        Assert.Equal("a\n  b", d.Text.Replace("\r", ""));

        // Clicking at the end of row 1 and typing le gives a prefix. Down then Enter picks the
        // second completion, lerp.
        d.Mouse(3, 1);
        d.Type(" + le");
        d.Key(Key.Space, KeyModifiers.LControl);
        Assert.Equal(new[] { "length", "lerp", "angle" }, d.Render().CodeCompletions.Items.Select(i => i.Name));
        d.Key(Key.Down);
        d.Key(Key.Enter);
        Assert.Equal("  b + lerp", Line(d, 1));

        d.View = d.Editor.CreateDocumentAndView("n.txt", "x\n", new ExampleSettings(), new ExampleViewer());
        // The snippet gives Ctrl+J a single menu entry. Inserting it on the empty row 1 and
        // running an idle pass writes (v) with v selected.
        CodeEditor.Config.LoadSnippets(new[] { "W - wrap:(|v|)" });
        d.View.SetCursorToPosition(0, 1);
        d.Key(Key.J, KeyModifiers.LControl);
        d.Editor.SelectContextMenuItem(d.LastMenu.MenuEntries.Single());
        d.Idle();
        Assert.Equal("(v)", Line(d, 1));
        Assert.Equal("v", d.Selected);
        // With row 0 read-only, typing q and Backspace at its end leave it unchanged.
        d.View.GetDocument().SetReadOnlyLines(new List<int> { 0 });
        d.View.SetCursorToPosition(1, 0);
        d.Type("q");
        d.Key(Key.Backspace);
        Assert.Equal("x", Line(d, 0));
    }

    [Fact]
    public void SearchResultIsSelectedAndReplacedAsOneUndoStep()
    {
        Driver d = Open("let speed = speed;");
        // Selects five characters from column 12 of row 0. Replacing them is undone by one Ctrl+Z.
        d.View.SelectSearchResult(0, 12, 5);
        Assert.Equal("speed", d.Selected);
        d.View.ReplaceSearchString("v", true);
        Assert.Equal("let speed = v;", d.Text);
        Assert.Equal("v", d.Selected);
        d.Key(Key.Z, KeyModifiers.LControl);
        Assert.Equal("let speed = speed;", d.Text);
    }
}
