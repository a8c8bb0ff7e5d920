/*
 * Carries the first removed line number and the removed line objects, which
 * TrackedLines.LinesDeleted accepts.
 */
namespace FendaRen.Text
{
    public class LinesDeletedArgs
    {
        public int LineFrom;
        public ITextSnapshotLine[] LinesDeleted;

        public LinesDeletedArgs(int _lineFrom, ITextSnapshotLine[] _linesDeleted)
        {
            LineFrom = _lineFrom;
            LinesDeleted = _linesDeleted;
        }
    }
}
