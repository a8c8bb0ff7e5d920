/*
 * Concrete undo ops for character insertion, whole-line insertion and line splitting. Each op can
 * also act as its own inverse: the inverse flag turns an insert into a delete, a line insert into
 * a line delete, and a split into a join. Execute applies the adding form when the inverse flag
 * differs from the redo flag and the removing form otherwise, so the same op both undoes and
 * redoes itself. Every op works by calling TextSnapshot's edit methods.
 */
using FendaRen.Text.TextBuffer;

namespace FendaRen.Text
{
    public class TextInsertOp : TextEditOp
    {
        public int Pos;
        public string Text;
        
        public TextInsertOp( bool _bInverse, int _line, int _pos, string _text ) : base( _line, _bInverse )
        {
            Pos = _pos;
            Text = _text;
        }

        public override void Execute( TextSnapshot _buffer, bool _bRedo )
        {
            TextPos textPos = new TextPos( Line, Pos );
            // A plain insert inserts on redo and deletes on undo. An inverse op recorded for a
            // delete reinserts its text on undo and deletes it again on redo.
            if( m_bInverse != _bRedo )
            {
                _buffer.Insert( textPos, Text );
            }
            else
            {
                // The amount removed is the length of the recorded text, starting at Pos.
                _buffer.Delete( textPos, Text.Length );
            }
        }

        public override TextPos GetEndPos()
        {
            // For a delete, the end is the deletion point itself; for an insert, it is just past
            // the inserted text.
            if( m_bInverse )
            {
                return new TextPos( Line, Pos );
            }
            else
            {
                return new TextPos( Line, Pos + Text.Length );
            }
        }

        public override TextPos GetStartPos()
        {
            // Start and end are swapped for a delete, so its start lies after the removed text.
            if( !m_bInverse )
            {
                return new TextPos( Line, Pos );
            }
            else
            {
                return new TextPos( Line, Pos + Text.Length );
            }
        }

        public override string ToString()
        {
            string name = ( m_bInverse ) ? "Text Delete" : "Text Insert";
            return string.Format( "{0}:Line:{1} Pos:{2} Len:{3}", name, Line, Pos, Text.Length );
        }
    }

    //================================================================================
    internal class LineInsertOp : TextEditOp
    {
        public string[] TextLines;

        //--------------------------------

        public LineInsertOp( bool _bInverse, int _line, string[] _lines ) : base( _line, _bInverse )
        {
            TextLines = _lines;
        }

        //--------------------------------

        public override void Execute( TextSnapshot _buffer, bool _bRedo )
        {
            // Same flag rule as TextInsertOp: lines are inserted when the flags differ and the
            // same number of lines is deleted at Line otherwise.
            if( m_bInverse != _bRedo )
            {
                _buffer.InsertLines( Line, TextLines );
            }
            else
            {
                _buffer.DeleteLines( Line, TextLines.Length );
            }
        }

        public override TextPos GetEndPos()
        {
            if( m_bInverse )
            {
                return new TextPos( Line, 0 );
            }
            else
            {
                return new TextPos( Line + TextLines.Length, TextLines[ TextLines.Length-1 ].Length );
            }
        }

        public override TextPos GetStartPos()
        {
            if( !m_bInverse )
            {
                return new TextPos( Line, 0 );
            }
            else
            {
                return new TextPos( Line + TextLines.Length, TextLines[ TextLines.Length - 1 ].Length );
            }
        }

        public override string ToString()
        {
            string name = ( m_bInverse ) ? "Line Delete" : "Line Insert";
            return string.Format( "{0}:Line:{1} Count:{2}", name, Line, TextLines.Length );
        }
    }

    //================================================================================
    internal class LineSplitOp : TextEditOp
    {
        public int Pos;

        //--------------------------

        public LineSplitOp( bool _bInverse, int _line, int _pos ) : base( _line, _bInverse )
        {
            Pos = _pos;
        }

        //--------------------------

        public override void Execute( TextSnapshot _buffer, bool _bRedo )
        {
            // Splits when the flags differ and joins otherwise. A join recorded as inverse
            // therefore splits again at Pos on undo.
            if( m_bInverse != _bRedo )
            {
                _buffer.SplitLine( Line, Pos );
            }
            else
            {
                _buffer.JoinLines( Line );
            }
        }

        public override TextPos GetEndPos()
        {
            // A split and a join both start and end at the split point.
            return new TextPos( Line, Pos );
        }

        public override TextPos GetStartPos()
        {
            return new TextPos( Line, Pos );
        }

        public override string ToString()
        {
            string name = ( m_bInverse ) ? "Line Join" : "Line Split";
            return string.Format( "{0}:Line:{1} Pos:{2}", name, Line, Pos );
        }
    }
} // namespace FendaRen.Text
