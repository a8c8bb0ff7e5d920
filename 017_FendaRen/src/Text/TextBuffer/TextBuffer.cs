/*
 * Public editing surface over one live TextSnapshot, with an undo/redo TextEditStack bound to that
 * same snapshot. Each edit call forwards to the snapshot, which applies the change, records an op
 * on the stack while RecordEdits is on, and widens the dirty line range in ChangeInfo; the buffer
 * then sets its own modified flag. Callers open or extend an undo group with BeginEdit before
 * editing, and poll GetChangeInfo to collect and reset the changed range along with the net change
 * in line count. Undo and Redo turn recording off while ops replay, so the replayed edits are not
 * pushed again as new history.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

namespace FendaRen.Text.TextBuffer
{
    public class TextBuffer : ITextBuffer
    {
        private TextSnapshot _currentSnapshot;

        public WeakEvent<LinesDeletedCallback> OnLinesDeleted
        {
            get;
            set;
        }

        private TextEditStack m_editStack;
        /// <summary>
        /// Shared with the snapshot, which widens LineFrom and LineTo on each change. GetChangeInfo
        /// hands this instance out and swaps in a fresh one.
        /// </summary>
        internal TextChangeInfo ChangeInfo;
        /// <summary>
        /// Line count at the previous GetChangeInfo call that reported a change; it is used to
        /// compute LineDelta.
        /// </summary>
        private int m_lastLineCount;
        private bool m_bModified;

        //----------------------------------------

        public ITextSnapshot CurrentSnapshot
        {
            get { return _currentSnapshot; }
        }

        internal TextEditStack EditStack
        {
            get { return m_editStack; }
        }

        public void MarkNewGroup( int line, int column )
        {
            // Goes through RecordEdit, so any buffered typing is first committed as its own group.
            // The marker then starts the next group instead of merging with the typed text.
            m_editStack.RecordEdit( new MarkImeTextBoundaryOp( line, column ) );
        }

        public TextBuffer( string _text, int _undoStackLimit = -1 )
        {
            _currentSnapshot = new TextSnapshot( this, _text );
            // The stack replays undo ops against this snapshot, so it must be the same instance
            // that edits are applied to.
            m_editStack = new TextEditStack( _currentSnapshot, _undoStackLimit );
            ChangeInfo = new TextChangeInfo();
            m_lastLineCount = _currentSnapshot.LineCount;
            // An undo limit of 0 disables the stack. Recording is switched off so the snapshot
            // never builds ops for it.
            if( !m_editStack.Enabled )
            {
                _currentSnapshot.RecordEdits = false;
            }
        }

        public bool Modified
        {
            get { return m_bModified; }
        }

        public bool UndoAvailable
        {
            get { return m_editStack.CanUndo(); }
        }

        public bool RedoAvailable
        {
            get { return m_editStack.CanRedo(); }
        }

        public void MarkCurrentStateAsOriginal()
        {
            if( m_editStack != null )
            {
                m_editStack.MarkCurrentStateAsOriginal();
            }
        }

        public TextChangeInfo GetChangeInfo()
        {
            // Returns null when Changed reports nothing new. Otherwise it returns the accumulated
            // info with LineDelta filled in (for example, 40 lines at the last report and 42 now
            // gives 2) and starts a fresh record.
            if( ChangeInfo.Changed() )
            {
                TextChangeInfo info = ChangeInfo;
                int lineCount = _currentSnapshot.LineCount;
                info.LineDelta = lineCount - m_lastLineCount;
                m_lastLineCount = lineCount;
                ChangeInfo = new TextChangeInfo();
                return info;
            }
            return null;
        }


        public void SetPaused( bool value )
        {
            // While paused, edits are applied but no ops are recorded, so they cannot be undone.
            // Undo and Redo set RecordEdits back to true after replaying.
            _currentSnapshot.RecordEdits = !value;
        }

        //----------------------------------------
        // Text insertion / deletion services

        public void Insert( TextPos position, string text )
        {
            // The snapshot ignores inserts on read-only lines, but the modified flag is set either
            // way.
            _currentSnapshot.Insert( position, text );
            m_bModified = true;
        }

        public void Delete( TextPos position, int length )
        {
            _currentSnapshot.Delete( position, length );
            m_bModified = true;
        }

        public void Replace( TextPos position, int length, string replaceText )
        {
        }

        //----

        // line joins, splits, deletes and inserts need to be checked to make sure we're 
        // not trying to edit the readonly regions...
        public void JoinLines( int _lineA )
        {
            // An empty, writable line on either side is removed as a whole line instead of being
            // joined; a real join needs both lines writable. GetLine returns null past the last
            // line, and the exception that follows is caught and printed here.
            try
            {
                ITextSnapshotLine line0 = _currentSnapshot.GetLine( _lineA );
                ITextSnapshotLine line1 = _currentSnapshot.GetLine( _lineA + 1 );
                if( line0.Length == 0 && !line0.ReadOnly )
                {
                    _currentSnapshot.DeleteLines( _lineA, 1 );
                }
                else if( line1.Length == 0 && !line1.ReadOnly )
                {
                    _currentSnapshot.DeleteLines( _lineA + 1, 1 );
                }
                else
                {
                    _currentSnapshot.JoinLines( _lineA );
                }
                m_bModified = true;
            }
            catch( Exception e )
            {
                YYDebug.PrintException( "Can't join lines", e );
            }
        }

        public void SplitLine( int _line, int _position )
        {
            // Splitting at column 0 inserts an empty line above, and splitting at or past the end
            // inserts one below. In both cases the existing line object, including its user data,
            // stays untouched; only a mid-line split cuts the text.
            if( _position <= 0 )
            {
                string[] a = { string.Empty };
                _currentSnapshot.InsertLines( _line, a );
            }
            else if( _position >= _currentSnapshot.GetLine( _line ).Length )
            {
                string[] a = { string.Empty };
                _currentSnapshot.InsertLines( _line + 1, a );
            }
            else
            {
                _currentSnapshot.SplitLine( _line, _position );
            }
            m_bModified = true;
        }

        // ok to specify readonly lines to delete, but they will not be deleted (clock and echo can have many lines added to them and may
        // result in the editor trying to delete lines in the readonly area).
        public void DeleteLines( int _lineStart, int _count )
        {
            // readOnlyStart is where the current run of writable lines begins, and readWriteCount
            // is its length. Each run is deleted as soon as a read-only line ends it.
            int readOnlyStart = _lineStart;
            int readWriteCount = 0;
            for( int line = _lineStart; line < _lineStart+_count; line++ )
            {
                ITextSnapshotLine lineObj = _currentSnapshot.GetLine( line );
                // Lines past the end come back as null and are skipped.
                if( lineObj != null )
                {
                    if( lineObj.ReadOnly )
                    {
                        if( readWriteCount > 0 )
                        {
                            _currentSnapshot.DeleteLines( readOnlyStart, readWriteCount );
                            line -= readWriteCount;
                            _count -= readWriteCount;
                        }
                        readOnlyStart = line+1;
                        readWriteCount = 0;
                    }
                    else
                    {
                        readWriteCount++;
                    }
                }
            }

            if( readWriteCount > 0 )
            {
                _currentSnapshot.DeleteLines( readOnlyStart, readWriteCount );
            }

            m_bModified = true;
        }

        public void InsertLines( int _line, IList<string> _lines )
        {
            _currentSnapshot.InsertLines( _line, _lines );
            m_bModified = true;
        }

        //----

        public void BeginEdit( TextEditInfo _info )
        {
            m_editStack.BeginEdit( _info );
        }

        public TextEditGroup Undo()
        {
            // With undo disabled, Undo and Redo return null and leave the text alone.
            if( m_editStack.Enabled )
            {
                // Recording is off during replay, so the inverse edits the ops perform are not
                // pushed back onto the stack.
                _currentSnapshot.RecordEdits = false;
                var editGroup = m_editStack.Undo();
                _currentSnapshot.RecordEdits = true;
                // The buffer counts as unmodified only when the undo head is back at the saved
                // state and that state is still in the history.
                m_bModified = !m_editStack.UndoneToStart();
                return editGroup;
            }
            return null;
        }

        public TextEditGroup Redo()
        {
            if( m_editStack.Enabled )
            {
                _currentSnapshot.RecordEdits = false;
                var editGroup = m_editStack.Redo();
                _currentSnapshot.RecordEdits = true;
                m_bModified = !m_editStack.UndoneToStart();
                return editGroup;
            }
            return null;
        }

        internal void RaiseLineDeletedEvent( int _lineFrom, ITextSnapshotLine[] _deletedLines )
        {
            // The event is raised only when a WeakEvent container has been assigned to
            // OnLinesDeleted.
            if( OnLinesDeleted != null )
            {
                OnLinesDeleted.Throw( new LinesDeletedArgs( _lineFrom, _deletedLines ) );
            }
        }

        public ITextSnapshot GetSnapshotCopy()
        {
            // The copy has no owner and copies only each line's text; read-only flags, user data
            // and fold info are not carried over.
            return new TextSnapshot( (ITextSnapshot)_currentSnapshot ); 
        }
    }

} // namespace FendaRen.Text.TextBuffer
