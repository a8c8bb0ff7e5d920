/*
 * Collects consecutive typed insertions on one line into a single insert op for the undo stack.
 * Append accepts text only while the fixed ten-char array has room and the text starts exactly at
 * the current end of the run. Otherwise it returns false, and the caller starts a new group. Flush
 * turns the buffered run into one TextInsertOp at the run's start and empties the buffer.
 */
using System;
using System.Collections.Generic;

namespace FendaRen.Text.TextBuffer
{
    //================================================================================
    internal class InsertBuffer
    {
        private const int kDefaultBufferSize = 10;
        private char[]  m_buffer;
        private int     m_maxSize;
        private int     m_size;
        private TextPos m_insertPos;

        //----------------------------

        public InsertBuffer()
        {
            m_buffer = new char[ kDefaultBufferSize ];
            m_maxSize = kDefaultBufferSize;
            m_size = 0;
            // Line and column -1 mean no run has started; the first Append into an empty buffer
            // replaces them.
            m_insertPos = new TextPos( -1, -1 );
        }

        public bool IsEmpty()
        {
            return m_size == 0;
        }

        public int Length
        {
            get { return m_size; }
        }

        public TextPos GetEndPos()
        {
            int line = m_insertPos.Line;
            // The end is the start column plus the buffered length. For example, a run that begins
            // at column 4 and holds 3 chars ends at column 7. This works because every run stays
            // on one line.
            int col = m_insertPos.Column + Length;
            return new TextPos( line, col );
        }

        public bool Append( string _text, TextPos _pos )
        {
            // The array never grows, so any single text longer than ten chars is rejected, even
            // when the buffer is empty.
            if( ( m_size + _text.Length ) <= m_maxSize )
            {
                bool bOK = false;
                if( m_size == 0 )
                {
                    m_insertPos = _pos;
                    bOK = true;
                }
                else if( ( _pos.Line == m_insertPos.Line ) && ( _pos.Column == ( m_insertPos.Column + m_size ) ) )
                {
                    // A non-empty buffer accepts text only when it lands on the same line, exactly
                    // where the run ends.
                    bOK = true;
                }

                if( bOK )
                {
                    _text.CopyTo( 0, m_buffer, m_size, _text.Length );
                    m_size += _text.Length;
                    return true;
                }
            }
            return false;
        }

        public TextEditOp Flush()
        {
            string text = new string( m_buffer, 0, m_size );
            TextEditOp op = new TextInsertOp( false, m_insertPos.Line, m_insertPos.Column, text );
            // Only the size is reset. The stored start position is overwritten by the next Append
            // into the empty buffer.
            m_size = 0;
            return op;
        }
    }

} // namespace FendaRen.Text.TextBuffer
