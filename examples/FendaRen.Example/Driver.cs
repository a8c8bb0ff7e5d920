using System;
using System.Linq;
using System.Text;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Input;
using FendaRen.Text;
using SolbeTec.Core.Utils;

namespace FendaRen.Example
{
    /// <summary>
    /// Feeds key and mouse input to a CodeEditor through ProcessInput, one frame per call, and
    /// prints the text and render data after each step.
    /// </summary>
    public class Driver
    {
        public readonly CodeEditor Editor;
        public readonly ExampleClient Client;
        public DocumentView View;
        public bool Quiet;

        public Driver(CodeEditor _editor, ExampleClient _client, DocumentView _view)
        {
            Editor = _editor;
            Client = _client;
            View = _view;
            Editor.OnRequestContextMenu += OnContextMenu;
        }

        /// <summary>The last menu the editor asked the host to show.</summary>
        public ContextMenuData LastMenu;

        void OnContextMenu(DocumentView _view, int _cursorDispX, int _cursorLine, ContextMenuData _menuData)
        {
            LastMenu = _menuData;
        }

        void Frame(InputState _input)
        {
            Editor.ActiveView = View;
            Editor.ProcessInput(_input);
        }

        /// <summary>A frame with no input: runs the commands the host queued (e.g. a menu choice).</summary>
        public void Idle()
        {
            Frame(new InputState());
        }

        /// <summary>A key with modifiers held, e.g. Key(Key.Z, KeyModifiers.LControl).</summary>
        public void Key(Key _key, KeyModifiers _mods = KeyModifiers.None)
        {
            var input = new InputState();
            input.KeyEvents.Add(new KeyPressEvent(_key, _mods));
            Frame(input);
        }

        /// <summary>Typed characters, as text input events, all in one frame.</summary>
        public void Type(string _text)
        {
            var input = new InputState();
            foreach (char c in _text)
            {
                input.KeyEvents.Add(new KeyPressEvent(c));
            }
            Frame(input);
        }

        /// <summary>
        /// A left click at a display column of a document line, then (when given) a drag with the
        /// button held to another position, then the release. Shift held makes the drag a column
        /// selection.
        /// </summary>
        public void Mouse(int _x, int _line, int _toX = -1, int _toLine = -1, bool _shift = false)
        {
            eMouseButtons held = eMouseButtons.LeftButton | (_shift ? eMouseButtons.ShiftDown : 0);

            var down = new InputState { MouseX = _x, MouseY = _line, MouseLine = _line, MouseButtons = held };
            down.MouseEvents.Add(new MouseEvent(MouseEvent.eType.ButtonDown, eMouseButtons.LeftButton, _x, _line, _line));
            Frame(down);

            if (_toLine >= 0)
            {
                Frame(new InputState { MouseX = _toX, MouseY = _toLine, MouseLine = _toLine, MouseButtons = held });
            }

            var up = new InputState { MouseX = _toLine >= 0 ? _toX : _x, MouseY = _toLine >= 0 ? _toLine : _line };
            up.MouseEvents.Add(new MouseEvent(MouseEvent.eType.ButtonUp, eMouseButtons.LeftButton, up.MouseX, up.MouseY, up.MouseY));
            Frame(up);
        }

        public string Text
        {
            get { return View.GetDocument().GetText(); }
        }

        public string Selected
        {
            get { return View.GetSelectedText(); }
        }

        /// <summary>The render data of the whole view, one row per shown line.</summary>
        public RenderData Render()
        {
            return View.GetRenderData(0, View.GetVisibleLineCount());
        }

        public void Print(string _step)
        {
            if (Quiet)
            {
                return;
            }

            Console.WriteLine("== " + _step);
            Document doc = View.GetDocument();
            Console.WriteLine("text (" + doc.GetLineCount() + " lines):");
            for (int i = 0; i < doc.GetLineCount(); i++)
            {
                Console.WriteLine("  " + i.ToString().PadLeft(2) + "| " + doc.GetTextForLine(i));
            }

            RenderData rd = Render();
            Console.WriteLine("render: cursor " + rd.CursorLine + ":" + rd.CursorColumn + " (x " + rd.CursorDisplayX + ")"
                + ", " + rd.TextLines.Count + " rows" + (rd.ShowFoldRegions ? ", fold regions" : ""));
            foreach (RenderData.TextLine tl in rd.TextLines)
            {
                var sb = new StringBuilder();
                sb.Append("  [" + tl.LineNumber.ToString().PadLeft(2) + "]");
                if (tl.bFoldStart)
                {
                    sb.Append(tl.bCollapsed ? " (+" + tl.FoldedLines + " folded)" : " (-)");
                }
                if (tl.ReadOnly)
                {
                    sb.Append(" read-only");
                }
                sb.Append(" " + string.Join(" ", tl.ColourSpans.Select(cs => cs.type + "@" + cs.span.Start + "+" + cs.span.Length)));
                Console.WriteLine(sb.ToString());
            }
            if (rd.Selection.LineCount > 0)
            {
                Console.WriteLine("  selection: " + string.Join(" ", rd.Selection.Spans.Select(s => "row" + s.Line + "@" + s.Start + "+" + s.Length))
                    + " \"" + Escape(View.GetSelectedText()) + "\"");
            }
            if (rd.CodeCompletions != null)
            {
                Console.WriteLine("  completions: " + string.Join(", ", rd.CodeCompletions.Items.Select(i => i.Name)));
            }
        }

        public static string Escape(string _s)
        {
            return _s == null ? "" : _s.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }
    }
}
