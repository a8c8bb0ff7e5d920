/*
 * A run of characters on one line, given by Line, Start and Length, with End one past the last
 * character; a zero Length marks a caret position.
 */
namespace FendaRen.Text
{
    public struct LineSpan
    {
        private int _line;
        private int _start;
        private int _length;

        public int Line { get => _line; }

        public int Start { get => _start; }

        public int Length { get => _length; }

        public int End { get => _start + _length; }

        public LineSpan(int line, int start, int length)
        {
            _line = line;
            _start = start;
            _length = length;
        }
    }
}
