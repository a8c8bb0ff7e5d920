/*
 * Holds a text selection between two cursor anchors and turns it into per-line spans that other
 * code reads for painting, copying, deleting and indenting. Moving the anchors through Begin,
 * Update or Set only records the change; Refresh then recomputes display columns and spans, and
 * sets Updated so the decoration repaint can pick it up. A line selection keeps only a first and a
 * last span, and the lines between them count as fully selected. A column selection keeps one span
 * per visible line and skips folded lines. A column selection with no width can turn into a
 * multi-edit selection, where each span is a zero-length caret and every edit is applied at each
 * caret.
 */
using System.Collections.Generic;
using FendaRen.Text;

namespace FendaRen
{
    /*
        Controlled by Commands.
    */
    internal class Selection
    {
        /// <summary>
        /// The anchor the selection grows from; it can lie after AnchorEnd in the text (see
        /// IsInverted).
        /// </summary>
        public CursorPos     AnchorStart;
        /// <summary>
        /// The moving end of the selection, which Update sets as the cursor travels.
        /// </summary>
        public CursorPos     AnchorEnd;

        bool                 m_bActive;
        eSelectionType       m_type;
        bool                 m_bDirty;   // In need of update

        DocumentView         m_view;

        // Calculated from type given anchors
        List<LineSpan>       m_spans;

        // Update (used to trigger decoration repaint)
        public bool Updated;

        /// <summary>
        /// Every assignment sets Updated so the selection is repainted, even when the value does
        /// not change.
        /// </summary>
        public bool Active
        {
            get { return m_bActive; }
            set
            {
                m_bActive = value;
                Updated   = true;
            }
        }

        public eSelectionType Type => m_type;

        /// <summary>
        /// Spans are kept in ascending line order, and GetLineRange, GetStartPosition and the
        /// first/last lookups depend on that.
        /// </summary>
        public List<LineSpan> SelectionSpans => m_spans;

        /// <summary>
        /// Gives the copy its own anchors and its own span list and shares the view; m_bDirty and
        /// Updated are not copied, so they start false.
        /// </summary>
        public Selection(Selection _sel)
        {
            AnchorStart = new CursorPos(_sel.AnchorStart);
            AnchorEnd   = new CursorPos(_sel.AnchorEnd);
            m_bActive   = _sel.m_bActive;
            m_type      = _sel.m_type;
            m_view      = _sel.m_view;
            m_spans     = new List<LineSpan>(_sel.m_spans);
        }

