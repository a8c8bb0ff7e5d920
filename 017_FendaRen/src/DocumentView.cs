using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClipBuffer = FendaRen.Clipboard.ClipBuffer;
using SolbeTec.Core.Utils;
using FendaRen.CodeFolding;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Text;

namespace FendaRen
{
    public class DocumentView
    {
        /// <summary>
        /// The document this view shows and edits; SetDocument moves the change-event subscription
        /// when it is replaced, and Destroy sets it to null, which Editable and the syntax-check
        /// properties test for.
        /// </summary>
        private Document m_Document;

        /// <summary>
        /// One reusable render buffer, rebuilt in place by every GetRenderData call;
        /// TickCodeColouring walks its TextLines to recolour what was last rendered.
        /// </summary>
        private RenderData m_RenderData;

        /// <summary>
        /// The caret: Line is a document line, not a visible line, and Column is a character index
        /// that may lie past the line's end while a column selection is active.
        /// </summary>
        private CursorPos m_cursorPos;

        /// <summary>
        /// Snapshot of the caret taken by StoreCursorPos; RaiseEvents fires the cursor-moved event
        /// only when the caret differs from it.
        /// </summary>
        private CursorPos m_lastCursorPos;

        /// <summary>
        /// Move type sent with the next cursor-moved event; page moves set MaintainViewOffset and
        /// SetCursorToPosition sets CentreInView, and RaiseEvents resets it to Default after each
        /// call.
        /// </summary>
        private CursorMovedArgs.eMoveType m_cursorMoveType;

        /// <summary>
        /// The live selection, created in the constructor and handed this view; SelectAll swaps in
        /// a fresh instance when the current one is not valid.
        /// </summary>
        private Selection m_selection;

        /// <summary>
        /// Secondary highlight copied from the selection by SetGhostSelection(true); it stays null
        /// otherwise, and the ghost getters report false while it is null.
        /// </summary>
        private Selection m_ghostSelection;

        /// <summary>
        /// Only Editable reads this flag; the edit methods in this class do not check it
        /// themselves.
        /// </summary>
        public bool ReadOnly = false;

        /// <summary>
        /// Fold state for this view, created in the constructor after SetDocument; it maps document
        /// lines to visible lines and decides where vertical moves land.
        /// </summary>
        private FoldState m_foldState;

        /// <summary>
        /// Line to mark for the debugger; -1 means none, set by the constructor and by
        /// RemoveDebugLine.
        /// </summary>
        public int DebugLine
        {
            get;
            set;
        }

        /// <summary>
        /// The pending IME composition text currently written into the document, or null when no
        /// composition is in progress.
        /// </summary>
        private DocumentView.ImeSpan imeSegment;

        /// <summary>
        /// Visible-line index of the first line of the last GetRenderData request; -1 until that
        /// method has run.
        /// </summary>
        private int m_firstVisibleLineIndex = -1;

        /// <summary>
        /// Visible-line index of the last line of the last GetRenderData request; -1 until that
        /// method has run.
        /// </summary>
        private int m_lastVisibleLineIndex = -1;

        /// <summary>
        /// Static, so one flag is shared by all views; InsertImeText reads it when a composition
        /// ends, restores the caret if it is set, and then clears it.
        /// </summary>
        public static bool ImeWasDismissed;

        #region EditLogic
        internal FoldState FoldState
        {
            get
            {
                return m_foldState;
            }
        }

        /// <summary>
        /// Command being executed, copied into TextEditInfo.CommandType by BeginEdit;
        /// DeleteSelection keeps lines when it is LineBreak and RestoreMultiEditSelection treats
        /// DeleteFwd differently on undo.
        /// </summary>
        internal eCommand CurrentCommand
        {
            get;
            set;
        }

        internal Selection CurrentSelection
        {
            get
            {
                return m_selection;
            }
        }

        /// <summary>
        /// May be null; callers must check, as GetGhostSelectionStart and GetGhostedText do.
        /// </summary>
        internal Selection GhostSelection
        {
            get
            {
                return m_ghostSelection;
            }
        }

        /// <summary>
        /// Where the composition text sits: Line and Start give its first character, Length its
        /// character count and Text the string last written, which InsertImeText compares against
        /// the next update.
        /// </summary>
        public class ImeSpan
        {
            public int Line;

            public int Start;

            public int Length;

            public string Text;
        }
        #endregion EditLogic

