/*
 * Contract for editable text: snapshot access, character and line edits, grouped undo and redo,
 * tracking of changes against a state marked as original, and a weak event for deleted lines.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace FendaRen {
	namespace Text {
		public delegate void LinesDeletedCallback(LinesDeletedArgs args);

		public interface ITextBuffer {
			ITextSnapshot	CurrentSnapshot { get; }

			ITextSnapshot	GetSnapshotCopy();

			// editing functions
			void			Insert(TextPos position, string text);
			void			Delete(TextPos position, int length);
			void			DeleteLines(int _lineStart, int _count);
			void			InsertLines(int _line, IList<string> _lines);
			void			JoinLines(int _lineA);
			void			SplitLine(int _line, int _pos);
			
			// history functions
			void			BeginEdit(TextEditInfo _info);
			TextEditGroup	Undo();
			TextEditGroup	Redo();
			void			SetPaused(bool value);
			bool			UndoAvailable { get; }
			bool			RedoAvailable { get; }

			// modified content functions
			void			MarkCurrentStateAsOriginal();
			TextChangeInfo	GetChangeInfo();

			bool			Modified { get; }

			WeakEvent<LinesDeletedCallback> OnLinesDeleted { get; set; }

			void			MarkNewGroup(int line, int column);
		}
	}
}