        /// <summary>
        /// Compares only the four anchor coordinates; type, activity and spans are ignored, so two
        /// selections of different types with the same anchors count as equal.
        /// </summary>
        public bool Equals(Selection _sel)
        {
            if (_sel.AnchorStart.Line == AnchorStart.Line &&
                _sel.AnchorStart.Column == AnchorStart.Column &&
                _sel.AnchorEnd.Line == AnchorEnd.Line &&
                _sel.AnchorEnd.Column == AnchorEnd.Column)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the anchors in document order, swapped when the selection runs backwards.
        /// </summary>
        public SelectionArea GetSelectionArea()
        {
            SelectionArea sa;

            if (IsInverted())
                sa = new SelectionArea(AnchorEnd.GetPos(), AnchorStart.GetPos());
            else
                sa = new SelectionArea(AnchorStart.GetPos(), AnchorEnd.GetPos());
            
            return sa;
        }

        /// <summary>
        /// Multi-edit counts as a column selection here, while IsEmptyColumnSelection checks only
        /// the plain Column type.
        /// </summary>
        public bool IsColumnSelect()
        {
            return Active && (m_type == eSelectionType.Column || m_type == eSelectionType.MultiEditColumn);
        }

        public bool IsMultiColumnEdit()
        {
            return Active && m_type == eSelectionType.MultiEditColumn;
        }

        /// <summary>
        /// A zero-width single-line selection produces no spans, so it is active but not valid.
        /// </summary>
        public bool IsValid()
        {
            return Active && m_spans.Count > 0;
        }

        public Selection(DocumentView _view)
        {
            m_view      = _view;
            m_spans     = new List<LineSpan>();
        }

        /// <summary>
        /// Both anchors start on the cursor and the spans are cleared without marking the selection
        /// dirty, so it stays invalid until Update moves the end and Refresh builds spans.
        /// </summary>
        public void Begin(CursorPos _cpos, eSelectionType _type)
        {
            AnchorStart = new CursorPos();
            AnchorStart.Assign(_cpos);
            AnchorEnd = new CursorPos();
            AnchorEnd.Assign(_cpos);
            m_type = _type;
            m_spans.Clear();
            Active = true;
        }

        /// <summary>
        /// True for a Column selection whose spans all have zero length, and also when the span
        /// list is empty.
        /// </summary>
        public bool IsEmptyColumnSelection()
        {
            if (m_type != eSelectionType.Column)
                return false;

            foreach (LineSpan span in m_spans)
            {
                if (span.Length > 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only a real move marks the selection dirty, and the spans are rebuilt later by Refresh.
        /// Moving the end of a multi-edit selection turns it back into a plain column selection.
        /// </summary>
        public void Update(CursorPos _cpos)
        {
            if (_cpos.Column != AnchorEnd.Column || _cpos.Line != AnchorEnd.Line)
            {
                AnchorEnd.Assign(_cpos);
                m_bDirty = true;
                if (m_type == eSelectionType.MultiEditColumn)
                    m_type = eSelectionType.Column;
            }
        }

        /// <summary>
        /// DisplayX must be set on both anchors before CalculateSpans runs, because the column
        /// branch converts those display positions back to character positions on each line.
        /// </summary>
        public void Refresh()
        {
            if (m_bDirty)
            {
                m_bDirty = false;

                Document doc = m_view.GetDocument();
                AnchorStart.SetDisplayX(doc);
                AnchorEnd.SetDisplayX(doc);
                CalculateSpans();
                Updated = true;
            }
        }

        /// <summary>
        /// Compares (line, column) in order: the end is on an earlier line, or on the same line at
        /// a smaller column. Equal anchors are not inverted.
        /// </summary>
        public bool IsInverted()
        {
            if (AnchorEnd.Line < AnchorStart.Line || (AnchorEnd.Line == AnchorStart.Line && AnchorEnd.Column < AnchorStart.Column))
                return true;
            return false;
        }

        /// <summary>
        /// Spans are not built here; the dirty flag defers that to the next Refresh.
        /// </summary>
        public void Set(TextPos _p0, TextPos _p1, eSelectionType _type)
        {
            AnchorStart = new CursorPos(_p0);
            AnchorEnd   = new CursorPos(_p1);
            m_type      = _type;
            Active = true;
            m_bDirty    = true;
        }

        /// <summary>
        /// The anchors stay where they are; only activity and spans are reset.
        /// </summary>
        public void Cancel()
        {
            Active = false;
            m_spans.Clear();
        }

        public int GetLineCount()
        {
            int lineFrom, lineCount;
            GetLineRange(out lineFrom, out lineCount);
            return lineCount;
        }

        public void GetLineRange(out int _lineFrom, out int _lineCount)
        {
            _lineFrom = _lineCount = 0;

            if (m_spans.Count > 0)
            {
                _lineFrom = m_spans[0].Line;
                _lineCount = 1;

                if (m_spans.Count > 1)
                {
                    int lineTo = m_spans[m_spans.Count - 1].Line;
                    _lineCount = lineTo - _lineFrom + 1;
                }
            }
        }

        /// <summary>
        /// Rebuilds m_spans from the anchors. A single-line selection of any type gives at most one
        /// span. A Line selection over several lines gives exactly two spans, and a Column
        /// selection gives one span per visible line. Any other type over several lines,
        /// MultiEditColumn included, leaves the list empty.
        /// </summary>
        void CalculateSpans()
        {
            m_spans.Clear();

            Document doc = m_view.GetDocument();
            int lineFrom = AnchorStart.Line;
            int lineTo = AnchorEnd.Line;

            // Single line selection
            // NOTE: May be folded however!
            if (lineFrom == lineTo)
            {
                int from, to;

                // The anchors are ordered by column so that a backward drag still gives a positive
                // length; equal columns add no span.
                if (AnchorStart.Column < AnchorEnd.Column)
                {
                    from = AnchorStart.Column;
                    to = AnchorEnd.Column;
                }
                else
                {
                    from = AnchorEnd.Column;
                    to = AnchorStart.Column;
                }

                if (to - from > 0)
                {
                    LineSpan span = new LineSpan(lineFrom, from, to - from);
                    m_spans.Add(span);
                }
            }
            // Line selection
            else if (m_type == eSelectionType.Line)
            {
                CursorPos start, stop;

                // Ordered by line so that start is always the upper anchor, whatever the drag
                // direction.
                if (lineFrom < lineTo)
                {
                    start    = AnchorStart;
                    stop     = AnchorEnd;
                }
                else
                {
                    start    = AnchorEnd;
                    stop     = AnchorStart;
                }

                LineSpan span;
                {
                    int lineLen = doc.GetLineLength(start.Line);
                    // The first span runs from the start column to the end of its line.
                    span = new LineSpan(start.Line, start.Column, lineLen - start.Column);
                }
                m_spans.Add(span);
                // The last span covers column 0 up to the stop column; the lines between are
                // implied, not stored.
                span = new LineSpan(stop.Line, 0, stop.Column);
                m_spans.Add(span);
            }
            // Column selection
            else if (m_type == eSelectionType.Column)
            {
                int columnLineFrom, columnLineTo, displayStart, displayEnd;

                if (AnchorStart.Line < AnchorEnd.Line)
                {
                    columnLineFrom = AnchorStart.Line;
                    columnLineTo = AnchorEnd.Line;
                }
                else
                {
                    columnLineFrom = AnchorEnd.Line;
                    columnLineTo = AnchorStart.Line;
                }
                // The rectangle's edges are kept as display X and converted on each line, since
                // the same display position can fall on different character indices on lines
                // containing tabs.
                if (AnchorStart.DisplayX <= AnchorEnd.DisplayX)
                {
                    displayStart = AnchorStart.DisplayX;
                    displayEnd = AnchorEnd.DisplayX;
                }
                else
                {
                    displayStart = AnchorEnd.DisplayX;
                    displayEnd = AnchorStart.DisplayX;
                }

                ITextSnapshot snapshot = doc.TextBuffer.CurrentSnapshot;
                for (int line = columnLineFrom; line <= columnLineTo;)
                {
                    int charStart = doc.DisplayXToCharPos(displayStart, line);
                    int charEnd = doc.DisplayXToCharPos(displayEnd, line);

                    LineSpan span;
                    // The two converted positions are ordered so the length is never negative;
                    // equal positions give a zero-length span, and that span is still added.
                    if (charEnd >= charStart)
                        span = new LineSpan(line, charStart, charEnd - charStart);
                    else
                        span = new LineSpan(line, charEnd, charStart - charEnd);
                    m_spans.Add(span);

                    int last = line;
                    // Advancing through the fold state skips hidden lines. When it returns the
                    // same line there is nowhere further to go, which ends the loop even before
                    // columnLineTo is reached.
                    line = m_view.FoldState.AdvanceCursorLine(line, 1);
                    if (line == last)
                        break;
                }
            }

            // Extend last line selection to the end of a selected folded region
            if (m_spans.Count > 0 && m_type == eSelectionType.Line)
            {
                LineSpan last = m_spans[m_spans.Count - 1];
                CodeFolding.FoldRegion foldRegion = SelectedFoldedRegionStart(doc, last);
                if (foldRegion is null == false)
                {
                    int length = doc.GetLineLength(foldRegion.EndLine);
                    LineSpan endSpan = new LineSpan(foldRegion.EndLine, 0, length);
                    if (m_spans.Count == 1)
                        m_spans.Add(endSpan);
                    else
                        m_spans[m_spans.Count - 1] = endSpan;
                }
            }
        }

        /// <summary>
        /// Returns the region only when the span's line starts a collapsed region and the span
        /// covers that line from its first non-blank character to the end of its trimmed text. For
        /// "    {  ", trimmed to "    {", the first non-blank is at 4 and the trimmed length is 5.
        /// A span from 2 to 5 qualifies; an empty span at 4 does not. Blank lines give -1 and never
        /// match.
        /// </summary>
        CodeFolding.FoldRegion SelectedFoldedRegionStart(Document _doc, LineSpan _span)
        {
            CodeFolding.FoldRegion fr = null;
            ITextSnapshotLine line = _doc.TextBuffer.CurrentSnapshot.GetLine(_span.Line);
            if (line != null)
            {
                FendaRen.Text.FoldInfo fi = line.FoldInfo;
                if (fi != null && fi.RegionStart && m_view.FoldState.IsCollapsed(fi.Id))
                {
                    string lineText = line.GetText().TrimEnd();
                    int charStart = System.Array.FindIndex(lineText.ToCharArray(), (char _c) => !char.IsWhiteSpace(_c));
                    if (charStart != -1 && _span.Start <= charStart && _span.End >= lineText.Length)
                        fr = _doc.FoldData.GetRegion(fi.Id);
                }
            }
            return fr;
        }

        /// <summary>
        /// Returns the first span's start, which is the top of the selection because spans are in
        /// line order; returns 0:0 when there are no spans.
        /// </summary>
        public TextPos GetStartPosition()
        {
            TextPos pos = new TextPos(0, 0);
            if (m_spans.Count > 0)
            {
                LineSpan span = m_spans[0];
                pos = new TextPos(span.Line, span.Start);
            }
            return pos;
        }

        /// <summary>
        /// Returns one string per line, or null when there are no spans. For a Line selection the
        /// lines between the first and last span are read whole from the snapshot, since no span
        /// lists them. Every substring is clamped to the line's current length, so a span reaching
        /// past the end yields shorter or empty text.
        /// </summary>
        internal List<string> GetSelectionText()
        {
            ITextSnapshot snapshot = m_view.GetDocument().TextBuffer.CurrentSnapshot;

            int count = m_spans.Count;
            if (count <= 0)
                return null;

            List<string> lines = new List<string>();
            if (m_type == eSelectionType.Line)
            {
                LineSpan s0 = m_spans[0];

                string text = snapshot.GetLine(s0.Line).GetText();
                int len = System.Math.Max(0, System.Math.Min(s0.Length, text.Length - s0.Start));
                string substr = text.Substring(System.Math.Min(text.Length, s0.Start), len);
                lines.Add(substr);

                if (m_spans.Count > 1)
                {
                    LineSpan s1 = m_spans[m_spans.Count - 1];
                    for (int line = s0.Line + 1; line < s1.Line; line++)
                    {
                        ITextSnapshotLine markedLine = snapshot.GetLine(line);
                        if (markedLine != null)
                        {
                            substr = markedLine.GetText();
                            lines.Add(substr);
                        }
                    }

                    ITextSnapshotLine lastLine = snapshot.GetLine(s1.Line);
                    if (lastLine != null)
                    {
                        text = lastLine.GetText();
                        substr = text.Substring(System.Math.Min(lastLine.Length, s1.Start), System.Math.Min(lastLine.Length, s1.Length));
                        lines.Add(substr);
                    }
                }
            }
            else
            {
                foreach (LineSpan span in m_spans)
                {
                    string lineText = snapshot.GetLine(span.Line).GetText();
                    int start = span.Start;
                    int length = span.Length;

                    if (start > lineText.Length)
                        start = lineText.Length;

                    if (length > lineText.Length - start)
                        length = lineText.Length - start;

                    string substr = lineText.Substring(start, length);
                    lines.Add(substr);
                }
            }

            return lines;
        }

        internal void CopyToClipboard()
        {
            // GetSelectionText returns null when there are no spans, and that null is passed on
            // unchanged.
            CodeEditor.GetClipboard().Copy(GetSelectionText(), (m_type == eSelectionType.Column));
        }

        /// <summary>
        /// Turns a column selection of several lines into carets. Each span collapses to zero
        /// length at its start, and AnchorStart moves to the caret on its own line, which is the
        /// last span when the selection runs upward. With only one span, nothing changes.
        /// </summary>
        void EnableMultiEdit()
        {
            int count = m_spans.Count;
            if (count > 1)
            {
                for (int i=0; i < count; ++i)
                {
                    LineSpan span = m_spans[i];
                    m_spans[i] = new LineSpan(span.Line, span.Start, 0);
                }

                Active = true;
                m_type = eSelectionType.MultiEditColumn;

                int startpos;
                if (AnchorEnd.Line < AnchorStart.Line)
                    startpos = m_spans[m_spans.Count - 1].Start;
                else
                    startpos = m_spans[0].Start;
                AnchorStart.Column = startpos;
            }
        }

        /// <summary>
        /// Returns true only when text was removed, and then _endPos holds the caret position.
        /// Multi-edit selections are refused with false. A zero-width column selection deletes
        /// nothing; it either becomes a multi-edit selection or is cancelled.
        /// </summary>
        internal bool Delete(bool _bCopy, bool _bAllowMultiEdit, ref TextPos _endPos)
        {
            if (IsMultiColumnEdit())
                return false;

            // Copy before deletion
            if (_bCopy)
                CopyToClipboard();


            // Take action if we are dealing with a dormant column selection
            if (IsEmptyColumnSelection())
            {
                // Several zero-width spans become carets when multi-edit is allowed; a single
                // span, or multi-edit not allowed, just ends the selection.
                if (m_spans.Count > 1 && _bAllowMultiEdit)
                    EnableMultiEdit();
                else
                    Cancel();
                return false;
            }

            Document doc = m_view.GetDocument();
            ITextBuffer buffer = doc.TextBuffer;

            // The selection is switched off before editing; in the column branch, EnableMultiEdit
            // may switch it back on.
            Active = false;

            if (m_type == eSelectionType.Line)
            {
                LineSpan startLine = m_spans[0];
                buffer = doc.TextBuffer;
                doc.Delete(startLine.Line, startLine.Start, startLine.Length);

                if (m_spans.Count > 1)
                {
                    LineSpan endLine = m_spans[m_spans.Count - 1];
                    doc.Delete(endLine.Line, endLine.Start, endLine.Length);
                    int linesRemoved = endLine.Line - startLine.Line + 1;
                    if (linesRemoved > 2)
                        buffer.DeleteLines(startLine.Line + 1, linesRemoved - 2);
                    buffer.JoinLines(startLine.Line);
                }

                _endPos.Line = m_spans[0].Line;
                _endPos.Column = m_spans[0].Start;
            }
            else
            {
                // Column spans lie on different lines, so removing text from one does not move the
                // others.
                foreach (LineSpan span in m_spans)
                    buffer.Delete(new TextPos(span.Line, span.Start), span.Length);

                // The caret goes to the span on AnchorEnd's line: the first span when the
                // selection runs upward, the last one otherwise.
                int posIdx = (AnchorEnd.Line < AnchorStart.Line) ? 0 : m_spans.Count - 1;
                _endPos.Line = m_spans[posIdx].Line;
                _endPos.Column = m_spans[posIdx].Start;

                if (_bAllowMultiEdit)
                    EnableMultiEdit();
            }
            return true;
        }

        // Returns the tab delta
        internal int DeTabSelection()
        {
            // With no spans nothing is outdented, and the delta is 0.
            if (m_spans.Count == 0)
                return 0;

            Document doc = m_view.GetDocument();

            // Column selections, and any selection with a single span, outdent just before each
            // span rather than at the line start. Every span must be preceded by whitespace, and a
            // span starting past the line end counts as such. A span at column 0, or after a
            // non-blank character, makes the whole call a no-op that returns 0.
            if (IsColumnSelect() || m_spans.Count == 1)
            {
                bool bAllWhiteSpaceBefore = true;
                foreach (LineSpan span in m_spans)
                {
                    string text = doc.GetTextForLine(span.Line);
                    if (span.Start <= 0 || (span.Start <= text.Length && !char.IsWhiteSpace(text[span.Start - 1])))
                    {
                        bAllWhiteSpaceBefore = false;
                        break;
                    }
                }

                if (!bAllWhiteSpaceBefore)
                    return 0;

                bool bInverted = IsInverted();
                CursorPos s     = bInverted ? AnchorEnd : AnchorStart;
                CursorPos e     = bInverted ? AnchorStart : AnchorEnd;

                for (int idx = 0; idx < m_spans.Count; ++idx)
                {
                    LineSpan span = m_spans[idx];

                    // De-tab one char before span range
                    int delta = doc.DeTabAtPosition(span.Line, span.Start);
                    // The delta from DeTabAtPosition moves the span left by that amount; for
                    // example, a span at 8 with delta 4 now starts at 4. The first span's delta
                    // also moves the earlier anchor, and the last span's delta moves the later
                    // one.
                    m_spans[idx] = new LineSpan(span.Line, span.Start - delta, span.Length);

                    if (idx == 0)
                        s.Column -= delta;
                    if (idx == (m_spans.Count - 1))
                        e.Column -= delta;
                }

                // Column selections always operates left to right, so the tab changes justify the change in cursor pos.
                return m_view.CursorPos.Column - AnchorEnd.Column;
            }
            else
            {
                int lineFrom, lineCount;
                GetLineRange(out lineFrom, out lineCount);

                bool bInverted = IsInverted();
                CursorPos s     = bInverted ? AnchorEnd : AnchorStart;
                CursorPos e     = bInverted ? AnchorStart : AnchorEnd;
                for (int line = 0; line < lineCount; ++line)
                {
                    // Outdents whole lines across the range. A last line whose end column is 0 is
                    // skipped, because the selection ends at its very start.
                    if (line == lineCount - 1 && e.Column == 0)
                        continue;

                    int l = lineFrom + line;
                    int delta = doc.DeTabLine(l);
                    if (delta > 0)
                    {
                        // Only the first and last lines move an anchor, and the column is clamped
                        // at 0 when more was removed than the anchor's column.
                        if (line == 0)
                            s.Column = System.Math.Max(s.Column - delta, 0);
                        else if (line == (lineCount - 1))
                            e.Column = System.Math.Max(e.Column - delta, 0);
                    }
                }
                // The spans are rebuilt from the moved anchors on the next Refresh rather than
                // adjusted here.
                m_bDirty = true;

                return m_view.CursorPos.Column - AnchorEnd.Column;
            }
        }

        /// <summary>
        /// Inserts a tab at each span start. InsertTabOp returns the column after the insert, so a
        /// span at 5 that gets 8 back moves right by 3. The earlier anchor follows the first span,
        /// and the later anchor follows the last.
        /// </summary>
        void ColumnSelectionTabInsert()
        {
            bool bInverted = IsInverted();
            CursorPos s     = bInverted ? AnchorEnd : AnchorStart;
            CursorPos e     = bInverted ? AnchorStart : AnchorEnd;
            for (int i = 0; i < m_spans.Count; ++i)
            {
                LineSpan span = m_spans[i];
                int delta = m_view.InsertTabOp(span.Line, span.Start, null, false) - span.Start;
                m_spans[i] = new LineSpan(span.Line, span.Start + delta, span.Length);

                if (i == 0)
                    s.Column += delta;
                if (i == m_spans.Count - 1)
                    e.Column += delta;
            }
        }

        internal void TabIndentSelection()
        {
            // Column selections get a tab before each span; every other type indents whole lines.
            if (Type == eSelectionType.Column)
            {
                ColumnSelectionTabInsert();
                return;
            }

            int lineFrom, lineCount;
            GetLineRange(out lineFrom, out lineCount);

            bool bInverted = IsInverted();
            Document doc = m_view.GetDocument();

            string tabStr;
            // The indent unit is one tab character, or TabSize spaces when tabs are not kept; with
            // TabSize 4, each indented line shifts right by 4 columns.
            if (doc.Options.KeepTabs)
            {
                tabStr = "\t";
            }
            else
            {
                int tabSizeChr = doc.Options.TabSize;
                tabStr = new string(' ', tabSizeChr);
            }

            CursorPos startPos    = bInverted ? AnchorEnd : AnchorStart;
            CursorPos endPos        = bInverted ? AnchorStart : AnchorEnd;
            for (int i = 0; i < lineCount; i++)
            {
                int l = lineFrom + i;
                // Blank and whitespace-only lines are not indented.
                if (string.IsNullOrWhiteSpace(doc.GetTextForLine(l)))
                    continue;

                // A last line reached only at column 0 lies outside the visible selection, so it
                // is left alone.
                if (i == lineCount - 1 && endPos.Column == 0)
                    continue;
                
                doc.Insert(l, 0, tabStr);
                // The start anchor moves only when it is past column 0, so an anchor at the line
                // start stays before the new indent. On a single line with the start at 0, the
                // else branch moves the end anchor instead.
                if (i == 0 && startPos.Column > 0)
                    startPos.Column += tabStr.Length;
                else if (i == lineCount - 1)
                    endPos.Column += tabStr.Length;
            }
            // The spans are recomputed from the moved anchors at the next Refresh.
            m_bDirty = true;
        }

        /// <summary>
        /// Builds one zero-length caret for each entry of _positions, on consecutive lines starting
        /// at the upper anchor's line. Dirty stays false so that Refresh does not run
        /// CalculateSpans, which would leave a multi-line MultiEditColumn selection with no spans.
        /// </summary>
        internal void SetMultiEditSelection(TextPos _p0, TextPos _p1, int _startLine, int[] _positions)
        {
            AnchorStart = new CursorPos(_p0);
            AnchorEnd   = new CursorPos(_p1);
            m_type      = eSelectionType.MultiEditColumn;
            Active      = true;
            m_bDirty    = false;

            int sLine, eLine;
            if (AnchorEnd.Line < AnchorStart.Line)
            {
                sLine = AnchorEnd.Line;
                eLine = AnchorStart.Line;
            }
            else
            {
                sLine = AnchorStart.Line;
                eLine = AnchorEnd.Line;
            }

            m_spans.Clear();
            for (int i=0; i < _positions.Length; ++i)
            {
                int line = sLine + i;
                int start = _positions[i];
                LineSpan span = new LineSpan(line, start, 0);
                m_spans.Add(span);
            }
        }

        /// <summary>
        /// Removes _length characters just before every caret and moves each caret back by that
        /// much; a caret at 10 with _length 3 deletes columns 7 to 9 and lands at 7. Afterwards
        /// each anchor takes the column of the caret on its own line.
        /// </summary>
        internal void IMEDeleteSegmentMulti(int _length)
        {
            Document doc = m_view.GetDocument();
            for (int i=0; i < m_spans.Count; ++i)
            {
                LineSpan span = m_spans[i];
                int col = span.Start - _length;
                doc.Delete(span.Line, col, _length);
                m_spans[i] = new LineSpan(span.Line, col, 0);
            }
            if (AnchorEnd.Line < AnchorStart.Line)
            {
                AnchorStart.Column = m_spans[m_spans.Count - 1].Start;
                AnchorEnd.Column = m_spans[0].Start;
            }
            else
            {
                AnchorStart.Column = m_spans[0].Start;
                AnchorEnd.Column = m_spans[m_spans.Count - 1].Start;
            }
        }

        /// <summary>
        /// Runs _editOp at every caret and moves each caret to the column it returns. The result is
        /// the new column of the caret on AnchorEnd's line, which is the first span when the
        /// selection runs upward and the last otherwise. AnchorStart takes the column of the caret
        /// on its own line.
        /// </summary>
        internal int ApplyMultiEditOperation(LineEditOperation _editOp, string _text)
        {
            int insertPos = 0;

            bool bMultiEditInverted = AnchorEnd.Line < AnchorStart.Line;
            for (int i = 0; i < m_spans.Count; ++i)
            {
                LineSpan span = m_spans[i];
                int endPos = _editOp(span.Line, span.Start, _text, true);
                if (bMultiEditInverted)
                {
                    if (i == 0)
                        insertPos = endPos;
                }
                else if (i == m_spans.Count - 1)
                    insertPos = endPos;

                m_spans[i] = new LineSpan(span.Line, endPos, 0);
            }

            int startpos;
            if (AnchorEnd.Line < AnchorStart.Line)
                startpos = m_spans[m_spans.Count - 1].Start;
            else
                startpos = m_spans[0].Start;
            AnchorStart.Column = startpos;

            return insertPos;
        }

        /// <summary>
        /// Hit test for a character position. A Line selection covers its first line from the start
        /// column (to the line end when more lines follow), its last line up to the end column, and
        /// every line between. A Column selection needs the position inside a span on that line.
        /// Span ends count as inside, and any other type returns false.
        /// </summary>
        internal bool CursorPosInSelection(int _charPos, int _line)
        {
            if (!IsValid())
                return false;

            int lineFrom, lineCount;
            GetLineRange(out lineFrom, out lineCount);

            if (_line >= lineFrom && _line < lineFrom + lineCount)
            {
                if (m_type == eSelectionType.Line)
                {
                    LineSpan s0 = m_spans[0];
                    LineSpan sN = m_spans[m_spans.Count - 1];

                    if (_line == s0.Line)
                    {
                        if (_charPos >= s0.Start && (m_spans.Count > 1 || _charPos <= s0.End))
                            return true;
                    }
                    else if (_line == sN.Line)
                    {
                        if (_charPos <= sN.End)
                            return true;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (m_type == eSelectionType.Column)
                {
                    foreach (LineSpan span in m_spans)
                    {
                        if (_line == span.Line && _charPos >= span.Start && _charPos <= span.End)
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
