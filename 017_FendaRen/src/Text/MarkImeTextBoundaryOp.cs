/*
 * An edit operation that changes no text: Execute does nothing, and both start and end are (Line,
 * Pos), so it only marks a position among the operations. It is always created with Inverse false.
 */
using FendaRen.Text.TextBuffer;

namespace FendaRen.Text
{
    public sealed class MarkImeTextBoundaryOp : TextEditOp
    {
        public int Pos { get; private set; }

        public MarkImeTextBoundaryOp(int _line, int _pos)
            : base(_line, false)
        {
            Pos = _pos;
        }

        public override TextPos GetEndPos()
        {
            return new TextPos(Line, Pos);
        }

        public override TextPos GetStartPos()
        {
            return new TextPos(Line, Pos);
        }

        public override void Execute(TextSnapshot _buffer, bool _bRedo)
        {
        }
    }
}
