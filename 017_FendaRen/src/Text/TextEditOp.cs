/*
 * Base for one text edit on a line: subclasses supply its start and end positions and apply it to
 * a TextSnapshot in Execute, which is told whether this is a redo.
 */
using FendaRen.Text.TextBuffer;

namespace FendaRen.Text
{
    public abstract class TextEditOp
    {
        protected int m_line;
        protected bool m_bInverse;

        public TextEditOp(int _line, bool _bInverse)
        {
            m_line = _line;
            m_bInverse = _bInverse;
        }

        public int Line => m_line;

        public bool Inverse => m_bInverse;


        public abstract TextPos GetEndPos();

        public abstract TextPos GetStartPos();

        public abstract void Execute(TextSnapshot _buffer, bool _bRedo);
    }
}
