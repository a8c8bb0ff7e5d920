/*
 * One line of a snapshot, carrying its text, a read-only flag, attached user data and its fold
 * marker.
 */
namespace FendaRen {
	namespace Text {
		public interface ITextSnapshotLine {
			string GetText();
			int Length { get; }

			object UserData { get; set; }

			bool	ReadOnly { get; set; }

			FoldInfo FoldInfo { get; set; }
		}
	}
}
