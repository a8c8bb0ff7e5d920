/*
 * Runs the code-completion popup for document views. Update is fed each editor command and arms a
 * check when the user types or deletes; Tick polls and, once the configured delay has passed since
 * that command, calls RequestCodeCompletion. That method works out the candidate word and its
 * dotted context, stores a new CodeCompData with no items, and asks the document's own provider or
 * SimpleISProvider for matches, which come back through CodeCompletionResults. The session counts
 * as active only once Items is set; UpdateActive then re-queries or dismisses as the cursor moves.
 * HandleCommand and SelectItem move the selection and trigger insertion.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using FendaRen.Config;
using FendaRen.Text;
using FendaRen.Commands;
using SolbeTec.Resources;

namespace FendaRen
{
    public class CodeCompItem
    {
        public eSymbolType Type;
        public string TypeName;
        public string Name;
        public string Args;

        public CodeCompItem(eSymbolType _type,  string _name, string _args, string _typename = null)
        {
            Type = _type;
            Name = _name;
            Args = _args;
            // Without an explicit type name, the name comes from the symbol type.
            TypeName = _typename != null ? _typename : _type.GetTypeName();
        }
    }

    public class CodeCompData
    {
        public CursorPos Position;

        public DocumentView SourceView;

        public List<CodeCompItem> Items;

        public string CandidateWord;

        public string Context;

        private int m_selectedIndex;

        /// <summary>
        /// Clamped to 0..Items.Count-1: with 3 items, 10 becomes 2 and -5 becomes 0. With an empty
        /// list, any non-negative value ends at -1.
        /// </summary>
        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                m_selectedIndex = value;

                if (m_selectedIndex < 0)
                {
                    m_selectedIndex = 0;
                }
                else if (m_selectedIndex > (Items.Count - 1))
                {
                    m_selectedIndex = Items.Count - 1;
                }
            }
        }

        public CodeCompData()
        {
            Items = new List<CodeCompItem>();
            m_selectedIndex = 0;
        }

        /// <summary>
        /// Items is normally passed as null here and filled in later by the results callback.
        /// </summary>
        public CodeCompData(string _word, string _context, List<CodeCompItem> _items, DocumentView _view, CursorPos _pos)
        {
            CandidateWord = _word;
            Context = _context;
            Items = _items;
            SourceView = _view;
            Position = _pos;
        }

        internal CodeCompItem GetSelectedItem()
        {
            return Items[m_selectedIndex];
        }
    }

    class SimpleISProvider : IIntellisenseProvider
    {

        /// <summary>
        /// Builds the list from the code definition, optionally merges in resource and script names
        /// that contain the typed word, sorts it and passes it synchronously to the callback.
        /// </summary>
        public void RequestCodeCompletions(Document _doc, string _candidateWord, string _context, TextPos _wordPos, CompletionResultsCB _callback)
        {
            CodeDefinition codeDef = _doc.CodeDef;
            bool bIncludeObselete = _doc.Options.ShowObsoletes;

            List<CodeCompItem> builtIns = codeDef.GetCodeCompletionList(_doc, _candidateWord, _context, _wordPos, bIncludeObselete);

            if (!string.IsNullOrEmpty(_candidateWord))
            {
                bool bIncludeResources = codeDef.ShouldCodeCompleteOfferResources(_context);
                bool bIncludeScripts = codeDef.ShouldCodeCompleteOfferScripts(_context);
                if (bIncludeResources || bIncludeScripts)
                {
                    var resources = _doc.Client.GetResourceNameList();
                    if (resources != null)
                    {
                        // Maps each built-in name to its item; a later item with the same name
                        // replaces an earlier one.
                        Dictionary<string, CodeCompItem> existingDict = new Dictionary<string, CodeCompItem>();
                        foreach (CodeCompItem ci in builtIns)
                        {
                            existingDict[ci.Name] = ci;
                        }

                        List<CodeCompItem> extraEntries = new List<CodeCompItem>();

                        foreach (KeyValuePair<string, IdReference> kvp in resources)
                        {
                            Type resType = kvp.Value.resource.GetType();

                            // A script is skipped when scripts are not wanted or when a built-in
                            // of the same name is already a function; any other resource is
                            // skipped when resources are not wanted.
                            if (resType == typeof(GMScript))
                            {
                                if (bIncludeScripts == false) // match is a script but it isn't wanted
                                    continue;
                                
                                CodeCompItem match;
                                if (existingDict.TryGetValue(kvp.Key, out match))
                                {
                                    if (match.Type == eSymbolType.eFunction)
                                        continue; // if match is already a code function --> skip
                                    // otherwise allow to display this string as a resource
                                }
                            }
                            else if (bIncludeResources == false) // match is a resource but it isn't wanted
                            {
                                continue;
                            }

                            // Case-insensitive substring match, so "spr" matches "mySprite" as
                            // well as "spr_wall".
                            if (kvp.Key.IndexOf(_candidateWord, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // add to completion list, removing any built-in function of the same name
                                string type = resType.Name;

                                CodeCompItem builtin;
                                if (existingDict.TryGetValue(kvp.Key, out builtin))
                                {
                                    // The resource entry replaces the built-in, so a name appears
                                    // once.
                                    builtIns.Remove(builtin);
                                }

                                if (resType == typeof(GMScript))
                                    extraEntries.Add(new CodeCompItem(eSymbolType.eScript, kvp.Key, "()"));
                                else
                                    extraEntries.Add(new CodeCompItem(eSymbolType.eResource, kvp.Key, null, type));
                            }
                        }

                        if (extraEntries.Count > 0)
                        {
                            extraEntries.Sort((CodeCompItem _a, CodeCompItem _b) => { return _a.Name.CompareTo(_b.Name); });

                            lock (builtIns)
                            {
                                // The final sort below decides the order shown, not this insertion
                                // point.
                                builtIns.InsertRange(0, extraEntries);
                            }
                        }
                    }
                }
            }

            // Items whose name starts with the typed word (case-sensitive) come first, then the
            // rest; each group is ordered by the numeric symbol type, then by name. Null items go
            // last. With an empty word every name matches StartsWith, so the order is simply type
            // then name.
            builtIns.Sort((CodeCompItem _a, CodeCompItem _b) =>
            {
                int result = 0;

                if (_a == null || _b == null)
                {
                    if (_a == null && _b != null)
                    {
                        result = 1;
                    }

                    if (_a != null && _b == null)
                    {
                        result = -1;
                    }
                }
                else
                {
                    bool aStart = _a.Name.StartsWith(_candidateWord);
                    bool bStart = _b.Name.StartsWith(_candidateWord);
                    if ((aStart && bStart) || (!aStart && !bStart))
                    {
                        // either both or none are a good match, then sort on type, then name
                        result = (int)_a.Type - (int)_b.Type;
                        if (result == 0)
                        {
                            result = String.Compare(_a.Name, _b.Name);
                        }
                    }
                    else if (aStart)
                    {
                        result = -1;
                    }
                    else if (bStart)
                    {
                        result = 1;
                    }
                }

                return result;
            });

            _callback(builtIns);
        }
    }

    class CodeCompletionMan
    {
        private CodeEditor m_codeEditor;
        private CodeCompData m_data;
        /// <summary>
        /// Set in Update from each command received while no popup is active.
        /// </summary>
        private Commands.Command m_lastCommand;
        /// <summary>
        /// Milliseconds at the last command received while inactive; Tick measures the typing pause
        /// from here.
        /// </summary>
        private long m_lastInsertTime;
        /// <summary>
        /// Armed by typing or deleting commands, cleared once Tick has made a request or when a
        /// selection exists.
        /// </summary>
        private bool m_bDoCompletionCheck;

        /// <summary>
        /// Set when the user cancels the popup so it does not reappear straight away; Update clears
        /// it on a space or on any command other than a plain insertion or Cancel.
        /// </summary>
        private bool m_bSuppressPresentation;
        private string m_suppressCandidate;
        private CursorPos m_suppressPosition;

        /// <summary>
        /// Default pause before the popup appears automatically; replaced by the preference value
        /// on load and whenever that key changes.
        /// </summary>
        private int m_presentationDelayMS = 500;

        private IIntellisenseProvider m_ISProvider;

        /// <summary>
        /// Starts at -1 so Tick does nothing until Update has recorded the view being typed in.
        /// </summary>
        private int m_activeViewId = -1;

        public CodeCompletionMan(CodeEditor _editor)
        {
            m_codeEditor = _editor;
            m_data = null;

            m_ISProvider = new SimpleISProvider();

            PreferencesManager.OnLoaded += () =>
            {
                m_presentationDelayMS = PreferencesManager.Get<int>("cloud.Text Editors.CodeCompletionDelay");
            };
            PreferencesManager.OnChange += (List<string> _changes) =>
            {
                if (_changes.Contains("cloud.Text Editors.CodeCompletionDelay"))
                {
                    m_presentationDelayMS = PreferencesManager.Get<int>("cloud.Text Editors.CodeCompletionDelay");
                }
            };
        }

        public CodeCompData GetCurrentCodeCompletions(DocumentView _targetView)
        {
            // if this is the same provider as we're currently doing completions for, give it (even if list might be empty)
            if (IsActive() && m_data.SourceView == _targetView)
            {
                return m_data;
            }
            return null;
        }

        public bool IsActive()
        {
            // m_data can exist with null Items, both while waiting for results and after a query
            // found nothing useful; that state counts as inactive.
            return m_data != null && m_data.Items != null;
        }

        public void Dismiss(bool _bUserCancelled = false)
        {
            if (m_data != null)
            {
                if (_bUserCancelled)
                {
                    // Only a cancel by the user records suppression; dismissals from cursor moves
                    // or insertion do not.
                    m_bSuppressPresentation = true;
                    m_suppressCandidate = m_data.CandidateWord;
                    m_suppressPosition = m_data.Position;
                }

                m_data = null;
            }
        }

        /// <summary>
        /// Returns null when no completion should be offered (cursor in a comment, string or
        /// folded-region tag), otherwise the word at the cursor or an empty string. context
        /// receives the text before the cursor, or a dotted prefix such as "player." when the word
        /// follows a period. A document with its own provider handles all of this itself.
        /// </summary>
        private string GetCandidateWord(DocumentView _view, ref int _startPos, ref int _endPos, ref string context)
        {
            Document document = _view.GetDocument();
            if (document.CodeCompProvider != null)
            {
                return document.CodeCompProvider.GetCandidateWord(_view, ref _startPos, ref _endPos, ref context);
            }

            ITextSnapshotLine curLine = document.TextBuffer.CurrentSnapshot.GetLine(_view.CursorPos.Line);
            string lineText = curLine.GetText();
            context = null;

            ColourSpan span;
            if ((curLine.UserData as LineData).GetSpanForPos(_view.CursorPos.Column, out span))
            {
                switch (span.type)
                {
                    case eColourType.Comment:
                    case eColourType.GlobalComment:
                    case eColourType.SingleQuotedString:
                    case eColourType.DoubleQuotedString:
                    case eColourType.FoldedRegionTag:
                        return null;
                    case eColourType.FoldedRegion:  // this colour is to show the first line of a FoldedRegion
                    case eColourType.Braces:        // the cursor is on/next to a brace
                        break;
                    default:                        // Otherwise, we should just start with find the word at the cursor
                        break;
                }
            }

            string candidateWord = TextUtil.GetWordAtPosition(lineText, _view.CursorPos.Column, true, ref _startPos, ref _endPos);
            // Clamped so a cursor past the end of the line still yields a valid prefix.
            context = lineText.Substring(0, MathHelper.Clamp(_view.CursorPos.Column, 0, lineText.Length));

            // get full OBJECT.METHOD() name
            int start = string.IsNullOrEmpty(candidateWord) ? _view.CursorPos.Column : _startPos;

            // The line prefix is kept as context only when the word starts exactly at the cursor.
            if (_startPos != _view.CursorPos.Column)
            {
                context = string.Empty;
            }

            // back up over periods
            if (start > 0 && start <= lineText.Length && lineText[start - 1] == '.')
            {
                int end = start;
                start -= 2;

                while (start > 0 && (Char.IsLetterOrDigit(lineText[start]) || lineText[start] == '_' || lineText[start]=='.'))
                {
                    start--;
                }
                // Stopping above zero means the scan halted on a non-identifier character, so
                // start moves past it; at zero the first character is kept.
                if (start != 0)
                {
                    start++;
                }
                context = lineText.Substring(start, end - start).Trim();
            }

            if (string.IsNullOrEmpty(candidateWord))
            {
                candidateWord = string.Empty;
            }
            return candidateWord;
        }

        private void CodeCompletionResults(List<CodeCompItem> _items)
        {
            // Cleared first so an empty result, or a lone item equal to the typed word, leaves the
            // session inactive.
            m_data.Items = null;
            if (_items.Count > 0)
            {
                // don't present a code completion that's already resolved
                if (_items.Count > 1 || !_items[0].Name.Equals(m_data.CandidateWord))
                {
                    m_data.Items = _items;
                    m_data.SelectedIndex = 0;
                }
            }
        }

	    public void RequestCodeCompletion(DocumentView _targetView, bool _bUserRequested = false)
	    {
            Document doc = _targetView.GetDocument();

		    int startPos=0, endPos=0;
            string context = null;

            string candidateWord = GetCandidateWord(_targetView, ref startPos, ref endPos, ref context);

            // if there's nothing after the last typed character (e.g. it's a space) then abort
            if (startPos == _targetView.CursorPos.Column)
            {
                return;
            }

            if (_bUserRequested)
            {
                m_bSuppressPresentation = false;
            }

            // Without a document provider, at least two characters are needed unless the cursor
            // follows a dotted context.
            int minCandidateLength = doc.CodeCompProvider != null ? doc.CodeCompProvider.MinCandidateLength : 2;

            // A context such as "player." qualifies even with an empty word; a lone "." does not.
            bool bInMethodCall = !string.IsNullOrEmpty(context) && context.EndsWith(".") && context.Length > 1;
            if (bInMethodCall || (candidateWord != null && candidateWord.Length >= minCandidateLength))
            {
                if (candidateWord == null)          // in case the provider has decided there isn't a candidate but we should show options
                {
                    candidateWord = string.Empty;
                }

                if (string.IsNullOrEmpty(candidateWord))
                {
                    // With no word yet, the popup is anchored at the cursor rather than at a word
                    // start.
                    startPos = _targetView.CursorPos.Column;
                }

                CursorPos presentationPos = new CursorPos();   // be careful not to write back to this from UI
                presentationPos.Line = _targetView.CursorPos.Line;
                presentationPos.Column = startPos;
                presentationPos.SetDisplayX(doc);

                // Created before the request so the callback has a session to fill in.
                m_data = new CodeCompData(candidateWord, context, null, _targetView, presentationPos);

                if (doc.CodeCompProvider != null)
                {
                    doc.CodeCompProvider.RequestCodeCompletion(candidateWord, CodeCompletionResults);
                }
                else
                {
                    m_ISProvider.RequestCodeCompletions(doc, candidateWord, context, presentationPos.GetPos(), CodeCompletionResults);
                }
            }
        }

        public void Update(Commands.Command _cmd, DocumentView _view)
        {
            if (!_view.GetDocument().AllowCodeCompletion)
            {
                return;
            }

            // While a popup is shown, commands only re-evaluate it and do not restart the typing
            // timer.
            if (IsActive())                 // already offering completions
            {
                UpdateActive();
                return;
            }
            else
            {
                m_lastCommand = _cmd;
                m_lastInsertTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                m_activeViewId = _view.ViewId;
            }

            if (m_bSuppressPresentation)
            {
                if (_cmd.BaseType == eCommand.InsertText)
                {
                    string textToInsert = (_cmd.Args as string);
                    if (textToInsert != null && textToInsert == " ")     // Just insert a space.
                    {
                        m_bSuppressPresentation = false;
                    }
                }
                else if (_cmd.BaseType != eCommand.Cancel)
                {
                    m_bSuppressPresentation = false;
                }
            }
            
            // Only typing or deleting arms the automatic popup; cursor moves and other commands
            // leave it disarmed.
            m_bDoCompletionCheck = (!m_bSuppressPresentation && (_cmd.BaseType == eCommand.InsertText ||
		                                        _cmd.BaseType == eCommand.DeleteBack || 
                                                _cmd.BaseType == eCommand.DeleteFwd));  // if user is typing

            if (_view.CurrentSelection.IsValid())
            {
                m_bDoCompletionCheck = false;   // if they go on and type (or delete) a character, stop the timer
            }
	    }

        public void Tick(DocumentView _view)				// poll to update automatic code completion
        {
            if (_view == null || _view.GetDocument() == null || !_view.GetDocument().AllowCodeCompletion)
            {
                return;
            }

            // Only the view that received the last command is polled, so other views sharing this
            // manager do not open popups.
            if (!IsActive() && _view.ViewId == m_activeViewId)       // not showing any completions
            {
                if (m_bDoCompletionCheck)
                {
                    long timeNow = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                    ICodeCompletionProvider icp = _view.GetDocument().CodeCompProvider;
                    // A document provider's own delay overrides the preference value.
                    int delay = icp != null ? icp.PresentationDelay : m_presentationDelayMS;

                    // Example: with a 500 ms delay and the last keystroke at 1000 ms, a tick at
                    // 1400 does nothing and a tick at 1500 requests completions.
                    if (timeNow >= (m_lastInsertTime + delay))    // if the user has paused typing...
                    {
                        RequestCodeCompletion(_view, false);
                        // Disarmed so a pause produces one request until the next typing command.
                        m_bDoCompletionCheck = false;
                    }
                }
            }
        }

        private void UpdateActive()
        {
            DocumentView view = m_data.SourceView;

            // if row's changed, dismiss (as we're only searching the current line)
            if (view.CursorPos.Line != m_data.Position.Line)
            {
                Dismiss();
                return;
            }


            string context = null;
            int startPos = 0, endPos = 0;
            Document doc = view.GetDocument();

            int minCandidateLength = doc.CodeCompProvider != null ? doc.CodeCompProvider.MinCandidateLength : 2;

            // if candidate word is too small or we've deleted said word, dismiss
            string candidateWord = GetCandidateWord(view, ref startPos, ref endPos, ref context);

            // The "global." context keeps the popup open even with a word shorter than the
            // minimum.
            if (candidateWord == null || (candidateWord.Length < minCandidateLength && context != "global."))
            {
                Dismiss();
                return;
            }

            // if caret pos has been changed so as not to overlap candidate 
            // word (other than for shrinking to zero length), then dismiss.
            if (startPos != m_data.Position.Column && context != "global.")
            {
                Dismiss();
                return;
            }

            // if candidate word has changed, rescan buffer
            if (candidateWord != m_data.CandidateWord)
            {
                // Position is kept, so the popup stays anchored where the word began while its
                // items are replaced by the new results.
                m_data.CandidateWord = candidateWord;
                m_data.Context = context;

                if (doc.CodeCompProvider != null)
                {
                    doc.CodeCompProvider.RequestCodeCompletion(candidateWord, CodeCompletionResults);
                }
                else
                {
                    m_ISProvider.RequestCodeCompletions(doc, candidateWord, context, m_data.Position.GetPos(), CodeCompletionResults);
                }
            }
        }


        public void InsertCodeCompletion()
        {
            if (!IsActive())
            {
                return;
            }

            DocumentView sourceView = m_data.SourceView;
            Document document = sourceView.GetDocument();

            string context = null;
            
            // Both ends start at the cursor and are overwritten with the word bounds by
            // GetCandidateWord before the replace.
            int startCol = sourceView.CursorPos.Column;
            int endCol = sourceView.CursorPos.Column;
            sourceView.CancelSelection();

            CodeCompItem item = m_data.GetSelectedItem();
            if (document.CodeCompProvider != null)
            {
                document.CodeCompProvider.InsertCodeCompletion(item);
            }
            else
            {
                GetCandidateWord(sourceView, ref startCol, ref endCol, ref context);

                string itemStr = item.Name;
                bool bAddBrackets = sourceView.GetDocument().AllowFunctionBracketsCompletion;
                // Args not starting with a bracket replace the whole inserted text. With bracket
                // completion on, a '(' item becomes Name plus "()", followed by a \b character
                // when it takes arguments; for example, args "(x,y)" give "draw()\b", while a
                // script with args "()" and no arguments gives "draw()".
                if (!string.IsNullOrEmpty(item.Args))
                {
                    if (item.Args[0] != '(' && item.Args[0] != '[')
                    {
                        itemStr = item.Args.Trim();
                    }
                    else if (item.Args[0] == '(')
                    {
                        if (bAddBrackets)
                        {
                            itemStr = item.Name + "()";
                            if (item.Args != "()" || (item.Type == eSymbolType.eScript && ((document.CodeDef.GetNumArgsForScript(item.Name)) > 0)))
                            {
                                itemStr += "\b";
                            }
                        }
                    }
                    else if (item.Args[0] == '[')
                    {
                        if (bAddBrackets)
                        {
                            itemStr = item.Name + "[]\b";
                        }
                    }
                }

                // A typed dotted prefix is not inserted twice: with context "global." and
                // "global.score", only "score" replaces the word.
                if (m_data.Context != null && itemStr.StartsWith(m_data.Context))
                {
                    sourceView.Replace(startCol, endCol, itemStr.Substring(m_data.Context.Length));
                }
                else
                {
                    sourceView.Replace(startCol, endCol, itemStr);
                }
            }

            // Dismissed as not cancelled by the user, so the next typing can open a new popup.
            Dismiss();
            document.OnCodeCompFinalisedEvent();
        }

        /// <summary>
        /// Returns true when the command was consumed by the popup; false, including whenever no
        /// popup is active, lets the editor process it normally.
        /// </summary>
        internal bool HandleCommand(Commands.Command _cmd)
        {
            if (!IsActive())
            {
                return false;
            }

            bool bHandled = false;

            eCommand modifiers = _cmd.Modifiers;
            eCommand baseType = _cmd.BaseType;

            switch (baseType)
            {
                case eCommand.MoveOne:
                    if ((modifiers & eCommand.MoveUp) != 0)
                    {
                        // The SelectedIndex setter clamps, so moving past either end stays on the
                        // first or last item.
                        --m_data.SelectedIndex;
                        bHandled = true;
                    }
                    else if ((modifiers & eCommand.MoveDown) != 0)
                    {
                        ++m_data.SelectedIndex;
                        bHandled = true;
                    }
                    break;
                case eCommand.MovePage:
                    if ((modifiers & eCommand.MoveUp) != 0)
                    {
                        m_data.SelectedIndex -= 8;
                    }
                    else if ((modifiers & eCommand.MoveDown) != 0)
                    {
                        m_data.SelectedIndex += 8;
                    }
                    // Page commands are consumed even without an up or down modifier, so they
                    // never reach the text while the popup is shown.
                    bHandled = true;
                    break;
                case eCommand.LineBreak:
                case eCommand.Tab:
                    bHandled = true;
                    Command cmd = new Command(eCommand.InsertCodeCompletion, null);
                    // this sometimes dismisses the autocomplete, so that's why we loop around and check again later
                    m_codeEditor.DoCommand(cmd);        
                    break;
            }

            return bHandled;
        }

        /// <summary>
        /// Selects an index (clamped) and, when applying, returns an insert command for the caller
        /// to run; returns null if not applying or if no popup is active.
        /// </summary>
        internal Command SelectItem(int _index, bool _bApply)
        {
            Command cmd = null;

            if (IsActive())
            {
                m_data.SelectedIndex = _index;

                if (_bApply)
                {
                    cmd = new Command(eCommand.InsertCodeCompletion, null);
                }
            }

            return cmd;
        }
    }
}
