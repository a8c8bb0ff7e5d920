/*
 * Builds context menus for a document view. The default menu always has clipboard, select-all,
 * undo and redo entries. For code editors it adds commenting and tab entries, a regions submenu
 * when the document has fold regions, and a snippets submenu built from the shared configuration.
 * Entries are disabled according to buffer undo state, secret views, the fold region at the cursor
 * and whether the view is editable.
 */
using System;
using System.Collections.Generic;

using Core.CoreOS;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;

using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Text;

using FendaRen.CodeFolding;

namespace FendaRen
{
    public class ContextMenuManager
    {
        /// <summary>
        /// Adds one entry per configured snippet, each issuing InsertSnippet with that snippet's
        /// index. The first character of the name picks the hotkey from A to Z or 0 to 9, which
        /// relies on those Key members being consecutive; only uppercase letters map. The text
        /// after the first " - " becomes the label, so "3 - Switch" gives Key.Number0 + 3, the
        /// label "Switch" and the key text "3".
        /// </summary>
        public ContextMenuData BuildSnippetsMenu()
        {
            CodeSnippets snippets = CodeEditor.Config.GetSnippets();
            ContextMenuData menu = new ContextMenuData();

            for (int i = 0; i < snippets.Count; ++i )
            {
                CodeSnippets.Snippet snip = snippets.GetSnippet(i);

                Key hotkey = Key.NONE;

                string menuText = snip.Name;

                if (!string.IsNullOrEmpty(menuText))
                {
                    int number;

                    string firstChar = menuText.Substring(0, 1);

                    if (firstChar.Length > 0 && firstChar[0] >= 'A' && firstChar[0] <= 'Z')
                    {
                        hotkey = Key.A + (firstChar[0] - 'A');
                    }
                    else if (Int32.TryParse(firstChar, out number))
                    {
                        hotkey = Key.Number0 + number;
                    }

                    menuText = menuText.Remove(0, menuText.IndexOf(" - ", StringComparison.Ordinal) + 3);
                }

                string hotKeyText = ((int)hotkey >= (int)Key.Number0 && (int)hotkey <= (int)Key.Number9) ? hotkey.ToString().Remove(0, "Number".Length) : hotkey.ToString();
                // Localised is false because the label is the snippet name as written.
                menu.MenuEntries.Add(new ContextMenuItem(menuText, new Command(eCommand.InsertSnippet, i), hotKeyText, null, hotkey) { Localised = false });
            }
            
            return menu;
        }

        /// <summary>
        /// eCommand.Invalid gives an item with no command, which SelectContextMenuItem ignores and
        /// the read-only pass skips.
        /// </summary>
        private static ContextMenuItem MakeMenuItem(string _desc, eCommand _cmd, string _icon = null)
        {
            Command cmd = null;
            if (_cmd != eCommand.Invalid)
            {
                cmd = new Command(_cmd);
            }

            return new ContextMenuItem(_desc, cmd, null, _icon) { Localised = true };
        }

