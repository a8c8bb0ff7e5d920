/*
 * Turns one frame of keyboard and mouse input into editor commands on the active view's document.
 * HandleInput first drains the commands posted through QueueCommand. While key events are present,
 * it holds back non-empty IME text so that text runs after the keys. It then maps each key event
 * through the client's keymap or inserts its character, and after that handles clicks, double
 * clicks and left-button drags. The mouse position is kept between calls, so a drag is issued only
 * when the pointer has moved. KeyPressEvent, MouseEvent and InputState carry the data the manager
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Core.CoreOS.Input;
using FendaRen.Commands;
using FendaRen.Text;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using FendaRen;
using FendaRen.Text.TextBuffer2;

namespace FendaRen.Input
{
    internal class InputManager
    {
        /// <summary>
        /// Mouse position at the end of the previous HandleInput call, compared with the current
        /// position to detect drag movement.
        /// </summary>
        int m_lastMouseX = 0;
        int m_lastMouseY = 0;
        /// <summary>
        /// Commands posted from outside through QueueCommand, emptied at the start of each
        /// HandleInput call that has a document.
        /// </summary>
        Queue<Command> m_cmdQueue = null;
        IEditorClient m_editorClient = null;

        public InputManager(IEditorClient _client)
        {
            m_editorClient = _client;
            m_cmdQueue = new Queue<Command>();
        }

        /// <summary>
        /// Returns early when there is no active view or the view has no document; queued commands
        /// then stay queued for a later call.
        /// </summary>
        public void HandleInput(InputState _input, CodeEditor _editor)
        {
            DocumentView view = _editor.ActiveView;
            if (view != null)
            {
                Document doc = view.GetDocument();

                if (doc == null)
                {
                    return;
                }
                
                // The flag records that IME text arrived together with key presses in this frame,
                // and it makes a LineBreak key in that frame be skipped.
                bool processImeTextEnd = false;
                Queue<Command> processImeTextEndRestricted = null;

                while (m_cmdQueue.Count > 0)
                {   
                    var cmd = m_cmdQueue.Dequeue();
                    
                    // Only IME text with a non-empty segment is deferred; an empty segment still
                    // sets the flag but runs straight away.
                    if (cmd.Type == eCommand.InsertImeText && _input.KeyEvents.Count > 0)
                    {
                        processImeTextEnd = true;
                        
                        var args = cmd.Args as ImeTextArgs;
                        if (args != null && args.Segment != "")
                        { 
                            if (processImeTextEndRestricted == null)
                            {
                                processImeTextEndRestricted = new Queue<Command>();
                            }
                            
                            processImeTextEndRestricted.Enqueue(cmd);
                            continue;
                        }
                    }

                    _editor.DoCommand(cmd);
                }
                
                for (int i = 0; i < _input.KeyEvents.Count; i++)
                {
                    KeyPressEvent keyEvent = _input.KeyEvents[i];

                    // The full combo string such as CTRL+SHIFT+A is tried first, then the bare key
                    // name, so a key with unmapped modifiers can still reach the plain key's
                    // command.
                    eCommand cmdType = m_editorClient.GetKeymapCommand(keyEvent.KeyCombo);
                    if (cmdType == eCommand.Invalid)
                    {
                        cmdType = m_editorClient.GetKeymapCommand(keyEvent.KeyInputIdentifierNoModifiers);
                    }

                    // The Enter that commits IME text is dropped so it does not also insert a line
                    // break.
                    if (cmdType == eCommand.LineBreak && processImeTextEnd)
                    {
                        // This is an OSX IME_ENTER
                        continue;
                    }

                    if (cmdType != eCommand.Invalid)
                    {
                        Command cmd = new Command(cmdType, null);
                        bool eaten = false;
                        // An open completion popup sees the command first; if it consumes the
                        // command, the editor never receives it.
                        if (CodeEditor.CodeCompletion.IsActive())
                        {
                            eaten = CodeEditor.CodeCompletion.HandleCommand(cmd);
                        }

                        // A true result from DoCommand stops processing of the remaining key
                        // events in this call.
                        if (!eaten && _editor.DoCommand(cmd))
                        {
                            break;
                        }
                    }
                    else if (keyEvent.HasCharacter)
                    {
                        // Unmapped keys insert their character as text. HasCharacter rules out
                        // control characters, including the default '\0' of events built from a
                        // key rather than a char.
                        Command cmd = new Command(eCommand.InsertText, keyEvent.Char.ToString());
                        _editor.DoCommand(cmd);
                    }
                }

                // Deferred IME text runs after all key commands, even when the key loop stopped
                // early.
                if (processImeTextEndRestricted != null)
                {
                    while (processImeTextEndRestricted.Count > 0)
                    {
                        var cmd = processImeTextEndRestricted.Dequeue();
                        _editor.DoCommand(cmd);
                    }
                }

                foreach(MouseEvent me in _input.MouseEvents)
                {
                    if (me.Type == MouseEvent.eType.ButtonDown)
                    {
                        // Any button press closes the completion popup, including presses with no
                        // button flag handled below.
                        CodeEditor.CodeCompletion.Dismiss(false);
                    }

                    if (me.Type == MouseEvent.eType.ButtonDown && (me.Button & (eMouseButtons.LeftButton|eMouseButtons.RightButton|eMouseButtons.MiddleButton)) != 0) 
                    {
                        // A left click always moves the caret and selects the extend mode; a
                        // middle click always moves it; a right click moves it only when the click
                        // lands outside the current selection.
                        bool changeCaret = (me.Button & eMouseButtons.LeftButton) != 0; 
                        bool changeCaretOnRightClickIfOutsideSelection = (me.Button & eMouseButtons.RightButton) != 0;
                        bool changeCaretOnMiddleButton = (me.Button & eMouseButtons.MiddleButton) != 0;
                        eCommand clickCmd = eCommand.SetCursorPos;
                        eSelectionStyle selectionStyle = eSelectionStyle.None;

                        if (changeCaret)
                        {
                            // Shift with a left click gives a column selection only when the
                            // document allows it; otherwise the ordinary extend path is taken, and
                            // there Ctrl adds ExtendCurrentSelection.
                            if ((me.Button & eMouseButtons.ShiftDown) != 0 && doc.Options.AllowColumnSelection)
                            {
                                // eCommand is combined as flags here, so the cursor move and the
                                // selection mode travel as one command.
                                clickCmd |= eCommand.ExtendColumnSelection;
                            }
                            else
                            {
                                clickCmd |= eCommand.ExtendSelection;
                                
                                if ((me.Button & eMouseButtons.CtrlDown) != 0)
                                {
                                    selectionStyle = eSelectionStyle.ExtendCurrentSelection;
                                }
                            }
                        }

                        // The document converts the display position to a character index before
                        // any command is built, and a right click needs that index for the
                        // selection test.
                        int charPos = doc.DisplayXToCharPos(me.X, me.Line);
                        
                        if (changeCaret || changeCaretOnMiddleButton || (changeCaretOnRightClickIfOutsideSelection && !view.CursorPosInSelection(charPos, me.Line)))
                        {
                            // Do a command to jump the cursor
                            Command cmd = new Command(clickCmd, new SetCursorPosArgs(charPos, me.Line, selectionStyle));
                            _editor.DoCommand(cmd);
                        }
                    }
                    else if (me.Type == MouseEvent.eType.DoubleClick)
                    {
                        Command cmd;
                        
                        // Check if the click was inside the left border
                        if (me.X < 0) 
                        {
                            // A double click in the left border selects the entire line
                            cmd = new Command(eCommand.SelectLine, null); 
                        } 
                        else 
                        {
                            cmd = new Command(eCommand.SelectAtCursorPos, null); 
                        }

                        _editor.DoCommand(cmd); 
                    }
                }

                // While the left button is held and the pointer has moved since the last call, the
                // cursor follows with the selection extended. Shift here always means column
                // selection, without the AllowColumnSelection check used for clicks.
                if ((_input.MouseButtons & eMouseButtons.LeftButton) != 0)
                {
                    // Only X and Y are compared, so a change of MouseLine alone does not count as
                    // movement.
                    if (_input.MouseX != m_lastMouseX || _input.MouseY != m_lastMouseY)
                    {
                        // Handle mouse drag

                        // Update cursor to new drag position
                        eCommand clickCmd = eCommand.SetCursorPos;

                        if ((_input.MouseButtons & eMouseButtons.ShiftDown) != 0)
                        {
                            clickCmd |= eCommand.ExtendColumnSelection;
                        }
                        else
                        {
                            clickCmd |= eCommand.ExtendSelection;
                        }

                        int charPos = doc.DisplayXToCharPos(_input.MouseX, _input.MouseLine);

                        Command cmd = new Command(clickCmd, new SetCursorPosArgs(charPos, _input.MouseLine, eSelectionStyle.ExtendCurrentSelection));

                        _editor.DoCommand(cmd);
                    }
                }

                // Stored on every call, even with no button held, so a drag measures movement from
                // the frame before it.
                m_lastMouseX = _input.MouseX;
                m_lastMouseY = _input.MouseY;
            }
        }
        
        /// <summary>
        /// Commands queued here run at the start of the next HandleInput call that finds a
        /// document.
        /// </summary>
        internal void QueueCommand(Command _cmd)
        {
            m_cmdQueue.Enqueue(_cmd);
        }

    }

    public sealed class KeyPressEvent
    {
        /// <summary>
        /// Builds KeyCombo from the modifiers in the fixed order Command, CTRL, ALT, SHIFT followed
        /// by the key name, so Control plus Shift with A gives CTRL+SHIFT+A, the string looked up
        /// in the keymap.
        /// </summary>
        public KeyPressEvent(Key _key, KeyModifiers _modifiers)
        { 
            KeyCode = _key;
            Modifiers = _modifiers;

            sb.Clear();

            if ((_modifiers & KeyModifiers.Command) != 0)
                sb.Append("Command+");

            if ((_modifiers & KeyModifiers.Control) != 0)
                sb.Append("CTRL+");

            if ((_modifiers & KeyModifiers.Alt) != 0)
                sb.Append("ALT+");

            if ((_modifiers & KeyModifiers.Shift) != 0)
                sb.Append("SHIFT+");

            sb.Append(_key);

            KeyCombo = sb.ToString();
        }

        /// <summary>
        /// One builder is shared by all instances and cleared at the start of each construction, so
        /// every combo string is built afresh.
        /// </summary>
        static readonly StringBuilder sb = new StringBuilder(128);

        /// <summary>
        /// Character events carry Key.None and no modifiers, so their KeyCombo is just the name of
        /// Key.None.
        /// </summary>
        public KeyPressEvent(char _char) : this(Key.None, KeyModifiers.None)
        { 
            Char = _char;
        }

        public Key KeyCode
        {
            get; private set;
        }

        public KeyModifiers Modifiers
        {
            get; private set;
        } 
        

        public char Char
        {
            get; private set;
        }

        public bool HasCharacter
        {
            get { return !Char.IsControl(Char); }
        }

        public string KeyCombo        
        {
			get; private set;
        }
        
        public string KeyInputIdentifier
        {
			get
			{
                if (Modifiers == KeyModifiers.None)
                {
					return KeyCode.ToString();
                }
				else
                {
					return KeyCode + ", " + Modifiers;
                }
			}
        }
        
		public string KeyInputIdentifierNoModifiers
		{
			get
			{
				return KeyCode.ToString();
			}
		}
		
		/// <summary>
		/// Empty when there are no modifiers; otherwise it rewrites the modifiers' comma-separated
		/// text into a plus-joined short form ending with the key, so "Control, Shift" with A
		/// becomes CTRL+SHIFT+A.
		/// </summary>
		public string Description
		{
			get
			{
                if (Modifiers == KeyModifiers.None)
                {
                    return "";
                }

                return Modifiers.ToString().Replace(", ", "+").Replace("Control", "CTRL").Replace("Shift", "SHIFT").Replace("Command", "cmd") + "+" + KeyCode;
			}
        }
    }

    /// <summary>
    /// HandleInput treats an X below zero as a click in the left border, and uses X with Line to
    /// find the character position.
    /// </summary>
    public class MouseEvent
    { 
        public enum eType
        {
            ButtonUp,
            ButtonDown,
            Click,
            DoubleClick,
        }

        public eType Type;
        public eMouseButtons Button;
        public int X;
        public int Y;
        public int Line;

        public MouseEvent(eType _type, eMouseButtons _button, int _x, int _y, int _line)
        {
            Type = _type;
            Button = _button;
            X = _x;
            Y = _y;
            Line = _line;
        }
    }   
    /// <summary>
    /// Input snapshot for one frame; Clear empties both event lists but keeps the mouse position
    /// and buttons.
    /// </summary>
    public class InputState
    {
        public List<KeyPressEvent> KeyEvents;
        public List<MouseEvent> MouseEvents;

        public int MouseX;
        public int MouseY;
        public int MouseLine;
        public eMouseButtons MouseButtons;

        public InputState()
        {
            KeyEvents = new List<KeyPressEvent>();
            MouseEvents = new List<MouseEvent>();
        }

        public void Clear()
        {
            KeyEvents.Clear();
            MouseEvents.Clear();
        }
	}
}
