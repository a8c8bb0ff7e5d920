/*
 * Describes an edit's line range and line-count delta; Changed is false while LineFrom is -1.
 */
namespace FendaRen.Text
{
    public class TextChangeInfo
    {
        public int LineDelta;
        public int LineFrom = -1;
        public int LineTo = -1;

        public bool Changed()
        {
            return LineFrom >= 0;
        }
    }
}