        /// <summary>
        /// The code-editing block and the regions and snippets submenus appear only when
        /// _codeEditor is true.
        /// </summary>
        public ContextMenuData BuildDefaultMenu(DocumentView _view, bool _codeEditor = true)
        {
            ContextMenuData menu = new ContextMenuData();

            ContextMenuItem CutCmd = MakeMenuItem("TextEditor_Cut", eCommand.Cut, "cut.png");
            ContextMenuItem CopyCmd = MakeMenuItem("TextEditor_Copy", eCommand.Copy, "copy.png");
            ContextMenuItem PasteCmd = MakeMenuItem("TextEditor_Paste", eCommand.Paste, "paste.png");
            ContextMenuItem SelectAllCmd = MakeMenuItem("TextEditor_SelectAll", eCommand.SelectAll);

            ContextMenuItem UndoCmd = MakeMenuItem("Edit_Menu_Undo", eCommand.Undo);
            ContextMenuItem RedoCmd = MakeMenuItem("Edit_Menu_Redo", eCommand.Redo);

            ITextBuffer buffer = _view.GetDocument().TextBuffer;
            // Undo and redo availability is read once, when the menu is built.
            UndoCmd.Disabled = !buffer.UndoAvailable;
            RedoCmd.Disabled = !buffer.RedoAvailable;

            // Secret views disable copy and cut so their text cannot be copied out through the
            // menu; paste stays enabled.
            CopyCmd.Disabled = _view.Secret;
            CutCmd.Disabled = _view.Secret;

            menu.AddEntry(CutCmd);
            menu.AddEntry(CopyCmd);
            menu.AddEntry(PasteCmd);
            menu.AddEntry(SelectAllCmd);
            menu.AddEntry(UndoCmd);
            menu.AddEntry(RedoCmd);

            if (_codeEditor)
            {
                // Horizontal separator
                menu.AddEntry(new ContextMenuItem());

                menu.AddEntry(MakeMenuItem("TextEditor_CommentSelection", eCommand.CommentBlock));
                menu.AddEntry(MakeMenuItem("TextEditor_UncommentSelection", eCommand.UncommentBlock));

                ContextMenuItem TabInCmd = MakeMenuItem("TextEditor_TabIn", eCommand.TabOut);
                ContextMenuItem DetabCmd = MakeMenuItem("TextEditor_TabOut", eCommand.DeTab);

                menu.AddEntry(TabInCmd);
                menu.AddEntry(DetabCmd);

                Document doc = _view.GetDocument();
                if (doc.HasCodeFoldingRegions())
                {
                    // Horizontal separator
                    menu.AddEntry(new ContextMenuItem());

                    ContextMenuItem regionsItem = new ContextMenuItem("TextEditor_RegionsMenu", null, null);
                    menu.AddEntry(regionsItem);
                    ContextMenuData regionsMenu = new ContextMenuData();
                    regionsItem.SubMenu = regionsMenu;

                    // Fold/unfold all
                    regionsMenu.AddEntry(MakeMenuItem("TextEditor_FoldAllRegions", eCommand.FoldAllRegions));
                    regionsMenu.AddEntry(MakeMenuItem("TextEditor_UnfoldAllRegions", eCommand.UnfoldAllRegions));

                    // Toggle current region
                    ContextMenuItem toggleRegionItem = MakeMenuItem("TextEditor_ToggleFold", eCommand.ExpandCollapseRegion);
                    // Toggle is disabled when no fold region contains the cursor line.
                    FoldRegion region = doc.FoldData.GetRegionAtLine(_view.CursorPos.Line);
                    toggleRegionItem.Disabled = (region == null);
                    regionsMenu.AddEntry(toggleRegionItem);

                    // Move to next/previous region line
                    regionsMenu.AddEntry(MakeMenuItem("TextEditor_PreviousRegion", eCommand.MoveUp | eCommand.MoveOne | eCommand.End | eCommand.ToggleBreakpoint));
                    regionsMenu.AddEntry(MakeMenuItem("TextEditor_NextRegion", eCommand.MoveDown | eCommand.MoveOne | eCommand.End | eCommand.ToggleBreakpoint));
                }
                // Snippets come from the shared static menu manager and the shared config.
                ContextMenuData snippetsMenu = CodeEditor.ContextMenu.BuildSnippetsMenu();
                if (snippetsMenu != null)
                {
                    ContextMenuItem CodeSnippetItem = new ContextMenuItem("TextEditor_CodeSnippets", null, null) { Localised = true, SubMenu = snippetsMenu };
                    menu.AddEntry(CodeSnippetItem);
                }
            }

            // Only top-level entries are checked, so items inside the regions and snippets
            // submenus keep their state even in read-only views.
            if (!_view.Editable)
            {
                foreach (ContextMenuItem item in menu.MenuEntries)
                {
                    if (item.EditorCommand != null && item.EditorCommand.IsEditOperation())
                    {
                        item.Disabled = true;
                    }
                }
            }

            return menu;
        }
    }
}
