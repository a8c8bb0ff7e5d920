/*
 * Refers to a run of characters in a shared CharBuffer by start and length, without copying text,
 * and GetText reads that run out on demand. The split methods cut at an offset measured from the
 * piece's own start and return new pieces over the same buffer. When the cut falls on either end,
 * they return the piece itself or null, so no empty piece is created.
 */
using System;

namespace FendaRen.Text.TextBuffer2
{
    public class Piece
    {
        CharBuffer m_source;
        Span m_span;

        public Piece(CharBuffer _source, Span _span)
        { 
            m_source = _source;
            m_span = _span;
        }

        public string GetText()
        {
            return m_source.GetSpan(m_span.Start, m_span.Length);
        }

        /// <summary>
        /// With Start 10, Length 6 and _pos 4, the left part is Start 10, Length 4.
        /// </summary>
        public Piece SplitLeft(int _pos)
        {
            if (_pos == 0)
            {
                return null;
            }

            if (_pos == Length)
            {
                return this;
            }

            return new Piece(m_source, new Span(Start, _pos));
        }
        
        /// <summary>
        /// The same example gives a right part of Start 14, Length 2.
        /// </summary>
        public Piece SplitRight(int _pos)
        {
            if (_pos == 0)
            {
                return this;
            }
            
            if (_pos == Length)
            {
                return null;
            }

            return new Piece(m_source, new Span(Start + _pos, Length - _pos));
        }
        
        /// <summary>
        /// Returns both halves together with the same null rules; index 0 holds the left part.
        /// </summary>
        public Piece[] Split(int _pos)
        {
            Piece[] pieces = new Piece[2];

            if (_pos == 0)
            {
                pieces[0] = null;
                pieces[1] = this;
            }
            else if (_pos == Length)
            {
                pieces[0] = this;
                pieces[1] = null;
            }
            else
            {
                pieces[0] = new Piece(m_source, new Span(Start, _pos));
                pieces[1] = new Piece(m_source, new Span(Start + _pos, Length-_pos));
            }

            return pieces;
        }

        public int Start
        {
            get { return m_span.Start; }
        }
        
        public int Length
        { 
            get { return m_span.Length; }
        }

        public int End
        {
            get { return m_span.End; }
        }
    }
}
