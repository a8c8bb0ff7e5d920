/*
 * Append-only character store that returns Piece records pointing at spans of its own array.
 * m_position is the next write index and m_size is the array capacity. Append copies text in at
 * m_position and doubles the capacity whenever the text would not fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRen.Text.TextBuffer2
{
    public class CharBuffer
    {
        private char[] m_buffer;
        private int m_size;
        private int m_position;

        //----------------------------

        public CharBuffer( string _source )
        {
            m_buffer = new char[ _source.Length ];
            _source.CopyTo( 0, m_buffer, 0, _source.Length );
            m_size = _source.Length;
            // The source fills the array exactly, so the first Append always grows it.
            m_position = m_size;
        }

        public CharBuffer()
        {
            // An empty buffer starts with 4096 chars of capacity and nothing written.
            m_buffer = new char[ 4096 ];
            m_size = m_buffer.Length;
            m_position = 0;
        }
            
        public Piece Append( string _text )
        {
            int requiredSize = m_position + _text.Length;
            if( requiredSize > m_size )
            {
                Resize( requiredSize );
            }

            int start = m_position;
            int textLength = _text.Length;
            _text.CopyTo( 0, m_buffer, start, textLength );
            m_position += textLength;

            return new Piece( this, new Span( start, textLength ) );
        }

        public string GetSpan( int _start, int _length )
        {
            return new string( m_buffer, _start, _length );
        }

        private void Resize( int _size )
        {
            int oldSize = m_size;
            char[] oldBuffer = m_buffer;

            while( m_size < _size )
            {
                // The capacity doubles until it covers the request; for example, 4096 needing 5000
                // becomes 8192. Max with 1 lets a zero-length array (from an empty source) start
                // growing instead of staying at 0.
                m_size = Math.Max( m_size * 2, 1 );
            }

            m_buffer = new char[ m_size ];
            Array.Copy( oldBuffer, m_buffer, oldSize );
        }
    }
}
