/*
 * A view of a buffer's text through getters only, with line access, whole-text retrieval and
 * lookup of a line object's number.
 */
using System.Collections.Generic;

namespace FendaRen {
	namespace Text {
		public interface ITextSnapshot {
			int Length { get; }
			int LineCount { get; }

			ITextBuffer TextBuffer { get; }

			IEnumerable<ITextSnapshotLine> Lines { get; }

			ITextSnapshotLine GetLine(int line);

			int GetLineNumber(ITextSnapshotLine _lineObj);
			int GetLineNumber(ITextSnapshotLine _lineObj, int _lineNumEstimate);

			string GetText();
		}
	}
}