        #region Codefolding
        /// <summary>
        /// True only when the constructor flag and the document's own flag are both true; a null
        /// document gives false, and once the nullable value is known to be true GetValueOrDefault
        /// just returns it.
        /// </summary>
        public bool AllowCodeFolding
        {
            get
            {
                if (m_bAllowCodeFolding)
                {
                    bool? allowCodeFolding = m_Document?.AllowCodeFolding;
                    if(true == allowCodeFolding)
                    {
                        return allowCodeFolding.GetValueOrDefault(true);
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Set from the constructor argument; default true.
        /// </summary>
        private bool m_bAllowCodeFolding = true;
        #endregion Codefolding

        #region CursorPositioning
        public CursorPos CursorPos
        {
            get
            {
                return m_cursorPos;
            }
        }
        #endregion CursorPositioning

        public int ViewId
        {
            get;
            private set;
        }

        /// <summary>
        /// Weak events so listeners are not kept alive by the view; each is checked for null before
        /// Throw, and Destroy nulls all four.
        /// </summary>
        public WeakEvent<CursorMovedCallback> OnCursorMoved;
        public WeakEvent<ScrollDocCallback> OnScroll;
        public WeakEvent<Action> OnSelectionChanged;
        public WeakEvent<Action> OnFoldStateChanged;

        private IDocumentViewer m_viewer;
        public IDocumentViewer Viewer
        {
            get
            {
                return m_viewer;
            }
            set
            {
                m_viewer = value;
            }
        }

        /// <summary>
        /// False for a read-only view or one without a document, including after Destroy.
        /// </summary>
        public bool Editable
        {
            get
            {
                if (ReadOnly)
                {
                    return false;
                }
                if (m_Document == null)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// When true, DoCut and DoCopy do nothing, so the text cannot reach the clipboard from this
        /// view.
        /// </summary>
        public bool Secret { set; get; }
        public char ObsuredChar { set; get; }
        public bool AllowSyntaxCheck
        {
            get
            {
                return m_Document != null && m_Document.AllowSyntaxCheck;
            }
        }

        /// <summary>
        /// Reads and writes go straight to the document; with no document the getter gives false
        /// and the setter does nothing.
        /// </summary>
        public bool DisableSyntaxError
        {
            get
            {
                return m_Document != null && m_Document.DisableSyntaxError;
            }
            set
            {
                if (m_Document != null)
                {
                    m_Document.DisableSyntaxError = value;
                }
            }
        }

        /// <summary>
        /// Same pass-through pattern as DisableSyntaxError, stored on the document rather than on
        /// the view.
        /// </summary>
        public bool RecolourOnParse
        {
            get
            {
                return m_Document != null && m_Document.RecolourOnParse;
            }
            set
            {
                if(m_Document != null)
                {
                    m_Document.RecolourOnParse = value;
                }
            }
        }

        /// <summary>
        /// Static counter shared by all views; each constructor takes the current value as its
        /// ViewId and then increments it.
        /// </summary>
        private static int ms_viewIndex;

        public void SetCodeLanguage(string _extension)
        {
            //Add a dummy extension to trick the code editor match it against the right language definition.
            m_Document.CodeDef = CodeEditor.Config.GetCodeLanguageDef("blah." + _extension);
            // The whole document is recoloured after the language definition changes, since the
            // previous colouring came from the old definition.
            m_Document.ColourCodeAll();
        }

        public void CancelSelection()
        {
            m_selection.Cancel();
        }

        /// <summary>
        /// Order matters here: the cursor copies and the selection must exist before SetDocument,
        /// because SetDocument runs DocumentChangedEvent at once, which clamps the caret and
        /// inspects the selection.
        /// </summary>
        public DocumentView( Document _sourceDoc, IDocumentViewer _viewer, bool _allowCodeFolding = true )
        {
            DebugLine = -1;
            m_RenderData = new RenderData();
            m_cursorPos = new CursorPos();
            m_lastCursorPos = new CursorPos();
            m_selection = new Selection(this);
            // Post-increment, so the first view gets 0, the next 1, and so on.
            ViewId = DocumentView.ms_viewIndex++;
            SetDocument(_sourceDoc);
            _sourceDoc.RegisterViewer(this);
            // Get the fold state
            m_foldState = new FoldState(this);
            // The fold state is created only after SetDocument and RegisterViewer, so anything run
            // during SetDocument must cope with m_foldState still being null, as
            // GetVisibleLineIndex does.
            m_viewer = _viewer;
            m_bAllowCodeFolding = _allowCodeFolding;
            // Saved fold state is restored only when this view and the document both allow folding
            // and the document's fold data is ready; otherwise the fresh fold state is left as
            // built.
            if( _allowCodeFolding && _sourceDoc.AllowCodeFolding && _sourceDoc.FoldData.Ready )
                ApplyStoredFoldState();
        }

        /// <summary>
        /// Unsubscribes from the document's change event and drops the document and all four event
        /// lists; the viewer reference is left as it is.
        /// </summary>
        public void Destroy()
        {
            m_Document.OnDocumentChanged -= this.DocumentChangedEvent;
            m_Document = null;

            OnCursorMoved = null;
            OnSelectionChanged = null;
            OnFoldStateChanged = null;
            OnScroll = null;
        }

        public Document GetDocument()
        {
            return m_Document;
        }

        /// <summary>
        /// Saved region states are looked up by the document's source file; when nothing was
        /// stored, or the record has no regions, the fold state is left untouched.
        /// </summary>
        internal void ApplyStoredFoldState()
        {
            YYDebug.Assert( m_Document.AllowCodeFolding );
            DocumentRegionStates DocumentFoldState = StoredRegionState.GetFoldState( m_Document.SourceFile );
            if( null != DocumentFoldState && null != DocumentFoldState.Regions )
                m_foldState.ApplyStoredState( DocumentFoldState.Regions );
        }

        /// <summary>
        /// Get the text render data for a set of lines starting at line _startLine.
        /// </summary>
        public RenderData GetRenderData(int _startLine, int _lineCount)
        {
            // The render data is rebuilt for document lines, then the visible-line range is worked
            // out: the first index converts _startLine, and the last steps _lineCount - 1 lines
            // from it through the fold state, for example 39 steps for a 40-line request.
            m_RenderData.Build(this, _startLine, _lineCount);
            m_firstVisibleLineIndex = GetVisibleLineIndex(_startLine);
            m_lastVisibleLineIndex = m_foldState.AdvanceCursorLine(m_firstVisibleLineIndex, _lineCount - 1);
            return m_RenderData;
        }

        /// <summary>
        /// Counts rows actually shown: for 100 document lines with a collapsed region hiding 10,
        /// the result is 90.
        /// </summary>
        public int GetVisibleLineCount()
        {
            int hiddenLines = m_foldState.GetHiddenLineCount();
            return m_Document.GetLineCount() - hiddenLines;
        }

        public ITextStyleConfig GetStyleData()
        {
            return GetDocument().Settings.StyleConfig;
        }

        /// <summary>
        /// Some lines may be hidden by code folding and the visible line index will not 
        /// match the line index. ie Some lines have no visual line associated with them.
        /// </summary>
        public int GetVisibleLineIndex(int _textLine)
        {
            // Falls back to the text line while the fold state has not been created yet, which can
            // happen only during construction.
            if (m_foldState == null)
            {
                return _textLine;
            }
            return m_foldState.TextLineToVisibleLine(_textLine);
        }

        /// <summary>
        /// Unlike GetVisibleLineIndex this has no null check, so it needs the fold state to exist.
        /// </summary>
        public int VisibleLineToTextLine(int _visibleLine)
        {
            return m_foldState.VisibleLineToTextLine(_visibleLine);
        }

        /// <summary>
        /// True if the displayX of the character at _x is within the current selection
        /// </summary>
        public bool PositionInSelection(float _cursorX, int _docLine)
        {
            // The display X is truncated to an int and turned into a character column on that line
            // before asking the selection; an invalid selection returns false without converting.
            if (!m_selection.IsValid())
            {
                return false;
            }
            int charPos = m_Document.DisplayXToCharPos((int)_cursorX, _docLine);
            return CursorPosInSelection(charPos, _docLine);
        }

        public bool GetSelectionStart(out int _line, out int _char)
        {
            if( m_selection == null || !m_selection.Active )
            {
                _line = -1;
                _char = -1;
                return false;
            }

            _line = Math.Min(m_selection.AnchorStart.Line, m_selection.AnchorEnd.Line);

            if (m_selection.AnchorStart.Line == m_selection.AnchorEnd.Line)
                _char = Math.Min(m_selection.AnchorStart.Column, m_selection.AnchorEnd.Column);
            else
                _char = ( _line == m_selection.AnchorStart.Line ) ? m_selection.AnchorStart.Column : m_selection.AnchorEnd.Column;

            return true;
        }

        public bool GetSelectionEnd(out int _line, out int _char)
        {
            if (m_selection == null || !m_selection.Active)
            {
                _line = -1;
                _char = -1;
                return false;
            }

            _line = Math.Max(m_selection.AnchorStart.Line, m_selection.AnchorEnd.Line);

            if (m_selection.AnchorStart.Line == m_selection.AnchorEnd.Line)
                _char = Math.Max(m_selection.AnchorStart.Column, m_selection.AnchorEnd.Column);
            else
                _char = ( _line == m_selection.AnchorStart.Line ) ? m_selection.AnchorStart.Column : m_selection.AnchorEnd.Column;

            return true;
        }

        /// <summary>
        /// Same ordering as GetSelectionStart but for the ghost selection; it checks only for null,
        /// not Active, and reports 0,0 rather than -1 when there is none.
        /// </summary>
        public bool GetGhostSelectionStart( out int _line, out int _char )
        {
            if (m_ghostSelection == null)
            {
                _line = 0;
                _char = 0;
                return false;
            }

            _line = Math.Min(m_ghostSelection.AnchorStart.Line, m_ghostSelection.AnchorEnd.Line);

            if (m_ghostSelection.AnchorStart.Line == m_ghostSelection.AnchorEnd.Line)
                _char = Math.Min(m_ghostSelection.AnchorStart.Column, m_ghostSelection.AnchorEnd.Column);
            else
                _char = (_line == m_ghostSelection.AnchorStart.Line) ? m_ghostSelection.AnchorStart.Column : m_ghostSelection.AnchorEnd.Column;

            return true;
        }

        /// <summary>
        /// Same ordering as GetSelectionEnd for the ghost selection, again reporting 0,0 and false
        /// when it is null.
        /// </summary>
        public bool GetGhostSelectionEnd( out int _line, out int _char )
        {
            if (m_ghostSelection == null)
            {
                _line = 0;
                _char = 0;
                return false;
            }

            _line = Math.Max(m_ghostSelection.AnchorStart.Line, m_ghostSelection.AnchorEnd.Line);

            if (m_ghostSelection.AnchorStart.Line == m_ghostSelection.AnchorEnd.Line)
                _char = Math.Max(m_ghostSelection.AnchorStart.Column, m_ghostSelection.AnchorEnd.Column);
            else
                _char = (_line == m_ghostSelection.AnchorStart.Line) ? m_ghostSelection.AnchorStart.Column : m_ghostSelection.AnchorEnd.Column;

            return true;
        }

        public int DisplayXToCharPos(int _displayX, int _line)
        {
            return m_Document.DisplayXToCharPos(_displayX, _line);
        }

        /// <summary>
        /// Compares against the last document line, not the last visible line, so a caret set by
        /// SetCursorToEnd inside a collapsed tail region does not count as at the end.
        /// </summary>
        public bool CursorAtEnd()
        {
            int lastLine = m_Document.GetLineCount() - 1;
            int lastChar = m_Document.GetLineLength(lastLine);
            return m_cursorPos.Line == lastLine && m_cursorPos.Column == lastChar;
        }

        /// <summary>
        /// StoreCursorPos runs first so RaiseEvents can see the move; the caret goes to the end of
        /// the last visible line so it does not land inside a collapsed region at the bottom.
        /// </summary>
        public void SetCursorToEnd()
        {
            StoreCursorPos();
            m_cursorPos.Line = GetLastVisibleLine();
            m_cursorPos.Column = m_Document.GetLineLength(m_cursorPos.Line);
            m_cursorPos.SetDisplayX(this.GetDocument());
            RaiseEvents();
        }

        public void SelectSearchResult(int lineNumber, int column, int length)
        {
            SetCursorToPosition(column + length, lineNumber);
            // SetCursorToPosition has already raised the cursor event; storing the new position
            // here means PostOpUpdate will not fire it again, but still reports the selection
            // change.
            StoreCursorPos();
            SelectChars(lineNumber, column, column + length);
            PostOpUpdate();
        }

        public void Invalidate()
        {
            m_Document.Invalidate();
        }

        public void SetCursorToPosition(int _charPos, int _line)
        {
            if (m_Document != null)
            {
                _line = MathHelper.Clamp(_line, 0, m_Document.GetLineCount() - 1);
                int lineLength = m_Document.GetLineLength(_line);
                _charPos = MathHelper.Clamp(_charPos, 0, lineLength);
                m_lastCursorPos.Line = -1; // To force a cursor moved event.
                m_cursorPos.Line = _line;
                m_cursorPos.Column = _charPos;
                m_cursorPos.SetDisplayX(this.GetDocument());
                m_cursorMoveType = CursorMovedArgs.eMoveType.CentreInView;
                // Regions containing the target line are unfolded so the caret is never placed on
                // a hidden line.
                m_foldState.UnfoldContainingRegions(_line);
                RaiseEvents();
            }
        }

        public void RemoveDebugLine()
        {
            DebugLine = -1;
        }

        /// <summary>
        /// Requires a non-null document: the old document's handler is removed before the new one
        /// is added, so only one document notifies this view, and the handler is run once to clamp
        /// the caret to the new text.
        /// </summary>
        internal void SetDocument(Document _document)
        {
            if (m_Document != null)
            {
                m_Document.OnDocumentChanged -= this.DocumentChangedEvent;
            }
            m_Document = _document;
            m_Document.OnDocumentChanged += this.DocumentChangedEvent;
            DocumentChangedEvent(null);
        }

        /// <summary>
        /// Callers store the caret before moving it so that RaiseEvents can tell whether it moved.
        /// </summary>
        internal void StoreCursorPos()
        {
            m_lastCursorPos.Assign(m_cursorPos);
        }

        /// <summary>
        /// The cursor event fires only when line or column differ from the stored copy, but the
        /// move type is reset on every call; the selection event fires once per update because the
        /// Updated flag is cleared before throwing.
        /// </summary>
        internal void RaiseEvents()
        {
            if (m_cursorPos.Line != m_lastCursorPos.Line ||
                m_cursorPos.Column != m_lastCursorPos.Column)
            {
                if (OnCursorMoved != null)
                {
                    OnCursorMoved.Throw(this, new CursorMovedArgs(
                        m_cursorPos.Line, m_cursorPos.Column, m_cursorPos.DisplayX, m_cursorMoveType));
                }
            }
            m_cursorMoveType = CursorMovedArgs.eMoveType.Default;

            if (m_selection.Updated)
            {
                m_selection.Updated = false;
                if (OnSelectionChanged != null)
                {
                    OnSelectionChanged.Throw();
                }
            }
        }

        /// <summary>
        /// Completes an edit or move: the caret's display X is recomputed from the new text, the
        /// selection is refreshed, and events are raised unless the caller asks not to.
        /// </summary>
        internal void PostOpUpdate(bool _raiseEvents = true)
        {
            m_cursorPos.SetDisplayX(this.GetDocument());

            // A StoredDisplayX of -1 means no remembered column for vertical movement, so it is
            // seeded from the current position; later up and down moves aim for that display X.
            if (m_cursorPos.StoredDisplayX == -1)
            {
                m_cursorPos.StoredDisplayX = m_cursorPos.DisplayX;
            }

            m_selection.Refresh();

            if (_raiseEvents)
            {
                RaiseEvents();
            }
        }

        /// <summary>
        /// Changes raised with this view as their source are ignored, as ReplaceSearchString does;
        /// other views, and the initial call from SetDocument with null, clamp their caret and
        /// selection.
        /// </summary>
        private void DocumentChangedEvent(DocumentView _view)
        {
            if (this != _view)
            {
                if (m_cursorPos.Line >= m_Document.GetLineCount())
                {
                    m_cursorPos.Line = Math.Max(m_Document.GetLineCount() - 1, 0);
                    m_cursorPos.Column = m_Document.GetLineLength(m_cursorPos.Line);
                }
                m_cursorPos.SetDisplayX(this.GetDocument());
                if (m_selection.IsValid())
                {
                    SelectionArea selArea = m_selection.GetSelectionArea();
                    // Cancel the selection if it is no longer required.
                    int lineCount = m_Document.GetLineCount();
                    // The selection is dropped when its end lies past the last line, or on the
                    // last line beyond that line's length.
                    if (selArea.End.Line >= lineCount ||
                        (selArea.End.Line == lineCount - 1 && selArea.End.Column > GetLineLength(lineCount - 1)))
                    {
                        m_selection.Cancel();
                    }
                }
            }
        }

        /// <summary>
        /// Methods in this call operate on single lines.
        /// </summary>
        private int GetLineLength(int _line)
        {
            // Reads the current snapshot with no range check, unlike GetLine which returns null
            // for an out-of-range index.
            return m_Document.TextBuffer.CurrentSnapshot.GetLine(_line).Length;
        }

        /// <summary>
        /// Insert, delete-back and tab ops return the column unchanged for lines the snapshot marks
        /// read-only.
        /// </summary>
        private bool IsReadOnlyLine(int _line)
        {
            return m_Document.TextBuffer.CurrentSnapshot.GetLine(_line).ReadOnly;
        }

        /// <summary>
        /// Returns null for a line outside the snapshot; most callers call GetText on the result
        /// directly, so they rely on the caret line being valid.
        /// </summary>
        private ITextSnapshotLine GetLine(int _line)
        {
            ITextSnapshot snap = m_Document.TextBuffer.CurrentSnapshot;
            if (_line >= 0 && _line < snap.LineCount)
            {
                return snap.GetLine(_line);
            }
            return null;
        }

        internal bool CursorPosInSelection(int _charPos, int _line)
        {
            return m_selection.CursorPosInSelection(_charPos, _line);
        }

        /// <summary>
        /// Call with the selection type we want to have initiate a new selection.
        /// If a selection exists the update to the new type will be performed
        /// by UpdateSelection.
        /// </summary>
        internal void BeginSelection(eSelectionType _type)
        {
            // Type None cancels any selection; an already active selection is left untouched so
            // its anchor stays where it began.
            if (_type == eSelectionType.None)
            {
                m_selection.Cancel();
            }
            else if (!m_selection.Active)
            {
                m_selection.Begin(m_cursorPos, _type);
            }
        }

        /// <summary>
        /// Call after performing a cursor move operation to update the current selection.
        /// </summary>
        internal void UpdateSelection(eSelectionType _type)
        {
            // Does nothing for type None or when no selection is active, which is the case after
            // BeginSelection cancelled it.
            if (_type != eSelectionType.None && m_selection.Active)
            {
                if (_type == eSelectionType.Column && m_selection.Type == eSelectionType.Line)
                {
                    // Since we only set anchor position in BeginSelection, we change the
                    // selection type after construction and before the first call to Update
                    // in order to preserve the anchor position.
                    m_selection.Begin(m_selection.AnchorStart, eSelectionType.Column);
                }
                m_selection.Update(m_cursorPos);
            }
        }

        /// <summary>
        /// Within the text the caret steps back one text element, so a surrogate pair moves as one
        /// unit; at column 0 it wraps to the end of the previous visible line, except during a
        /// column selection.
        /// </summary>
        internal void MoveCursorLeft(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            if (m_cursorPos.Column > 0)
            {
                string line = m_Document.GetTextForLine(m_cursorPos.Line);
                // Past the line's end, for example line "ab" with the caret at column 5: a column
                // selection steps to 4, anything else snaps to 2.
                if (m_cursorPos.Column > line.Length)
                {
                    //When we're beyond the end of the line.
                    if (m_selection.IsColumnSelect())
                    {
                        m_cursorPos.SetColumn(m_cursorPos.Column - 1);
                    }
                    else
                    {
                        m_cursorPos.SetColumn(line.Length);
                    }
                }
                else
                {
                    int prevElement = TextUtil.GetPreviousTextElement(line, m_cursorPos.Column);
                    m_cursorPos.SetColumn(prevElement);
                }
            }
            else if (m_cursorPos.Line > 0 && !(m_selection.IsColumnSelect()))
            {
                // Moves through the fold state, so wrapping from the first line after a collapsed
                // region lands on the region's visible line rather than inside it.
                AdvanceCursorLine(-1);
                m_cursorPos.SetColumn(GetLineLength(m_cursorPos.Line));
            }
            UpdateSelection(_selectionType);
        }

        /// <summary>
        /// Steps over the next text element, so an emoji stored as a surrogate pair advances the
        /// column by 2; at the end of a line a column selection keeps moving into virtual space,
        /// and otherwise the caret wraps to column 0 of the next line.
        /// </summary>
        internal void MoveCursorRight(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            string line = m_Document.GetTextForLine(m_cursorPos.Line);
            int charCount = line.Length;
            if (m_cursorPos.Column < charCount)
            {
                string element = StringInfo.GetNextTextElement(line, m_cursorPos.Column);
                m_cursorPos.SetColumn(m_cursorPos.Column + element.Length);
            }
            else if (m_selection.IsColumnSelect())
            {
                m_cursorPos.SetColumn(m_cursorPos.Column + 1);
            }
            else
            {
                ITextSnapshot snap = GetDocument().TextBuffer.CurrentSnapshot;
                int lineCount = snap.LineCount;
                // On the last line the caret stays at the end; there is no line to wrap to.
                if (m_cursorPos.Line < lineCount - 1)
                {
                    AdvanceCursorLine(1);
                    m_cursorPos.SetColumn(0);
                }
            }
            UpdateSelection(_selectionType);
        }

        /// <summary>
        /// The fold state chooses the new line so collapsed regions count as one step; with
        /// _bMaintainColumnPosition the column is recomputed from the stored display X, otherwise
        /// only the line changes and the caller sets the column.
        /// </summary>
        private void AdvanceCursorLine(int _lineDelta, bool _bMaintainColumnPosition = false)
        {
            int newLine = m_foldState.AdvanceCursorLine(m_cursorPos.Line, _lineDelta);
            if (_bMaintainColumnPosition)
            {
                SetCursorLine(newLine);
            }
            else
            {
                m_cursorPos.Line = newLine;
            }
        }

        /// <summary>
        /// Set the cursor line, maintain the storedDisplay column.
        /// Used for cursor moves, doesn't include char advance functions.
        /// </summary>
        private void SetCursorLine(int _newLine)
        {
            m_cursorPos.Line = _newLine;
            // The remembered display X is turned back into a column on the new line, so moving
            // through lines with different tab layouts keeps the same visual column.
            int newCharCol = m_Document.DisplayXToCharPos(m_cursorPos.StoredDisplayX, m_cursorPos.Line);

            // A column selection keeps the converted column even when it lies in virtual space
            // past the line's text.
            if (m_selection.IsColumnSelect())
            {
                m_cursorPos.Column = newCharCol;
            }
            else
            {
                // Line could be short
                int lineLength = GetLineLength(m_cursorPos.Line);
                // For example a StoredDisplayX far to the right on a line of length 3 converts to
                // a column beyond 3, which is cut back to 3.
                if (newCharCol > lineLength)
                {
                    // Beyond end of line should start at end of line
                    m_cursorPos.Column = lineLength;
                }
                else
                {
                    m_cursorPos.Column = newCharCol;
                }
            }
        }

        /// <summary>
        /// Toggles between the first non-whitespace character and column 0: on "    foo" a caret at
        /// 7 goes to 4, a second press at 4 goes to 0, and a third goes back to 4.
        /// </summary>
        internal void Home(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            string lineStr = GetLine(m_cursorPos.Line).GetText();
            int newColumn = TextUtil.FirstNonWhiteSpaceIndex(lineStr);
            if (m_cursorPos.Column == newColumn)
            {
                newColumn = 0;
            }
            m_cursorPos.SetColumn(newColumn);
            UpdateSelection(_selectionType);
        }

        /// <summary>
        /// Same result as MoveCursorLineEnd, but reads the length through GetLine rather than
        /// GetLineLength.
        /// </summary>
        internal void End(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            int newColumn = GetLine(m_cursorPos.Line).Length;
            m_cursorPos.SetColumn(newColumn);
            UpdateSelection(_selectionType);
        }

        internal void MoveCursorUp(eSelectionType _selectionType, CursorMovedArgs.eMoveType _cursorMoveType = CursorMovedArgs.eMoveType.Default)
        {
            if (m_cursorPos.Line > 0)
            {
                BeginSelection(_selectionType);
                AdvanceCursorLine(-1, true);
                UpdateSelection(_selectionType);
                m_cursorMoveType = _cursorMoveType;
            }
        }

        /// <summary>
        /// Nothing happens on the last document line; otherwise the caret drops one visible line
        /// keeping its stored display X.
        /// </summary>
        internal void MoveCursorDown(eSelectionType _selectionType, CursorMovedArgs.eMoveType _cursorMoveType = CursorMovedArgs.eMoveType.Default)
        {
            ITextSnapshot snap = GetDocument().TextBuffer.CurrentSnapshot;
            int lineCount = snap.LineCount;
            if (m_cursorPos.Line < lineCount - 1)
            {
                BeginSelection(_selectionType);
                AdvanceCursorLine(1, true);
                UpdateSelection(_selectionType);
                m_cursorMoveType = _cursorMoveType;
            }
        }

        internal void MoveCursorLineEnd(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            int lineLength = GetLineLength(m_cursorPos.Line);
            m_cursorPos.SetColumn(lineLength);
            UpdateSelection(_selectionType);
        }

        internal void MoveCursorLineStart(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            m_cursorPos.SetColumn(0);
            UpdateSelection(_selectionType);
        }

        /// <summary>
        /// The column is set to 0 before BeginSelection so the anchor sits at the line start; the
        /// selection then runs to the line's end without the line break.
        /// </summary>
        internal void SelectLine()
        {
            m_cursorPos.SetColumn(0);
            BeginSelection(eSelectionType.Line);
            int lineLength = GetLineLength(m_cursorPos.Line);
            m_cursorPos.SetColumn(lineLength);
            UpdateSelection(eSelectionType.Line);
        }

        /// <summary>
        /// Selects from the document start to the end of the last visible line and puts the caret
        /// there; it neither refreshes the selection nor raises events.
        /// </summary>
        internal void _SelectAll()
        {
            int lastVisibleLine = GetLastVisibleLine();
            if (lastVisibleLine >= 0)
            {
                int lastVisibleLineLength = GetLineLength(lastVisibleLine);
                m_selection.Set(new TextPos(0, 0), new TextPos(lastVisibleLine, lastVisibleLineLength), eSelectionType.Line);
                m_cursorPos.Line = lastVisibleLine;
                m_cursorPos.SetColumn(lastVisibleLineLength);
            }
        }

        /// <summary>
        /// Falls back to 10 lines when no viewer is attached.
        /// </summary>
        private int GetPageLineCount()
        {
            if (m_viewer != null)
            {
                return m_viewer.GetVisibleLineCount();
            }
            return 10;
        }

        /// <summary>
        /// Only forwards the direction to OnScroll listeners; the caret is not moved.
        /// </summary>
        internal void Scroll(float _direction)
        {
            if (OnScroll != null)
            {
                OnScroll.Throw(_direction);
            }
        }

        /// <summary>
        /// Steps up by one page through the fold state, keeps the display column, and asks
        /// listeners to keep the caret at the same offset in the view.
        /// </summary>
        internal void MoveCursorPageUp(eSelectionType _selType)
        {
            BeginSelection(_selType);
            AdvanceCursorLine(-GetPageLineCount(), true);
            UpdateSelection(_selType);
            m_cursorMoveType = CursorMovedArgs.eMoveType.MaintainViewOffset;
        }

        internal void MoveCursorPageDown(eSelectionType _selType)
        {
            BeginSelection(_selType);
            AdvanceCursorLine(GetPageLineCount(), true);
            UpdateSelection(_selType);
            m_cursorMoveType = CursorMovedArgs.eMoveType.MaintainViewOffset;
        }

        internal void MoveCursorDocStart(eSelectionType _selType)
        {
            BeginSelection(_selType);
            m_cursorPos.Line = 0;
            m_cursorPos.SetColumn(0);
            UpdateSelection(_selType);
        }

        /// <summary>
        /// Uses the last visible line so the caret does not end inside a collapsed region; a
        /// negative line index leaves everything unchanged.
        /// </summary>
        internal void MoveCursorDocEnd(eSelectionType _selType)
        {
            int lastVisibleLine = GetLastVisibleLine();
            if (lastVisibleLine >= 0)
            {
                BeginSelection(_selType);
                m_cursorPos.Line = lastVisibleLine;
                int lineLength = m_Document.GetLineLength(lastVisibleLine);
                m_cursorPos.SetColumn(lineLength);
                UpdateSelection(_selType);
            }
        }

        /// <summary>
        /// Token boundaries come from TextUtil on the caret line only; this method does not move to
        /// another line.
        /// </summary>
        internal void MoveWordRight(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            int pos = TextUtil.NextTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column);
            m_cursorPos.SetColumn(pos);
            UpdateSelection(_selectionType);
        }

        internal void MoveWordLeft(eSelectionType _selectionType)
        {
            BeginSelection(_selectionType);
            int pos = TextUtil.PreviousTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column);
            m_cursorPos.SetColumn(pos);
            UpdateSelection(_selectionType);
        }

        /// <summary>
        /// With a selection only the selection is deleted; otherwise text from the start of the
        /// previous token up to the caret goes.
        /// </summary>
        internal void DeleteWordStart()
        {
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                DeleteSelection(false);
            }
            else
            {
                // At column 0 of a later line, DeleteBack first joins this line to the previous
                // one and the caret moves to the join point; token deletion then continues on the
                // joined line, so the word before the old line break is removed too.
                if (m_cursorPos.Column == 0 && m_cursorPos.Line > 0)
                {
                    DeleteBack();
                    PostOpUpdate();
                }
                int tokStart = TextUtil.PreviousTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column);
                int delLength = m_cursorPos.Column - tokStart;
                if (delLength > 0)
                {
                    m_Document.Delete(m_cursorPos.Line, tokStart, delLength);
                    m_cursorPos.SetColumn(tokStart);
                }
            }
            EndEdit(editInfo);
        }

        internal void DeleteWordEnd()
        {
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                DeleteSelection(false);
            }
            else
            {
                // Deletes from the caret to the next token boundary; the caret column is left
                // where it was.
                int delLength = TextUtil.NextTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column) - m_cursorPos.Column;
                if (delLength > 0)
                {
                    m_Document.Delete(m_cursorPos.Line, m_cursorPos.Column, delLength);
                }
            }
            EndEdit(editInfo);
        }

