/*
 * Holds the document as a list of line objects and applies the low-level edits for its owning
 * TextBuffer. Character edits, joins and splits refuse read-only lines; whole-line insertion and
 * deletion do not check the flag. While RecordEdits is true, each edit records an op on the
 * owner's edit stack that can replay it in either direction, and each edit widens the owner's
 * ChangeInfo range through LinesChanged. Undo and redo ops call back into these same methods,
 * which is why recording is switched off while they replay. A second constructor builds a copy
 * with no owner from any ITextSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace FendaRen.Text.TextBuffer
{
    public class TextSnapshot : ITextSnapshot
    {
        private List<TextSnapshotLine> m_lines;
        private TextBuffer m_owner;
        internal bool RecordEdits = true;

        //-------------------------
        public TextSnapshot( TextBuffer _owner, string _text )
        {
            m_owner = _owner;

            //-- create the initial set of lines from the text...
            IList<Span> lineSpans = LineParser.GetLineSpans( _text );
            m_lines = new List<TextSnapshotLine>( lineSpans.Count );
            int extent = 0;
            foreach( Span s in lineSpans )
            {
                // An empty span becomes an empty line, so blank lines are kept.
                string str = ( s.Length > 0 ) ? _text.Substring( s.Start, s.Length ) : "";
                m_lines.Add( new TextSnapshotLine( str ) );
                extent++;
            }

            // When the parser returns no spans, one empty line is added so the snapshot still has
            // a line to edit.
            if( lineSpans.Count == 0 )
            {
                m_lines.Add( new TextSnapshotLine( string.Empty ) );
            }
        }

        public TextSnapshot( ITextSnapshot _src )
        {
            m_owner = null;
            m_lines = new List<TextSnapshotLine>( _src.LineCount );
            foreach( var line in _src.Lines )
            {
                // Only the text is copied. Read-only flags, user data and fold info start at their
                // defaults.
                m_lines.Add( new TextSnapshotLine( line.GetText() ) );
            }
        }

        //---------------------
        // ITextSnapshot implementation

        public ITextBuffer TextBuffer
        {
            get { return m_owner; }
        }

        public IEnumerable<ITextSnapshotLine> Lines
        {
            get { return m_lines; }
        }

        public ITextSnapshotLine GetLine( int line )
        {
            // Out-of-range numbers return null instead of throwing; TextBuffer.DeleteLines relies
            // on this to skip missing lines.
            if( line >= 0 && line < m_lines.Count )
            {
                return m_lines[line];
            }
            return null;
        }

        public int LineCount
        {
            get { return m_lines.Count; }
        }

        public int Length
        {
            get { return 0; }
        }

        public int GetLineNumber( ITextSnapshotLine _lineObj )
        {
            // A linear search from the top that compares line objects. It returns -1 when the line
            // is not in this snapshot.
            return m_lines.IndexOf( ( TextSnapshotLine )_lineObj );
        }

        public int GetLineNumber( ITextSnapshotLine _lineObj, int _lineNumEstimate )
        {
            // Searches outward from the clamped estimate, comparing by reference. At each distance
            // it checks the lower index first, then the higher one, and returns -1 if the line is
            // not found. For example, with 10 lines and an estimate of 4, it checks 4, then 3 and
            // 5, then 2 and 6, and so on up to distance 6.
            int result = -1;
            int ln = _lineNumEstimate;
            if( ln < 0 )
            {
                ln = 0;
            }
            else if( ln >= LineCount )
            {
                ln = LineCount - 1;
            }

            if( ( object )m_lines[ ln ] == ( object )_lineObj )
            {
                return ln;
            }

            int minDist = 1;
            int maxDist = Math.Max( ln, LineCount - ln );
            // Keeps ln + minDist below LineCount.
            int maxAbove = LineCount - ln;
            for( ; minDist <= maxDist; minDist++ )
            {
                if( minDist <= ln && ( object )m_lines[ ln - minDist ] == ( object )_lineObj )
                {
                    result = ln - minDist;
                    break;
                }

                if( minDist < maxAbove && ( object )m_lines[ ln + minDist ] == ( object )_lineObj )
                {
                    result = ln + minDist;
                    break;
                }
            }
            return result;
        }

        public string GetText()
        {
            if ( m_lines.Count > 0 )
            {
                StringBuilder str = new StringBuilder();
                int i = 0;
                // AppendLine adds Environment.NewLine after every line except the last, so the
                // result has no trailing line break.
                for( ; i < m_lines.Count - 1; i++ )
                {
                    str.AppendLine( m_lines[ i ].GetText() );
                }
                str.Append( m_lines[ i ].GetText() );
                return str.ToString();
            }
            return string.Empty;
        }

        //---------------------------

        private void LinesChanged( int _lineFrom, int _lineCount, int _linesInserted = 0 )
        {
            TextChangeInfo info = m_owner.ChangeInfo;
            int lineTo = _lineFrom + _lineCount;
            if( info.LineFrom < 0 )
            {
                info.LineFrom = _lineFrom;
                info.LineTo = lineTo;
            }
            else
            {
                if( _lineFrom < info.LineFrom )
                {
                    info.LineFrom = _lineFrom;
                }

                if( _linesInserted > 0 )
                {
                    info.LineTo = Math.Max( info.LineTo + _linesInserted, lineTo );
                }
                else if( lineTo > info.LineTo )
                {
                    info.LineTo = lineTo;
                }
            }
        }

        internal void Delete( TextPos _pos, int _length )
        {
            if( _pos.Line >= m_lines.Count )
            {
                return;
            }

            TextSnapshotLine line = m_lines[ _pos.Line ];
            if( line.ReadOnly )
            {
                return;
            }

            int oldLength = line.Length;
            // The length is clipped to the end of the line, so a delete never reaches into the
            // next line. For example, deleting 10 at column 6 of an 8-char line removes 2.
            int delLength = oldLength - _pos.Column;
            if( _length > delLength )
            {
                _length = delLength;
            }

            if( _length > 0 )
            {
                string oldText = m_lines[ _pos.Line ].Delete( _pos.Column, _length );
                if( RecordEdits )
                {
                    // Recorded as an inverse insert of the removed text, so undo puts that text
                    // back.
                    TextEditOp delOp = new TextInsertOp( true, _pos.Line, _pos.Column, oldText );
                    m_owner.EditStack.RecordEdit( delOp );
                }
                LinesChanged( _pos.Line, 1 );
            }
        }

        internal void Insert( TextPos _pos, string _text )
        {
            TextSnapshotLine line = m_lines[ _pos.Line ];
            if( line.ReadOnly )
            {
                return;
            }

            // The insert is recorded before the line changes. PushInsert may fold it into the
            // current typing run.
            if( RecordEdits )
            {
                m_owner.EditStack.PushInsert( _pos, _text );
            }
            line.Insert( _pos.Column, _text );
            LinesChanged( _pos.Line, 1 );
        }

        internal void JoinLines( int _line0 )
        {
            TextSnapshotLine line0 = m_lines[ _line0 ];
            TextSnapshotLine line1 = m_lines[ _line0 + 1 ];
            if( line0.ReadOnly || line1.ReadOnly )
            {
                return;
            }

            // The join is recorded as an inverse split at line0's old length, so undo splits at
            // exactly the join point.
            int initLength = line0.Length;
            line0.Insert( line0.Length, line1.GetText() );
            // The event fires before removal, while the removed line object is still in the list.
            m_owner.RaiseLineDeletedEvent( _line0 + 1, new ITextSnapshotLine[] { m_lines[ _line0 + 1 ] } );
            m_lines.RemoveAt( _line0 + 1 );

            if( RecordEdits )
            {
                TextEditOp joinEditOp = new LineSplitOp( true, _line0, initLength );
                m_owner.EditStack.RecordEdit( joinEditOp );
            }
            LinesChanged( _line0, 1 );
        }

        internal void SplitLine( int _line, int _position )
        {
            TextSnapshotLine line = m_lines[ _line ];
            if( line.ReadOnly )
            {
                return;
            }

            TextSnapshotLine splitLine = line.Split( _position );
            m_lines.Insert( _line + 1, splitLine );
            if( RecordEdits )
            {
                TextEditOp splitEditOp = new LineSplitOp( false, _line, _position );
                m_owner.EditStack.RecordEdit( splitEditOp );
            }
            // Lines _line and _line+1 are marked as changed, with one line inserted.
            LinesChanged( _line, 2, 1 );
        }

        internal void DeleteLines( int _lineStart, int _count )
        {
            if( RecordEdits )
            {
                // The text is captured before removal so the inverse op can restore it. Read-only
                // lines are not checked here; TextBuffer.DeleteLines filters them out before
                // calling.
                string[] text = new string[ _count ];
                for( int i = 0; i < _count; i++ )
                {
                    text[ i ] = m_lines[ i + _lineStart ].GetText();
                }
                TextEditOp deleteOp = new LineInsertOp( true, _lineStart, text );
                m_owner.EditStack.RecordEdit( deleteOp );
            }

            // Listeners receive the line objects themselves before they leave the list.
            m_owner.RaiseLineDeletedEvent( _lineStart, m_lines.GetRange( _lineStart, _count ).ToArray() );

            m_lines.RemoveRange( _lineStart, _count );
            LinesChanged( _lineStart, 1 );
        }

        internal void InsertLines( int _line, IList<string> _lines )
        {
            if( RecordEdits )
            {
                // ToArray gives the op its own array, so later changes to the caller's list do not
                // affect undo.
                TextEditOp insertOp = new LineInsertOp( false, _line, _lines.ToArray() );
                m_owner.EditStack.RecordEdit( insertOp );
            }
            TextSnapshotLine[] linesTemp = new TextSnapshotLine[ _lines.Count ];
            for( int i = 0; i < _lines.Count; i++ )
            {
                linesTemp[ i ] = new TextSnapshotLine( _lines[ i ] );
            }
            m_lines.InsertRange( _line, linesTemp );
            // The inserted count also pushes down the end of any range already recorded.
            LinesChanged( _line, _lines.Count, _lines.Count );
        }
    }
} // namespace FendaRen.Text.TextBuffer
