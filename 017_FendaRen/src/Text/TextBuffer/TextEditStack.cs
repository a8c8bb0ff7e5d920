/*
 * Undo/redo history for one TextSnapshot, kept as a list of TextEditGroup entries, with m_undoHead
 * counting how many of them are currently applied. BeginEdit opens a group, or keeps the open one
 * when both it and the new edit are appendable. The snapshot then feeds ops in through PushInsert
 * and RecordEdit, and appendable typing collects in an InsertBuffer. A group is committed when the
 * next group begins or when Undo runs, and committing also turns buffered typing into one insert
 * op. Undo replays a group's ops backwards in inverse form and Redo replays them forwards, while
 * m_undoOriginalState tracks the saved position for the modified check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRen.Text.TextBuffer
{
    //================================================================================
    internal class TextEditStack
    {
        private TextSnapshot    m_owner;
        private InsertBuffer    m_insertBuffer;

        private int             m_undoHead;         // head of the undo/redo stack
        private int             m_undoOriginalState;// original state (for file save)
        /// <summary>
        /// -1 means unbounded, 0 disables undo, and any other value caps how many groups are kept.
        /// </summary>
        private int             m_undoStackLimit = -1;  // number of undo/redo levels

        private TextEditInfo                    m_editInfo;
        private List<TextEditGroup>             m_editList;
        /// <summary>
        /// Set when the saved state has been dropped off the front of the list.
        /// MarkCurrentStateAsOriginal clears it.
        /// </summary>
        private bool                            m_bUndoStackTruncated;
        /// <summary>
        /// The group receiving ops. Its ops stay in m_opList until EndGroup copies them into it.
        /// </summary>
        private TextEditGroup                   m_activeGroup;
        private List<TextEditOp>                m_opList;

        public bool Enabled
        {
            get { return m_undoStackLimit != 0; }
        }

        public bool UndoneToStart()
        {
            // Once the saved state has been dropped with the oldest groups, it can no longer be
            // reached by undo.
            return Enabled && ( !m_bUndoStackTruncated ) && ( m_undoHead == m_undoOriginalState );
        }

        //--------------------------------

        public TextEditStack( TextSnapshot _buffer, int _undoStackLimit )
        {
            m_owner = _buffer;
            m_insertBuffer = new InsertBuffer();
            m_undoHead = m_undoOriginalState = 0;
            m_undoStackLimit = _undoStackLimit;

            m_editList = new List<TextEditGroup>();
            m_activeGroup = null;
            m_opList = new List<TextEditOp>();
        }

        // used when we save - after this any has been undone, any edit will mark a state as modified
        // (modifying a line that has been edited, etc)
        public void MarkCurrentStateAsOriginal()
        {
            m_bUndoStackTruncated = false;
            if( m_activeGroup == null )
            {
                // With no open group, the saved state is simply the current head.
                m_undoOriginalState = m_undoHead;
            }
            else
            {
                // An open group becomes the next entry once it is committed, so the saved state is
                // placed one past the head to count that group as applied.
                m_undoOriginalState = m_undoHead + 1;
            }
        }

        public void BeginEdit( TextEditInfo _info )
        {
            m_editInfo = _info;
            // A new group starts when none is open, or when either the open group or the new edit
            // is not appendable. Two appendable edits in a row share one group.
            if( ( m_activeGroup == null ) || ( ( m_activeGroup.EditInfo.Appendable == false ) || ( _info.Appendable == false ) ) )
            {
                BeginGroup( _info );
            }
        }

        private void BeginGroup( TextEditInfo _info )
        {
            // Redo entries are removed before the previous group is committed, so new edits always
            // branch from the current head.
            ClearRedo();
            EndGroup();
            m_activeGroup = new TextEditGroup( _info );
            m_opList.Clear();
        }

        private void ClearRedo()
        {
            if( m_undoHead < m_editList.Count )
            {
                m_editList.RemoveRange( m_undoHead, m_editList.Count - m_undoHead );
            }
        }

        private void EndGroup()
        {
            if( m_activeGroup != null )
            {
                // check the insert buffer that it has content or is empty
                FlushInsertBuffer();

                // A group that received no ops is discarded rather than stored.
                if( m_opList.Count > 0 )
                {
                    m_activeGroup.EditOps = m_opList.ToArray();
                    m_opList.Clear();
                    // With undo disabled, the collected ops are thrown away.
                    if( m_undoStackLimit == 0 )
                    {
                        m_activeGroup = null;
                        return;
                    }
                    // When the limit is reached the oldest group is dropped; if the saved state
                    // is dropped with it, the stack is marked as truncated.
                    if( m_undoStackLimit != -1 && m_editList.Count >= m_undoStackLimit )
                    {
                        // For example, with a limit of 3, three stored groups and a saved state of
                        // 1: the oldest group is removed, the saved state becomes 0, and adding
                        // the new group leaves the head at 3. The next commit drops the saved
                        // state to -1 and marks the history as truncated.
                        m_editList.RemoveAt( 0 );
                        if( --m_undoOriginalState < 0 )
                            m_bUndoStackTruncated = true;
                    }
                    m_editList.Add( m_activeGroup );
                    // The head moves to the end, because redo entries were cleared when the group
                    // began.
                    m_undoHead = m_editList.Count;
                }
            }
            m_activeGroup = null;
        }

        private void FlushInsertBuffer()
        {
            if( !m_insertBuffer.IsEmpty() )
            {
                // Before the buffered run becomes an op, the group's cursor end is set to the end
                // of that run.
                m_activeGroup.EditInfo.CursorEnd = m_insertBuffer.GetEndPos();
                PushEdit( m_insertBuffer.Flush() );
            }
        }

        private void PushEdit( TextEditOp _op )
        {
            // Ops that arrive with no open group are dropped.
            if( m_activeGroup != null )
            {
                m_opList.Add( _op );
            }
        }

        //----

        public void PushInsert( TextPos _pos, string _text )
        {
            if( m_activeGroup != null )
            {
                // Appendable typing is merged into the buffer; any other insert becomes its own op
                // straight away.
                if( m_activeGroup.EditInfo.Appendable )
                {
                    if( !m_insertBuffer.Append( _text, _pos ) )
                    {
                        // When the text does not fit or is not contiguous, the current group is
                        // committed (which flushes the buffer) and a new group starts with the
                        // latest edit info. The text then begins a fresh run in the empty buffer.
                        BeginGroup( m_editInfo );
                        m_insertBuffer.Append( _text, _pos );
                    }
                }
                else
                {
                    TextEditOp insertOp = new TextInsertOp( false, _pos.Line, _pos.Column, _text );
                    PushEdit( insertOp );
                }
            }
        }
 
        // meant to be used externally for individual edit ops
        public void RecordEdit( TextEditOp _op )
        {
            // Buffered typing must come before this op in the history. A non-empty buffer
            // therefore closes the group (flushing the typing first), and a new group is started
            // to receive the op.
            if( !m_insertBuffer.IsEmpty() )
            {
                BeginGroup( m_editInfo );
            }
            PushEdit( _op );
        }

        public TextEditGroup Undo()
        {
            // Committing the open group first means pending ops are undone together as one group.
            EndGroup();

            if( m_undoHead > 0 )
            {
                var group = m_editList[ --m_undoHead ];
                System.Console.WriteLine( "Undo:opCount:{0}", group.EditOps.Length );
                // Ops run from last to first with redo set to false, so each one applies its
                // inverse in reverse order of how they were recorded.
                for( int i = group.EditOps.Length - 1; i >= 0; i-- )
                {
                    group.EditOps[ i ].Execute( m_owner, false );
                    System.Console.WriteLine( group.EditOps[i].ToString() );
                }
                return group;
            }
            return null;
        }

        public TextEditGroup Redo()
        {
            if( m_undoHead < m_editList.Count )
            {
                var group = m_editList[ m_undoHead++ ];
                System.Console.WriteLine( "Redo:opCount:{0}", group.EditOps.Length);
                for( int i = 0; i < group.EditOps.Length; i++ )
                {
                    group.EditOps[ i ].Execute( m_owner, true );
                    System.Console.WriteLine( group.EditOps[ i ].ToString() );
                }
                return group;
            }
            else
            {
                return null;
            }
        }

        internal bool CanUndo()
        {
            // Undo counts as available while ops are waiting in the open group or the buffer,
            // because Undo commits them before stepping back.
            return ( m_undoHead > 0 ) || ( m_opList.Count != 0 ) || !m_insertBuffer.IsEmpty();
        }

        internal bool CanRedo()
        {
            return m_undoHead < m_editList.Count;
        }
    }

} // namespace FendaRen.Text.TextBuffer