        /// <summary>
        /// Removes everything left of the caret on its line; a selection is deleted instead if
        /// there is one.
        /// </summary>
        internal void DeleteLineBeforeCursor()
        {
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                DeleteSelection(false);
            }
            else
            {
                GetLine(m_cursorPos.Line).GetText();
                int delLength = m_cursorPos.Column;
                if (delLength > 0)
                {
                    m_Document.Delete(m_cursorPos.Line, 0, delLength);
                    // The caret is moved to column 0 through SetCursorToPosition, which also
                    // raises the cursor event.
                    SetCursorToPosition(0, m_cursorPos.Line);
                }
            }
            EndEdit(editInfo);
        }

        /// <summary>
        /// Removes from the caret to the end of its line; a caret at or beyond the end deletes
        /// nothing.
        /// </summary>
        internal void DeleteLineAfterCursor()
        {
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                DeleteSelection(false);
            }
            else
            {
                string s = GetLine(m_cursorPos.Line).GetText();
                int currentPos = m_cursorPos.Column;
                int length = s.Length;
                if (currentPos < length)
                {
                    m_Document.Delete(m_cursorPos.Line, currentPos, length - currentPos);
                }
            }
            EndEdit(editInfo);
        }

         /// <summary>
         /// Three cases: with no selection the caret line is copied below itself; a selection whose
         /// text is a single string is inserted right after the selection end and reselected; a
         /// multi-line selection has its lines, beginning with the whole first line, inserted after
         /// the last selected line.
         /// </summary>
         internal void Duplicate()
        {
            TextEditInfo editInfo = BeginEdit(false);
            List<string> selText = null;
            int lastLine;
            if (m_selection.IsValid())
            {
                SelectionArea selArea = m_selection.GetSelectionArea();
                selText = m_selection.GetSelectionText();
                lastLine = selArea.End.Line;
                if (m_selection.Type == eSelectionType.MultiEditColumn ||
                    m_selection.Type == eSelectionType.Column)
                {
                    // For column-style selections only the last row's text is kept, so it falls
                    // into the single-string case.
                    selText = new List<string>() { selText.Last() };
                }
                if (selText.Count == 1)
                {
                    // For a selected "abc" ending at (3,7), the text goes in at (3,7), the caret
                    // moves to (3,10), and the new selection spans (3,7) to (3,10).
                    m_Document.TextBuffer.Insert(selArea.End, selText[0]);
                    m_Document.ColourCodeLines(selArea.End.Line, 1);
                    SetCursorToPosition(selArea.End.Column + selText[0].Length, selArea.End.Line);
                    m_selection.Set(selArea.End, m_cursorPos.GetPos(), m_selection.Type == eSelectionType.Column ? eSelectionType.Column : eSelectionType.Line);
                    EndEdit(editInfo);
                    return;
                }
                if (selText.Count > 1)
                {
                    //Duplicate the entire line at the beginning.
                    selText[0] = m_Document.GetTextForLine(selArea.Start.Line);
                }
            }
            else
            {
                lastLine = m_cursorPos.Line;
            }

            if (selText == null)
            {
                selText = new List<string>() { m_Document.GetTextForLine(m_cursorPos.Line) };
            }

            if (selText.Count > 0)
            {
                m_Document.TextBuffer.InsertLines(lastLine + 1, selText);
                m_Document.ColourCodeLines(lastLine + 1, selText.Count);
                SetCursorToPosition(selText[selText.Count - 1].Length, lastLine + selText.Count);
            }

            if (m_selection.IsValid())
            {
                SelectionArea newSelArea = m_selection.GetSelectionArea();
                if (selText.Count > 1)
                {
                    // With more than one line the new selection starts at column 0 of the line
                    // after the old end, which is the first copied line, so the whole copy ends up
                    // selected.
                    newSelArea.End = new TextPos(newSelArea.End.Line + 1, 0);
                }
                m_selection.Set(newSelArea.End, m_cursorPos.GetPos(), m_selection.Type == eSelectionType.Column ? eSelectionType.Column : eSelectionType.Line);
            }
            EndEdit(editInfo);
        }


        /// <summary>
        /// Matches the multi-edit op signature: takes a line and column, returns the caret column
        /// after the change, and ignores _text.
        /// </summary>
        private int DeleteBackOp(int _line, int _column, string _text, bool _bMultiEdit)
        {
            if (IsReadOnlyLine(_line))
            {
                return _column;
            }
            int delCharSize = 1;
            int newColumn = _column;
            if (_column > 0)
            {
                int lineLength = GetLineLength(_line);
                // The caret sits in virtual space: outside multi-edit nothing is deleted; the
                // caret moves to the previous tab stop if that is still past the text, for example
                // display 8 on a line two columns wide, otherwise to the line end.
                if (_column > lineLength)
                {
                    if (!_bMultiEdit)
                    {
                        int targetDisplayPos = m_Document.CharPosToDisplayX(_column, _line, true);
                        int lastTabStop = m_Document.GetPreviousTabStop(_line, targetDisplayPos);
                        int lineDisplayLength = m_Document.GetDisplayWidth(_line);

                        newColumn = (lastTabStop > lineDisplayLength) ?
                            m_Document.DisplayXToCharPos(lastTabStop, _line) :
                            m_Document.GetLineLength(_line);
                    }
                    else
                    {
                        // In multi-edit the caret only moves one column left, keeping each edit
                        // line aligned.
                        newColumn = _column - 1;
                    }
                }
                else
                {
                    // Deleting part of a surrogate pair
                    int surrogateDec = _column - 1;
                    // The character just left of the caret is checked; if it is a surrogate code
                    // unit, two units are removed, so a caret at 3 after a pair at columns 1 and 2
                    // deletes both and lands at 1.
                    if (surrogateDec > 0)
                    {
                        string line = m_Document.GetTextForLine(_line);
                        if (CharUnicodeInfo.GetUnicodeCategory(line[surrogateDec]) == UnicodeCategory.Surrogate)
                        {
                            delCharSize++;
                        }
                    }

                    m_Document.Delete(_line, _column - delCharSize, delCharSize);
                    newColumn = _column - delCharSize;
                }
            }
            else if (_line > 0 && !_bMultiEdit)
            {
                // At column 0 the line is joined to the previous one: the view's own caret line
                // moves up, any region at that line is unfolded so the joined text stays visible,
                // and the returned column is the previous line's old length.
                m_cursorPos.Line--;
                m_foldState.UnfoldRegionAtLine(m_cursorPos.Line);
                int lineLength = GetLineLength(m_cursorPos.Line);
                m_Document.DeleteLineBreak(m_cursorPos.Line);
                newColumn = lineLength;
            }
            return newColumn;
        }

        /// <summary>
        /// A selection that DeleteSelection removes ends the operation; otherwise one character or
        /// element is deleted at the caret or on every multi-edit line.
        /// </summary>
        internal void DeleteBack()
        {
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                if (DeleteSelection(false))
                {
                    EndEdit(editInfo);
                    return;
                }
            }
            int newColumn;

            if (m_selection.IsMultiColumnEdit())
            {
                newColumn = m_selection.ApplyMultiEditOperation(DeleteBackOp, null);
            }
            else
            {
                newColumn = DeleteBackOp(m_cursorPos.Line, m_cursorPos.Column, null, false);
            }

            m_cursorPos.SetColumn(newColumn);
            EndEdit(editInfo);
        }

        /// <summary>
        /// Same delegate shape as DeleteBackOp; inside the text it deletes the next text element,
        /// so a surrogate pair goes in one press.
        /// </summary>
        private int DeleteForwardOp(int _line, int _column, string _text, bool _bMultiEdit)
        {
            int delCharSize = 1;
            int lineLength = GetLineLength(_line);
            int newColumn = _column;
            if (_column < lineLength)
            {
                delCharSize = StringInfo.GetNextTextElement(m_Document.GetTextForLine(_line), _column).Length;
                m_Document.Delete(_line, _column, delCharSize);
            }
            else if (_line < m_Document.GetLineCount() - 1 && !_bMultiEdit)
            {
                int lastCharCol = GetLineLength(_line);
                // When the caret sits beyond the text, the line is first padded with whitespace up
                // to the caret's display position, so the joined line's text starts where the
                // caret was drawn.
                if (_column - lastCharCol > 0)
                {
                    //Cursor was past the end of line, so pad the line with whitespace before appending line below.
                    int cursorDisplayPos = m_Document.CharPosToDisplayX(_column, _line, true);
                    m_Document.WhitespacePadLine(_line, cursorDisplayPos);
                    newColumn = GetLineLength(_line);
                }
                // The region at this line is unfolded before the line break is removed, and in
                // multi-edit no lines are joined.
                m_foldState.UnfoldRegionAtLine(_line);
                m_Document.DeleteLineBreak(_line);
            }
            return newColumn;
        }

        /// <summary>
        /// Mirror of DeleteBack using DeleteForwardOp, sharing its selection short-circuit.
        /// </summary>
        internal void DeleteForward()
        {
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                if (DeleteSelection(false))
                {
                    EndEdit(editInfo);
                    return;
                }
            }

            int newColumn;
            if (m_selection.IsMultiColumnEdit())
            {
                newColumn = m_selection.ApplyMultiEditOperation(DeleteForwardOp, null);
            }
            else
            {
                newColumn = DeleteForwardOp(m_cursorPos.Line, m_cursorPos.Column, null, false);
            }

            m_cursorPos.SetColumn(newColumn);
            EndEdit(editInfo);
        }

        /// <summary>
        /// Opens an edit: records whether the buffer may treat it as appendable, the selection
        /// anchor and type, the caret and the current command, and passes them to the text buffer.
        /// The returned info must go to EndEdit after the change so undo and redo know where the
        /// caret ended.
        /// </summary>
        public TextEditInfo BeginEdit(bool _bAppendable)
        {
            TextEditInfo editInfo = new TextEditInfo();
            editInfo.Appendable = _bAppendable;
            if (m_selection.IsValid())
            {
                editInfo.SelectionType = m_selection.Type;
                editInfo.SelectionAnchor = new TextPos(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column);
            }
            else
            {
                editInfo.SelectionType = eSelectionType.None;
            }

            editInfo.CursorStart = new TextPos(m_cursorPos.Line, m_cursorPos.Column);
            editInfo.CommandType = CurrentCommand;
            // The buffer receives the same object that EndEdit later completes, so fields filled
            // in afterwards are visible to the buffer's record.
            m_Document.TextBuffer.BeginEdit(editInfo);
            return editInfo;
        }

        /// <summary>
        /// Only fills in the caret and selection type after the change; it makes no call on the
        /// text buffer.
        /// </summary>
        public void EndEdit(TextEditInfo _editInfo)
        {
            _editInfo.CursorEnd = m_cursorPos.GetPos();
            if (m_selection.IsValid())
            {
                _editInfo.PostOpSelectionType = m_selection.Type;
            }
            else
            {
                _editInfo.PostOpSelectionType = eSelectionType.None;
            }
        }

        /// <summary>
        /// Past the line's end the line is padded with whitespace up to the caret's display
        /// position and the text goes in at the new end; for "ab" with the caret at column 5,
        /// padding with spaces gives length 5, and inserting "x" returns 6.
        /// </summary>
        private int InsertTextOp(int _line, int _column, string _text, bool _bMultiColumnEdit)
        {
            if (IsReadOnlyLine(_line))
            {
                return _column;
            }
            int insertEndPos = _column;
            int lineLength = GetLineLength(_line);

            if (insertEndPos > lineLength)
            {
                int dispPos = m_Document.CharPosToDisplayX(_column, _line, true);
                m_Document.WhitespacePadLine(_line, dispPos);
                insertEndPos = GetLineLength(_line);
            }
            else if (m_Document.OverwriteMode && insertEndPos < lineLength)
            {
                // Overwrite mode removes the whole next text element before inserting, so a
                // surrogate pair is replaced as one character.
                string charToDel = StringInfo.GetNextTextElement(m_Document.GetTextForLine(_line), _column);
                // Overwrite the next character(s) if we are in overwrite mode.
                m_Document.Delete(_line, insertEndPos, charToDel.Length);
            }
            m_Document.Insert(_line, insertEndPos, _text);
            return insertEndPos + _text.Length;
        }

        /// <summary>
        /// Typing edits are marked appendable except during a column selection, and any selection
        /// is deleted first so the text replaces it.
        /// </summary>
        internal void InsertText(string _text)
        {
            TextEditInfo editInfo = BeginEdit(!m_selection.IsColumnSelect());
            if (m_selection.IsValid())
            {
                DeleteSelection(false);
            }

            // Column before insertion, later compared against the first non-whitespace position to
            // see whether the brace is the first thing on the line.
            int insertColumn = m_cursorPos.Column;
            int insertPos;

            if (m_selection.IsMultiColumnEdit())
            {
                insertPos = m_selection.ApplyMultiEditOperation(InsertTextOp, _text);
            }
            else
            {
                insertPos = InsertTextOp(m_cursorPos.Line, m_cursorPos.Column, _text, false);
            }

            m_cursorPos.SetColumn(insertPos);
            EndEdit(editInfo);

            // Brace indenting: whenever a '}' is inserted, set its indent to same
            // as opening brace
            if (m_Document.Options.BraceIndent && _text == "}" &&
                m_cursorPos.Line > 0 && !m_selection.IsMultiColumnEdit())
            {
                ApplyClosingBraceIndent(insertColumn);
            }
        }

        /// <summary>
        /// Keeps the IME composition text in the document: each update replaces the previous
        /// composition text in place, and a call with empty text and zero start and length marks
        /// the end of the composition.
        /// </summary>
        internal void InsertImeText(string _text, int _start, int _length)
        {
            // End of composition: the provisional text is removed with the buffer paused, then an
            // appendable edit marks a new undo group at the caret before the segment is forgotten.
            if (imeSegment != null && _text == "" && _start == 0 && _length == 0)
            {
                int prevLine = m_cursorPos.Line;
                int prevColumn = m_cursorPos.Column;
                m_Document.TextBuffer.SetPaused(true);
                IMEDeleteSegment(imeSegment.Line, imeSegment.Start, imeSegment.Length);
                m_Document.TextBuffer.SetPaused(false);
                TextEditInfo editInfo = BeginEdit(!m_selection.IsColumnSelect());
                editInfo.Appendable = true;
                m_Document.TextBuffer.MarkNewGroup(m_cursorPos.Line, m_cursorPos.Column);
                EndEdit(editInfo);

                // IMEDeleteSegment leaves the caret at the segment start; if ImeWasDismissed was
                // set, the caret is put back where it was before the removal.
                if (ImeWasDismissed)
                {
                    // Undo that loss of position.
                    m_cursorPos.Assign(new CursorPos(new TextPos(prevLine, prevColumn)));
                }

                imeSegment = null;
                ImeWasDismissed = false;
                return;
            }

            if (string.IsNullOrEmpty(_text))
            {
                return;
            }
            // Same text as before means only the caret moved within the composition: with the
            // segment starting at column 10 and _start 2, the caret goes to 12.
            if (imeSegment != null && imeSegment.Text == _text)
            {
                m_cursorPos.SetColumn(imeSegment.Start + _start);
                return;
            }

            // Segment changes run with the buffer paused until the end of the method.
            m_Document.TextBuffer.SetPaused(true);
            TextEditInfo editInfo2 = BeginEdit(!m_selection.IsColumnSelect());

            if (m_selection.IsValid())
            {
                DeleteSelection(false);
            }

            int insertPos = -1;
            // An existing segment is removed and insertPos remembers where the caret should sit
            // afterwards; a first update starts a new zero-length segment at the caret.
            if (imeSegment != null)
            {
                insertPos = imeSegment.Start + _start;
                IMEDeleteSegment(imeSegment.Line, imeSegment.Start, imeSegment.Length);
            }
            else
            {
                imeSegment = new DocumentView.ImeSpan{ Text = _text, Line = m_cursorPos.Line, Start = m_cursorPos.Column, Length = 0 };
            }
            imeSegment.Length = _text.Length;
            imeSegment.Text = _text;
            int endColumn;
            if (m_selection.IsMultiColumnEdit())
            {
                // Must recolour the current line to prevent cursor incorrect interpretation of IME characters
                // pending conversion to Katakana etc.
                m_Document.RecolourChangedLines();
                endColumn = m_selection.ApplyMultiEditOperation(InsertTextOp, _text);
                // In multi-edit the op's return value is replaced by the caret column plus _start.
                endColumn = m_cursorPos.Column + _start;
            }
            else
            {
                endColumn = InsertTextOp(m_cursorPos.Line, m_cursorPos.Column, _text, false);
            }

            // On the first update (insertPos -1) the caret goes to the end of the inserted text;
            // on later updates it goes to segment start plus _start.
            m_cursorPos.SetColumn((insertPos == -1) ? endColumn : insertPos);
            // The segment start is worked back from the end column: inserting two characters at
            // column 10 gives endColumn 12, so Start stays 10.
            imeSegment.Start = m_selection.IsMultiColumnEdit() ? endColumn - _start : endColumn - _text.Length;
            EndEdit(editInfo2);
            m_Document.TextBuffer.SetPaused(false);
        }

        /// <summary>
        /// Multi-edit removal is delegated to the selection with just the length; otherwise the
        /// text is deleted on the given line. Either way the caret moves to the segment start.
        /// </summary>
        private void IMEDeleteSegment(int _line, int _column, int _length)
        {
            if (m_selection.IsMultiColumnEdit())
            {
                m_selection.IMEDeleteSegmentMulti(_length);
            }
            else
            {
                m_Document.Delete(_line, _column, _length);
            }
            m_cursorPos.Line = _line;
            m_cursorPos.Column = _column;
        }

        /// <summary>
        /// When braceindent is enabled, this will be called to automatically
        /// set the new indent of a single closing brace on a line to match
        /// the indent of its corresponding opening brace. brace must be
        /// inserted as the first insert on the line (else no indenting occurs)
        /// and must not be inside any comment or string.
        /// </summary>
        private void ApplyClosingBraceIndent(int insertPos)
        {
            // Is this the only character on the line?
            int linePos = TextUtil.FirstNonWhiteSpaceIndex(m_Document.GetTextForLine(m_cursorPos.Line));
            // Proceeds only when the brace is the first non-whitespace character: on "    }" the
            // brace was inserted at column 4 and the first non-whitespace index is also 4.
            if (linePos == insertPos)
            {
                // Scan back to find matching {
                LineData lineData = GetLine(m_cursorPos.Line - 1).UserData as LineData;
                // The previous line's end colour tells whether this line begins inside a block
                // comment or a string; then no re-indent is done.
                if (lineData != null && lineData.endColour != eColourType.GlobalComment &&
                    lineData.endColour != eColourType.DoubleQuotedString &&
                    lineData.endColour != eColourType.SingleQuotedString)
                {
                    // The search for the matching opening brace starts on the line above the
                    // caret.
                    int braceLine = FindOpeningBrace(CursorPos.Line - 1);
                    if (braceLine != -1)
                    {
                        // Found opening brace. Apply its indent to the line and update
                        // cursor pos to after the new indent
                        int braceLinePos = TextUtil.FirstNonWhiteSpaceIndex(m_Document.GetTextForLine(braceLine));
                        int displayX = m_Document.CharPosToDisplayX(braceLinePos, braceLine, true);
                        // The re-indent is a separate edit opened after InsertText closed the
                        // brace insertion.
                        TextEditInfo editInfo = BeginEdit(false);
                        if (linePos > 0)
                        {
                            m_Document.Delete(m_cursorPos.Line, 0, linePos);
                        }
                        // Old leading whitespace is removed and the line re-indented to the brace
                        // line's display column; the caret goes one past the indent, just after
                        // the "}".
                        int indentPos = m_Document.WhitespaceIndentLine(m_cursorPos.Line, displayX);
                        m_cursorPos.SetColumn(indentPos + 1);
                        EndEdit(editInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Find the line with the brace that closes off the current
        /// scope given the colour data line _startLine as a starting search point.
        /// This method scans upwards through lines in the document.
        /// </summary>
        private int FindOpeningBrace(int _startLine)
        {
            // Walks lines upward and each line's brace spans right to left, counting "}" up and
            // "{" down; the starting count of 1 stands for the "}" just typed. Lines without
            // colour data are skipped, and -1 means no match was found.
            int lineIt = _startLine;
            int closeBraceCount = 1; // start at 1 because we're searching for an open brace
            for (; lineIt >= 0; lineIt--)
            {
                ITextSnapshotLine line = GetLine(lineIt);
                LineData lineData = line.UserData as LineData;
                if (lineData != null && lineData.colourSpans != null)
                {
                    ColourSpan[] colourSpans = lineData.colourSpans;
                    for (int i = colourSpans.Length - 1; i >= 0; i--)
                    {
                        ColourSpan span = colourSpans[i];
                        if (span.type == eColourType.Braces)
                        {
                            // We know all of these will be brace strings,
                            // examine each character until an open brace is
                            // found.
                            string text = line.GetText();
                            // Only characters inside Braces-coloured spans are examined, so braces
                            // the colouring marks as comment or string text are not counted.
                            for (int j = span.span.End - 1; j >= span.span.Start; j--)
                            {
                                char c = text[j];
                                if (c == '}')
                                {
                                    ++closeBraceCount;
                                }
                                else if (c == '{')
                                {
                                    if (--closeBraceCount <= 0)
                                    {
                                        return lineIt;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// If the last inserted braces character on the same line as the cursor
        /// is an open brace, then indent.
        /// </summary>
        private bool DoBraceIndent(CursorPos cpos)
        {
            // Only the last brace span that starts before the caret decides: true if its text ends
            // with "{", false otherwise or when the line has no colour data.
            ITextSnapshotLine line = GetLine(cpos.Line);
            LineData lineData = line.UserData as LineData;
            if (lineData != null && lineData.colourSpans != null)
            {
                ColourSpan[] colourSpans = lineData.colourSpans;
                for (int i = colourSpans.Length - 1; i >= 0; i--)
                {
                    ColourSpan span = colourSpans[i];
                    if (span.type == eColourType.Braces && span.span.Start < cpos.Column)
                    {
                        string brace = line.GetText().Substring(span.span.Start, span.span.Length);
                        if (brace.EndsWith("{"))
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// With a positive MaxLineCount and the document already at that many lines, the key press
        /// is ignored; 0 or less means no limit.
        /// </summary>
        internal void InsertLineBreak()
        {
            int maxLineCount = m_Document.Options.MaxLineCount;
            if (maxLineCount > 0 && m_Document.GetLineCount() >= maxLineCount)
            {
                return;
            }

            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                DeleteSelection(false);
                m_Document.RecolourChangedLines();
            }
            int nextLineCol = 0;
            int addedIndent = 0;
            string lineStr = GetLine(m_cursorPos.Line).GetText();

            // Brace formatting takes precedence over auto indent.
            bool doBraceIndent = (m_Document.Options.BraceIndent && DoBraceIndent(m_cursorPos));

            // The target indent is a display column: the caret's own display X if it sits inside
            // the leading whitespace, otherwise the display X of the first non-whitespace
            // character.
            if (m_Document.Options.AutoIndent | doBraceIndent)
            {
                int linePos = TextUtil.FirstNonWhiteSpaceIndex(lineStr);
                if (m_cursorPos.Column < linePos)
                {
                    nextLineCol = m_Document.CharPosToDisplayX(m_cursorPos.Column, m_cursorPos.Line, true);
                }
                else
                {
                    nextLineCol = m_Document.CharPosToDisplayX(linePos, m_cursorPos.Line, true);
                }
            }

            if (m_cursorPos.Column >= lineStr.Length)
            {
                FoldRegion foldedRegion = m_foldState != null ? m_foldState.GetFoldedRegionAtLine(m_cursorPos.Line) : null;
                int targetLine = foldedRegion != null ? foldedRegion.EndLine + 1 : m_cursorPos.Line + 1;
                m_Document.TextBuffer.InsertLines(targetLine, new string[] { string.Empty });
                m_cursorPos.Line = targetLine;
            }
            else
            {
                // Splitting inside the text unfolds the region at this line only when the caret is
                // past column 0.
                if (m_cursorPos.Column > 0)
                {
                    m_foldState.UnfoldRegionAtLine(m_cursorPos.Line);
                }
                m_Document.TextBuffer.SplitLine(m_cursorPos.Line, m_cursorPos.Column);
                m_cursorPos.Line++;
            }

            m_cursorPos.SetColumn(0);

            if(m_Document.Options.AutoIndent | doBraceIndent)
            {
                // The new line is read again because it may hold text moved by the split; its
                // leading whitespace is replaced by the computed indent.
                lineStr = GetLine(m_cursorPos.Line).GetText();
                int linePos2 = TextUtil.FirstNonWhiteSpaceIndex(lineStr);
                if (doBraceIndent)
                {
                    // After an opening brace one tab width is added: for "    if (x) {" with tab
                    // width 4 the new line is indented to display column 8.
                    nextLineCol += m_Document.Client.GetTabWidth(m_Document);
                }
                if(linePos2 > 0 || nextLineCol > 0)
                {
                    // When the moved text's indent differs from the target, the edit is closed and
                    // a new one opened, so the line break and the re-indent are separate edits.
                    if(lineStr.Length > linePos2)
                    {
                        m_Document.RecolourChangedLines();
                        if(m_Document.CharPosToDisplayX(linePos2, m_cursorPos.Line, true) != nextLineCol)
                        {
                            EndEdit(editInfo);
                            editInfo = BeginEdit(false);
                        }
                    }
                    if (linePos2 > 0)
                    {
                        m_Document.Delete(m_cursorPos.Line, 0, linePos2);
                    }
                    // WhitespaceIndentLine returns how many characters it inserted, which is where
                    // the caret goes.
                    addedIndent = m_Document.WhitespaceIndentLine(m_cursorPos.Line, nextLineCol);
                    m_cursorPos.SetColumn(addedIndent);
                }
            }
            EndEdit(editInfo);
        }

        /// <summary>
        /// Inserts whitespace up to the next tab stop and returns the column after it; read-only
        /// lines return the column unchanged.
        /// </summary>
        internal int InsertTabOp(int _line, int _column, string _text, bool _bMultiColumnEdit)
        {
            if (IsReadOnlyLine(_line))
            {
                return _column;
            }
            int tabEndPos = 0;

            if (m_Document.Options.KeepTabs)
            {
                int startDisplayColumn = m_Document.CharPosToDisplayX(_column, _line, true);
                int displayEnd = m_Document.GetNextTabStop(_line, startDisplayColumn);
                int lineLength = GetLineLength(_line);
                // With KeepTabs, whitespace just before the caret is taken out and rebuilt by
                // MakeWhitespace from its starting display column to the next tab stop, so loose
                // spaces merge into the new indent.
                int space = m_Document.TrimSpacesCount(_line, _column);
                int beginDisplayColumn;
                int tabBeginPos;
                // Past the line's end the whitespace is rebuilt from the line end, less its
                // trailing spaces.
                if (_column >= lineLength)
                {
                    tabBeginPos = lineLength - space;
                    beginDisplayColumn = m_Document.CharPosToDisplayX(tabBeginPos, _line, true);
                }
                else
                {
                    beginDisplayColumn = startDisplayColumn;
                    tabBeginPos = _column - space;
                    if (space > 0)
                    {
                        beginDisplayColumn = m_Document.CharPosToDisplayX(tabBeginPos, _line, true);
                    }
                }
                if (space > 0)
                {
                    m_Document.Delete(_line, tabBeginPos, space);
                }
                string wspace = m_Document.MakeWhitespace(beginDisplayColumn, displayEnd);
                m_Document.Insert(_line, tabBeginPos, wspace);
                tabEndPos = tabBeginPos + wspace.Length;
            }
            else
            {
                // Without KeepTabs, spaces are counted from the last tab character before the
                // caret, measured in text elements.
                string lineStr = m_Document.GetTextForLine(_line);
                int lineLength = lineStr.Length;
                int varStart = 0;
                // Clamps the scan start into the string; for column 0 it is -1, the loop does not
                // run and counting starts at 0.
                int charCount = _column - 1;
                if (charCount >= lineStr.Length)
                {
                    charCount = lineStr.Length - 1;
                }
                for (int i = charCount; i >= 0; i--)
                {
                    char ch = lineStr[i];
                    if (ch == '\t')
                    {
                        varStart = i + 1;
                        break;
                    }
                }
                int varEnd = Math.Min(_column, lineLength);
                StringInfo strInfo = new StringInfo(lineStr.Substring(varStart, varEnd - varStart));
                int charsetLen = strInfo.LengthInTextElements;
                int ts = m_Document.Options.TabSize;
                int numSpaces;
                // Past the end the virtual columns count too: tab size 4, line "ab", caret at 5
                // gives length 5, 4 - 5 % 4 = 3 spaces plus the 3 missing columns, so 6 spaces at
                // column 2 and the result is 8.
                if (_column > lineLength)
                {
                    charsetLen += (_column - lineLength);
                    numSpaces = ts - charsetLen % ts;
                    numSpaces += (_column - lineLength);
                }
                else
                {
                    // Inside the text, for tab size 4 and "ab" before the caret: 4 - 2 = 2 spaces;
                    // a run of exactly 4 gets a full 4 spaces.
                    numSpaces = ts - charsetLen % ts;
                }
                string sp = new string(' ', numSpaces);
                m_Document.Insert(_line, varEnd, sp);
                tabEndPos = varEnd + numSpaces;
            }
            return tabEndPos;
        }

        internal void InsertTab()
        {
            TextEditInfo editInfo = BeginEdit(false); // Begin the operation and create a main edit op.
            if (m_selection.IsValid())
            {
                int selStartLine;
                int selLineCount;
                m_selection.GetLineRange(out selStartLine, out selLineCount);
                // A selection within one line that is not a column selection is replaced: the
                // selection is deleted and the tab inserted at the caret.
                if (!m_selection.IsColumnSelect() && selLineCount <= 1)
                {
                    DeleteSelection(false);

                    if (m_Document.Options.KeepTabs)
                    {
                        m_Document.RecolourChangedLines(); // In case we inserted spaces in the text line (with a single line selection)
                        m_cursorPos.SetDisplayX(m_Document);
                    }
                }
                else
                {
                    if (m_selection.IsMultiColumnEdit())
                    {
                        int newColumn = m_selection.ApplyMultiEditOperation(InsertTabOp, null);
                        m_cursorPos.SetColumn(newColumn);
                    }
                    else
                    {
                        // Multi-line selections indent every line, and the caret takes the
                        // selection end anchor's new column.
                        m_selection.TabIndentSelection();  // Multi line selection indent all and update the cursor pos to use the new column
                        m_cursorPos.SetColumn(m_selection.AnchorEnd.Column);
                    }
                    EndEdit(editInfo);
                    return;
                }
            }
            int newCharPos = InsertTabOp(m_cursorPos.Line, m_cursorPos.Column, null, false);
            m_cursorPos.SetColumn(newCharPos);
            EndEdit(editInfo);
        }

        /// <summary>
        /// Indents without moving to the caret: with a selection all its lines are indented,
        /// otherwise whitespace is inserted at column 0.
        /// </summary>
        internal void TabOut()
        {
            TextEditInfo editInfo = BeginEdit(false); // Begin the operation and create a main edit op.
            if (m_selection.IsValid())
            {
                m_selection.TabIndentSelection();  // Multi line selection indent all and update the cursor pos to use the new column
                m_cursorPos.SetColumn(m_selection.AnchorEnd.Column);
            }
            else
            {
                //Inserts a tab at the start of the line on which the cursor is.
                int pos = InsertTabOp(m_cursorPos.Line, 0, null, false);
                // The op started at column 0, so its result is the width of what was inserted; for
                // tab size 4, spaces mode and a caret at 2, 4 spaces go in and the caret moves to
                // 6.
                m_cursorPos.SetColumn(m_cursorPos.Column + pos);
            }
            EndEdit(editInfo);
        }

        internal void DeTab()
        {
            // This maintains display pos by compensating for the change in char pos.
            TextEditInfo editInfo = BeginEdit(false);
            if (m_selection.IsValid())
            {
                int deTabAmount = m_selection.DeTabSelection();
                // The caret column shrinks by the amount removed, so a caret at 10 with 4
                // characters removed moves to 6.
                m_cursorPos.SetColumn(m_cursorPos.Column - deTabAmount);
            }
            else
            {
                // No need to restrict movement to position in the prev whitespace - DeTabAtPosition does that.
                int deTabAmount = m_Document.DeTabAtPosition(m_cursorPos.Line, m_cursorPos.Column);
                m_cursorPos.SetColumn(m_cursorPos.Column - deTabAmount);
            }
            EndEdit(editInfo);
        }

        /// <summary>
        /// Return the index of the last visible line in the document.
        /// </summary>
        private int GetLastVisibleLine()
        {
            int lastLine = m_Document.GetLineCount() - 1;
            FoldState foldState = m_foldState;
            if (foldState != null)
            {
                FoldRegion deepestFoldedRegion = m_foldState.GetFoldedRegionEndAtLine(lastLine);
                if (deepestFoldedRegion != null)
                {
                    lastLine = deepestFoldedRegion.StartLine;
                }
            }
            return lastLine;
        }

        /// <summary>
        /// Change cursor position, update selection if required (can be for drag select).
        /// </summary>
        internal void SetCursorPos(int _line, int _charPos, eSelectionStyle _selStyle, eSelectionType _selType)
        {
            // A new selection style cancels the current selection before the caret moves.
            if (_selStyle == eSelectionStyle.NewSelection)
            {
                if (m_selection.Active)
                {
                    m_selection.Cancel();
                }
            }

            // The line is clamped to the last visible line, so a click below the text lands on the
            // last row shown.
            _line = MathHelper.Clamp(_line, 0, GetLastVisibleLine());
            ITextSnapshotLine line = GetLine(_line);
            if (line != null)
            {
                string lineStr = line.GetText();
                // Outside column selection the column is cut to the line length; column selection
                // keeps it in virtual space.
                if (!(m_selection.IsColumnSelect() || _selType == eSelectionType.Column))
                {
                    if (_charPos > lineStr.Length)
                    {
                        _charPos = lineStr.Length;
                    }
                }

                // Extending with no active selection starts one at the old caret only if the
                // position really changes, so a click without a drag does not leave an empty
                // selection.
                if (_selStyle == eSelectionStyle.ExtendCurrentSelection && !m_selection.Active)
                {
                    if (m_cursorPos.Line != _line || m_cursorPos.Column != _charPos)
                    {
                        BeginSelection(_selType);
                    }
                }

                // Set new position.
                m_cursorPos.Line = _line;
                m_cursorPos.SetColumn(_charPos);

                if (_selStyle == eSelectionStyle.ExtendCurrentSelection)
                {
                    // With no type given, the current selection type is kept.
                    eSelectionType selType = _selType != eSelectionType.None ? _selType : m_selection.Type;
                    UpdateSelection(selType);
                }
            }
        }

        /// <summary>
        /// Selects part of one line; lines past the end are ignored and an empty range sets
        /// nothing.
        /// </summary>
        private void SelectChars(int _line, int _start, int _end)
        {
            if (_line < m_Document.GetLineCount())
            {
                int lineLength = m_Document.GetLineLength(_line);
                _start = TextUtil.Clamp(_start, 0, lineLength - 1);
                _end = TextUtil.Clamp(_end, 0, lineLength);
                // On an empty line the upper bound for the start is -1, so this resets it to 0;
                // the end is then also 0 and nothing is selected.
                if (0 > _start)
                {
                    _start = 0;
                }
                if (_end > _start)
                {
                    m_selection.Set(new TextPos(_line, _start), new TextPos(_line, _end), eSelectionType.Line);
                }
            }
        }

        #region External
        public void GotoPositionInEditor(string searchText, int line, int charNum)
        {
            if (line >= 0) // -1 is error from debugger
            {
                // A negative character index becomes 0; with search text the match is selected,
                // otherwise the caret is just placed.
                if (charNum < 0)
                {
                    charNum = 0;
                }
                if (!string.IsNullOrEmpty(searchText))
                {
                    SelectSearchResult(line, charNum, searchText.Length);
                }
                else
                {
                    SetCursorToPosition(charNum, line);
                }
            }
        }

        /// <summary>
        /// Replaces the active selection on its start anchor's line, with the deleted length taken
        /// as the column difference of the two anchors.
        /// </summary>
        public void ReplaceSearchString(string toReplace, bool _beginEdit)
        {
            if (m_selection.Active)
            {
                // When _beginEdit is false no edit is opened here, leaving the undo record to the
                // caller.
                TextEditInfo editInfo = _beginEdit ? BeginEdit(false) : null;
                int delLength = m_selection.AnchorEnd.Column - m_selection.AnchorStart.Column;
                m_Document.Delete(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column, delLength);
                m_Document.Insert(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column, toReplace);
                if (editInfo != null)
                {
                    EndEdit(editInfo);
                }
                m_Document.RecolourChangedLines();
                m_cursorPos.SetDisplayX(m_Document);
                SelectSearchResult(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column, toReplace.Length);
                m_Document.Modified = true;
                // The change is raised with this view as source, so this view's
                // DocumentChangedEvent ignores it while other views clamp their caret.
                if (m_Document.OnDocumentChanged != null)
                {
                    m_Document.OnDocumentChanged.Throw(this);
                }
                m_Document.CodeDef.Tick(true);
            }
        }

        public void SelectAtCursorPos()
        {
            int line = m_cursorPos.Line;
            string lineText = m_Document.GetTextForLine(line);
            int beginIndex = 0;
            int endIndex = 0;
            // Begin and end come back as character indices around the token under the caret, and
            // the text is null when there is none.
            string text = TextUtil.GetTokenAtPosition(lineText, m_cursorPos.Column, ref beginIndex, ref endIndex);
            if (text != null)
            {
                int startPos = m_Document.CharPosToDisplayX(beginIndex, line, true);
                int endPos = m_Document.CharPosToDisplayX(endIndex, line, true);
                if (startPos < endPos)
                {
                    // Normal middle of text selection expand, traversing forwards in the string.
                    endIndex++;
                }
                else
                {
                    // Was no only space so we must select a space, traversing backwards in the string.
                    beginIndex = m_Document.DisplayXToCharPos(m_Document.CharPosToDisplayX(beginIndex, line, false) + 1, line);
                }
                // The caret goes to the end of the new selection; no events are raised here.
                m_selection.Set(new TextPos(line, beginIndex), new TextPos(line, endIndex), eSelectionType.Line);
                m_cursorPos.SetColumn(endIndex);
            }
        }

        /// <summary>
        /// Sets the selection directly; no refresh and no events follow.
        /// </summary>
        public void SetSelection(int startLine, int startColumn, int endLine, int endColumn, eSelectionType _type)
        {
            m_selection.Set(
                new TextPos(startLine, startColumn),
                new TextPos(endLine, endColumn),
                _type);
        }

        public void SetGhostSelection(int startLine, int startColumn, int endLine, int endColumn, eSelectionType _type)
        {
            // Ignored unless a ghost selection already exists; the new range is refreshed at once.
            if( m_ghostSelection != null )
            {
                m_ghostSelection.Set(
                    new TextPos(startLine, startColumn),
                    new TextPos(endLine, endColumn),
                    _type);

                m_ghostSelection.Refresh();
            }
        }

        public void SelectAll()
        {
            // The replacement happens before the document check, so an invalid selection is
            // swapped even when the method then returns early.
            if (!m_selection.IsValid())
            {
                m_selection = new Selection(this);
            }

            if(m_Document == null)
            {
                Log.WriteLine(eLog.EDITOR, "Cannot Select All on null document", new object[0]);
                return;
            }

            int lastNonEmptyLine = m_Document.GetLineCount() - 1;
            int lineLength = GetLineLength(lastNonEmptyLine);

            // The selection runs to the end of the last document line while SetCursorToEnd puts
            // the caret on the last visible line and raises the events.
            m_selection.Set(new TextPos(0, 0), new TextPos(lastNonEmptyLine, lineLength), eSelectionType.Line);
            m_selection.Refresh();
            SetCursorToEnd();
        }

        public string GetWordAtCursor(out string _context)
        {
            int startPos;
            return GetWordAtPosition(m_cursorPos.Line, m_cursorPos.Column, out _context, out startPos, false);
        }

        /// <summary>
        /// Returns an empty string on a blank line or, when asked, inside a comment or string, and
        /// null when no word is at the position; _startPos is the word's first column.
        /// </summary>
        public string GetWordAtPosition(int _line, int _charPos, out string _context, out int _startPos, bool _bIgnoreCommentString)
        {
            _context = string.Empty;
            _startPos = 0;
            if (_bIgnoreCommentString && m_Document.CodeDef.DocumentIsInsideCommentOrString(m_Document, _line, _charPos))
            {
                return string.Empty;
            }

            string lineText = m_Document.GetTextForLine(_line);
            if (string.IsNullOrEmpty(lineText))
            {
                return string.Empty;
            }

            int beginIndex = 0;
            int endIndex = 0;
            string text = TextUtil.GetWordAtPosition(lineText, _charPos, false, ref beginIndex, ref endIndex);
            if (text == null)
            {
                _context = string.Empty;
                return null;
            }
            _startPos = beginIndex;

            // If the character prior to the start of the word is a '.' check if there is another word before that
            // and if so use that as the context.
            if (beginIndex > 0 && lineText[beginIndex - 1] == '.')
            {
                // beginIndex and endIndex are reused here, but _startPos was already copied, so
                // the returned start still refers to the main word.
                string contextText = TextUtil.GetWordAtPosition(lineText, beginIndex - 1, false, ref beginIndex, ref endIndex);
                if (!string.IsNullOrEmpty(contextText))
                {
                    _context = contextText + ".";
                }
            }
            return text;
        }

        public eSymbolType IsBuiltinSymbol(string _word, string _context)
        {
            // Line and column are passed as -1, so the lookup is by word and context only.
            return m_Document.CodeDef.GetSymbolType(_word, _context, m_Document, -1, -1);
        }

        public object GetResourceForSymbol(eSymbolType _type, string _word, string _context, out string _script, out int _line, out int _column)
        {
            return m_Document.CodeDef.GetResourceForSymbol(_type, _word, _context, out _script, out _line, out _column);
        }

        /// <summary>
        /// Joins the selected lines with "\n", so ["a", "b"] gives "a\nb"; an inactive selection or
        /// no lines gives an empty string.
        /// </summary>
        public string GetSelectedText()
        {
            if(!m_selection.Active)
            {
                return "";
            }

            List<string> lines = m_selection.GetSelectionText();
            
            if(lines == null || lines.Count == 0)
            {
                return "";
            }
            string output = "";

            for(int i=0; i < lines.Count-1; i++)
            {
                output += lines[i] + '\n';
            }
            output += lines.Last();
            return output;
        }

        /// <summary>
        /// True copies the current valid selection into a new ghost, always as a line-type
        /// selection; false, or no valid selection, removes the ghost.
        /// </summary>
        public void SetGhostSelection(bool _bSet)
        {
            if (_bSet && m_selection.IsValid())
            {
                m_ghostSelection = new Selection( m_selection );
                m_ghostSelection.Set(m_selection.AnchorStart.GetPos(), m_selection.AnchorEnd.GetPos(), eSelectionType.Line);
                m_ghostSelection.Refresh();
            }
            else
            {
                m_ghostSelection = null;
            }
        }

        /// <summary>
        /// Same joining as GetSelectedText, returning empty when the ghost is missing, inactive or
        /// has no lines.
        /// </summary>
        public string GetGhostedText()
        {
            if (m_ghostSelection == null)
            {
                return "";
            }

            if (m_ghostSelection.Active==false)
            {
                return "";
            }

            List<string> lines = m_ghostSelection.GetSelectionText();

            if (lines == null || lines.Count == 0)
            {
                return "";
            }
            string output = "";

            for (int i = 0; i < lines.Count - 1; i++)
            {
                output += lines[i] + '\n';
            }
            output += lines.Last();
            return output;
        }
        #endregion External

        #region CodeFolding
        public void FoldAllRegions()
        {
            m_foldState.FoldAll();
        }

        public void UnfoldAllRegions()
        {
            m_foldState.UnfoldAll();
        }

        public void ToggleFold( int _regionId )
        {
            m_foldState.ToggleFold(_regionId);
        }

        /// <summary>
        /// Toggles whichever region the fold state finds at the caret line.
        /// </summary>
        internal void ExpandCollapseRegion()
        {
            m_foldState.ToggleFoldAtLine(m_cursorPos.Line);
        }

        /// <summary>
        /// Moves the caret to the start line of the next or previous region, keeping the stored
        /// display column; no events are raised here.
        /// </summary>
        internal void NextPreviousRegion(bool _bNext)
        {
            if(m_foldState != null)
            {
                FoldRegion region = null;
                if (_bNext)
                {
                    region = m_foldState.GetNextRegion(m_cursorPos.Line);
                }
                else
                {
                    region = m_foldState.GetPreviousRegion(m_cursorPos.Line);
                }

                if(region != null)
                {
                    SetCursorLine(region.StartLine);
                }
            }
        }
        #endregion CodeFolding

        #region EditLogic
        /// <summary>
        /// Delete the selection and position the cursor at the start position in case
        /// we want to replace the deleted text.
        /// </summary>
        private bool DeleteSelection(bool _bCopy)
        {
            // Whole lines may be removed unless the current command is a line break; the caret
            // goes to the deletion start only if something was deleted, and the result tells
            // callers whether to stop.
            bool bDeleteLines = (CurrentCommand != eCommand.LineBreak);
            TextPos startPos = new TextPos();
            bool bDeleted = m_selection.Delete(_bCopy, bDeleteLines, ref startPos);
            if (bDeleted)
            {
                m_cursorPos.Line = startPos.Line;
                m_cursorPos.SetColumn(startPos.Column);
            }
            return bDeleted;
        }

        /// <summary>
        /// Does nothing for a secret view; otherwise cuts the selection with copying, or cuts the
        /// whole caret line when there is none.
        /// </summary>
        internal void DoCut()
        {
            Log.WriteLine(eLog.USER, "DocumentView.DoCut");
            if (!Secret)
            {
                TextEditInfo editInfo = this.BeginEdit(false);
                if (m_selection.IsValid())
                {
                    DeleteSelection(true);
                }
                else
                {
                    ITextSnapshotLine line = this.GetLine(m_cursorPos.Line);
                    string text = line.GetText();
                    CodeEditor.GetClipboard().CopyLine(text);
                    // A one-line document cannot lose its line, so the text is cleared and the
                    // caret goes to column 0.
                    if (m_Document.GetLineCount() == 1)
                    {
                        m_Document.Delete(0, 0, text.Length);
                        m_cursorPos.Column = 0;
                    }
                    else
                    {
                        int deleteCount = 1;
                        FoldInfo foldInfo = line.FoldInfo;
                        // On the first line of a collapsed region the whole region goes, header
                        // and hidden lines together, so a region with LineCount 5 deletes 6 lines.
                        if(foldInfo != null && foldInfo.RegionStart && m_foldState.IsCollapsed(foldInfo.Id))
                        {
                            FoldRegion region = m_Document.FoldData.GetRegion(foldInfo.Id);
                            if(region != null)
                            {
                                deleteCount = region.LineCount + 1;
                            }
                        }
                        m_Document.TextBuffer.DeleteLines(m_cursorPos.Line, deleteCount);
                        // The caret line is clamped to the shorter document and its column comes
                        // from the stored display X.
                        SetCursorLine(Math.Min(m_cursorPos.Line, m_Document.GetLineCount() - 1));
                        if (m_foldState != null)
                        {
                            m_foldState.UpdateCursor();
                        }
                    }
                }
                this.EndEdit(editInfo);
            }
        }

        /// <summary>
        /// Copy a selection to the global clipboard or a whole line.
        /// </summary>
        internal void DoCopy()
        {
            // Copies the selection, or else the whole caret line if it has any non-whitespace; a
            // blank line copies nothing, and a secret view copies nothing at all.
            Log.WriteLine(eLog.USER, "DocumentView.DoCopy");
            if (!Secret )
            {
                if (m_selection.IsValid())
                {
                    m_selection.CopyToClipboard();
                }
                else
                {
                    ITextSnapshotLine line = GetLine(m_cursorPos.Line);
                    string text = line.GetText();
                    if (TextUtil.ContainsNonWhiteSpace(text))
                    {
                        // Copy a whole line - maintaining tabs.
                        CodeEditor.GetClipboard().CopyLine(text);
                    }
                }
            }
        }

        /// <summary>
        /// Plain paste from the global clipboard: no indent, and the indent position result is
        /// discarded.
        /// </summary>
        internal TextPos DoPaste()
        {
            int dummyInt = 0;
            return DoPaste(null, false, ref dummyInt);
        }

        /// <summary>
        /// Paste text from the global clipboard maintaining tabs etc.
        /// </summary>
        private TextPos DoPaste(ClipBuffer _clipBuffer, bool _bIndent, ref int _indentPosition)
        {
            // Pastes a clip buffer at the caret, either as inserted lines or as a column block,
            // and returns where the paste began so snippet insertion can locate its text.
            Log.WriteLine(eLog.USER, "DocumentView.DoPaste");
            TextPos beginPos = m_cursorPos.GetPos();

            ClipBuffer clipBuffer = (_clipBuffer != null) ? _clipBuffer : CodeEditor.GetClipboard().GetClipBuffer();

            // The validator sees only the first clipboard line; if it rejects it, nothing is
            // changed.
            if(m_Document.TextValidator != null && clipBuffer.TextLines.Count > 0 && !m_Document.TextValidator(clipBuffer.TextLines[0]))
            {
                return beginPos;
            }

            // Continuation lines get the caret's indent for column clipboards and for indented
            // pastes such as snippets.
            bool bColumnSelection = clipBuffer.ColumnSelection || _bIndent;

            bool bIsLineBreakPaste = true;
            // A column clipboard becomes a column block when there is a selection or the caret
            // line has text; on a blank line with no selection it is pasted as lines.
            if (clipBuffer.ColumnSelection)
            {
                if (m_selection.IsValid())
                {
                    bIsLineBreakPaste = false;
                }
                else
                {
                    // If there is no selection, clipboard paste assumes depends on whether clipboard is a whole line, or column selection.
                    ITextSnapshotLine line = GetLine(m_cursorPos.Line);
                    if (TextUtil.ContainsNonWhiteSpace(line.GetText()))
                    {
                        bIsLineBreakPaste = false;
                    }
                }
            }

            TextEditInfo editInfo = BeginEdit(false);

            if (m_selection.IsValid())
            {
                DeleteSelection(false);

                //Special case.
                if (m_selection.IsMultiColumnEdit())
                {
                    // With one clipboard line and a multi-edit selection, the text is inserted on
                    // every edit line.
                    if (clipBuffer.TextLines.Count == 1)
                    {
                        int newColumn = m_selection.ApplyMultiEditOperation(InsertTextOp, clipBuffer.TextLines[0]);
                        m_cursorPos.SetColumn(newColumn);
                        EndEdit(editInfo);
                        return beginPos;
                    }
                    else
                    {
                        //We need to insert lines here. We will cross the line boundaries on a column selection with no text, 
                        //and paste can't be completed without also adding lines for all clipboard text.
                        TextPos startPos = m_selection.GetStartPosition();
                        m_selection.Cancel();
                        m_cursorPos.Line = startPos.Line;
                        m_cursorPos.SetColumn(startPos.Column);
                    }
                }
                m_Document.RecolourChangedLines();
                m_cursorPos.SetDisplayX(m_Document);
            }

            // Taken again because deleting the selection may have moved the caret.
            beginPos = m_cursorPos.GetPos(); // Recalc begin pos..

            List<string> textLines = clipBuffer.TextLines;
            int maxLineCount = m_Document.Options.MaxLineCount;
            if (maxLineCount > 0)
            {
                int remainingLines;
                if (bIsLineBreakPaste)
                {
                    remainingLines = (maxLineCount + 1) - m_Document.GetLineCount();
                }
                else
                {
                    remainingLines = maxLineCount - m_cursorPos.Line;
                }
                if (remainingLines < clipBuffer.TextLines.Count)
                {
                    textLines = clipBuffer.TextLines.GetRange(0, remainingLines);
                }
            }

            if (textLines.Count > 0)
            {
                //Insert text clipboard behaviour.
                if (bIsLineBreakPaste)
                {
                    //Insert the first line and split the line, so we can insert all other necessary lines.
                    //Start from the cursor position, so we paste on the row with the cursor.
                    string firstLine = textLines[0];
                    int newCursorPos = 0;
                    m_foldState.UnfoldRegionAtLine(m_cursorPos.Line);
                    int cursorDisplayPos = m_cursorPos.DisplayX;
                    int beginDisplayPos;
                    // The first clipboard line is inserted at the caret's display X on the current
                    // line.
                    newCursorPos = m_Document.InsertTextAtDisplayX(m_cursorPos.Line, cursorDisplayPos, firstLine, out beginDisplayPos);
                    
                    if (textLines.Count > 1)
                    {
                        //Split the current line == line break with the cursor pos. only if there are other lines to insert after the firstLine!
                        
                        int splitPos = m_cursorPos.Column + firstLine.Length;
                        // The line is split just after the inserted first line, so the text that
                        // followed the caret moves to a new line.
                        m_Document.TextBuffer.SplitLine(m_cursorPos.Line, splitPos);
                        //Now insert all other lines except the last one after the current line.
                        string lastLine = textLines[textLines.Count - 1];
                        if (bColumnSelection)
                        {
                            // Indentation for the continuation lines is whitespace up to the
                            // caret's display column, and its length is reported back through
                            // _indentPosition.
                            string indent = m_Document.MakeWhitespace(0, cursorDisplayPos);
                            lastLine = indent + lastLine;
                            _indentPosition = indent.Length;
                            // The last clipboard line goes in front of the split-off remainder,
                            // and the middle lines are then inserted between, giving first line,
                            // middle lines, last line plus remainder.
                            m_Document.Insert(m_cursorPos.Line + 1, 0, lastLine);
                            // No display pos here means that cursor never position on last line (line break behaviour)
                            newCursorPos = lastLine.Length;

                            List<string> intermediateLines = new List<string>(textLines.Count - 2);
                            for (int i = 1; i < textLines.Count - 1; i++)
                            {
                                intermediateLines.Add(indent + textLines[i]);
                            }
                            m_Document.TextBuffer.InsertLines(m_cursorPos.Line + 1, intermediateLines);
                        }
                        else
                        {
                            // Same layout as the indented case but without the added indentation.
                            m_Document.Insert(m_cursorPos.Line + 1, 0, lastLine);
                            // No display pos here means that cursor never position on last line (line break behaviour)
                            newCursorPos = lastLine.Length;
                            if (textLines.Count > 2)
                            {
                                //Insert the rest of the lines
                                m_Document.TextBuffer.InsertLines(m_cursorPos.Line + 1, textLines.GetRange(1, textLines.Count - 2));
                            }
                        }
                    }
                    //Reposition the cursor to be at the end of all the lines we've inserted.
                    m_cursorPos.Line = m_cursorPos.Line + textLines.Count - 1;
                    // The caret goes to the end of the last pasted line, before the remainder that
                    // followed it.
                    m_cursorPos.SetColumn(newCursorPos);
                }
                else
                {
                    //Column / General text selction behaviour.
                    int lineInsert = m_cursorPos.Line;
                    int lineCount = m_Document.GetLineCount();
                    int extraLines = (lineInsert + textLines.Count) - lineCount;
                    int endDisplayPos;
                    int beginDisplayPos;
                    if (extraLines > 0)
                    {
                        //We need lines added to insert the paste, they may not exist in the document so add them as empty strings.
                        List<string> temp = new List<string>(Enumerable.Repeat(string.Empty, extraLines));
                        m_Document.TextBuffer.InsertLines(lineCount, temp);
                        m_Document.RecolourChangedLines();
                    }
                    beginDisplayPos = m_cursorPos.DisplayX;
                    endDisplayPos = -1;
                    // Each clipboard line is inserted at the same display column on consecutive
                    // lines, unfolding any region there.
                    foreach (string line in textLines)
                    {
                        int lineEndDisplayPos;
                        m_foldState.UnfoldRegionAtLine(lineInsert);
                        m_Document.InsertTextAtDisplayX(lineInsert, beginDisplayPos, line, out lineEndDisplayPos);
                        // Only the first inserted line's reported end position is kept; the caret
                        // stays on that first line.
                        if (endDisplayPos < 0)
                        {
                            endDisplayPos = lineEndDisplayPos;
                        }
                        lineInsert++;
                    }
                    //Reposition the cursor to be after the text we've inserted and the end pos on the first line.
                    m_cursorPos.SetColumn(endDisplayPos);
                }
            }
            EndEdit(editInfo);
            return beginPos;
        }

        /// <summary>
        /// The buffer returns the undone edit group, or null when there is nothing to undo.
        /// </summary>
        internal void PerformUndo()
        {
            TextEditGroup editGroup = m_Document.TextBuffer.Undo();
            RestoreCursorSelection(editGroup, true);
        }

        internal void PerformRedo()
        {
            TextEditGroup editGroup = m_Document.TextBuffer.Redo();
            RestoreCursorSelection(editGroup, false);
        }

        /// <summary>
        /// Undo restores the caret and selection recorded before the edit; redo restores the caret
        /// after it and rebuilds only multi-edit selections. Regions containing the caret are
        /// unfolded so it stays visible.
        /// </summary>
        private void RestoreCursorSelection(TextEditGroup _editGroup, bool _bUndo)
        {
            if (_editGroup != null)
            {
                TextEditInfo editInfo = _editGroup.EditInfo;
                eSelectionType selectType = eSelectionType.None;

                if (_bUndo)
                {
                    m_cursorPos.Line = editInfo.CursorStart.Line;
                    m_cursorPos.SetColumn(editInfo.CursorStart.Column); // Column pos before operation.

                    m_foldState.UnfoldContainingRegions(m_cursorPos.Line);

                    selectType = editInfo.SelectionType;
                    if (selectType != eSelectionType.None)
                    {
                        // Undo require row and column selection as ordered array of TextPos. Multi-line can be computed at runtime.
                        // This means for undo we must generate an ordered array of text positions we need to undo, including blanks.
                        // The selection can then be calculated from this array when performing the undo.
                        if (selectType == eSelectionType.MultiEditColumn)
                        {
                            RestoreMultiEditSelection(_editGroup, _bUndo);
                        }
                        else
                        {
                            // Before the edit the selection ran from its anchor to the caret
                            // start, so both come from the edit info.
                            m_selection.Set(editInfo.SelectionAnchor, editInfo.CursorStart, selectType); // Selection before operation.
                        }
                    }
                }
                else
                {
                    m_cursorPos.Line = editInfo.CursorEnd.Line;
                    m_cursorPos.SetColumn(editInfo.CursorEnd.Column); // Column pos after operation.

                    m_foldState.UnfoldContainingRegions(m_cursorPos.Line);

                    selectType = editInfo.PostOpSelectionType;
                    if (editInfo.PostOpSelectionType == eSelectionType.MultiEditColumn)
                    {
                        RestoreMultiEditSelection(_editGroup, _bUndo);
                    }
                }
                // When the restored state had no selection, the current one is cancelled.
                if (selectType == eSelectionType.None)
                {
                    m_selection.Cancel();
                }
            }
        }

        /// <summary>
        /// Restore multi-edit selection from saved data in _editGroup and _bUndo
        /// </summary>
        private void RestoreMultiEditSelection(TextEditGroup _editGroup, bool _bUndo)
        {
            TextEditInfo editInfo = _editGroup.EditInfo;
            TextEditOp[] editOps = _editGroup.EditOps;
            int beginLine = editInfo.SelectionAnchor.Line;
            int endLine = editInfo.CursorEnd.Line;
            if (endLine < beginLine)
            {
                int swap = beginLine;
                beginLine = endLine;
                endLine = swap;
            }

            int[] restoreColumns = new int[endLine - beginLine + 1];
            //Set the default that nothing is to be inserted until we receive an EditOp for the line.
            for (int i = 0; i < restoreColumns.Length; i++)
            {
                restoreColumns[i] = -1;
            }

            // Undo uses each op's start and redo its end, but undoing a forward delete flips this
            // choice.
            bool bSwapped = _bUndo;
            if (editInfo.CommandType == eCommand.DeleteFwd && _bUndo)
            {
                bSwapped = !bSwapped;
            }

            foreach (TextEditOp op in editOps)
            {
                //We save start pos for an insert operation, and save end pos for a delete operation.
                TextPos pos = bSwapped ? op.GetStartPos() : op.GetEndPos();
                int restoreLine = pos.Line - beginLine;
                if (restoreLine >= 0 && restoreLine < restoreColumns.Length)
                {
                    restoreColumns[restoreLine] = pos.Column;
                }
            }

            // Lines that no op touched get the column at the recorded caret's display X on that
            // line, so the restored block still lines up.
            if (restoreColumns.Any((_pos) => _pos == -1))
            {
                //We have at least one line that has no edit ops.
                m_Document.RecolourChangedLines();
                TextPos cursorPos = _bUndo ? editInfo.CursorStart : editInfo.CursorEnd;
                int dispPos = m_Document.CharPosToDisplayX(cursorPos.Column, cursorPos.Line, true);

                for (int i = 0; i < restoreColumns.Length; i++)
                {
                    if (restoreColumns[i] == -1)
                    {
                        restoreColumns[i] = DisplayXToCharPos(dispPos, beginLine + i);
                    }
                }
            }
            //This makes the selection look right for Delete Fwd and Line Break operations.
            m_selection.SetMultiEditSelection(editInfo.SelectionAnchor, editInfo.CursorEnd, beginLine, restoreColumns);
        }
        #endregion EditLogic

        /// <summary>
        /// Modify the selection so that lines _lineFrom to _lineTo (document lines, not display lines)
        /// inclusive are completely filled.
        /// </summary>
        private void SetSelectionToFillLines(int _lineFrom, int _lineTo)
        {
            // The current selection type is kept, and the caret goes to the end of _lineTo.
            TextPos begin = new TextPos(_lineFrom, 0);
            int lineLength = m_Document.GetLineLength(_lineTo);
            TextPos end = new TextPos(_lineTo, lineLength);
            m_selection.Set(begin, end, m_selection.Type);
            m_cursorPos.Line = _lineTo;
            m_cursorPos.SetColumn(lineLength);
        }

        /// <summary>
        /// Blank lines are left out and the rest get the language's line comment at the smallest
        /// indent among them, measured in virtual columns with tabs expanded; lines indented 4 and
        /// 8 both get it at column 4.
        /// </summary>
        internal void CommentSelection()
        {
            BeginEdit(false);
            int lineStart;
            int lineCount;
            if (m_selection.IsValid())
            {
                m_selection.GetLineRange(out lineStart, out lineCount);
            }
            else
            {
                lineStart = m_cursorPos.Line;
                lineCount = 1;
            }
            int lineInsert;
            int tabSize = m_Document.Options.TabSize;
            int minLineStart = int.MaxValue;
            int lineIt = lineStart;
            bool[] hasText = new bool[lineCount];
            for (int i = 0; i < lineCount; i++)
            {
                lineIt = lineStart + i;
                int nonEmptyPos = TextUtil.FirstNonWhiteSpaceVirtualIndex(m_Document.GetTextForLine(lineIt), tabSize, out lineInsert);
                if (nonEmptyPos != -1)
                {
                    hasText[i] = true;
                    if (nonEmptyPos < minLineStart)
                    {
                        minLineStart = nonEmptyPos;
                    }
                }
            }
            // If every line is blank nothing is inserted and the selection is not changed.
            if (minLineStart != int.MaxValue)
            {
                string comment = m_Document.CodeDef.LineCommentString;
                for (int i = 0; i < lineCount; i++)
                {
                    if (hasText[i])
                    {
                        lineIt = lineStart + i;
                        int pos = TextUtil.VirtualWhiteSpaceToCharIndex(m_Document.GetTextForLine(lineIt), minLineStart, tabSize);
                        m_Document.Insert(lineIt, pos, comment);
                    }
                }
                SetSelectionToFillLines(lineStart, lineIt);
            }
        }

        /// <summary>
        /// On each line whose first non-whitespace text starts with the line comment string, one
        /// copy is removed; the selection is then stretched over the whole lines.
        /// </summary>
        internal void UncommentSelection()
        {
            BeginEdit(false);
            int lineStart;
            int lineCount;
            if (m_selection.IsValid())
            {
                m_selection.GetLineRange(out lineStart, out lineCount);
            }
            else
            {
                lineStart = m_cursorPos.Line;
                lineCount = 1;
            }
            string comment = m_Document.CodeDef.LineCommentString;
            int lineIt = lineStart;
            for (int i = 0; i < lineCount; i++)
            {
                lineIt = i + lineStart;
                int uncommentPos = TextUtil.NonWhiteSpaceStartsWithString(m_Document.GetTextForLine(lineIt), comment);
                if (uncommentPos != -1)
                {
                    m_Document.Delete(lineIt, uncommentPos, comment.Length);
                }
            }
            SetSelectionToFillLines(lineStart, lineIt);
        }

        /// <summary>
        /// Asks for completion only when there is no valid selection.
        /// </summary>
        internal void ShowCodeCompletion()
        {
            if(!m_selection.IsValid())
                CodeEditor.CodeCompletion.RequestCodeCompletion(this, true);
        }

        internal void DoCancel()
        {
            if (m_selection.IsValid())
            {
                m_selection.Cancel();
            }
            CodeEditor.CodeCompletion.Dismiss(true);
        }

        /// <summary>
        /// Method required for test classes so they can emulate code completion.
        /// </summary>
        internal void Replace(int startPos, int endPos, string str)
        {
            // Backspace characters are removed from the inserted text, but below each one moves
            // the caret one column back instead of forward.
            string replacement = str.Replace("\x0008", ""); // Remove Backspaces
            TextEditInfo editInfo = this.BeginEdit(false);
            if (endPos > startPos)
            {
                // Remove section to be replaced.
                m_Document.Delete(m_cursorPos.Line, startPos, endPos - startPos);
            }
            m_Document.Insert(m_cursorPos.Line, startPos, replacement);
            int columnAdjust = 0;
            foreach (char c in str)
            {
                if (c == '\x0008')
                {
                    columnAdjust--;
                }
                else
                {
                    columnAdjust++;
                }
            }
            // For "ab\bc" the text "abc" is inserted and the caret ends at startPos + 2 (plus
            // three for the letters, minus one for the backspace).
            m_cursorPos.Column = startPos + columnAdjust;
            this.EndEdit(editInfo);
        }

        internal void InsertCodeSnippet(CodeSnippets.Snippet snip)
        {

            // The snippet is pasted as a line clipboard with the indent flag set, so its later
            // lines take the caret's indentation.
            ClipBuffer clipBuffer = new ClipBuffer();
            clipBuffer.ColumnSelection = false;
            clipBuffer.TextLines = snip.Lines;
            int indentPos = 0;
            TextPos startPos = DoPaste(clipBuffer, true, ref indentPos);
            if (!string.IsNullOrEmpty(snip.SelectText))
            {
                int row = startPos.Line + snip.SelectionSpan.Line;
                m_Document.GetTextForLine(row);
                int sel = snip.SelectionSpan.Start;
                if (snip.SelectionSpan.Line > 0)
                {
                    sel += indentPos;
                }
                else
                {
                    sel += startPos.Column;
                }
                SelectChars(row, sel, sel + snip.SelectText.Length);
                this.CursorPos.Line = row;
                // The caret is placed at the end of the selected text; no events are raised here.
                this.CursorPos.SetColumn(sel + snip.SelectText.Length);
            }
        }

        /// <summary>
        /// Static, so one round-robin position is shared by all views that tick.
        /// </summary>
        private static int ms_viewLine = 0;

        /// <summary>
        /// Recolours one of the last rendered lines per call, cycling through them, so colouring
        /// keeps up a line at a time.
        /// </summary>
        internal void TickCodeColouring()
        {
            if (m_Document == null || m_RenderData == null || m_RenderData.TextLines == null)
            {
                return;
            }

            List<RenderData.TextLine> renderLines = m_RenderData.TextLines;
            if (renderLines.Count > 0)
            {
                if (DocumentView.ms_viewLine >= renderLines.Count)
                {
                    DocumentView.ms_viewLine = 0;
                }
                int line = renderLines[DocumentView.ms_viewLine].LineNumber;
                eColourType endColour = eColourType.None;
                // The colour state at the start of the line comes from the previous line's end
                // colour, so a comment or string opened above carries over.
                LineData previousLine = m_Document.GetDataForLine(line - 1);
                if (previousLine != null)
                {
                    // Don't need to colour this line as it's not actually visible; we only need 
                    // to get colouring right as far as the first visible line.
                    endColour = previousLine.endColour;
                }
                ITextSnapshotLine snapLine = GetLine(line);
                if (snapLine != null)
                {
                    m_Document.ColourCodeLine(snapLine, endColour, line);
                    // If the caret is on the line just recoloured, its display X is recomputed.
                    if (line == m_cursorPos.Line)
                    {
                        m_cursorPos.SetDisplayX(m_Document);
                    }
                }
                
                DocumentView.ms_viewLine++;
            }
        }
    }
}
