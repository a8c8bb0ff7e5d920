/*
 * Runs the FendaRen editor as a scripted console test. Main prepares macro expansion, the language
 * table and logging, builds a CodeEditor over ExampleClient, loads Source as a script document and
 * drives it through a Driver, one input frame per call. Each job changes the text and then
 * compares document lines, selected text or shown rows against expected strings through Check.
 * Most jobs then reset the document with SetText and ParseRegions, so the next job starts from
 * Source with fresh regions. A failed check only adds to s_failures and the run goes on; the exit
 * code is 1 when any check failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.CodeFolding;
using FendaRen.Config;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace FendaRen.Example
{
    /// <summary>
    /// Plays the caller of the FendaRen editor engine: creates a CodeEditor, loads a document
    /// with #region blocks and drives it through ProcessInput, printing text and render data after
    /// each step. Runs the five jobs (edit/undo, selection/clipboard, folding, comment/snippet/
    /// completion/read-only, search and replace) and exits 1 when a job does not give the
    /// expected text.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Nine lines, numbered 0 to 8: an outer region on 0-5 holding an inner region on 2-4, then
        /// a function on 6-8; every line number in the checks below refers to this layout.
        /// </summary>
        const string Source =
            "#region Setup\n" +
            "var speed = 4;\n" +
            "#region Inner\n" +
            "var name = \"player\"; // who\n" +
            "#endregion\n" +
            "#endregion\n" +
            "function move() {\n" +
            "    return speed;\n" +
            "}";

        static int s_failures;

        /// <summary>
        /// Exact string comparison; on a mismatch both sides are printed with CR, LF and tab
        /// escaped, so line breaks stay visible on one output line.
        /// </summary>
        static void Check(string _what, string _expected, string _actual)
        {
            bool ok = _expected == _actual;
            Console.WriteLine((ok ? "ok   " : "FAIL ") + _what + (ok ? "" : ": expected \"" + Driver.Escape(_expected) + "\" got \"" + Driver.Escape(_actual) + "\""));
            if (!ok)
            {
                s_failures++;
            }
        }

        public static int Main(string[] _args)
        {
            // The editor keys documents and stored fold state by paths with the project folder
            // collapsed to ${project_dir}.
            MacroExpansion.Initialise();
            // Registered so that the script path below, under /projects/demo, is stored as
            // ${project_dir}/... in the fold state.
            MacroExpansion.Add("project_dir", "/projects/demo");
            // Completion names its items' kinds through 004's Language, which the host starts.
            Language.Initialise();
            // Only critical log lines, and no log file.
            Log.Level = Log.FileLevel = eLog.Critical;

            var client = new ExampleClient();
            var editor = new CodeEditor(client);
            var settings = new ExampleSettings();
            var viewer = new ExampleViewer();

            IdReference scriptId = IdReference.ConstructForFastSerialisation("scr_move", "scripts/scr_move/scr_move.yy");
            // The same path and id are used again when the fold job reopens the document, so the
            // stored fold state matches it.
            Document doc = editor.AddDocument("/projects/demo/scripts/scr_move/scr_move.gml", scriptId, null, Source, settings, new ExampleCodeDef());
            DocumentView view = editor.AddDocumentView(doc, viewer);
            var d = new Driver(editor, client, view);
            d.Print("loaded");

            // 1. Type text, break a line, backspace, delete; undo and redo them.
            view.SetCursorToPosition(14, 1);
            d.Type(" + 1");
            d.Print("typed \" + 1\" at the end of line 1");
            d.Key(Key.Enter);
            d.Type("var x = 0;");
            d.Print("Enter, then typed a new line");
            d.Key(Key.Backspace);
            d.Key(Key.Home);
            d.Key(Key.Delete);
            d.Print("Backspace at the end, Home, Delete at the start");
            Check("edit", "ar x = 0", doc.GetTextForLine(2));
            string edited = d.Text;
            // Two undos must bring back "var x = 0;", so the Delete and the Backspace are each one
            // undo step.
            d.Key(Key.Z, KeyModifiers.LControl);
            d.Key(Key.Z, KeyModifiers.LControl);
            d.Print("Ctrl+Z twice (left Ctrl only)");
            Check("undo delete and backspace", "var x = 0;", doc.GetTextForLine(2));
            // Ten right-Ctrl undos are more than the steps taken, so the text must come back to
            // Source exactly.
            for (int i = 0; i < 10; i++)
            {
                d.Key(Key.Z, KeyModifiers.RControl);
            }
            d.Print("Ctrl+Z until nothing is left to undo (right Ctrl)");
            Check("undo all", Source, d.Text);
            // Ten redos replay every step, so the text must equal the snapshot taken before
            // undoing.
            for (int i = 0; i < 10; i++)
            {
                d.Key(Key.Y, KeyModifiers.LControl);
            }
            d.Print("Ctrl+Y until nothing is left to redo");
            Check("redo all", edited, d.Text);
            // Resets the text and reparses the regions, so the next job starts from Source.
            doc.SetText(Source);
            doc.ParseRegions();

            // 2. Select, copy, cut, paste.
            d.Mouse(4, 1, 9, 1);
            d.Print("mouse drag on line 1 from x 4 to x 9");
            // The drag from x 4 to x 9 on "var speed = 4;" covers columns 4-8, the word speed,
            // since display x equals the column here.
            Check("drag selection", "speed", d.Selected);
            d.Key(Key.C, KeyModifiers.LControl);
            Check("copy reaches the client clipboard", "speed", client.SystemClipboard);
            d.Mouse(8, 7);
            d.Key(Key.End);
            d.Type(" * ");
            d.Key(Key.V, KeyModifiers.LControl);
            d.Print("click on line 7, End, typed \" * \", Ctrl+V");
            Check("internal paste", "    return speed; * speed", doc.GetTextForLine(7));
            view.SetCursorToPosition(0, 6);
            // One Shift+Right here plus seven in the loop select eight characters from column 0,
            // the word "function".
            d.Key(Key.Right, KeyModifiers.LShift);
            for (int i = 0; i < 7; i++)
            {
                d.Key(Key.Right, KeyModifiers.LShift);
            }
            d.Print("Shift+Right x8 from the start of line 6");
            Check("keyboard selection", "function", d.Selected);
            d.Key(Key.X, KeyModifiers.LControl);
            d.Print("Ctrl+X");
            Check("cut", " move() {", doc.GetTextForLine(6));
            // Assigning the client's clipboard makes the next paste use text the editor did not
            // copy; it goes in at the caret where the cut left it, at column 0.
            client.SystemClipboard = "procedure";
            d.Key(Key.V, KeyModifiers.LControl);
            d.Print("another program put \"procedure\" on the clipboard; Ctrl+V");
            Check("paste from the client's clipboard", "procedure move() {", doc.GetTextForLine(6));
            view.SetCursorToPosition(0, 1);
            d.Key(Key.Right, KeyModifiers.LAlt | KeyModifiers.LShift);
            d.Key(Key.Right, KeyModifiers.LAlt | KeyModifiers.LShift);
            d.Key(Key.Right, KeyModifiers.LAlt | KeyModifiers.LShift);
            d.Key(Key.Down, KeyModifiers.LAlt | KeyModifiers.LShift);
            d.Print("column selection with Alt+Shift+Right x3, Alt+Shift+Down from line 1");
            Check("column selection (keyboard)", "var\n#re", d.Selected);
            d.Mouse(0, 1, 3, 3, true);
            d.Print("column selection with a Shift mouse drag from 0:1 to 3:3");
            Check("column selection (mouse)", "var\n#re\nvar", d.Selected);
            d.Key(Key.A, KeyModifiers.LControl);
            d.Print("Ctrl+A");
            // The expected value is the document text with any CR removed, since the selected text
            // is compared without it.
            Check("select all", d.Text.Replace("\r", ""), d.Selected);
            d.Key(Key.Escape);
            doc.SetText(Source);
            doc.ParseRegions();

            // 3. Fold and unfold #region blocks; save and restore the fold state.
            view.SetCursorToPosition(0, 2);
            d.Key(Key.M, KeyModifiers.LControl);
            d.Print("Ctrl+M on line 2 (#region Inner)");
            Check("inner fold hides lines 3-4", "0,1,2,5,6,7,8", Rows(d));
            view.SetCursorToPosition(0, 0);
            d.Key(Key.M, KeyModifiers.RControl);
            d.Print("Ctrl+M on line 0 (#region Setup)");
            Check("outer fold hides lines 1-5", "0,6,7,8", Rows(d));
            editor.RemoveDocumentView(view);
            // The view is removed before the stored states are read; the printed list shows each
            // document path with its fold data.
            RegionStateList saved = editor.GetStoredRegionStates();
            Console.WriteLine("stored fold state: " + string.Join("; ", saved.RegionStates.Select(s => s.DocumentFilePath + " -> " + s.RegionsString())));
            // After loading null and then the saved list, reopening the same path and id must show
            // the rows 0,6,7,8 again.
            editor.LoadStoredRegionStates(null);
            editor.LoadStoredRegionStates(saved);
            doc = editor.AddDocument("/projects/demo/scripts/scr_move/scr_move.gml", scriptId, null, Source, settings, new ExampleCodeDef());
            view = editor.AddDocumentView(doc, viewer);
            // The Driver must be pointed at the new view, because every frame makes the Driver's
            // view the active one.
            d.View = view;
            d.Print("closed, stored state loaded back, reopened");
            Check("fold state restored", "0,6,7,8", Rows(d));
            d.Key(Key.U, KeyModifiers.LControl | KeyModifiers.LShift);
            d.Print("Ctrl+Shift+U (unfold all)");
            Check("unfold all", "0,1,2,3,4,5,6,7,8", Rows(d));
            // Fold all gives the same rows as folding Setup alone, because Inner lies inside it.
            d.Key(Key.M, KeyModifiers.LControl | KeyModifiers.LShift);
            d.Print("Ctrl+Shift+M (fold all)");
            Check("fold all", "0,6,7,8", Rows(d));
            // Unfolds everything, so the comment job sees every line.
            d.Key(Key.U, KeyModifiers.LControl | KeyModifiers.LShift);

            // 4. Comment/uncomment, snippets, completion, read-only lines.
            view.SetCursorToPosition(0, 6);
            d.Key(Key.Down, KeyModifiers.LShift);
            d.Key(Key.K, KeyModifiers.LControl);
            d.Print("Shift+Down from line 6, Ctrl+K (comment)");
            Check("comment", "//function move() {\n//    return speed;", doc.GetTextForLine(6) + "\n" + doc.GetTextForLine(7));
            d.Key(Key.K, KeyModifiers.LControl | KeyModifiers.LShift);
            d.Print("Ctrl+Shift+K (uncomment)");
            Check("uncomment", "function move() {\n    return speed;", doc.GetTextForLine(6) + "\n" + doc.GetTextForLine(7));

            // Completion in the script: the code definition's symbols, inserted by the editor.
            d.Mouse(16, 7);
            // The click at x 16 lands on the ';' of "    return speed;", which is 17 characters
            // long, so " + le" is typed before the ';'.
            d.Type(" + le");
            d.Key(Key.Space, KeyModifiers.LControl);
            d.Print("click before the ';' of line 7, typed \" + le\", Ctrl+Space (completion offered)");
            d.Key(Key.Down);
            // Down then Enter takes the second offered item; the check expects lerp to replace the
            // typed le, with no brackets or arguments.
            d.Key(Key.Enter);
            d.Print("Down, Enter (second completion chosen)");
            Check("completion", "    return speed + lerp;", doc.GetTextForLine(7));
            doc.SetText(Source);
            doc.ParseRegions();

            DocumentView notes = editor.CreateDocumentAndView("notes.txt", "Notes\nlocked line\n", new ExampleSettings(), viewer);
            d.View = notes;
            Console.WriteLine("plain text document, code definition " + notes.GetDocument().CodeDef.GetType().Name);
            // As the checks after it show, the pipes around i are dropped and i is left selected,
            // and ${$} adds no text to the line.
            CodeEditor.Config.LoadSnippets(new[] { "L - loop:for (var |i| = 0; i < n; i++)${$}" });
            notes.SetCursorToPosition(0, 2);
            // Ctrl+J inserts nothing itself: the editor raises OnRequestContextMenu, Driver keeps
            // the menu, SelectContextMenuItem queues the first entry, and the Idle frame runs it.
            d.Key(Key.J, KeyModifiers.LControl);
            Console.WriteLine("Ctrl+J: snippet menu " + string.Join(", ", d.LastMenu.MenuEntries.Select(i => i.KeyCombo + " " + i.Description)));
            editor.SelectContextMenuItem(d.LastMenu.MenuEntries[0]);
            d.Idle();
            d.Print("snippet \"loop\" chosen from the menu");
            Check("snippet", "for (var i = 0; i < n; i++)", notes.GetDocument().GetTextForLine(2));
            Check("snippet selects its placeholder", "i", d.Selected);
            notes.GetDocument().SetReadOnlyLines(new List<int> { 1 });
            notes.SetCursorToPosition(6, 1);
            d.Type("X");
            d.Key(Key.Backspace);
            d.Print("line 1 made read-only; typed \"X\" and Backspace on it");
            Check("read-only line refuses edits", "locked line", notes.GetDocument().GetTextForLine(1));
            // Returns the Driver and the editor to the script view for the replace job.
            d.View = view;
            editor.ActiveView = view;

            // 5. Search and replace: the host finds "speed" and replaces each hit.
            int replaced = 0;
            for (int line = 0; line < doc.GetLineCount(); line++)
            {
                int col = doc.GetTextForLine(line).IndexOf("speed", StringComparison.Ordinal);
                while (col >= 0)
                {
                    view.SelectSearchResult(line, col, "speed".Length);
                    d.Print("search hit " + (replaced + 1) + " at " + line + ":" + col);
                    view.ReplaceSearchString("velocity", true);
                    replaced++;
                    col = doc.GetTextForLine(line).IndexOf("speed", col + "velocity".Length, StringComparison.Ordinal);
                }
            }
            d.Print("replaced " + replaced + " hits of \"speed\" with \"velocity\"");
            Check("replace", Source.Replace("speed", "velocity"), d.Text);
            // Two undos, one per replacement, must restore Source, so each ReplaceSearchString is
            // its own undo step.
            d.Key(Key.Z, KeyModifiers.LControl);
            d.Key(Key.Z, KeyModifiers.LControl);
            d.Print("Ctrl+Z twice");
            Check("replace undo", Source, d.Text);

            Console.WriteLine(s_failures == 0 ? "all jobs ran as expected" : s_failures + " check(s) failed");
            return s_failures == 0 ? 0 : 1;
        }

        /// <summary>The document line numbers of the rows the render data shows.</summary>
        static string Rows(Driver _d)
        {
            // For example "0,6,7,8" while Setup is folded, since a folded block shows only its
            // first line.
            return string.Join(",", _d.Render().TextLines.Select(tl => tl.LineNumber));
        }
    }
}
