/*
 * One line of snapshot text, with a read-only flag, fold info and an opaque user data slot. The
 * internal edit methods replace the string and clear the user data, so any value cached on the
 * line is dropped whenever its text changes. Fold info and the read-only flag are left as they
 * are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRen.Text.TextBuffer
{
    public class TextSnapshotLine : ITextSnapshotLine
    {
        private string m_text;
        private object m_userData;
        private bool m_bReadOnly;

        //--------------------------

        public TextSnapshotLine( string _text )
        {
            m_text = _text;
        }
        
        //--------------------------
        // ITextSnapshotLine implementation

        public string GetText()
        {
            return m_text;
        }

        public object UserData
        {
            get => m_userData;
            set => m_userData = value;
        }

        public FoldInfo FoldInfo { get; set; }

        public int Length
        {
            get { return m_text.Length; }
        }

        public bool ReadOnly
        {
            get { return m_bReadOnly; }
            set { m_bReadOnly = value; }
        }

        //--------------------------
        // Buffer impl methods

        internal string Delete( int _pos, int _length )
        {
            // Substring throws when the range runs past the line; TextSnapshot.Delete clips the
            // length first.
            string str = m_text.Substring( _pos, _length );
            m_text = m_text.Remove( _pos, _length );
            m_userData = null;
            return str;
        }

        internal void Insert( int _pos, string _text )
        {
            m_text = m_text.Insert( _pos, _text );
            m_userData = null;
        }

        // remove text from the end of this line and start a new one (user has hit enter)
        internal TextSnapshotLine Split( int _pos )
        {
            // At or past the end, this line is left unchanged (user data included) and a new empty
            // line is returned.
            if( _pos >= Length )
            {
                // split at end of line
                return new TextSnapshotLine( string.Empty );
            }

            // The tail from _pos moves to the new line, and this line keeps the head.
            string str = m_text.Substring( _pos, m_text.Length - _pos );               
            m_text = m_text.Remove( _pos );
            m_userData = null;
            return new TextSnapshotLine( str );
        }
    }
} // namespace FendaRen.Text.TextBuffer
