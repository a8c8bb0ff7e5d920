/*
 * Pairs a line number with an id; lists of these are passed to OnBreakpointsUpdated handlers.
 */
namespace FendaRen
{
    public class LineId
    {
        public LineId(int _line, int _id)
        {
            LineNum = _line;
            Id = _id;
        }
        public int LineNum;
        public int Id;
    }
}
