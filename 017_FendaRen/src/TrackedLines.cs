/*
 * Keeps a set of id-tagged lines and their line numbers up to date as the buffer changes. Each
 * entry is keyed by its snapshot line object, which identifies the line across edits, and caches
 * the last known number. Deletions come in through LinesDeleted and line shifts through
 * LinesChanged; both only update entries and raise a flag. GetChanges hands out the current
 * id/number list once and then clears the flag. DocumentTextReplaced rebinds the entries by number
 * after the whole text is swapped.
 */
using System.Collections.Generic;
using FendaRen.Text;

namespace FendaRen
{
    // Tracks a subset of lines so that their line numbers stay correct across edits
    internal class TrackedLines
    {
        public class LineRef
        {
            public int LineNumber;
            public int Id;
            public ITextSnapshotLine LineObj;
            public LineRef(int _lineNum, int _id, ITextSnapshotLine _lineObj)
            {
                LineNumber = _lineNum;
                Id = _id;
                LineObj = _lineObj;
            }
        }

        // Maintained line number trackers
        Dictionary<ITextSnapshotLine, LineRef>  m_trackedLines;
        Document                                m_document;
        /// <summary>
        /// Raised when a tracked number changes or an entry is deleted, and cleared by GetChanges.
        /// </summary>
        bool                                    m_bChanged;

        public TrackedLines(Document _doc)
        {
            m_document = _doc;
            m_trackedLines = new Dictionary<ITextSnapshotLine, LineRef>();
        }

        /// <summary>
        /// Replaces all entries; ids whose line number is out of range are dropped by Add without
        /// notice.
        /// </summary>
        public void Set(List<LineId> _trackLines)
        {
            m_trackedLines.Clear();
            
            // Register lines
            foreach (LineId lineId in _trackLines)
                Add(lineId);
        }

        /// <summary>
        /// Returns false for a number outside the current snapshot. A second id on the same line
        /// object overwrites the first, because the line object is the key.
        /// </summary>
        public bool Add(LineId _lineId)
        {
            ITextSnapshot snapshot = m_document.TextBuffer.CurrentSnapshot;
            int lineNum = _lineId.LineNum;

            if (lineNum >= 0 && lineNum < snapshot.LineCount)
            {
                ITextSnapshotLine line = snapshot.GetLine(lineNum);
                
                // WARNING: May already be added here, ok to update the info though for some reason..
                LineRef lineRef  = new LineRef(lineNum, _lineId.Id, line);
                m_trackedLines[line] = lineRef;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the first entry with the id. Returning right after the removal stops the loop
        /// from going on over a modified dictionary. Removing an entry here does not raise the
        /// changed flag.
        /// </summary>
        public bool Remove(int _id)
        {
            foreach (KeyValuePair<ITextSnapshotLine, LineRef> kvPair in m_trackedLines)
            {
                if (kvPair.Value.Id == _id)
                {
                    m_trackedLines.Remove(kvPair.Key);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the entries whose line objects were deleted, and raises the flag only if at least
        /// one was.
        /// </summary>
        public void LinesDeleted(ITextSnapshotLine[] _lines)
        {
            bool bChanged = false;
            foreach (ITextSnapshotLine obj in _lines)
            {
                bChanged |= m_trackedLines.Remove(obj);
            }

            m_bChanged = m_bChanged || bChanged;
        }

        public void LinesChanged(TextChangeInfo _change)
        {
            // Check all lines whose line number will have changed and adjust accordingly
            if (_change.LineDelta != 0)
            {
                int changeFrom = _change.LineFrom;
                int changeTo = _change.LineTo;

                // Everything within this range's line number path has changed
                foreach (LineRef lineRef in m_trackedLines.Values)
                {
                    int change = lineRef.LineNumber;
                    if (change >= changeFrom)
                        change += _change.LineDelta;

                    int lineNum = m_document.TextBuffer.CurrentSnapshot.GetLineNumber(lineRef.LineObj, change);
                    if (lineNum != lineRef.LineNumber)
                    {
                        lineRef.LineNumber = lineNum;
                        m_bChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when nothing has changed since the last call.
        /// </summary>
        public List<LineId> GetChanges()
        {
            if (m_bChanged)
            {
                m_bChanged = false;

                // Fetch all changes and collate into LineId structs
                List<LineId> lineIds = new List<LineId>(m_trackedLines.Count);
                foreach (LineRef lineRef in m_trackedLines.Values)
                {
                    lineIds.Add(new LineId(lineRef.LineNumber, lineRef.Id));
                }

                return lineIds;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds every entry from its cached number against the current snapshot's line objects;
        /// numbers that are now past the end are dropped by Add.
        /// </summary>
        public void DocumentTextReplaced()
        {
            if (m_trackedLines.Count > 0)
            {
                List<LineId> lineIds = new List<LineId>(m_trackedLines.Count);
                foreach (LineRef lineRef in m_trackedLines.Values)
                {
                    lineIds.Add(new LineId(lineRef.LineNumber, lineRef.Id));
                }
                Set(lineIds);
                m_bChanged = true;
            }
        }
    }
}
