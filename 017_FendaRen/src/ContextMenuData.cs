/*
 * Holds plain menu data: each ContextMenuItem carries a label, key-combo text, icon, optional
 * submenu and an internal Command, and ContextMenuData keeps these items in an ordered list.
 */
using System;
using System.Collections.Generic;
using FendaRen.Commands;
using Core.CoreOS;
using Core.CoreOS.Input;

namespace FendaRen
{
    public class ContextMenuItem
    {
        public string Description;
        public string KeyCombo;
        public string IconFile;
        public ContextMenuData SubMenu;
        public bool Disabled;
        public Key HotKey;
        internal Command EditorCommand;

        /// <summary>
        /// Returns Invalid when the item has no command, such as a separator or submenu header.
        /// </summary>
        public eCommand GetCommand() { return EditorCommand == null ? eCommand.Invalid : EditorCommand.Type; }

        /// <summary>
        /// An item with a null Description counts as empty; the parameterless constructor produces
        /// one, and the menu builder uses it as a separator.
        /// </summary>
        public bool IsEmpty() { return Description == null; }

        public bool Localised = true;

        public ContextMenuItem()
        {
        }

        internal ContextMenuItem(string _desc, Command _cmd, string _keyCombo, string _iconFile = null, Key _hotkey = Key.NONE)
        {
            Description = _desc;
            EditorCommand = _cmd;
            KeyCombo = _keyCombo;
            IconFile = _iconFile;
            HotKey = _hotkey;
        }
    }

    public class ContextMenuData
    {
        public void Clear()
        {
            MenuEntries.Clear();
        }

        public void AddEntry(ContextMenuItem _entry)
        {
            MenuEntries.Add(_entry);
        }

        public List<ContextMenuItem> MenuEntries = new List<ContextMenuItem>();
    }
}
